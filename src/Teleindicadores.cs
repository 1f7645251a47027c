using System.Drawing.Drawing2D;

namespace SelectOR;

/// <summary>
/// Los destinos de un tren: cada carpeta de Destinos/ trae las texturas del cartel. El tren lleva puesto
/// el destino cuyas texturas son iguales a las suyas (las de su carpeta con el mismo nombre); ponerle otro
/// copia las de ese destino encima, guardando antes las del autor en Destinos/.selector-original.
/// </summary>
public static class Teleindicadores
{
    const string Original = ".selector-original";   // lo que traía el tren, para reponerlo
    static readonly Dictionary<string, Bitmap> Thumbs = new(StringComparer.OrdinalIgnoreCase);

    static string DestDir(string trainDir) =>
        Directory.Exists(trainDir) ? Directory.GetDirectories(trainDir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), "Destinos", StringComparison.OrdinalIgnoreCase)) : null;

    // carpetas de destino (ni la copia del original ni las que se están guardando)
    static IEnumerable<string> Subs(string destDir) => Directory.GetDirectories(destDir)
        .Where(d => !Path.GetFileName(d).StartsWith(".") && !d.EndsWith(".selector-tmp", StringComparison.OrdinalIgnoreCase))
        .OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase);

    static IEnumerable<string> Textures(string dir) => Directory.GetFiles(dir).Where(f => f.EndsWith(".ace", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".dds", StringComparison.OrdinalIgnoreCase));

    /// <summary>El destino que lleva puesto el tren (null si ninguno de Destinos/ coincide con sus texturas).</summary>
    public static string Installed(List<string> folders)
    {
        foreach (var f in folders)
        {
            var d = DestDir(f);
            if (d == null) continue;
            foreach (var s in Subs(d))
            {
                var pairs = Textures(s).Select(t => (t, on: Path.Combine(f, Path.GetFileName(t)))).Where(p => File.Exists(p.on)).ToList();
                if (pairs.Count > 0 && pairs.All(p => File.ReadAllBytes(p.t).SequenceEqual(File.ReadAllBytes(p.on)))) return Path.GetFileName(s);
            }
        }
        return null;
    }

    /// <summary>Pone el destino en el tren (null: repone el original). Devuelve el error o null.</summary>
    public static string Apply(List<string> folders, string name)
    {
        int done = 0;
        try
        {
            foreach (var f in folders)
            {
                var d = DestDir(f);
                if (d == null) continue;
                string bak = Path.Combine(d, Original), src = Path.Combine(d, name ?? Original);
                if (!Directory.Exists(src)) continue;
                foreach (var t in Textures(src))
                {
                    var on = Path.Combine(f, Path.GetFileName(t));
                    if (!File.Exists(on)) continue;                      // solo las texturas que usa el tren
                    if (name != null && !File.Exists(Path.Combine(bak, Path.GetFileName(t)))) { Directory.CreateDirectory(bak); File.Copy(on, Path.Combine(bak, Path.GetFileName(t))); }
                    File.Copy(t, on, true); done++;
                }
                if (name == null) Directory.Delete(bak, true);
            }
        }
        catch (Exception e) { return e.Message; }
        return done > 0 || name == null ? null : I18n.T("El tren no usa ninguna textura de ese destino.");
    }

    /// <summary>Nombre para mostrar de la carpeta de un destino ("Mi_destino" → "Mi destino").</summary>
    public static string Nice(string name) => (name ?? "").Replace('_', ' ');

    /// <summary>Destinos de todas las carpetas del tren, sin repetir, con la textura que los muestra (.ace o .dds).</summary>
    public static List<(string name, string thumb)> Destinations(List<string> folders)
    {
        var list = new List<(string name, string thumb)>();
        foreach (var f in folders)
        {
            var d = DestDir(f);
            if (d == null) continue;
            foreach (var s in Subs(d))
            {
                string n = Path.GetFileName(s), th = TeleEditor.SampleAce(s) ?? Directory.GetFiles(s, "*.dds").OrderBy(x => x).FirstOrDefault();
                if (th != null && !list.Any(x => string.Equals(x.name, n, StringComparison.OrdinalIgnoreCase))) list.Add((n, th));
            }
        }
        return list;
    }

    /// <summary>Miniatura de la textura a esa altura; se guarda (no hay que liberarla) hasta que cambie el archivo.</summary>
    public static Bitmap LedThumb(string path, int height)
    {
        if (path == null || !File.Exists(path)) return null;
        string key = path + "|" + height + "|" + File.GetLastWriteTimeUtc(path).Ticks;
        if (Thumbs.TryGetValue(key, out var b)) return b;
        try
        {
            using var src = path.EndsWith(".dds", StringComparison.OrdinalIgnoreCase) ? AceImage.LoadDds(path, out _) : AceImage.Load(path);
            b = src == null ? null : Scaled(src, Math.Max(1, src.Width * height / src.Height), height, InterpolationMode.HighQualityBicubic);
        }
        catch { b = null; }
        return Thumbs[key] = b;
    }

    /// <summary>Copia nueva ampliada a pixeles enteros (sin suavizar los puntos) hasta al menos esa altura.</summary>
    public static Bitmap Readable(Bitmap b, int height)
    {
        if (b == null) return null;
        int k = Math.Max(1, (height + b.Height - 1) / b.Height);
        return Scaled(b, b.Width * k, b.Height * k, InterpolationMode.NearestNeighbor);
    }

    static Bitmap Scaled(Bitmap b, int w, int h, InterpolationMode m)
    {
        var r = new Bitmap(w, h);
        using (var g = Graphics.FromImage(r)) { g.InterpolationMode = m; g.PixelOffsetMode = PixelOffsetMode.Half; g.DrawImage(b, 0, 0, w, h); }
        return r;
    }
}
