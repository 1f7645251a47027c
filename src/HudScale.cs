using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SelectOR
{
    /// <summary>
    /// Central UI scale factor. Fixed geometry is multiplied through this;
    /// at 100% everything is returned unchanged.
    /// </summary>
    public static class HudScale
    {
        /// <summary>User-facing steps, 100%..200%.</summary>
        public static readonly int[] Choices = { 100, 125, 150, 175, 200 };

        static float _f = 1f;

        /// <summary>Effective multiplier.</summary>
        public static float F => _f;

        /// <summary>Invoked after F changes.</summary>
        public static event Action Changed;

        /// <summary>Sets the scale from a percent, clamped to 100..200%.</summary>
        public static void Set(int percent)
        {
            // For example, 80 clamps to 1.0 and 250 to 2.0. A value between the Choices steps,
            // such as 130, is accepted as 1.3.
            float f = Math.Max(1f, Math.Min(2f, percent / 100f));
            // A change below 0.001 leaves the scale alone and raises no Changed event, so
            // repeating the same percent never makes windows re-layout.
            if (Math.Abs(f - _f) < 0.001f) return;
            _f = f;
            // Any exception from a subscriber is swallowed, and the remaining subscribers in the
            // chain after it are skipped.
            try { Changed?.Invoke(); } catch { }
        }

        // Thin wrappers: centralize the rounding so call sites stay one token.
        public static int Up(int v) => _f == 1f ? v : (int)Math.Round(v * _f);
        /// <summary>
        /// At 1.0 the input is returned as it is, so unscaled layouts keep their exact values
        /// without any rounding drift.
        /// </summary>
        public static Size Up(Size s) => _f == 1f ? s : new Size(Up(s.Width), Up(s.Height));
        // Outer extents: floor left/top, ceil right/bottom so the scaled rectangle
        // always covers the scaled edges.
        public static Rectangle Up(Rectangle r) => _f == 1f ? r : Rectangle.FromLTRB(
            (int)Math.Floor(r.Left * _f), (int)Math.Floor(r.Top * _f),
            (int)Math.Ceiling(r.Right * _f), (int)Math.Ceiling(r.Bottom * _f));
        public static int Down(int v) => _f == 1f ? v : (int)Math.Round(v / _f);
        /// <summary>
        /// Floor keeps a point just inside a scaled edge inside the base rectangle. At 1.5, X = 149
        /// maps to 99, where Round would give 99 and X = 150 maps to 100.
        /// </summary>
        public static Point Down(Point p) => _f == 1f ? p : new Point((int)Math.Floor(p.X / _f), (int)Math.Floor(p.Y / _f));
        /// <summary>Mouse coords mapped back into base space (Floor, so a scaled control
        /// edge still hit-tests exactly).</summary>
        public static MouseEventArgs Down(MouseEventArgs e) => _f == 1f ? e
            : new MouseEventArgs(e.Button, e.Clicks, (int)Math.Floor(e.X / _f), (int)Math.Floor(e.Y / _f), e.Delta);

        /// <summary>One-line scale transform for a whole drawing body.</summary>
        public static void Begin(Graphics g)
        {
            // Nothing is applied at 1.0, which leaves the Text overloads on their plain
            // TextRenderer path.
            if (_f != 1f)
                g.ScaleTransform(_f, _f);
        }

        /// <summary>GDI text while a <see cref="Begin"/> transform is active: the bounds are
        /// mapped to device space and the font is scaled, so glyphs render sharp. Without a
        /// scaling transform this draws exactly as plain TextRenderer does.</summary>
        public static void Text(IDeviceContext dc, string text, Font font, Rectangle bounds,
                                Color fore, TextFormatFlags flags)
        {
            var g = dc as Graphics;
            if (g == null || !Scaled(g, out float sx, out _))
            {
                TextRenderer.DrawText(dc, text, font, bounds, fore, flags);
                return;
            }
            // Device bounds are computed before the reset, because they depend on the transform
            // that ResetTransform removes.
            var db = ToDevice(g, bounds);
            var st = g.Save();
            try
            {
                // With the transform cleared, the text is drawn at device size using a font
                // enlarged by sx; this lets GDI rasterize the glyphs at full resolution instead of
                // stretching them.
                g.ResetTransform();
                using (var f = new Font(font.FontFamily, font.Size * sx, font.Style, font.Unit))
                    // Bounds are already in device space; don't apply a translation again.
                    TextRenderer.DrawText(g, text, f, db, fore, flags & ~TextFormatFlags.PreserveGraphicsTranslateTransform);
            }
            finally { g.Restore(st); }
        }

        /// <summary>Default flags: centered horizontally and vertically.</summary>
        public static void Text(IDeviceContext dc, string text, Font font, Rectangle bounds, Color fore)
            => Text(dc, text, font, bounds, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        // Point overload (no bounds = no wrapping).
        public static void Text(IDeviceContext dc, string text, Font font, Point pt, Color fore, TextFormatFlags flags)
        {
            var g = dc as Graphics;
            if (g == null || !Scaled(g, out float sx, out _))
            {
                TextRenderer.DrawText(dc, text, font, pt, fore, flags);
                return;
            }
            // An empty rectangle transforms only the top-left corner, and that corner is the
            // anchor.
            var p = ToDevice(g, new Rectangle(pt, Size.Empty)).Location;   // anchor only
            var st = g.Save();
            try
            {
                g.ResetTransform();
                using (var f = new Font(font.FontFamily, font.Size * sx, font.Style, font.Unit))
                    TextRenderer.DrawText(g, text, f, p, fore, flags & ~TextFormatFlags.PreserveGraphicsTranslateTransform);
            }
            finally { g.Restore(st); }
        }

        public static void Text(IDeviceContext dc, string text, Font font, Point pt, Color fore)
            => Text(dc, text, font, pt, fore, TextFormatFlags.Default);

        // Background variant: fill the rect in the current transform, then draw the text on top.
        public static void Text(IDeviceContext dc, string text, Font font, Rectangle bounds,
                                Color fore, Color back, TextFormatFlags flags)
        {
            var g = dc as Graphics;
            if (g == null || !Scaled(g, out _, out _))
            {
                TextRenderer.DrawText(dc, text, font, bounds, fore, back, flags);
                return;
            }
            using (var bg = new SolidBrush(back))
                g.FillRectangle(bg, bounds);
            // The background is already filled in the caller's scaled space, so this call draws
            // the text only and takes the scaled branch again.
            Text(dc, text, font, bounds, fore, flags);
        }

        // Device-unit scale (length of each basis vector) + whether the matrix scales at all.
        static bool Scaled(Graphics g, out float sx, out float sy)
        {
            sx = sy = 1f;
            try
            {
                using (var m = g.Transform)
                {
                    var e = m.Elements;
                    sx = (float)Math.Sqrt(e[0] * e[0] + e[1] * e[1]);
                    sy = (float)Math.Sqrt(e[2] * e[2] + e[3] * e[3]);
                    // Only the length of each basis vector is compared with 1, so a pure
                    // translation or a rotation without scaling counts as unscaled and falls back
                    // to plain TextRenderer output.
                    return Math.Abs(sx - 1f) > 1e-3f || Math.Abs(sy - 1f) > 1e-3f;
                }
            }
            catch { return false; }
        }

        static Rectangle ToDevice(Graphics g, Rectangle r)
        {
            using (var m = g.Transform)
            {
                var pts = new[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Bottom) };
                m.TransformPoints(pts);
                // Only the two corners are mapped, so the rectangle stays axis-aligned; under a
                // rotation the result is just the box between those corners.
                return Rectangle.FromLTRB((int)Math.Round(pts[0].X), (int)Math.Round(pts[0].Y),
                                          (int)Math.Round(pts[1].X), (int)Math.Round(pts[1].Y));
            }
        }
    }
}
