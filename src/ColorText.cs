namespace SelectOR
{
    /// <summary>
    /// Texto con emoji: los emoji que LineIcons sabe dibujar salen como pictograma (del alto de la
    /// fuente); el resto es texto normal de TextRenderer. Sin pictogramas en la cadena, es TextRenderer tal cual.
    /// </summary>
    public static class ColorText
    {
        const TextFormatFlags Plain = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        // Trozos de la cadena: texto o un emoji con pictograma (con sus selectores y uniones ZWJ).
        static List<(string S, bool Icon)> Runs(string s)
        {
            var r = new List<(string, bool)>();
            int i = 0, t = 0;
            while (i < s.Length)
            {
                int j = i + (char.IsHighSurrogate(s[i]) && i + 1 < s.Length ? 2 : 1);
                while (j < s.Length && (s[j] == '\uFE0F' || s[j] == '\uFE0E' || (s[j] == '\u200D' && j + 1 < s.Length)))
                    j += s[j] == '\u200D' ? (char.IsHighSurrogate(s[j + 1]) && j + 2 < s.Length ? 3 : 2) : 1;
                if (s[i] >= '\u2000' && LineIcons.Has(s.Substring(i, j - i)))
                {
                    if (i > t) r.Add((s.Substring(t, i - t), false));
                    r.Add((s.Substring(i, j - i), true));
                    t = j;
                }
                i = j;
            }
            if (t < s.Length) r.Add((s.Substring(t), false));
            return r;
        }

        static bool HasIcon(List<(string S, bool Icon)> runs) => runs.Exists(x => x.Icon);

        static int RunW(IDeviceContext dc, string s, Font f) =>
            dc == null ? TextRenderer.MeasureText(s, f, Size.Empty, Plain).Width : TextRenderer.MeasureText(dc, s, f, Size.Empty, Plain).Width;

        static int Width(IDeviceContext dc, List<(string S, bool Icon)> runs, Font f)
        {
            int w = 0;
            foreach (var (s, icon) in runs) w += icon ? f.Height : RunW(dc, s, f);
            return w;
        }

        public static void Text(IDeviceContext dc, string s, Font f, Rectangle r, Color c, TextFormatFlags fl = TextFormatFlags.NoPrefix)
        {
            if (string.IsNullOrEmpty(s)) return;
            var runs = Runs(s);
            if (!HasIcon(runs) || !(dc is Graphics g)) { TextRenderer.DrawText(dc, s, f, r, c, fl); return; }
            // Con pictogramas: una sola línea, alineada a mano.
            int ih = f.Height, w = Width(dc, runs, f);
            int x = (fl & TextFormatFlags.HorizontalCenter) != 0 ? r.X + (r.Width - w) / 2 : (fl & TextFormatFlags.Right) != 0 ? r.Right - w : r.X;
            int y = (fl & TextFormatFlags.VerticalCenter) != 0 ? r.Y + (r.Height - ih) / 2 : (fl & TextFormatFlags.Bottom) != 0 ? r.Bottom - ih : r.Y;
            x = Math.Max(r.X, x);
            var keep = (fl & (TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix)) | Plain | TextFormatFlags.SingleLine;
            foreach (var (run, icon) in runs)
            {
                if (x >= r.Right) break;
                if (icon) { LineIcons.Draw(g, run, new RectangleF(x, y, ih, ih)); x += ih; continue; }
                int rw = RunW(dc, run, f);
                TextRenderer.DrawText(dc, run, f, new Rectangle(x, y, Math.Min(rw + 1, r.Right - x), ih), c, keep);
                x += rw;
            }
        }

        public static void Text(IDeviceContext dc, string s, Font f, Point p, Color c, TextFormatFlags fl = TextFormatFlags.NoPrefix)
        {
            if (string.IsNullOrEmpty(s)) return;
            if (!HasIcon(Runs(s))) TextRenderer.DrawText(dc, s, f, p, c, fl);
            else Text(dc, s, f, new Rectangle(p.X, p.Y, LineWidth(s, f) + 1, f.Height), c, fl);
        }

        /// <summary>Tamaño del texto en maxW de ancho (con saltos de línea si no hay pictogramas).</summary>
        public static Size Measure(IDeviceContext g, string s, Font f, int maxW)
        {
            if (string.IsNullOrEmpty(s)) return Size.Empty;
            var runs = Runs(s);
            if (!HasIcon(runs)) return TextRenderer.MeasureText(g, s, f, new Size(maxW, int.MaxValue), Plain | TextFormatFlags.WordBreak);
            return new Size(Math.Min(maxW, Width(g, runs, f)), f.Height);
        }

        public static void Draw(IDeviceContext g, string s, Font f, Rectangle r, Color c, bool center, bool wrap) =>
            Text(g, s, f, r, c, Plain | (center ? TextFormatFlags.HorizontalCenter : 0) | (wrap ? TextFormatFlags.WordBreak : 0));

        /// <summary>Ancho en una línea, pictogramas incluidos.</summary>
        public static int LineWidth(string s, Font f) => string.IsNullOrEmpty(s) ? 0 : Width(null, Runs(s), f);
    }
}
