namespace SelectOR;

/// <summary>Insignias detrás del nombre de un usuario en el chat de la sala.</summary>
public static class CertBadges
{
    /// <summary>" 🛡" tras el nombre de la cuenta de administración con la que se ha entrado; "" para los
    /// demás (la sala no dice de nadie más qué cuenta es).</summary>
    public static string Tag(string user) =>
        Supa.IsLoggedIn && Supa.IsSuperadmin && string.Equals(user, AppPrefs.Load().User, StringComparison.OrdinalIgnoreCase) ? " 🛡" : "";
}
