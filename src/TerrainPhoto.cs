using System.Drawing.Imaging;
using Orts.Formats.Msts;

namespace SelectOR;

/// <summary>
/// Fotos de los cuadros (2048 m) de una ruta, guardadas en disco en %APPDATA%\Open Rails\SelectOR\terreno\&lt;ruta&gt;:
/// la foto sencilla (el suelo con el trazado de las vías del .tdb, norte arriba) y la vista satélite que
/// dibuja ShapeRenderer, en 2048, 512 y 128 px. Los cuadros de la ruta son los de WORLD\w±X±Z.w.
/// </summary>
public static class TerrainPhoto
{
    static readonly int[] Sizes = { 2048, 512, 128 };
    static readonly Dictionary<string, List<(double X0, double Z0, double X1, double Z1)>> Tracks = new(StringComparer.OrdinalIgnoreCase);

    static string Cache(string dir) => Path.Combine(AppPrefs.Dir, "terreno", Path.GetFileName(dir.TrimEnd('/', '\\')));

    static bool TileOf(string name, string pre, out int tx, out int tz)
    {   // w-006376+014345 → (-6376, 14345)
        tx = tz = 0;
        name = Path.GetFileNameWithoutExtension(name);
        if (!name.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) return false;
        var s = name.Substring(pre.Length);
        int k = s.IndexOfAny(new[] { '+', '-' }, 1);
        return k > 0 && int.TryParse(s.Substring(0, k), out tx) && int.TryParse(s.Substring(k), out tz);
    }

    /// <summary>Los cuadros con objetos de la ruta.</summary>
    public static List<(int Tx, int Tz)> Tiles(string dir)
    {
        var w = Path.Combine(dir, "WORLD");
        var l = new List<(int Tx, int Tz)>();
        if (Directory.Exists(w))
            foreach (var f in Directory.GetFiles(w, "*.w")) if (TileOf(f, "w", out int tx, out int tz)) l.Add((tx, tz));
        return l;
    }

    /// <summary>Fichero de la vista satélite del cuadro a px píxeles (exista o no).</summary>
    public static string SatFile(string dir, int tx, int tz, int px) => Path.Combine(Cache(dir), $"sat{tx:+0;-0}{tz:+0;-0}_{px}.png");

    /// <summary>Los cuadros cuya vista satélite ya está guardada.</summary>
    public static HashSet<(int Tx, int Tz)> SatOnDisk(string dir)
    {
        var set = new HashSet<(int Tx, int Tz)>();
        var c = Cache(dir);
        if (Directory.Exists(c))
            foreach (var f in Directory.GetFiles(c, "sat*_2048.png"))
                if (TileOf(f.Substring(0, f.Length - 9), "sat", out int tx, out int tz)) set.Add((tx, tz));
        return set;
    }

    /// <summary>Guarda la vista satélite del cuadro en los tres tamaños; false si no se ha podido.</summary>
    public static bool SatSave(string dir, int tx, int tz, Image img)
    {
        try
        {
            Directory.CreateDirectory(Cache(dir));
            foreach (int px in Sizes) using (var b = new Bitmap(img, px, px)) b.Save(SatFile(dir, tx, tz, px), ImageFormat.Png);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Fichero de la foto sencilla del cuadro a px píxeles; la dibuja la primera vez. null si no se puede.</summary>
    public static string Get(string dir, int tx, int tz, int px)
    {
        var f = Path.Combine(Cache(dir), $"foto{tx:+0;-0}{tz:+0;-0}_{px}.png");
        if (File.Exists(f)) return f;
        try
        {
            using var b = new Bitmap(px, px);
            using (var g = Graphics.FromImage(b))
            using (var pen = new Pen(Color.FromArgb(92, 84, 70), Math.Max(1f, 6f * px / 2048)))
            {
                g.Clear(Color.FromArgb(120, 136, 92));
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                float k = px / 2048f;
                PointF P(double x, double z) => new PointF((float)((x - tx * 2048d + 1024) * k), (float)((tz * 2048d + 1024 - z) * k));
                foreach (var (x0, z0, x1, z1) in TracksOf(dir))
                    if (Math.Max(Math.Abs(x0 - tx * 2048d), Math.Abs(z0 - tz * 2048d)) < 3072) g.DrawLine(pen, P(x0, z0), P(x1, z1));
            }
            Directory.CreateDirectory(Cache(dir));
            b.Save(f, ImageFormat.Png);
            return f;
        }
        catch { return null; }
    }

    /// <summary>Los tramos entre secciones seguidas de cada nodo vector del .tdb, en coordenadas del mundo.</summary>
    static List<(double X0, double Z0, double X1, double Z1)> TracksOf(string dir)
    {
        lock (Tracks)
        {
            if (Tracks.TryGetValue(dir, out var l)) return l;
            Tracks[dir] = l = new List<(double, double, double, double)>();
            var tdb = Directory.GetFiles(dir, "*.tdb").FirstOrDefault();
            var nodes = tdb == null ? new TrackNode[0] : new TrackDatabaseFile(tdb).TrackDB.TrackNodes;
            foreach (var n in nodes.Where(n => n?.TrVectorNode != null))
            {   // el comienzo de cada sección y, al final, el nodo al que llega
                var p = n.TrVectorNode.TrVectorSections.Select(v => (X: v.TileX * 2048d + v.X, Z: v.TileZ * 2048d + v.Z)).ToList();
                if (n.TrPins.Length > 1 && n.TrPins[1].Link > 0 && n.TrPins[1].Link < nodes.Length && nodes[n.TrPins[1].Link]?.UiD is UiD u)
                    p.Add((u.TileX * 2048d + u.X, u.TileZ * 2048d + u.Z));
                for (int i = 1; i < p.Count; i++) l.Add((p[i - 1].X, p[i - 1].Z, p[i].X, p[i].Z));
            }
            return l;
        }
    }
}
