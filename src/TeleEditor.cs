using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace SelectOR;

/// <summary>
/// Editor de teleindicadores sobre los modelos que traen los propios trenes: SelectOR
/// solo los CLONA (carpeta propia dentro de Destinos/), añade su marca (selector-tele.json)
/// al colgarles un cartel y les repone el original al borrarlo.
/// </summary>
public static class TeleEditor
{
    public const string Marker = "selector-tele.json";  // marca del modelo/destino hechos con SelectOR

    public sealed class Spec
    {
        public List<string> lines { get; set; } = new();
        public string model { get; set; }
        public string created { get; set; }
    }

    // ---------- mundo (carpetas Destinos por carpeta de tren) ----------
    static string DestDir(string trainDir)
    {
        try
        {
            foreach (var d in Directory.GetDirectories(trainDir))
                if (string.Equals(Path.GetFileName(d), "Destinos", StringComparison.OrdinalIgnoreCase)) return d;
        }
        catch { }
        return null;
    }

    /// <summary>Ajustes del destino hecho con SelectOR en cualquier carpeta del tren (null si el del autor).</summary>
    public static Spec SpecOf(List<string> folders, string name)
    {
        foreach (var f in folders)
        {
            var d = DestDir(f);
            if (d == null) continue;
            var m = Path.Combine(d, name, Marker);
            if (!File.Exists(m)) continue;
            // A marker that cannot be parsed still yields an empty Spec, so the destination keeps
            // counting as made with SelectOR and can still be deleted.
            try { return JsonSerializer.Deserialize<Spec>(File.ReadAllText(m, System.Text.Encoding.UTF8)); }
            catch { return new Spec(); }
        }
        return null;
    }

    public static string SampleAce(string destSub)
    {
        try
        {
            var a = Directory.GetFiles(destSub, "*.ace");
            // A texture named "destinos" wins; otherwise the first .ace by ordinal path order, so
            // the choice is the same on every run.
            return a.FirstOrDefault(x => string.Equals(Path.GetFileNameWithoutExtension(x), "destinos", StringComparison.OrdinalIgnoreCase))
                   ?? a.OrderBy(x => x).FirstOrDefault();
        }
        catch { return null; }
    }

    public static string FolderName(string name)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        // Invalid characters and spaces become '_', then outer '_' and '.' go: " Mi destino. "
        // gives "Mi_destino". An empty result means no usable name.
        string s = new string((name ?? "").Trim().Select(c => bad.Contains(c) ? '_' : (c == ' ' ? '_' : c)).ToArray()).Trim('_', '.');
        // Names are capped at 60 characters, so two long names that share their first 60 map to
        // the same folder.
        return s.Length > 60 ? s.Substring(0, 60) : s;
    }

    // ---------- guardar: clona el modelo e incrusta el texto ----------

    public static string Save(List<string> folders, string model, string name, List<string> lines, bool replace)
    {
        string folder = FolderName(name);
        if (folder.Length == 0) return I18n.T("Ponle un nombre al destino.");
        lines = (lines ?? new List<string>()).Select(l => (l ?? "").Trim()).ToList();
        // Only trailing empty lines are dropped; blank lines in between are kept so the line
        // positions survive.
        while (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
            lines.RemoveAt(lines.Count - 1);
        if (lines.Count == 0) return I18n.T("Escribe el texto del cartel.");

        int done = 0;
        // Whether this destination is the one on the train is read before anything is touched,
        // because the copies below replace its folder.
        bool onTrain = replace && string.Equals(Teleindicadores.Installed(folders), folder, StringComparison.OrdinalIgnoreCase);
        try
        {
            foreach (var trainDir in folders)
            {
                var d = DestDir(trainDir);
                if (d == null) continue;
                var src = Path.Combine(d, model);
                if (!Directory.Exists(src)) continue;                    // este tren no trae este modelo → no se mete nada

                var dst = Path.Combine(d, folder);
                if (Directory.Exists(dst))
                {
                    // un destino que ya está (o el original del autor, o uno que no es de SelectOR): se respeta
                    if (!File.Exists(Path.Combine(dst, Marker))) return string.Format(I18n.T("Ya hay un destino del autor que se llama «{0}»."), Teleindicadores.Nice(folder));
                    if (!replace) return string.Format(I18n.T("Ya hay un destino que se llama «{0}»."), Teleindicadores.Nice(folder));
                }

                string ace = SampleAce(src);
                if (ace == null) return I18n.T("El modelo no tiene ningún .ace.");
                int flags;
                using (var orig = AceImage.Load(ace, out flags))
                {
                    if (orig == null) return string.Format(I18n.T("No se puede leer {0}."), Path.GetFileName(ace));
                    using (var rendered = Render(orig, lines))
                    {
                        // se prepara en una carpeta aparte y se cambia al final, para no dejar un destino a medias
                        var tmp = dst + ".selector-tmp";
                        // A temporary folder left by an earlier interrupted save is discarded, not
                        // merged.
                        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                        Directory.CreateDirectory(tmp);
                        foreach (var f in Directory.GetFiles(src))               // el modelo del propio tren se clona entero
                        {
                            var n = Path.GetFileName(f);
                            // Any marker from the model is skipped; the new one is written below
                            // with this save's lines.
                            if (string.Equals(n, Marker, StringComparison.OrdinalIgnoreCase)) continue;
                            if (string.Equals(n, "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                            File.Copy(f, Path.Combine(tmp, n), true);
                        }
                        // The painted texture replaces only the sample .ace, under the same name
                        // and with the flags it was loaded with; every other file stays a plain
                        // copy.
                        AceImage.Save(rendered, Path.Combine(tmp, Path.GetFileName(ace)), flags);  // el mismo formato del original
                        var spec = new Spec { lines = lines, model = model, created = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
                        File.WriteAllText(Path.Combine(tmp, Marker), JsonSerializer.Serialize(spec), new System.Text.UTF8Encoding(false));
                        // The old folder is removed first because Directory.Move fails if the
                        // destination exists.
                        if (Directory.Exists(dst)) Directory.Delete(dst, true);
                        Directory.Move(tmp, dst);
                        done++;
                    }
                }
            }
        }
        catch (Exception e) { return e.Message; }

        // The sign on the train is repainted only if it was this destination and at least one
        // folder was written.
        if (done > 0 && onTrain)            // estaba puesto en el tren: repintamos la colección
        {
            string err = Teleindicadores.Apply(folders, folder);
            if (err != null) return err;
        }
        // Zero copies is reported as an error even if nothing else failed.
        if (done <= 0) return I18n.T("Ninguna carpeta del tren tiene ese modelo.");
        return null;
    }

    public static string Delete(List<string> folders, string name)
    {
        // Only destinations carrying the marker in some train folder can be deleted.
        if (SpecOf(folders, name) == null) return I18n.T("Solo se pueden eliminar los destinos hechos con SelectOR.");
        try
        {
            if (string.Equals(Teleindicadores.Installed(folders), name, StringComparison.OrdinalIgnoreCase))
            {
                // The original sign is put back on the train before the folder it points at is
                // removed.
                string err = Teleindicadores.Apply(folders, null);   // repone el original antes de tirar el mío
                if (err != null) return err;
            }
            foreach (var trainDir in folders)
            {
                var d = DestDir(trainDir);
                if (d == null) continue;
                var p = Path.Combine(d, name);
                // Folders without the marker are left alone, even if they have the same name.
                if (Directory.Exists(p) && File.Exists(Path.Combine(p, Marker))) Directory.Delete(p, true);
            }
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>Vista previa: composición sobre el primer modelo legible de la lista (pizarra o LED).</summary>
    public static Bitmap Preview(List<string> folders, string model, List<string> lines)
    {
        foreach (var trainDir in folders)
        {
            var d = DestDir(trainDir);
            if (d == null) continue;
            var p = Path.Combine(d, model);
            if (!Directory.Exists(p)) continue;
            string ace = SampleAce(p);
            if (ace == null) continue;
            using (var b = AceImage.Load(ace, out _))
            {
                if (b == null) continue;
                // Blank lines are dropped here but kept by Save, so the preview can place lines
                // differently from the saved file when blanks sit between lines.
                return Render(b, (lines ?? new List<string>()).Where(l => !string.IsNullOrWhiteSpace(l)).ToList());
            }
        }
        return null;
    }

    // ---------- render: se escribe sobre el PROPIO modelo (rejilla/letra/fondo se conservan) ----------

    /// <summary>LED si el modelo de verdad es un rótulo de puntos (fondo oscuro: la luminancia media no llega a 85).</summary>
    public static bool IsLed(Bitmap b)
    {
        long sum = 0; int n = 0;
        ForEach(b, (x, y, c) => { sum += Lum(c); n++; });
        // Mean luma under 85 of 255 means a dark panel, so it is drawn as LED; transparent pixels
        // count with their colour, whatever their alpha.
        return n > 0 && sum / n < 85;
    }

    /// <summary>
    /// ThreadStatic: each thread sees only its own last render, so read these on the thread that
    /// called Render.
    /// </summary>
    [ThreadStatic] public static bool LastFits;                   // el último cartel LED cupo tal cual (sin abreviar módulos)
    [ThreadStatic] public static string LastInfo;                 // ingeniería del último render, para diagnosticar a oscuras

    /// <summary>Un único sitio del que sale la pintura final, igual para el archivo y para el visor.</summary>
    public static Bitmap Render(Bitmap model, List<string> lines)
    {
        LastFits = true;
        // Runs of whitespace become one space, so the text fits the grid the same way however it
        // was typed.
        lines = (lines ?? new List<string>()).Select(l => Regex.Replace(l ?? "", @"\s+", " ").Trim()).ToList();
        int[] px = Read(model);
        int w = model.Width, h = model.Height;
        if (IsLed(model)) RenderLed(px, w, h, lines);
        else RenderPlate(px, w, h, lines);
        return Write(px, w, h);
    }

    /// <summary>
    /// Luma with 0.299/0.587/0.114 weights, in integers: pure white is 255, pure red 76.
    /// </summary>
    static int Lum(int c) { return ((c >> 16 & 255) * 299 + (c >> 8 & 255) * 587 + (c & 255) * 114) / 1000; }
    static int A(int c) { return c >> 24 & 255; }
    // punto encendido: claro y no transparente
    internal static bool Lit(int c) { return Lum(c) > 120 && A(c) > 40; }

    // ---------- trabajo por píxel con BitmapData ----------
    static void ForEach(Bitmap b, Action<int, int, int> f)
    {
        int[] px = Read(b);
        for (int y = 0; y < b.Height; y++) for (int x = 0; x < b.Width; x++) f(x, y, px[y * b.Width + x]);
    }

    /// <summary>Lee como 0xAARRGGBB sin importar el formato del bitmap.</summary>
    static int[] Read(Bitmap b)
    {
        int[] px = new int[b.Width * b.Height];
        // LockBits converts any source format to 32bpp ARGB, so each int is 0xAARRGGBB.
        var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try { Marshal.Copy(d.Scan0, px, 0, px.Length); }
        finally { b.UnlockBits(d); }
        return px;
    }

    static Bitmap Write(int[] px, int w, int h)
    {
        var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try { Marshal.Copy(px, 0, d.Scan0, px.Length); }
        finally { b.UnlockBits(d); }
        return b;
    }

    static int Rgb(int c, int alpha) { return (alpha << 24) | (c & 0xFFFFFF); }

    static int Mean(IEnumerable<int> cs)
    {
        long r = 0, g = 0, bl = 0; int n = 0;
        foreach (var c in cs) { r += (c >> 16) & 255; g += (c >> 8) & 255; bl += c & 255; n++; }
        if (n == 0) return 0;
        // Alpha is left as 0; callers set it with Rgb.
        return (int)(r / n << 16 | g / n << 8 | bl / n);
    }

    // tramos seguidos de "true" (admitiendo huecos de hasta gap), como (primero, último)
    static List<(int, int)> Bands(bool[] on, int gap)
    {
        var list = new List<(int, int)>();
        // Example with gap 2: on at 1, 2 and 5 gives one band (1,5), since 5−2=3 ≤ gap+1.
        int start = -1, last = -100;
        for (int i = 0; i < on.Length; i++)
        {
            if (!on[i]) continue;
            if (start < 0) start = i;
            else if (i - last > gap + 1) { list.Add((start, last)); start = i; }
            last = i;
        }
        if (start >= 0) list.Add((start, last));
        return list;
    }

    static int Median(List<int> v)
    {
        if (v.Count == 0) return 0;
        v.Sort();
        // With an even count this takes the upper of the two middle values: {2,3,5,8} gives 5.
        return v[v.Count / 2];
    }

    // ---------- LED (panel de LAMAS / LEDs del CIVIA): rótulos de luces sobre negro ----------
    /// <summary>
    /// Rellena lo que se enciende del panel con el mismo módulo y paso que el rótulo original. Si la línea
    /// no cabe a ese tamaño, se estrechan poco a poco el hueco y la letra.
    /// </summary>
    static void RenderLed(int[] px, int w, int h, List<string> lines)
    {
        // puntos encendidos por filera y por columna, y su extensión
        bool[] rows = new bool[h], cols = new bool[w];
        int minX = w, maxX = -1, minY = h, maxY = -1;
        var lit = new List<int>();
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            int c = px[y * w + x];
            if (!Lit(c)) continue;
            rows[y] = cols[x] = true; lit.Add(c);
            if (x < minX) minX = x; if (x > maxX) maxX = x;
            if (y < minY) minY = y; if (y > maxY) maxY = y;
        }
        // With no lit dot at all, the panel is taken as the middle 80% of the width and middle
        // half of the height.
        if (maxX < 0) { minX = w / 10; maxX = w * 9 / 10; minY = h / 4; maxY = h * 3 / 4; }

        var bands = Bands(rows, 0);
        int filas = Math.Max(1, bands.Count);
        // Dot height is the median band height, so one odd row does not change it.
        int dotH = bands.Count > 0 ? Median(bands.Select(r => r.Item2 - r.Item1 + 1).ToList()) : Math.Max(1, (maxY - minY + 1) / 7);
        // Vertical pitch is the average distance between band tops: bands starting at 0 and 21
        // over 7 rows give 3. It is never less than the dot height.
        int pitchY = bands.Count > 1 ? Math.Max(dotH, (bands[bands.Count - 1].Item1 - bands[0].Item1) / (bands.Count - 1)) : dotH + 1;

        // anchura y centro de cada punto encendido en la fila de en medio de cada filera
        var mods = new List<int>(); var mid = new List<double>();
        foreach (var z in bands)
        {
            int t = z.Item1, b = z.Item2, mi = (t + b) / 2, us = -1;
            for (int x = 0; x <= w; x++)
            {
                bool hit = x < w && Lit(px[mi * w + x]);
                if (hit) { if (us < 0) us = x; }
                else if (us >= 0) { mods.Add(x - us); mid.Add((us + x - 1) / 2.0); us = -1; }
            }
        }
        mid.Sort();
        var cent = new List<double>();
        // Centres from all rows are merged when closer than 70% of a dot (at least 1.5 px), so one
        // column lit in several rows counts once.
        double gapc = Math.Max(1.5, (mods.Count > 0 ? Median(mods) : 2) * 0.7);
        var grp = new List<List<double>>();
        foreach (double v in mid)
            if (grp.Count > 0 && v - grp[grp.Count - 1].Average() <= gapc) grp[grp.Count - 1].Add(v);
            else grp.Add(new List<double> { v });
        foreach (var g in grp) cent.Add(g.Average());
        int moduloN = mods.Count > 0 ? Median(mods) : 1;                 // módulo real en píxeles, antes de ajustarlo al remate
        var diffs = new List<double>();
        for (int i = 1; i < cent.Count; i++) diffs.Add(cent[i] - cent[i - 1]);
        diffs.Sort();
        double pitchX, clh; int dotW;
        // A step between 1.3 and 2.6 pitches is read as the space between letters, not as a blank
        // column inside a glyph.
        bool IsWide(double d) { return d > pitchX * 1.3 && d < pitchX * 2.6; }   // hueco entre letras
        if (diffs.Count >= 4)
        {
            // The pitch comes from the lowest quarter of column steps, so the wider gaps between
            // letters do not inflate it.
            double g1 = diffs[diffs.Count / 4];
            var small = diffs.Where(d => d <= g1 * 1.3).ToList();
            pitchX = small.Count > 0 ? small.Average() : g1;
            var wide = diffs.Where(IsWide).ToList();
            clh = wide.Count >= 2 ? wide.OrderBy(d => d).ElementAt(wide.Count / 2) : 2 * pitchX;
        }
        else { pitchX = moduloN + 1; clh = 2 * pitchX; }
        // Dot width is kept at least half a pixel under the pitch, so next dots never touch.
        dotW = Math.Max(1, Math.Min(moduloN, (int)Math.Floor(pitchX - 0.5)));
        if (cent.Count > 0) { minX = (int)Math.Round(cent[0] - dotW / 2.0); maxX = (int)Math.Round(cent[cent.Count - 1] + dotW / 2.0); }

        LastInfo = $"LED {filas} filas · punto {dotW}×{dotH} px · paso {pitchX:0.##}×{pitchY} px · entre letras {clh:0.##} px · panel {minX}-{maxX} × {minY}-{maxY}";
        int top = bands.Count > 0 ? bands[0].Item1 : minY;
        // The light colour comes from the brighter half of the lit pixels, so the edges of dots do
        // not dim it.
        int on = Mean(lit.OrderByDescending(Lum).Take(Math.Max(1, lit.Count / 2)));   // color de LUZ = media de la mitad más brillante
        void Dot(double cx, int r)
        {
            int x0 = (int)Math.Round(cx - dotW / 2.0), y0 = top + r * pitchY;
            for (int y = y0; y < y0 + dotH && y < h; y++)
                for (int x = x0; x < x0 + dotW && x < w; x++)
                    if (x >= 0 && y >= 0) px[y * w + x] = Rgb(on, A(px[y * w + x]) == 0 ? 255 : A(px[y * w + x]));
        }

        // (1) fondo = media de lo que no está encendido dentro del panel
        var bgs = new List<int>();
        for (int y = Math.Max(0, minY); y <= Math.Min(h - 1, maxY); y++) for (int x = Math.Max(0, minX); x <= Math.Min(w - 1, maxX); x++)
        { int c99 = px[y * w + x]; if (!Lit(c99)) bgs.Add(c99); }
        int bg = Mean(bgs);
        int bgL = Lum(bg), ya = Math.Max(0, minY), yb = Math.Min(h - 1, maxY);
        bool IsRim(int x)                                                // ¿columna de fondo liso del panel?
        {
            int tot = 0, liso = 0;
            for (int y = ya; y <= yb; y++) { int c = px[y * w + x]; tot++;
                if (A(c) >= 128 && !Lit(c) && Math.Abs(Lum(c) - bgL) <= 45) liso++; }
            // A column counts as rim when at least 90% of its pixels in the panel rows are opaque,
            // unlit and within 45 luma of the background.
            return tot > 0 && !(liso * 10 < tot * 9);                    // remate = casi toda la columna del color del fondo
        }
        int xa = minX; while (xa - 1 >= 0 && IsRim(xa - 1)) xa--;
        int xb = maxX; while (xb + 1 < w && IsRim(xb + 1)) xb++;
        if (cent.Count > 0 && pitchX > 0.5)                              // si el fondo sigue más allá de los puntos, el panel crece a módulos enteros
        {
            // Example: first centre 40, dot 4, rim starts at 20, pitch 5: floor((40−2−20)/5)=3
            // extra modules, so minX becomes round(40−15−2)=23.
            int ext = (int)Math.Floor((cent[0] - dotW / 2.0 - xa) / pitchX);   // módulos de más a la izquierda…
            int ext2 = (int)Math.Floor((xb - (cent[cent.Count - 1] + dotW / 2.0)) / pitchX);   // …y a la derecha
            if (ext > 0) minX = (int)Math.Round(cent[0] - ext * pitchX - dotW / 2.0);
            if (ext2 > 0) maxX = (int)Math.Round(cent[cent.Count - 1] + ext2 * pitchX + dotW / 2.0);
        }
        LastInfo += $" · panel entero {minX}-{maxX}";
        // The erase goes one pixel past the panel on each side to clear the dots' soft edges.
        // Alpha is kept.
        for (int y = Math.Max(0, minY - 1); y <= Math.Min(h - 1, maxY + 1); y++)
            for (int x = Math.Max(0, minX - 1); x <= Math.Min(w - 1, maxX + 1); x++)
                px[y * w + x] = Rgb(bg, A(px[y * w + x]));

        // (2) el texto se pinta en la rejilla del panel
        double left = minX + dotW / 2.0, span = maxX - minX - dotW;
        var text = lines.Where(l => l.Length > 0).ToList();
        if (text.Count == 0) return;                                     // letrero sin mensaje: se queda vacío

        // panel alto: la letra sale de la Arial a la resolución del panel
        if (filas >= 12)
        {
            // One column per pitch across the span, at least 5.
            int cols0 = Math.Max(5, (int)Math.Round(span / pitchX) + 1);
            var mask = new bool[filas, cols0];
            MaskFromFont(mask, filas, cols0, text);
            for (int r = 0; r < filas; r++) for (int c = 0; c < cols0; c++)
                if (mask[r, c]) Dot(left + c * pitchX, r);
            return;
        }

        string line = string.Join("  ", text);
        // Splitting is only tried on panels of 16 rows or more, which have room for two 7-row
        // lines.
        if (filas >= 16 && text.Count == 1 && !GlyphsFit(line, span, pitchX, clh))
        {                                                                 // una sola línea que no cabe a ningún tamaño: se parte en dos
            var s2 = Split2(text[0]);
            if (s2.HasValue) text = new List<string> { s2.Value.Item1, s2.Value.Item2 };
        }
        if (filas >= 16 && text.Count > 1)                               // varias líneas: cada una en su mitad del rótulo, a su tamaño y centrada en su hueco
        {
            int half = filas / 2;
            // Each half centres a 7-row glyph: 16 rows gives half 8, so the lines start at rows 0
            // and 8.
            Glyphs(text[0], Math.Max(0, (half - 7) / 2), left, span, pitchX, clh, Dot);
            Glyphs(string.Join("  ", text.Skip(1)), half + Math.Max(0, (filas - half - 7) / 2), left, span, pitchX, clh, Dot);
            return;
        }
        // A single line of 7 rows is centred vertically: 9 rows start at row 1.
        Glyphs(line, Math.Max(0, (filas - 7) / 2), left, span, pitchX, clh, Dot);
    }

    /// <summary>
    /// Each step is columns per glyph and gap limit in pitches; −1 uses the gap measured on the
    /// panel.
    /// </summary>
    static readonly (int, double)[] GlyphSteps = { (5, -1), (5, 1.4), (4, 2), (4, 1.4) };           // primero el tamaño completo con el hueco real; luego se estrechan el hueco y la letra

    // bits de la fila r del glifo; a 4 columnas se funden las dos centrales
    static int GlyphCols(byte[] g, int cols, int r) { return cols == 5 ? g[r] : ((g[r] >> 4 & 1) << 3 | ((g[r] >> 3 | g[r] >> 2) & 1) << 2 | (g[r] >> 1 & 1) << 1 | g[r] & 1); }

    static double GlyphsWidth(List<byte[]> glyphs, int cols, double pitch, double gp)
    {
        double w = 0;
        // A space takes 60% of one letter plus gap. The last glyph adds no gap after it.
        for (int i = 0; i < glyphs.Count; i++) w += glyphs[i].Length == 0 ? ((cols - 1) * pitch + gp) * 0.6
                                            : (cols - 1) * pitch + (i < glyphs.Count - 1 ? gp : 0);
        return w;
    }

    // glifos del texto; lo que no está en la fuente sale como '?'
    static List<byte[]> GlyphsOf(string s) { return Normalize(s).Select(c => Font5x7.TryGetValue(c, out var g) ? g : Font5x7['?']).ToList(); }

    /// <summary>Primer tamaño de GlyphSteps en el que cabe la línea; si no cabe ninguno, el más estrecho.
    /// Devuelve el tamaño además de si cabe.</summary>
    static (int cols, double gap) GlyphFit(List<byte[]> glyphs, double span, double pitch, double gap, out bool fits)
    {
        foreach (var st in GlyphSteps)
        {
            int cols = st.Item1;
            // The gap is never under one pitch and never over the step's limit or the measured
            // gap.
            double gp = st.Item2 < 0 ? gap : Math.Max(pitch * 1.0, Math.Min(gap, pitch * st.Item2));
            if (GlyphsWidth(glyphs, cols, pitch, gp) <= span + 0.5) { fits = true; return (cols, gp); }
        }
        fits = false;
        // When nothing fits, the narrowest step is returned and the caller cuts the text off.
        return (4, Math.Max(pitch * 1.0, Math.Min(gap, pitch * 1.4)));   // el más estrecho
    }

    static bool GlyphsFit(string s, double span, double pitch, double gap)
    {
        bool fits; GlyphFit(GlyphsOf(s), span, pitch, gap, out fits); return fits;
    }

    /// <summary>Parte la línea en dos por el espacio más próximo al centro: "NOMBRE APELLIDOS" la parte en dos</summary>
    static (string, string)? Split2(string s)
    {
        s = s.Trim();
        int best = -1;
        for (int i = 1; i < s.Length - 1; i++)
            if (s[i] == ' ' && (best < 0 || Math.Abs(s.Length - 2 * i) < Math.Abs(s.Length - 2 * best))) best = i;
        // The space nearest the middle wins: "A BB CCC" (length 8) splits at index 4 into "A BB"
        // and "CCC". Text with no inner space gives null.
        return best < 0 ? ((string, string)?)null : (s.Substring(0, best).Trim(), s.Substring(best + 1).Trim());
    }

    /// <summary>Pinta la línea en la rejilla. Si cabe, se centra por sus puntos encendidos de verdad, sin contar
    /// las columnas vacías del primer y del último glifo.</summary>
    static void Glyphs(string s, int row0, double c0, double span, double pitch, double gap, Action<double, int> dot)
    {
        var glyphs = GlyphsOf(s);
        bool fits;
        var fit = GlyphFit(glyphs, span, pitch, gap, out fits);
        int cols = fit.cols; double gp = fit.gap;
        if (!fits) LastFits = false;
        double width = GlyphsWidth(glyphs, cols, pitch, gp);
        // columnas a la izquierda y a la derecha SIN NINGÚN punto en todo el glifo
        int Blank(byte[] g, bool left) { if (g == null || g.Length == 0) return 0;
            for (int i = 0; i < cols; i++) { int k = left ? i : cols - 1 - i;
                for (int r = 0; r < 7; r++) if ((GlyphCols(g, cols, r) >> (cols - 1 - k) & 1) == 1) return i; }
            return 0; }
        byte[] first = glyphs.FirstOrDefault(g => g.Length > 0), last = glyphs.LastOrDefault(g => g.Length > 0);
        double lead = Blank(first, true) * pitch, trail = Blank(last, false) * pitch;
        // When it fits, the text is centred on its lit columns, without the blank edges of the
        // first and last glyph. When it doesn't, it starts at the left edge.
        double x0 = fits ? c0 + (span - (width - lead - trail)) / 2 - lead : c0 + Math.Max(0, (span - width) / 2);
        foreach (var g in glyphs)
        {
            if (g.Length == 0) { x0 += ((cols - 1) * pitch + gp) * 0.6; continue; }
            // A glyph whose last column would pass the span is not drawn, and neither is anything
            // after it.
            if (x0 + (cols - 1) * pitch > c0 + span + 0.5) return;       // lo que ya no cabe no se pinta
            for (int r = 0; r < 7; r++)
            {
                int bits = GlyphCols(g, cols, r);
                for (int k = 0; k < cols; k++) if ((bits >> (cols - 1 - k) & 1) == 1) dot(x0 + k * pitch, row0 + r);
            }
            x0 += (cols - 1) * pitch + gp;
        }
    }

    // mayúsculas sin acentos; la Ñ se conserva
    static string Normalize(string s)
    {
        // Ñ is swapped out before FormD, which would split it into N plus a tilde mark; other
        // accents are then dropped.
        string d = s.ToUpperInvariant().Replace("Ñ", "\x01").Normalize(NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (char c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c == '\x01' ? 'Ñ' : c);
        return sb.ToString();
    }

    /// <summary>Máscara del texto en Arial Bold a la resolución del panel.</summary>
    static void MaskFromFont(bool[,] mask, int rows, int cols, List<string> text)
    {
        using (var b = new Bitmap(cols, rows))
        using (var g = Graphics.FromImage(b))
        {
            g.Clear(Color.Black); g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            if (rows >= 20 && text.Count == 1)                           // una sola línea mucho más ancha que el panel se parte en dos
                using (var f0 = new Font("Arial", rows * 0.85f, FontStyle.Bold, GraphicsUnit.Pixel))
                    if (cols / g.MeasureString(text[0], f0).Width < 0.5f) { var s2 = Split2(text[0]); if (s2.HasValue) text = new List<string> { s2.Value.Item1, s2.Value.Item2 }; }
            // Panels under 20 rows get one line; the others get at most two, each with half the
            // height.
            int lines = Math.Min(text.Count, rows >= 20 ? 2 : 1), fila = rows / lines;
            for (int i = 0; i < lines; i++)
            {
                string t = lines == 1 ? string.Join("  ", text) : i == lines - 1 ? string.Join("  ", text.Skip(i)) : text[i];
                float size = fila * 0.85f;
                var f = new Font("Arial", size, FontStyle.Bold, GraphicsUnit.Pixel);
                var sz = g.MeasureString(t, f);
                // Text wider than 4/3 of the panel is shrunk, but never below 60% of the starting
                // size; the transform then squeezes it sideways.
                if (sz.Width * 0.75f > cols) { float s2 = Math.Max(size * 0.6f, size * cols / (sz.Width * 0.75f)); f.Dispose(); f = new Font("Arial", s2, FontStyle.Bold, GraphicsUnit.Pixel); sz = g.MeasureString(t, f); }
                using (f)
                {
                    float sx = sz.Width > cols ? cols / sz.Width : 1f;
                    var gs = g.Save(); g.TranslateTransform((cols - sz.Width * sx) / 2, i * fila + (fila - sz.Height) / 2); g.ScaleTransform(sx, 1); g.DrawString(t, f, Brushes.White, 0, 0); g.Restore(gs);
                }
            }
            // The mask keeps pixels brighter than half, so only solidly drawn cells light up.
            for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++) mask[r, c] = b.GetPixel(c, r).R > 127;
        }
    }

    // ---------- pizarra verde (cartelpizarra / rótulovia) ----------
    static void RenderPlate(int[] px, int w, int h, List<string> lines)
    {
        var lum = new List<int>();                                       // luminancia de lo claro y opaco: el área del cartel
        int minX = w, maxX = -1, minY = h, maxY = -1;
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            int c = px[y * w + x];
            // Light and opaque pixels mark the plate. Without any, the whole image is used.
            if (Lum(c) > 140 && A(c) >= 128) { lum.Add(Lum(c)); if (x < minX) minX = x; if (x > maxX) maxX = x; if (y < minY) minY = y; if (y > maxY) maxY = y; }
        }
        if (maxX < 0) { minX = 0; maxX = w - 1; minY = 0; maxY = h - 1; }
        int med = Median(lum);
        // Ink is anything darker than 55% of the plate's median luma: a median of 200 gives 110.
        int thr = med * 55 / 100;
        // The outer 12% on each side is left out of ink detection, to skip the frame and edge
        // marks.
        int mx0 = minX + (maxX - minX) * 12 / 100, mx1 = maxX - (maxX - minX) * 12 / 100;
        int iy0 = minY + (maxY - minY) * 4 / 100, iy1 = maxY - (maxY - minY) * 4 / 100;

        // renglones = fileras con tinta oscura en la zona central del cartel
        bool IsInk(int x, int y) { int c = px[y * w + x]; return Lum(c) < thr && A(c) >= 128; }
        var rows = new bool[h];
        for (int y = iy0; y <= iy1; y++) { int n = 0; for (int x = mx0; x <= mx1; x++) if (IsInk(x, y)) n++; rows[y] = n >= 2; }
        // A text row is at least 4 px high and under 60% of the plate's inner height; gaps of 2
        // rows or less are merged.
        var bands = Bands(rows, 2).Where(r => r.Item2 - r.Item1 + 1 >= 4 && r.Item2 - r.Item1 + 1 < (iy1 - iy0) * 6 / 10).ToList();
        var rects = new List<Rectangle>(); var ilum = new List<int>();
        foreach (var b in bands)
        {
            int t = b.Item1, u = b.Item2, l0 = w, l1 = -1;
            for (int y = t; y <= u; y++) for (int x = mx0; x <= mx1; x++) if (IsInk(x, y))
                { if (x < l0) l0 = x; if (x > l1) l1 = x; ilum.Add(px[y * w + x]); }
            if (l1 >= l0) rects.Add(Rectangle.FromLTRB(l0, t, l1 + 1, u + 1));
        }
        // With no text found, one row a quarter of the plate high is placed at its centre.
        if (rects.Count == 0) rects.Add(new Rectangle(mx0, (iy0 + iy1) / 2 - (iy1 - iy0) / 8, mx1 - mx0, (iy1 - iy0) / 4));
        // The ink colour is the mean of the darker half of the ink pixels.
        int ink = ilum.Count > 0 ? Mean(ilum.OrderBy(Lum).Take(Math.Max(1, ilum.Count / 2)).ToList()) : 0x202020;

        // cada renglón se borra con el color del cartel justo encima y debajo de él
        foreach (var b in rects)
        {
            // The box grows 3 px each way so the edges of the old letters are erased too.
            var inflate = Rectangle.Inflate(b, 3, 3);
            var wash = new List<int>();
            for (int x = Math.Max(0, inflate.Left); x < Math.Min(w, inflate.Right); x++)
                foreach (int y in new[] { inflate.Top - 2, inflate.Bottom + 1 })
                    if (y >= 0 && y < h && Lum(px[y * w + x]) > thr) wash.Add(px[y * w + x]);
            int rgb = wash.Count > 0 ? Mean(wash) : (med << 16 | med << 8 | med);
            for (int y = Math.Max(0, inflate.Top); y < Math.Min(h, inflate.Bottom); y++)
                for (int x = Math.Max(0, inflate.Left); x < Math.Min(w, inflate.Right); x++)
                    px[y * w + x] = Rgb(rgb, A(px[y * w + x]));
        }

        var L = lines.Where(l => l.Length > 0).ToList();
        if (L.Count == 0) return;                                       // sin texto: el cartel queda en blanco
        // Example: 3 rows of height 20 with gaps of 10 and one line. The line gets height 20 and
        // is centred in the 80 px the rows took up.
        if (L.Count < rects.Count && rects.Count > 1)                    // menos líneas que renglones: se reparten las líneas en el hueco de todos los renglones
        {
            var sorted = rects.OrderBy(r => r.Top).ToList(); int ty = sorted[0].Top, by = sorted.Max(r => r.Bottom), hMax = sorted.Max(r => r.Height);
            var gs = new List<int>();
            for (int i = 1; i < sorted.Count; i++) gs.Add(Math.Max(0, sorted[i].Top - sorted[i - 1].Bottom));
            int n = L.Count, gap = Math.Max(2, gs.Count > 0 ? Median(gs) : hMax / 2);
            // If the lines overflow that space, their height shrinks, down to 4 px.
            if (n * hMax + (n - 1) * gap > by - ty) hMax = Math.Max(4, (by - ty - (n - 1) * gap) / n);
            int total = n * hMax + (n - 1) * gap, y = (ty + by) / 2 - total / 2;
            int sx0 = sorted.Min(r => r.Left), sx1 = sorted.Max(r => r.Right);
            rects = Enumerable.Range(0, n).Select(i => new Rectangle(sx0, y + i * (hMax + gap), sx1 - sx0, hMax)).ToList();
        }
        var slots = new List<(Rectangle, string)>();
        // Lines beyond the number of rows are joined to the last row with a space.
        for (int i = 0; i < L.Count; i++) if (i < rects.Count) slots.Add((rects[i], L[i])); else slots[slots.Count - 1] = (slots[slots.Count - 1].Item1, slots[slots.Count - 1].Item2 + " " + L[i]);

        using (var b = Write(px, w, h))
        {
            using (var g = Graphics.FromImage(b))
            {
                // cada línea a la altura de su renglón, centrada en el cartel y estrechada si no cabe
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit; g.SmoothingMode = SmoothingMode.AntiAlias;
                // The first of these families installed is used.
                string fam = FontExists("Bahnschrift") ? "Bahnschrift" : (FontExists("Arial Narrow") ? "Arial Narrow" : "Arial");
                using (var ink2 = new SolidBrush(Color.FromArgb(255, Color.FromArgb(ink))))
                {
                    float cx = (mx0 + mx1) / 2f, aw = (mx1 - mx0) * 1.05f;
                    foreach (var z in slots)
                    {
                        var rc = z.Item1; string t = z.Item2;
                        using (var f = new Font(fam, 100, FontStyle.Bold, GraphicsUnit.Pixel))
                        {
                            // The size is scaled so the H's cap height matches the row: a cap of
                            // 72 at 100 px and a row of 18 give em 25.
                            float cap = CapHeight(g, f), em = 100 * rc.Height / Math.Max(1f, cap);
                            var f2 = new Font(fam, em, FontStyle.Bold, GraphicsUnit.Pixel);
                            var sz = g.MeasureString(t, f2, int.MaxValue, StringFormat.GenericTypographic);
                            float cd = 0;                                  // desplazamiento que centra en su renglón la letra encogida
                            // Text over 1/0.7 of the width shrinks, but never below 60%. cd moves
                            // the smaller letter down so it stays centred in its row.
                            if (sz.Width * 0.7f > aw) { float s2 = Math.Max(em * 0.6f, em * aw / (sz.Width * 0.7f)); cd = rc.Height * (1 - s2 / em) / 2; f2.Dispose(); f2 = new Font(fam, s2, FontStyle.Bold, GraphicsUnit.Pixel); sz = g.MeasureString(t, f2, int.MaxValue, StringFormat.GenericTypographic); }
                            using (f2)
                            {
                                // Any width still too big is fitted by squeezing sideways; capY
                                // makes the top of the H sit on the top of the row.
                                float sx = sz.Width > aw ? aw / sz.Width : 1f, capY = CapTop(g, f2);
                                var gs = g.Save();
                                g.TranslateTransform(cx - sz.Width * sx / 2, rc.Top + cd - capY);
                                g.ScaleTransform(sx, 1);
                                g.DrawString(t, f2, ink2, 0, 0, StringFormat.GenericTypographic); g.Restore(gs);
                            }
                        }
                    }
                }
            }
            // The GDI+ painting works on RGB only; alpha is copied back from the original pixels,
            // so transparency is kept.
            var px2 = Read(b);                                          // el color pintado con el alfa del original
            for (int i = 0; i < px.Length; i++) px[i] = Rgb(px2[i], A(px[i]));
        }
    }

    static bool FontExists(string name)
    {
        // GDI+ quietly swaps in a fallback family for a missing font, so the family is checked by
        // name.
        using (var f = new Font(name, 10)) return string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Fila superior y altura de la H con esa fuente, medidas pintándola en blanco sobre negro.</summary>
    static (float Y, float Height) HMetrics(Graphics g0, Font f)
    {
        // The canvas is twice the em plus 4 px, enough for one H.
        int p = (int)Math.Ceiling(f.Size * 2) + 4;
        using (var b = new Bitmap(p, p)) using (var g = Graphics.FromImage(b))
        {
            g.Clear(Color.Black); g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            g.DrawString("H", f, Brushes.White, 0, 0, StringFormat.GenericTypographic);
            int min = -1, max = -1;
            // Each row stops at its first white pixel; min and max give the top and bottom rows of
            // the H.
            for (int y = 0; y < p; y++) for (int x = 0; x < p; x++) if (b.GetPixel(x, y).R > 127) { if (min < 0) min = y; max = y; break; }
            // If nothing is drawn, 70% of the size is used as the cap height.
            return min < 0 ? (0, f.Size * 0.7f) : (min, max - min + 1);
        }
    }
    static float CapHeight(Graphics g, Font f) { return HMetrics(g, f).Height; }
    static float CapTop(Graphics g, Font f) { return HMetrics(g, f).Y; }

    // ---------- fuente 5x7 del rótulo ----------
    static readonly System.Collections.Generic.Dictionary<char, byte[]> Font5x7 = new System.Collections.Generic.Dictionary<char, byte[]> {
        [' '] = Array.Empty<byte>(),
        ['A'] = B("01110,10001,10001,11111,10001,10001,10001"),
        ['B'] = B("11110,10001,10001,11110,10001,10001,11110"),
        ['C'] = B("01110,10001,10000,10000,10000,10001,01110"),
        ['D'] = B("11110,10001,10001,10001,10001,10001,11110"),
        ['E'] = B("11111,10000,10000,11110,10000,10000,11111"),
        ['F'] = B("11111,10000,10000,11110,10000,10000,10000"),
        ['G'] = B("01110,10001,10000,10111,10001,10001,01111"),
        ['H'] = B("10001,10001,10001,11111,10001,10001,10001"),
        ['I'] = B("01110,00100,00100,00100,00100,00100,01110"),
        ['J'] = B("00111,00010,00010,00010,00010,10010,01100"),
        ['K'] = B("10001,10010,10100,11000,10100,10010,10001"),
        ['L'] = B("10000,10000,10000,10000,10000,10000,11111"),
        ['M'] = B("10001,11011,10101,10101,10001,10001,10001"),
        ['N'] = B("10001,10001,11001,10101,10011,10001,10001"),
        ['O'] = B("01110,10001,10001,10001,10001,10001,01110"),
        ['P'] = B("11110,10001,10001,11110,10000,10000,10000"),
        ['Q'] = B("01110,10001,10001,10001,10101,10010,01101"),
        ['R'] = B("11110,10001,10001,11110,10100,10010,10001"),
        ['S'] = B("01111,10000,10000,01110,00001,00001,11110"),
        ['T'] = B("11111,00100,00100,00100,00100,00100,00100"),
        ['U'] = B("10001,10001,10001,10001,10001,10001,01110"),
        ['V'] = B("10001,10001,10001,10001,10001,01010,00100"),
        ['W'] = B("10001,10001,10001,10101,10101,10101,01010"),
        ['X'] = B("10001,10001,01010,00100,01010,10001,10001"),
        ['Y'] = B("10001,10001,10001,01010,00100,00100,00100"),
        ['Z'] = B("11111,00001,00010,00100,01000,10000,11111"),
        ['Ñ'] = B("01110,00000,10001,11001,10101,10011,10001"),
        ['Ç'] = B("01110,10001,10000,10000,10001,01110,00100"),
        ['0'] = B("01110,10001,10011,10101,11001,10001,01110"),
        ['1'] = B("00100,01100,00100,00100,00100,00100,01110"),
        ['2'] = B("01110,10001,00001,00010,00100,01000,11111"),
        ['3'] = B("11111,00010,00100,00010,00001,10001,01110"),
        ['4'] = B("00010,00110,01010,10010,11111,00010,00010"),
        ['5'] = B("11111,10000,11110,00001,00001,10001,01110"),
        ['6'] = B("00110,01000,10000,11110,10001,10001,01110"),
        ['7'] = B("11111,00001,00010,00100,01000,01000,01000"),
        ['8'] = B("01110,10001,10001,01110,10001,10001,01110"),
        ['9'] = B("01110,10001,10001,01111,00001,00010,01100"),
        ['-'] = B("00000,00000,00000,11111,00000,00000,00000"),
        ['.'] = B("00000,00000,00000,00000,00000,01100,01100"),
        [','] = B("00000,00000,00000,00000,01100,00100,01000"),
        ['/'] = B("00000,00001,00010,00100,01000,10000,00000"),
        ['\''] = B("01100,00100,01000,00000,00000,00000,00000"),
        ['('] = B("00010,00100,01000,01000,01000,00100,00010"),
        [')'] = B("01000,00100,00010,00010,00010,00100,01000"),
        [':'] = B("00000,01100,01100,00000,01100,01100,00000"),
        ['?'] = B("01110,10001,00001,00010,00100,00000,00100"),
        ['!'] = B("00100,00100,00100,00100,00100,00000,00100"),
        ['+'] = B("00000,00100,00100,11111,00100,00100,00000"),
        ['&'] = B("01100,10010,10100,01000,10101,10010,01101"),
    };
    /// <summary>
    /// Each glyph is 7 rows of 5 bits, with the leftmost column as bit 4.
    /// </summary>
    static byte[] B(string s) { return s.Split(',').Select(r => Convert.ToByte(r, 2)).ToArray(); }
}
