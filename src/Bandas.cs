namespace SelectOR;

/// <summary>
/// Bandas de despacho de la ruta que las define (carpeta CGL_V22N_RE): cada una, un grupo de zonas con su
/// rótulo y su color. Numeradas de 1 a Count; Of da la banda de una zona o estación (0 o ausente: ninguna).
/// </summary>
public static class Bandas
{
    static readonly string[] _labels = Array.Empty<string>();   // la tabla de la ruta: rótulo de cada banda

    public static int Count => _labels.Length;

    public static string Label(int b) => b >= 1 && b <= Count ? _labels[b - 1] : "";

    /// <summary>Color de cada banda; [0] sin banda.</summary>
    public static readonly Color[] Colors = { Color.Gray, Color.SteelBlue, Color.Goldenrod, Color.MediumSeaGreen, Color.IndianRed,
        Color.MediumPurple, Color.DarkCyan, Color.Peru, Color.HotPink };

    public static readonly Dictionary<string, int> Of = new(StringComparer.Ordinal);
}
