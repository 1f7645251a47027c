namespace SelectOR;

/// <summary>Lo que SelectOR trae consigo y la clave con que se firman sus publicaciones.</summary>
public static partial class Updater
{
    /// <summary>Las imágenes originales del clima de Open Rails que se instalan con SelectOR.</summary>
    public static string BundledClimaDir { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clima");

    /// <summary>¿Está en este equipo la clave de firma? (solo en el del que publica)</summary>
    public static bool HasSigningKey => File.Exists(Path.Combine(AppPrefs.Dir, "firma.key"));
}
