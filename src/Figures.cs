/*
 * Draws small generated graphics for the interface: a theme-scaled emoji font, the logo ring,
 * train silhouettes built from rectangles and ellipses, and scaled-down composition images. The
 * silhouettes are cached per kind and height and shared between callers. The other methods return
 * new objects each call, which their callers own.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace SelectOR
{
    /// <summary>
    /// Each call makes a new Font, sized by the theme's two scale factors: size 10 with UiScale
    /// 1.25 and DpiComp 1 gives 12.5.
    /// </summary>
    public static class EmojiPicker
    {
        /// <summary>Fuente de emoji del sistema (Windows: Segoe UI Emoji; en otros, la que la sustituya).</summary>
        public static Font EmojiFont(float size) => new Font("Segoe UI Emoji", size * Theme.UiScale * Theme.DpiComp);
    }

    public static class SelectorLogo
    {
        /// <summary>Aro del logotipo: anillo verde abierto arriba a la derecha, con un punto en el hueco.</summary>
        public static void DrawRing(Graphics g, Rectangle r)
        {
            // The caller's smoothing mode is saved here and put back at the end, so the shared
            // Graphics is left as it was found.
            var sm = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
            // The stroke is 14% of the width, and the arc rectangle is inset by half a stroke so
            // the pen stays inside r: for a width of 100, w is 14 and rr is inset by 7 on each
            // side.
            float w = r.Width * 0.14f;
            var rr = RectangleF.Inflate(r, -w / 2, -w / 2);
            // GDI+ angles run clockwise from the x axis, so sweeping 300° from -30° ends at -90°.
            // This leaves a 60° gap at the upper right.
            using (var p = new Pen(Theme.Accent, w) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(p, rr, -30, 300);
            // -60° is the middle of that gap, so the dot sits on the ring's path inside the
            // opening.
            double a = -60 * Math.PI / 180;
            float cx = rr.X + rr.Width / 2 * (1 + (float)Math.Cos(a)), cy = rr.Y + rr.Height / 2 * (1 + (float)Math.Sin(a));
            using (var b = new SolidBrush(Theme.AccentHi)) g.FillEllipse(b, cx - w * 0.7f, cy - w * 0.7f, w * 1.4f, w * 1.4f);
            using (var b = new SolidBrush(Color.FromArgb(60, Theme.AccentHi))) g.FillEllipse(b, RectangleF.Inflate(rr, -w * 1.6f, -w * 1.6f));
            g.SmoothingMode = sm;
        }
    }

    /// <summary>Siluetas genéricas de tren por familia ("pax", "freight" u otra), cacheadas por tamaño.</summary>
    public static class TrainFigures
    {
        /// <summary>
        /// Keyed by kind and clamped height. Entries are never removed, and the same Bitmap is
        /// handed to every caller.
        /// </summary>
        static readonly Dictionary<(string, int), Bitmap> _cache = new Dictionary<(string, int), Bitmap>();

        /// <summary>Locomotora y dos vehículos, de alto 'size'. El bitmap es de la caché: no se libera.</summary>
        public static Bitmap For(string kind, int size)
        {
            // The minimum of 8 keeps the divided sizes usable: at 8, top is 1, bh is 4 and the
            // wheel radius is 2.
            size = Math.Max(8, size);
            lock (_cache)
            {
                if (_cache.TryGetValue((kind, size), out var bmp)) return bmp;
                bool pax = kind == "pax", freight = kind == "freight";
                // Three vehicles of twice the height in width, with two 2-pixel gaps: for size 20,
                // car is 40 and wid is 3·40+4 = 124.
                int h = size, car = size * 2, wid = car * 3 + 4;
                bmp = new Bitmap(wid, h, PixelFormat.Format32bppPArgb);
                using (var g = Graphics.FromImage(bmp))
                using (var body = new SolidBrush(pax ? Color.FromArgb(150, 170, 190) : freight ? Color.FromArgb(176, 140, 100) : Color.FromArgb(150, 156, 162)))
                using (var dark = new SolidBrush(Color.FromArgb(40, 44, 48)))
                using (var win = new SolidBrush(Color.FromArgb(200, 220, 235)))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    int top = h / 5, bh = h * 3 / 5, wr = Math.Max(2, h / 8);
                    for (int k = 0; k < 3; k++)
                    {
                        var r = new Rectangle(k * (car + 2), top, car, bh);
                        using (var p = Theme.Round(r, Math.Max(1, h / 10))) g.FillPath(body, p);
                        // The first vehicle gets a single cab window. Later ones get a row of
                        // windows for "pax", dark vertical slats for "freight", and nothing for
                        // any other kind.
                        if (k == 0) g.FillRectangle(win, r.X + car / 8, r.Y + bh / 5, car / 5, bh / 3);
                        else if (pax) for (int x = r.X + car / 8; x + car / 8 < r.Right - car / 10; x += car / 5) g.FillRectangle(win, x, r.Y + bh / 5, car / 8, bh / 3);
                        else if (freight) for (int x = r.X + car / 6; x < r.Right - 2; x += car / 6) g.FillRectangle(dark, x, r.Y + 2, 1, bh - 4);
                        // One wheel sits a sixth of a car in from each end, its bottom one pixel
                        // above the image edge.
                        g.FillEllipse(dark, r.X + car / 6 - wr, h - 2 * wr - 1, 2 * wr, 2 * wr);
                        g.FillEllipse(dark, r.Right - car / 6 - wr, h - 2 * wr - 1, 2 * wr, 2 * wr);
                    }
                }
                return _cache[(kind, size)] = bmp;
            }
        }
    }

    public static class VehicleThumbs
    {
        /// <summary>Lee la imagen de la composición y la reduce a 'h' de alto (y a maxW de ancho si maxW > 0). Bitmap nuevo.</summary>
        public static Bitmap Decode(string file, int h, int maxW)
        {
            // The file is read into memory first, so the Bitmap decodes from a MemoryStream rather
            // than from the file on disk.
            using (var src = new Bitmap(new MemoryStream(File.ReadAllBytes(file))))
            {
                // Width follows the aspect ratio, with Max guarding against zero. For a 300×100
                // image at h 50, w is 150. With maxW 100 it is clamped to width 100, and h becomes
                // 50·100/150 = 33.
                int w = Math.Max(1, src.Width * h / Math.Max(1, src.Height));
                if (maxW > 0 && w > maxW) { h = Math.Max(1, h * maxW / w); w = maxW; }
                var b = new Bitmap(w, Math.Max(1, h), PixelFormat.Format32bppPArgb);
                using (var g = Graphics.FromImage(b)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.HighQuality; g.DrawImage(src, new Rectangle(0, 0, w, b.Height)); }
                return b;
            }
        }
    }
}
