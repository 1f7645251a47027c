/*
 * Custom-painted widgets for the settings dialog: a scrolling list of cards with clickable pills,
 * a percentage slider, a before/after capture preview and a cloud texture picker. Each widget
 * clears and redraws itself completely in OnPaint, using Theme colours and fonts and ColorText for
 * text, and repaints on hover changes. RowsView rebuilds its pill hit list during every paint, so
 * hover and clicks are resolved against the last painted layout. The slider and the picker report
 * user changes through events. Values set from code go through the slider's silent Value or the
 * notifying Set and Pick. The picker loads thumbnails on demand, caches them by path and raises
 * NeedImage for visible tiles that have no image.
 */
namespace SelectOR;

using System.Drawing.Drawing2D;
using System.Windows.Forms;

public sealed partial class SelectorSettingsDialog : Form
{
    /// <summary>Lista desplazable de tarjetas: título, subtítulo, lámpara opcional, barra de valor
    /// opcional y pills alineados a la derecha que se pueden pulsar.</summary>
    public sealed partial class RowsView : Control
    {
        /// <summary>
        /// One card's data, read on every paint. HasBar, Live and Centered together choose between
        /// text only, an empty bar and a filled bar with its caption. Chips are drawn right to left
        /// and reported back by index through ChipClick.
        /// </summary>
        public sealed class Row
        {
            public object Tag;
            public string Title;
            public string Sub;
            public bool HasBar;   // false: sin barra de valor
            public bool Centered; // relleno desde el centro, sin porcentaje
            public bool Lamp;     // lámpara encendida/apagada delante del título
            public bool Live;     // true: relleno de barra y cifra; false: solo texto
            public bool On;
            public float Value; // 0..1 (o -1..1 si Centered)
            public string[] Chips = Array.Empty<string>();
        }
        /// <summary>
        /// Paint also rebuilds _hits in the order the pills are drawn, and OnMouseMove, OnMouseUp
        /// and the hover highlight all index into that list.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Cleared before any early return, so an empty list leaves no clickable pills from the
            // previous layout.
            _hits.Clear();
            using Font title = Theme.Font(9.5f, FontStyle.Bold), sub = Theme.Font(8.25f), beh = Theme.Font(8.5f, FontStyle.Bold);
            if (Rows.Count == 0 && Empty != null)
            {
                ColorText.Text(g, Empty, sub, new Rectangle(4, 6, Width - 8, 60), Theme.Subtle, TextFormatFlags.Left | TextFormatFlags.WordBreak);
                return;
            }
            // Clamps the wheel-adjusted offset here, because OnMouseWheel changes _scroll without
            // limits. When the content is shorter than the control the upper bound goes negative
            // and Math.Max pins the offset to 0.
            _scroll = Math.Max(0, Math.Min(_scroll, Rows.Count * (RowH + 6) - 6 - Height));
            int y = -_scroll;
            // Varilla de desplazamiento proporcional al tamaño de la lista.
            int contentH = Rows.Count * (RowH + 6) - 6;
            bool scrolls = contentH > Height;
            int rowW = Width - 1 - (scrolls ? Theme.Px(10d) : 0);
            if (scrolls)
            {
                Rectangle track = new(Width - Theme.Px(5d), 0, Theme.Px(4d), Height);
                // The thumb length is proportional to the visible fraction, with a minimum size.
                // Example: Height 300 and contentH 600 give 300*300/600 = 150 px, and at _scroll
                // 150 the top is (300-150)*150/300 = 75. The long cast keeps the product from
                // overflowing.
                int th = Math.Max(Theme.Px(24d), Height * Height / contentH);
                int ty = (int)((long)(Height - th) * _scroll / Math.Max(1, contentH - Height));
                using (GraphicsPath tp = Theme.Round(track, 2)) using (SolidBrush tb = new(Theme.Surface)) g.FillPath(tb, tp);
                using (GraphicsPath tp2 = Theme.Round(new Rectangle(track.X, ty, track.Width, th), 2)) using (SolidBrush tb2 = new(Theme.Subtle)) g.FillPath(tb2, tp2);
            }
            // Columna única: todos los textos y barras terminan donde empiezan los pills más anchos.
            int maxChips = 0;
            // Each pill counts text width plus 16 px padding plus a 6 px gap. The widest row sets
            // maxChips, and every row's bar and text limit is measured from it, so bars line up in
            // one column even when rows have fewer pills.
            foreach (Row r in Rows) { int cw = 0; foreach (string ch in r.Chips) cw += TextRenderer.MeasureText(ch, beh).Width + 16 + 6; maxChips = Math.Max(maxChips, cw); }
            foreach (Row row in Rows)
            {
                Rectangle rc = new(0, y, rowW, RowH);
                y += RowH + 6;
                // y has already moved on, so skipping an off-screen card keeps later cards at the
                // right position. Skipped cards add no hits, which leaves their pills unclickable
                // while hidden.
                if (rc.Bottom < 0 || rc.Top > Height) continue;
                using (GraphicsPath ph = Theme.Round(rc, 9)) using (SolidBrush sb = new(Theme.Surface)) g.FillPath(sb, ph);
                // pills alineados a la derecha
                int rightX = rc.Right - 10;
                // Walks pills from last to first so the last chip sits at the far right. The
                // stored index i still matches the chip's position in Chips.
                for (int i = row.Chips.Length - 1; i >= 0; i--)
                {
                    int cw = TextRenderer.MeasureText(row.Chips[i], beh).Width + 16;
                    Rectangle cr = new(rightX - cw, rc.Y + (RowH - 28) / 2, cw, 28);
                    // The count of hits added so far is this pill's index in _hits, which matches
                    // _hover from the previous paint as long as the layout has not changed.
                    bool active = _hits.Count == _hover; // realce del pill bajo el ratón
                    using (GraphicsPath ph = Theme.Round(cr, 7)) using (SolidBrush sb = new(active ? Theme.SurfaceHi : Theme.Surface2)) g.FillPath(sb, ph);
                    ColorText.Text(g, row.Chips[i], beh, cr, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    _hits.Add((cr, row, i));
                    rightX = cr.Left - 6;
                }
                int left = rc.X + 12;
                if (row.Lamp)
                {
                    Rectangle lamp = new(left, rc.Y + (RowH - 14) / 2, 14, 14);
                    // Not live draws a dim lamp regardless of On. When live, On chooses the bright
                    // accent and off chooses a grey.
                    using (SolidBrush sb = new(!row.Live ? Theme.Surface2 : row.On ? Theme.AccentHi : Color.FromArgb(70, 76, 82)))
                        g.FillEllipse(sb, lamp);
                    left += 24;
                }
                var rightEdge = rc.Right - 10 - maxChips;
                // The bar takes 108 px before rightEdge: it starts at rightEdge-102 and is 94
                // wide, leaving 8 px on its right. Rows without a bar let their text run to their
                // own leftmost pill.
                int rightLimit = row.HasBar ? rightEdge - 108 : rightX; // con barra: reservar su sitio; sin barra: hasta los pills de la fila
                // Text is never narrower than 60 px, even if it then overlaps the pills.
                // EndEllipsis trims longer titles.
                int textW = Math.Max(60, rightLimit - left - 6);
                ColorText.Text(g, row.Title, title, new Rectangle(left, rc.Y + 5, textW, 20), Theme.Text, TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                // A bar row that is not live shows its subtitle in a warm tone. All other rows use
                // the subtle colour.
                ColorText.Text(g, row.Sub ?? "", sub, new Rectangle(left, rc.Y + 25, textW, 18), row.Live || !row.HasBar ? Theme.Subtle : Color.FromArgb(200, 150, 120), TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                if (!row.HasBar) continue;
                // barra de valor con la cifra debajo
                Rectangle bar = new(rightEdge - 102, rc.Y + (RowH - 12) / 2 - 3, 94, 12);
                using (GraphicsPath ph = Theme.Round(bar, 6)) using (SolidBrush sb = new(Theme.Surface2)) g.FillPath(sb, ph);
                if (row.Live)
                {
                    Rectangle fill;
                    if (row.Centered)
                    {
                        // Centered fill grows from the middle. bar.Width/2 is 47, so Value 0.5
                        // gives half 23 and fills cx..cx+23, while -0.5 fills cx-23..cx. A minimum
                        // of 3 px keeps zero visible.
                        int cx = bar.X + bar.Width / 2, half = (int)(bar.Width / 2 * Math.Abs(row.Value));
                        fill = row.Value >= 0 ? new Rectangle(cx, bar.Y, Math.Max(3, half), bar.Height) : new Rectangle(cx - half, bar.Y, Math.Max(3, half), bar.Height);
                    }
                    else fill = new Rectangle(bar.X, bar.Y, Math.Max(4, (int)(bar.Width * row.Value)), bar.Height);
                    using (GraphicsPath ph = Theme.Round(fill, 6)) using (SolidBrush sb = new(Theme.Accent)) g.FillPath(sb, ph);
                    string tag = row.Tag as string;
                    // The brake name comes from the row tag first. Otherwise it comes from the
                    // Brake of CabNow's result, and plain "freno" is used when there is no
                    // callback or no cab.
                    string what = tag == "THROTTLE_DYNAMIC" ? I18n.T("freno dinámico") : tag == "THROTTLE_TRAIN" ? I18n.T("freno de tren")
                        : CabNow?.Invoke()?.Brake == "DYNAMIC_BRAKE" ? I18n.T("freno dinámico") : CabNow?.Invoke() != null ? I18n.T("freno de tren") : I18n.T("freno");
                    // For combined axes, positive values read as throttle, negative as the brake
                    // named above, and zero as rest. Example: -0.3 gives what + " 30%". Centered
                    // rows show direction only past ±0.5. Any other row shows a rounded
                    // percentage.
                    string vt = Joy.Combined(tag) ? (row.Value > 0 ? I18n.T("regulador") + " " + (int)Math.Round(row.Value * 100) + "%" : row.Value < 0 ? what + " " + (int)Math.Round(-row.Value * 100) + "%" : I18n.T("en reposo"))
                        : row.Centered ? (row.Value > 0.5f ? I18n.T("adelante") : row.Value < -0.5f ? I18n.T("atrás") : I18n.T("neutro")) : ((int)Math.Round(row.Value * 100)) + "%";
                    var tagFont = Theme.Font(7.5f, FontStyle.Bold);
                    try { ColorText.Text(g, vt, tagFont, new Rectangle(bar.X, bar.Bottom + 1, bar.Width, 14), Theme.Subtle, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding); }
                    finally { tagFont?.Dispose(); }
                }
            }
        }
        // Un hit por pill (no por tarjeta); el chip es el índice del pill en la fila.
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Invalidates only when the hovered pill changes, so plain movement over the same pill
            // does not repaint.
            int idx = HitAt(e.Location);
            if (idx != _hover) { _hover = idx; Invalidate(); }
            Cursor = idx >= 0 ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }
        int HitAt(Point p)
        {
            for (int i = 0; i < _hits.Count; i++) if (_hits[i].R.Contains(p)) return i;
            return -1;
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left-button release over a pill counts as a click. Releasing anywhere else
            // does nothing.
            if (e.Button != MouseButtons.Left) return;
            int i = HitAt(e.Location);
            if (i >= 0) ChipClick?.Invoke(_hits[i].Row, _hits[i].Chip);
        }
        /// <summary>
        /// One notch scrolls one card plus its 6 px gap. The value may go out of range until the
        /// next paint clamps it.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { _scroll -= Math.Sign(e.Delta) * (RowH + 6); Invalidate(); base.OnMouseWheel(e); }
        // Busca la fila por su Tag y lanza el clic del pill indicado.
        public void Click(object tag, int chip)
        {
            // Equals matches tags by value and handles a null tag. If no row matches, no event is
            // raised.
            Row row = Rows.FirstOrDefault(x => Equals(x.Tag, tag));
            if (row != null) ChipClick?.Invoke(row, chip);
        }
    }

    /// <summary>
    /// Deslizador dibujado a mano: etiqueta a la izquierda, cifra en porcentaje a la derecha y
    /// pista con tirador. Se arrastra con el ratón o se ajusta con la rueda.
    /// </summary>
    public sealed class GfxSlider : Control
    {
        public string Label;
        public double Min;
        public double Max;
        /// <summary>
        /// With Signed the fill starts at the track centre and positive figures get a "+". The
        /// figure is the value times 200 instead of 100, so 0.25 shows "+50".
        /// </summary>
        public bool Signed; // relleno desde el centro, cifra con signo
        double _v;
        bool _drag;
        public event Action ValueChanged;
        /// <summary>
        /// Setting Value clamps to [Min, Max] and repaints but does not raise ValueChanged. Changes
        /// below 1e-9 are ignored.
        /// </summary>
        public double Value
        {
            get => _v;
            set
            {
                double c = Math.Max(Min, Math.Min(Max, value));
                if (Math.Abs(c - _v) < 1e-9) return;
                _v = c;
                Invalidate();
            }
        }
        public GfxSlider() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); BackColor = Theme.Bg; Cursor = Cursors.Hand; }
        /// <summary>
        /// The track runs along the bottom with 8 px side margins, which leaves room above for the
        /// label and figure and space for the thumb's radius at each end.
        /// </summary>
        Rectangle Track => new(Theme.Px(8d), Height - Theme.Px(18d), Width - Theme.Px(16d), Theme.Px(6d));
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using Font bold = Theme.Font(9.5f, FontStyle.Bold), small = Theme.Font(9f);
            Color tc = Enabled ? Theme.Text : Theme.Subtle;
            // etiqueta arriba a la izquierda, cifra arriba a la derecha
            ColorText.Text(g, Label, bold, new Point(0, Theme.Px(2d)), tc);
            int pct = (int)Math.Round(Signed ? _v * 200 : _v * 100);
            string cifra = Signed && pct > 0 ? "+" + pct : pct.ToString();
            Size cs = TextRenderer.MeasureText(cifra, small);
            ColorText.Text(g, cifra, small, new Point(Width - cs.Width, Theme.Px(3d)), Theme.Subtle);
            Rectangle tr = Track;
            using (GraphicsPath ph = Theme.Round(tr, tr.Height / 2)) using (SolidBrush sb = new(Theme.Surface2)) g.FillPath(sb, ph);
            // When Max is not above Min the fraction falls back to 0, which avoids dividing by
            // zero.
            double frac = Max - Min > 0 ? (_v - Min) / (Max - Min) : 0;
            int fx = tr.X + (int)(tr.Width * frac), center = Signed ? tr.X + tr.Width / 2 : tr.X;
            // The fill runs between the thumb and its origin (the left end, or the centre when
            // Signed), whichever side the thumb is on. It is never narrower than 2 px.
            using (GraphicsPath ph = Theme.Round(new Rectangle(Math.Min(fx, center), tr.Y, Math.Max(2, Math.Abs(fx - center)), tr.Height), tr.Height / 2))
            using (SolidBrush sb = new(Enabled ? Theme.Accent : Theme.Surface2)) g.FillPath(sb, ph);
            int tw = Theme.Px(8d); // tirador circular
            using (SolidBrush sb = new(Enabled ? Color.White : Theme.Subtle)) g.FillEllipse(sb, fx - tw, tr.Y + tr.Height / 2 - tw, 2 * tw, 2 * tw);
        }
        void SetFrom(int px)
        {
            Rectangle tr = Track;
            // The pointer position is clamped to the track, so dragging past either end pins the
            // value to Min or Max. Math.Max(1, ...) guards a zero-width track.
            double frac = Math.Max(0, Math.Min(1, (double)(px - tr.X) / Math.Max(1, tr.Width)));
            double nv = Min + frac * (Max - Min);
            // Dragged values snap to hundredths. Example: range 0..1 with the pointer 37.4% along
            // gives 0.37.
            nv = Math.Round(nv * 100) / 100;
            if (Math.Abs(nv - _v) > 1e-9) { _v = nv; Invalidate(); ValueChanged?.Invoke(); }
        }
        /// <summary>
        /// A disabled slider ignores presses, so _drag never starts and moves do nothing.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (!Enabled) return; _drag = true; SetFrom(e.X); base.OnMouseDown(e); }
        protected override void OnMouseMove(MouseEventArgs e) { if (_drag) SetFrom(e.X); base.OnMouseMove(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _drag = false; base.OnMouseUp(e); }
        protected override void OnMouseWheel(MouseEventArgs e) // rueda = paso fino de 1/50 del rango
        {
            if (!Enabled) return;
            // Example: range 0..1 steps by 0.02 per notch, rounded to hundredths and then clamped.
            double nv = Math.Round((_v + Math.Sign(e.Delta) * (Max - Min) / 50d) * 100) / 100;
            nv = Math.Max(Min, Math.Min(Max, nv));
            if (Math.Abs(nv - _v) > 1e-9) { _v = nv; Invalidate(); ValueChanged?.Invoke(); }
            base.OnMouseWheel(e);
        }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        // Fija el valor (recortado al rango) y avisa con ValueChanged.
        public void Set(double v) { _v = Math.Max(Min, Math.Min(Max, v)); Invalidate(); ValueChanged?.Invoke(); }
    }

    /// <summary>
    /// Vista previa de una captura: la imagen original y, a la derecha del divisor central, la
    /// mitad de la imagen "Después"; con Dim solo se muestra la original.
    /// </summary>
    private sealed class PreviewBox : Control
    {
        public Bitmap Original;
        public Bitmap After;
        public string Hint; // texto del estado vacío
        public bool Dim;    // oculta la mitad "Después"
        public PreviewBox() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); BackColor = Theme.Bg; }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath ph = Theme.Round(rect, 10)) using (SolidBrush sb = new(Theme.Surface)) g.FillPath(sb, ph);
            using Font f = Theme.Font(9f), small = Theme.Font(8.5f, FontStyle.Bold);
            if (Original == null)
            {
                ColorText.Text(g, Hint ?? "", f, Rectangle.Inflate(rect, -Theme.Px(24d), -Theme.Px(24d)), Theme.Subtle, TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            // The scale fits the capture inside the box, keeping 16 px of width and 40 px of
            // height free for the captions below. Example: 1920x1080 into 384x260 gives min(0.2,
            // 0.24) = 0.2, so 384x216.
            double s = Math.Min((Width - Theme.Px(16d)) / (double)Original.Width, (Height - Theme.Px(40d)) / (double)Original.Height);
            int w = (int)(Original.Width * s), h = (int)(Original.Height * s);
            int x = rect.X + (rect.Width - w) / 2, y = rect.Y + Theme.Px(8d);
            var r = new Rectangle(x, y, w, h);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(Original, r);
            if (After != null && !Dim)
            {
                // The right half of the drawn area gets the right half of After. The source
                // rectangle is in After's own pixels, so After may differ in size from Original
                // and is stretched to fit.
                var after = new Rectangle(x + w / 2, y, w - w / 2, h); // divisor en el centro
                g.DrawImage(After, after, new Rectangle(After.Width / 2, 0, After.Width - After.Width / 2, After.Height), GraphicsUnit.Pixel);
                using (Pen pen = new(Color.White, Theme.Px(2d))) g.DrawLine(pen, x + w / 2, y, x + w / 2, y + h);
            }
            ColorText.Text(g, I18n.T("Antes"), small, new Rectangle(x, y + h + Theme.Px(6d), w / 2, Theme.Px(20d)), Theme.Subtle, TextFormatFlags.Left);
            ColorText.Text(g, Dim ? I18n.T("(ReShade desactivado)") : I18n.T("Después"), small, new Rectangle(x + w / 2, y + h + Theme.Px(6d), w - w / 2, Theme.Px(20d)), Dim ? Theme.Subtle : Theme.AccentHi, TextFormatFlags.Right);
        }
    }

    /// <summary>
    /// Selector de textura de nubes: fila horizontal desplazable de tiles, cada uno con su
    /// miniatura sobre un tablero de cuadros y el nombre debajo; el seleccionado va resaltado.
    /// </summary>
    private sealed class ClimaCloudPicker : Control
    {
        /// <summary>
        /// Sha identifies the tile for selection and events. Path points to its image file, and
        /// Loading shows a download placeholder instead of asking for the image again.
        /// </summary>
        public sealed class Tile { public string Sha, Label, Path; public bool Loading; }
        string _sel;
        bool _on;
        public event Action<string> Picked; // sha elegido
        public event Action<string> NeedImage; // sha visible sin imagen
        public string Selected => _sel;
        List<Tile> _tiles = new();
        public IReadOnlyList<Tile> Tiles => _tiles;
        int _scroll, _hover = -1;
        readonly Dictionary<string, Bitmap> _thumbs = new();
        public ClimaCloudPicker() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); BackColor = Theme.Bg; }
        /// <summary>
        /// Keeps the caller's list itself and does not raise Picked.
        /// </summary>
        public void Set(List<Tile> tiles, string sel, bool on) { _tiles = tiles; _sel = sel; _on = on; Invalidate(); }
        int TileW => Theme.Px(112d);
        Rectangle TileRect(int i) => new(i * (TileW + Theme.Px(8d)) - _scroll, Theme.Px(26d), TileW, Height - Theme.Px(30d));
        Bitmap Thumb(string path)
        {
            if (path == null) return null;
            // Failed loads are cached as null, so a bad file is not read again on every paint.
            // Dispose skips those entries with ?.
            if (_thumbs.TryGetValue(path, out Bitmap b)) return b;
            try
            {
                using var img = Image.FromStream(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path)));
                // miniatura de como mucho 200 px de lado
                double s = Math.Min(1d, 200d / Math.Max(img.Width, img.Height));
                var t = new Bitmap(Math.Max(1, (int)(img.Width * s)), Math.Max(1, (int)(img.Height * s)));
                using (var gg = Graphics.FromImage(t)) { gg.InterpolationMode = InterpolationMode.HighQualityBicubic; gg.DrawImage(img, 0, 0, t.Width, t.Height); }
                _thumbs[path] = t;
                return t;
            }
            catch { _thumbs[path] = null; return null; }
        }
        protected override void Dispose(bool disposing) { if (disposing) foreach (var b in _thumbs.Values) b?.Dispose(); base.Dispose(disposing); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using Font head = Theme.Font(8.5f, FontStyle.Bold), small = Theme.Font(8.5f);
            ColorText.Text(g, I18n.T("TEXTURA DE LAS NUBES") + (_on ? "" : "  ·  " + I18n.T("(con el grupo Nubes activado)")), head,
                new Rectangle(0, 0, Width, Theme.Px(22d)), Theme.Subtle, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            for (int i = 0; i < _tiles.Count; i++)
            {
                Rectangle rc = TileRect(i);
                // Tiles scrolled out of view are not drawn and do not request images.
                if (rc.Right < 0 || rc.Left > Width) continue;
                Tile t = _tiles[i];
                bool sel = t.Sha == _sel;
                using (GraphicsPath ph = Theme.Round(rc, 8))
                using (SolidBrush sb = new(sel ? Color.FromArgb(40, 60, 46) : i == _hover ? Theme.Surface2 : Theme.Surface))
                    g.FillPath(sb, ph);
                if (sel) Theme.DrawRoundBorder(g, Rectangle.Inflate(rc, -1, -1), 8, Theme.Accent, 1.6f);
                // tablero de cuadros con la textura dentro
                Rectangle cell = new(rc.X + Theme.Px(6d), rc.Y + Theme.Px(6d), rc.Width - Theme.Px(12d), rc.Height - Theme.Px(30d));
                int ck = Theme.Px(8d);
                // Squares alternate by the parity of their column plus row within the cell. Edge
                // squares are clipped to the cell.
                using (SolidBrush a = new(Color.FromArgb(42, 46, 50))) using (SolidBrush b = new(Color.FromArgb(58, 62, 66)))
                    for (int y = cell.Y; y < cell.Bottom; y += ck)
                        for (int x = cell.X; x < cell.Right; x += ck)
                            g.FillRectangle(((x - cell.X) / ck + (y - cell.Y) / ck) % 2 == 0 ? a : b, x, y, Math.Min(ck, cell.Right - x), Math.Min(ck, cell.Bottom - y));
                Bitmap thumb = Thumb(t.Path);
                if (thumb != null)
                {
                    // The thumbnail is scaled to fit the cell, keeping its aspect ratio, and
                    // centred.
                    double s = Math.Min((double)cell.Width / thumb.Width, (double)cell.Height / thumb.Height);
                    int w = Math.Max(1, (int)(thumb.Width * s)), h = Math.Max(1, (int)(thumb.Height * s));
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(thumb, cell.X + (cell.Width - w) / 2, cell.Y + (cell.Height - h) / 2, w, h);
                }
                else
                {
                    ColorText.Text(g, t.Loading ? I18n.T("descargando…") : "☁", small, cell, Theme.Subtle, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                    // Raised on every repaint while the tile is visible, not loading and without
                    // an image. It stops once Loading is set or Thumb returns a bitmap.
                    if (!t.Loading && t.Sha != null) NeedImage?.Invoke(t.Sha); // visible y sin imagen: se pide
                }
                // nombre debajo del tile
                ColorText.Text(g, t.Label, sel ? head : small, new Rectangle(rc.X + 4, cell.Bottom + 2, rc.Width - 8, Theme.Px(22d)),
                    sel ? Theme.AccentHi : Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }
        }
        int At(Point p)
        {
            for (int i = 0; i < _tiles.Count; i++) if (TileRect(i).Contains(p)) return i;
            return -1;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = At(e.Location);
            Cursor = i >= 0 ? Cursors.Hand : Cursors.Default; // mano solo sobre un tile
            if (i != _hover) { _hover = i; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; Invalidate(); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Example: 10 tiles at 120 px each (tile plus gap) span 1200 px, and a width of 500
            // gives a maximum offset of 700. Content narrower than the control cannot scroll.
            int maxScroll = Math.Max(0, _tiles.Count * (TileW + Theme.Px(8d)) - Width);
            _scroll = Math.Max(0, Math.Min(maxScroll, _scroll - Math.Sign(e.Delta) * (TileW + Theme.Px(8d))));
            Invalidate();
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int i = At(e.Location);
            if (i < 0) return;
            // A click anywhere on a tile selects it and raises Picked, even if it was already
            // selected.
            _sel = _tiles[i].Sha;
            Invalidate();
            Picked?.Invoke(_sel);
        }
        /// <summary>
        /// Accepts any sha without checking that a tile has it. If none matches, no tile is
        /// highlighted.
        /// </summary>
        public void Pick(string sha) { _sel = sha; Invalidate(); Picked?.Invoke(sha); }
    }
}
