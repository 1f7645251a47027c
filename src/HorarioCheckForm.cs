/*
 * Shows the result of a schedule check as a dialog with a summary line, an owner-drawn list of
 * issues on the left, the route map with an overlay on the right, and a day timeline along the
 * bottom. The selected issue drives everything: Selected enables the buttons, fits the map to that
 * issue's points and repaints the map and the timeline, which both read the selection through Sel
 * at paint time. The caller sets the Apply and Recheck delegates after construction. A successful
 * Apply leads to a recheck, and a recheck replaces the shared result _r and rebuilds the list
 * through Fill.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static SelectOR.DialogKit;

namespace SelectOR
{
    /// <summary>
    /// «Comprobar horario». Pensada para el jugador nuevo: un resumen, una lista de lo
    /// que hay que mirar y, a la derecha, lo que enseña cada cosa: el mapa de la ruta con por
    /// dónde y un día en horizontal con los trenes IA.
    /// </summary>
    public sealed class HorarioCheckForm : Form
    {
        /// <summary>
        /// Severity colours: CBad for Sev 2, CWarn for Sev 1 and COk for anything else; the
        /// summary, the list bar, the map overlay and the timeline markers all use them.
        /// </summary>
        private static readonly Color CBad = Color.FromArgb(239, 83, 80);
        private static readonly Color CWarn = Color.FromArgb(255, 183, 77);
        private static readonly Color COk = Color.FromArgb(102, 187, 106);

        /// <summary>
        /// Not readonly because DoRecheck swaps in a new result. The list rows, the summary and the
        /// Timeline all read from this field, so it must be replaced before Fill rebuilds the list.
        /// </summary>
        private HorarioCheck.Result _r;
        /// <summary>
        /// May be null, in which case EdgeLL yields no points and no edges are zoomed to or drawn.
        /// </summary>
        private readonly RouteGraph _g;
        private readonly RouteLiveMap _map;
        private readonly ListBox _list;
        private readonly Timeline _tl;
        private readonly Label _sum;
        private readonly RoundButton _apply, _again;
        /// <summary>Aplica el cambio de un aviso y avisa del resultado.</summary>
        public Func<HorarioCheck.Issue, Task<bool>> Apply;
        /// <summary>Vuelve a dejar los datos al día y comprueba de nuevo.</summary>
        public Func<Task<HorarioCheck.Result>> Recheck;

        /// <summary>
        /// Timeline row colours, chosen by service index modulo the 12 entries, so the 13th service
        /// reuses the first colour.
        /// </summary>
        internal static readonly Color[] Palette =
        {
            Color.FromArgb(79, 195, 247), Color.FromArgb(255, 183, 77), Color.FromArgb(129, 199, 132),
            Color.FromArgb(240, 98, 146), Color.FromArgb(179, 136, 255), Color.FromArgb(255, 241, 118),
            Color.FromArgb(77, 208, 225), Color.FromArgb(255, 138, 101), Color.FromArgb(174, 213, 129),
            Color.FromArgb(149, 117, 205), Color.FromArgb(244, 143, 177), Color.FromArgb(144, 202, 249),
        };

        public HorarioCheckForm(HorarioCheck.Result r, RouteGraph g, RouteMapData data)
        {
            _r = r;
            _g = g;
            Text = Tr("Comprobar horario");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(Theme.Px(1480), Theme.Px(900));
            MinimumSize = new Size(Theme.Px(1100), Theme.Px(660));
            Dress(this, true);
            Font = Theme.Font(9.5f);

            var head = new Header(Tr("Comprobar horario"),
                Tr("Una estimación hecha en tu SelectOR con todo el horario, no la simulación del servidor: "
                   + "el tráfico real (jugadores, señales) puede cambiarlo."), "🔎") { Dock = DockStyle.Top };
            _sum = new Label
            {
                Dock = DockStyle.Top, Height = Theme.Px(34), Font = Theme.Font(10, FontStyle.Bold),
                ForeColor = Theme.Text, BackColor = Theme.Surface,
                Padding = new Padding(Theme.Px(16), 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft,
            };

            // ---------------- izquierda: avisos ----------------
            _list = new ListBox
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
                BackColor = Theme.Surface2, ForeColor = Theme.Text,
                DrawMode = DrawMode.OwnerDrawVariable, IntegralHeight = false,
            };
            // With variable owner drawing, MeasureRow sets each row's height from its wrapped text
            // and DrawRow paints it. Both look the issue up by index in _r.Issues, which Fill
            // keeps in the same order as the items.
            _list.MeasureItem += MeasureRow;
            _list.DrawItem += DrawRow;
            _list.SelectedIndexChanged += (s, e) => Selected();
            // Any failure is swallowed so the dialog still opens with ordinary scroll bars.
            try { Native.UseDarkScrollBars(_list); } catch { }   // solo Windows
            var left = new Panel { Dock = DockStyle.Left, Width = Theme.Px(640), BackColor = Theme.Bg,
                Padding = new Padding(Theme.Px(14), Theme.Px(10), Theme.Px(6), Theme.Px(6)) };
            var card = new Card { Dock = DockStyle.Fill, Fill = Theme.Surface2, BorderColor = Theme.Border,
                Radius = 9, Padding = new Padding(Theme.Px(4)) };
            card.Controls.Add(_list);
            left.Controls.Add(card);

            // ---------------- derecha: mapa + horizontal ----------------
            _map = new RouteLiveMap { Dock = DockStyle.Fill };
            // Without data the map shows this message, and Selected skips FitLL and FitAll because
            // _map.Data stays unset.
            _map.EmptyText = data == null ? Tr("El mapa de la ruta aún no está listo.") : "";
            if (data != null) _map.SetData(data);
            // The map calls DrawMap on each repaint, passing a function that turns graph
            // coordinates into screen points.
            _map.Overlay = DrawMap;
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg,
                Padding = new Padding(Theme.Px(6), Theme.Px(10), Theme.Px(14), Theme.Px(6)) };
            right.Controls.Add(_map);
            // The Timeline keeps a reference to this form so it can read _r and Sel whenever it
            // paints.
            _tl = new Timeline(this) { Dock = DockStyle.Bottom, Height = Theme.Px(230) };

            // ---------------- abajo ----------------
            var foot = new Footer();
            _apply = DialogKit.Primary(Tr("Aplicar sugerencia"), 190);
            _again = Secondary(Tr("Volver a comprobar"), 180);
            var close = Secondary(Tr("Cerrar"), 110);
            _apply.Click += async (s, e) => await DoApply();
            _again.Click += async (s, e) => await DoRecheck();
            close.Click += (s, e) => Close();
            foot.AddRight(close, _again, _apply);

            // WinForms docks the controls added last first. So foot takes the bottom edge, head
            // and then _sum take the top, _tl sits above the footer, left takes the left side, and
            // right fills what remains.
            Controls.Add(right);
            Controls.Add(left);
            Controls.Add(_tl);
            Controls.Add(_sum);
            Controls.Add(head);
            Controls.Add(foot);

            Fill();
            Load += (s, e) => Selected();   // Apply and Recheck are set after the constructor
        }

        private static string Tr(string s) { return I18n.T(s); }

        private void Fill()
        {
            // Bad and Warn come from the result, while the ok count is the number of Sev 0 issues.
            // For example, 40 trips with 3 Dropped and Max 6 read "40 salidas en el día, 3 no
            // saldrán (máximo 6 a la vez)".
            _sum.Text = "✖ " + _r.Bad + " " + Tr("bloquean") + "     ⚠ " + _r.Warn + " " + Tr("avisos") + "     "
                      + "✓ " + _r.Issues.Count(i => i.Sev == 0) + " " + Tr("bien") + "     ·     "
                      + string.Format(Tr("{0} salidas en el día, {1} no saldrán (máximo {2} a la vez)"),
                          _r.Trips.Count, _r.Trips.Count(t => t.Dropped), _r.Max);
            // The colour follows the worst level present: red if anything blocks, otherwise amber
            // for any warning, otherwise green.
            _sum.ForeColor = _r.Bad > 0 ? CBad : _r.Warn > 0 ? CWarn : COk;

            _list.BeginUpdate();
            _list.Items.Clear();
            // The items are the Issue objects themselves, so Sel can cast SelectedItem back to an
            // Issue.
            foreach (var i in _r.Issues) _list.Items.Add(i);
            _list.EndUpdate();
            // Setting SelectedIndex raises SelectedIndexChanged, which calls Selected. The
            // explicit call after it covers an empty list, where no event fires.
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            Selected();
        }

        private HorarioCheck.Issue Sel
        {
            get { return _list.SelectedItem as HorarioCheck.Issue; }
        }

        private void Selected()
        {
            HorarioCheck.Issue s = Sel;
            // Both buttons stay disabled until the caller's delegates exist; the Load handler runs
            // this again once they are set.
            _apply.Enabled = s != null && s.CanApply && Apply != null;
            _again.Enabled = Recheck != null;

            // El zoom sigue al aviso sobre el mapa.
            var pts = new List<(double, double)>();
            // The zoom target is every spot plus every point of each distinct edge. An issue with
            // none of these falls back to showing the whole map.
            if (s != null)
            {
                pts.AddRange(s.Spots);
                foreach (int e in s.Edges.Distinct()) pts.AddRange(EdgeLL(e));
            }
            if (pts.Count > 0 && _map.Data != null) _map.FitLL(pts);
            else if (_map.Data != null) _map.FitAll();
            _map.Invalidate();
            _tl.Invalidate();
        }

        private IEnumerable<(double, double)> EdgeLL(int e)
        {
            // Negative or out-of-range edge indexes and edges without geometry contribute no
            // points rather than throwing.
            if (_g == null || e < 0 || e >= _g.Edges.Length) yield break;
            RouteGraph.Edge E = _g.Edges[e];
            if (E.X == null) yield break;
            // Each stored X,Y pair is turned back into map coordinates through the graph's Unproj.
            for (int k = 0; k < E.X.Length; k++) yield return _g.Unproj(E.X[k], E.Y[k]);
        }

        // ---------------- la lista ----------------

        private string Line1(HorarioCheck.Issue i)
        {
            // For example, Sev 1 with Service "R2" and When "07:15" gives "AVISO  ·  R2  ·
            // 07:15". An empty part is dropped together with its separator.
            return SevText(i.Sev)
                 + (i.Service.Length > 0 ? "  ·  " + i.Service : "")
                 + (i.When.Length > 0 ? "  ·  " + i.When : "");
        }

        private string Line2(HorarioCheck.Issue i) { return (i.Where.Length > 0 ? i.Where + ": " : "") + i.What; }

        private void MeasureRow(object sender, MeasureItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _r.Issues.Count) return;
            HorarioCheck.Issue i = _r.Issues[e.Index];
            // Text wraps at the list's client width minus 40 px, with a floor of 100 px so a very
            // narrow list still measures sensibly.
            int w = Math.Max(100, _list.ClientSize.Width - Theme.Px(40));
            using (Font bold = Theme.Font(9f, FontStyle.Bold))
            using (Font reg = Theme.Font(9f))
            {
                // The height adds the same three text blocks that DrawRow paints, plus 18 px of
                // padding. It is capped at 255 because the ListBox does not accept taller
                // owner-drawn items, so text beyond that is clipped.
                e.ItemHeight = Math.Min(255, Theme.Px(10) + TextRenderer.MeasureText(Line1(i), bold, new Size(w, 999), TextFormatFlags.WordBreak).Height
                               + TextRenderer.MeasureText(Line2(i), reg, new Size(w, 999), TextFormatFlags.WordBreak).Height
                               + (i.Fix.Length > 0 ? TextRenderer.MeasureText("→ " + i.Fix, reg, new Size(w, 999), TextFormatFlags.WordBreak).Height : 0)
                               + Theme.Px(8));
            }
        }

        private static Color SevCol(int s)
        {
            return s == 2 ? CBad : s == 1 ? CWarn : COk;
        }

        private static string SevText(int s)
        {
            return s == 2 ? Tr("BLOQUEA") : s == 1 ? Tr("AVISO") : Tr("BIEN");
        }

        private void DrawRow(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _r.Issues.Count) return;
            HorarioCheck.Issue i = _r.Issues[e.Index];
            Graphics g = e.Graphics;
            Rectangle r = e.Bounds;
            // Selected rows get a darker blue-grey fill; other rows use the list background.
            using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(46, 58, 70) : Theme.Surface2))
                g.FillRectangle(bg, r);
            // Severity bar: 4 px wide, inset 4 px from the left, with 6 px trimmed from the top
            // and bottom.
            using (var bar = new SolidBrush(SevCol(i.Sev)))
                g.FillRectangle(bar, r.X + Theme.Px(4), r.Y + Theme.Px(6), Theme.Px(4), r.Height - Theme.Px(12));
            // A faint separator along the bottom pixel row of each item.
            using (var line = new Pen(Color.FromArgb(40, 255, 255, 255)))
                g.DrawLine(line, r.X, r.Bottom - 1, r.Right, r.Bottom - 1);

            int x = r.X + Theme.Px(18), w = r.Width - Theme.Px(26), y = r.Y + Theme.Px(5);
            using (Font reg = Theme.Font(9f), bold = Theme.Font(9f, FontStyle.Bold))
            {
                const TextFormatFlags f = TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
                // Each block is measured at the same width it is drawn with, so the blocks stack
                // without overlapping. The fix line gets whatever height is left down to the row
                // bottom, and is clipped if the row hit the 255 cap.
                int h = TextRenderer.MeasureText(Line1(i), bold, new Size(w, 999), TextFormatFlags.WordBreak).Height;
                TextRenderer.DrawText(g, Line1(i), bold, new Rectangle(x, y, w, h), SevCol(i.Sev), f);
                y += h;
                h = TextRenderer.MeasureText(Line2(i), reg, new Size(w, 999), TextFormatFlags.WordBreak).Height;
                TextRenderer.DrawText(g, Line2(i), reg, new Rectangle(x, y, w, h), Theme.Text, f);
                y += h;
                if (i.Fix.Length > 0)
                    TextRenderer.DrawText(g, "→ " + i.Fix + (i.CanApply ? "  (" + Tr("se puede aplicar") + ")" : ""), reg,
                        new Rectangle(x, y, w, r.Bottom - y), Color.FromArgb(144, 202, 249), f);
            }
        }

        // ---------------- el mapa ----------------

        private void DrawMap(Graphics g, Func<double, double, PointF> scr)
        {
            // Without a selected issue the map is drawn without any overlay.
            HorarioCheck.Issue s = Sel;
            if (s == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color c = SevCol(s.Sev);
            using (var pen = new Pen(Color.FromArgb(230, c), 6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                foreach (int e in s.Edges.Distinct())
                {
                    // Edges with fewer than two points are skipped because DrawLines needs at
                    // least two.
                    PointF[] pts = EdgeLL(e).Select(p => scr(p.Item1, p.Item2)).ToArray();
                    if (pts.Length > 1) g.DrawLines(pen, pts);
                }
            using (var fill = new SolidBrush(Color.FromArgb(90, c)))
            using (var ring = new Pen(c, 2.5f))
                foreach (var p in s.Spots.Take(12))
                {
                    PointF q = scr(p.Item1, p.Item2);
                    g.FillEllipse(fill, q.X - 14, q.Y - 14, 28, 28);
                    g.DrawEllipse(ring, q.X - 14, q.Y - 14, 28, 28);
                }
        }

        // ---------------- acciones ----------------

        private async Task DoApply()
        {
            HorarioCheck.Issue s = Sel;
            // The button state is checked again because the selection or the delegates may have
            // changed since the button was last enabled.
            if (s == null || !s.CanApply || Apply == null) return;
            _apply.Enabled = false;
            try
            {
                // A recheck happens only when Apply reports true. If Apply throws, the finally
                // block still restores the button state before the exception propagates.
                if (await Apply(s) && Recheck != null) await DoRecheck();
            }
            finally
            {
                // Selected recomputes whether Apply is allowed for the current selection instead
                // of simply re-enabling the button. The check skips this work if the form closed
                // during the await.
                if (!IsDisposed) Selected();
            }
        }

        private async Task DoRecheck()
        {
            if (Recheck == null) return;
            _again.Enabled = false;
            // This progress text stays until Fill rewrites the summary with the new counts.
            _sum.Text = Tr("Comprobando…");
            try
            {
                HorarioCheck.Result res = await Recheck();
                // If the form was closed during the await, or no result came back, the previous
                // result stays in place.
                if (IsDisposed || res == null) return;
                _r = res;
                Fill();
            }
            finally
            {
                // The recheck button is re-enabled whether the check succeeded or threw, unless
                // the form is gone.
                if (!IsDisposed) _again.Enabled = true;
            }
        }

        // ---------------- el día en horizontal ----------------

        private sealed class Timeline : Control
        {
            private readonly HorarioCheckForm _f;
            public Timeline(HorarioCheckForm f)
            {
                _f = f;
                // Double buffering avoids flicker while painting many small rectangles.
                // ResizeRedraw repaints everything because the time scale depends on Width.
                DoubleBuffered = true;
                ResizeRedraw = true;
                BackColor = Theme.Surface;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                HorarioCheck.Result r = _f._r;
                g.Clear(BackColor);
                if (r == null || r.Services == null) return;

                // The axis covers minutes 240 to 1440, and anything outside that range is clamped
                // or skipped.
                const int t0 = 4 * 60, t1 = 24 * 60;            // 04:00 a 24:00
                int left = Theme.Px(170), right = Width - Theme.Px(14);
                // Minutes map linearly between the left and right margins. For example, with left
                // 170 and right 1000, minute 840 (14:00) lands at 170 + 830 × 600 / 1200 = 585.
                float X(int min) { return left + (float)(right - left) * (min - t0) / (t1 - t0); }

                int ruler = Theme.Px(30);                       // horas
                int bandH = Theme.Px(34);                       // trenes a la vez
                using (Font small = Theme.Font(8f), reg = Theme.Font(8.25f, FontStyle.Bold))
                {
                    using (var grid = new Pen(Color.FromArgb(40, 255, 255, 255)))
                        for (int h = 4; h <= 24; h += 2)
                        {
                            float x = X(h * 60);
                            g.DrawLine(grid, x, ruler - Theme.Px(4), x, Height - Theme.Px(6));
                            // h % 24 makes the final gridline read 00:00 instead of 24:00.
                            TextRenderer.DrawText(g, (h % 24).ToString("00") + ":00", small, new Point((int)x - Theme.Px(14), Theme.Px(8)), Theme.Subtle);
                        }

                    // Trenes a la vez
                    TextRenderer.DrawText(g, Tr("Trenes IA a la vez"), reg, new Point(Theme.Px(12), ruler + Theme.Px(8)), Theme.Text);
                    // The bar scale uses the larger of Max (at least 1) and the busiest minute, so
                    // bars never overflow the band and the max line stays inside it.
                    int top = Math.Max(Math.Max(1, r.Max), r.Active.Max());
                    for (int m = t0; m < t1 && m < 1440; m++)
                    {
                        int a = r.Active[m];
                        if (a == 0) continue;
                        // For example, with bandH 34, 3 trains active and top 6, the bar is 17 px
                        // tall and rises from the band's bottom.
                        float hgt = (float)bandH * a / top;
                        // Minutes where the active count reaches the limit are painted amber; the
                        // rest are pale blue.
                        bool over = r.Max > 0 && a >= r.Max;
                        using (var b = new SolidBrush(over ? Color.FromArgb(200, CWarn) : Color.FromArgb(160, 120, 170, 220)))
                            g.FillRectangle(b, X(m), ruler + bandH - hgt, Math.Max(1, X(m + 1) - X(m)), hgt);
                    }
                    if (r.Max > 0)
                    {
                        // The dashed limit line sits at the same height as a bar of Max trains;
                        // for example, Max 6 with top 6 puts it at the band's top.
                        float y = ruler + bandH - (float)bandH * r.Max / top;
                        using (var line = new Pen(CBad, 1.2f) { DashStyle = DashStyle.Dash })
                            g.DrawLine(line, left, y, right, y);
                        TextRenderer.DrawText(g, Tr("máximo") + " " + r.Max, small, new Point(right - Theme.Px(70), (int)y - Theme.Px(14)), CBad);
                    }

                    // Una fila por servicio
                    HorarioCheck.Issue s = _f.Sel;
                    int n = r.Services.Count;
                    int y0 = ruler + bandH + Theme.Px(8);
                    // Rows share the space below the band, minus 24 px for the legend, and are
                    // clamped to 8–16 px. For example, a height of 230 leaves 230 − 72 − 24 = 134
                    // px, so 10 services get 13.4 px each.
                    float rowH = Math.Max(Theme.Px(8), Math.Min(Theme.Px(16), (float)(Height - y0 - Theme.Px(24)) / Math.Max(1, n)));
                    for (int i = 0; i < n; i++)
                    {
                        float y = y0 + i * rowH;
                        Color col = HorarioCheckForm.Palette[i % HorarioCheckForm.Palette.Length];
                        // A row is highlighted when the issue points at it through any of its
                        // three service indexes, or when the issue's Service text contains the
                        // row's name.
                        bool hit = s != null && (s.Svc == i || s.ShiftSvc == i || s.EverySvc == i
                                   || (s.Service ?? "").Contains(r.Services[i].Name));
                        if (hit)
                            using (var b = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                                g.FillRectangle(b, 0, y, Width, rowH);
                        TextRenderer.DrawText(g, r.Services[i].Name, hit ? reg : small,
                            new Rectangle(Theme.Px(12), (int)y, left - Theme.Px(16), (int)rowH), hit ? Theme.Text : Theme.Subtle,
                            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

                        foreach (HorarioCheck.Trip T in r.Trips.Where(t => t.Svc == i))
                        {
                            // Appear and End are divided by 60 onto the minute axis and clamped to
                            // the visible range. Trips wholly outside it are skipped, and every
                            // box is at least 2 px wide.
                            float x0 = X(Math.Max(t0, T.Appear / 60)), x1 = X(Math.Min(t1, T.End / 60));
                            if (x1 <= left || x0 >= right) continue;
                            var box = new RectangleF(x0, y + 2, Math.Max(2, x1 - x0), rowH - 4);
                            // Dropped trips are drawn only as a grey outline, which the legend at
                            // the bottom explains.
                            if (T.Dropped)
                            {
                                using (var outline = new Pen(Color.FromArgb(120, 150, 156, 164)))
                                    g.DrawRectangle(outline, box.X, box.Y, box.Width, box.Height);
                                continue;
                            }
                            using (var b = new SolidBrush(Color.FromArgb(hit ? 220 : 130, col)))
                                g.FillRectangle(b, box);
                        }
                    }

                    // Los minutos del aviso elegido
                    if (s != null)
                        using (var pen = new Pen(SevCol(s.Sev), 2f))
                            foreach (int m in s.Minutes.Distinct())
                            {
                                // Each distinct minute of the selected issue becomes a vertical
                                // line across the band and the rows; minutes outside 04:00–24:00
                                // are not drawn.
                                float x = X(m);
                                if (x >= left && x <= right) g.DrawLine(pen, x, ruler - Theme.Px(2), x, Height - Theme.Px(4));
                            }

                    TextRenderer.DrawText(g, Tr("Rectángulo vacío: esa salida no se hará (ya hay el máximo de trenes IA)."), small,
                        new Point(Theme.Px(12), Height - Theme.Px(18)), Theme.Subtle);
                }
            }
        }
    }
}
