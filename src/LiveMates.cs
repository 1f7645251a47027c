namespace SelectOR;

/// <summary>Cuentas comunes de los compañeros en vivo: distancias, rumbos, colores y nombres cortos.</summary>
public partial class LiveMates
{
    /// <summary>Distancia en metros por el círculo máximo.</summary>
    public static double Haversine(double lat1, double lon1, double lat2, double lon2)
    {
        double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLon = (lon2 - lon1) * r;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * 6371000 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>Rumbo inicial en grados (0 norte, 90 este) de 1 hacia 2.</summary>
    public static double Bearing(double lat1, double lon1, double lat2, double lon2)
    {
        double r = Math.PI / 180, dLon = (lon2 - lon1) * r;
        double y = Math.Sin(dLon) * Math.Cos(lat2 * r);
        double x = Math.Cos(lat1 * r) * Math.Sin(lat2 * r) - Math.Sin(lat1 * r) * Math.Cos(lat2 * r) * Math.Cos(dLon);
        return (Math.Atan2(y, x) / r + 360) % 360;
    }

    /// <summary>Colores de los trenes ajenos, por turno.</summary>
    public static readonly Color[] Palette =
    {
        Color.FromArgb(0x4F, 0xC3, 0xF7), Color.FromArgb(0xFF, 0xB7, 0x4D), Color.FromArgb(0xAE, 0xD5, 0x81),
        Color.FromArgb(0xF0, 0x62, 0x92), Color.FromArgb(0xBA, 0x68, 0xC8), Color.FromArgb(0xFF, 0xF1, 0x76),
        Color.FromArgb(0x4D, 0xB6, 0xAC), Color.FromArgb(0xE5, 0x73, 0x73),
    };

    /// <summary>El nombre corto: la primera palabra, a lo sumo 12 letras.</summary>
    public static string ShortName(string name)
    {
        var s = (name ?? "").Trim();
        int sp = s.IndexOfAny(new[] { ' ', '@', '_' });
        if (sp > 0) s = s.Substring(0, sp);
        return s.Length > 12 ? s.Substring(0, 11) + "…" : s;
    }
}
