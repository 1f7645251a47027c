/*
 * A dialog in which the user clicks tracks on a route map to mark a departure track, an arrival
 * track and an ordered list of intermediate tracks, each stored by its vertex number (Vec), and
 * gets them back as a hint string. The constructor parses any existing hint into Origin, Dest and
 * Vias, builds the side panel and converts every usable graph edge into a lat/lon polyline. Each
 * map repaint calls the Overlay callback, which draws the highlights and keeps the current
 * lat/lon-to-screen function that EdgeAt later uses to hit-test clicks and hover. Pick changes the
 * selection according to the current mode, RefreshSelection brings the buttons, list and map back
 * in line after every change, and callers read Hint once the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace SelectOR
{
    /// <summary>
    /// Elegir los puntos por los que tiene que pasar un servicio, marcando vías en el mapa.
    /// Vía de salida → vías de paso (en el orden en que se pican) → vía de llegada. Devuelve
    /// el hint "o=&lt;vec&gt;;d=&lt;vec&gt;;v=&lt;vec&gt;,&lt;vec&gt;" que usa la sala de despacho: siguen valiendo las
    /// reglas normales (vía libre, nada de frente, no acumular trenes), sólo se prefieren estas.
    /// Se edita sobre el mapa de la ruta, abierto ya centrado en los sitios por donde pasa.
    /// </summary>
    public sealed class HorarioRecorridoForm : Form
    {
        private readonly RouteGraph _g;
        private readonly RouteLiveMap _map;
        private readonly string _origin, _dest;

        /// <summary>vec de la vía marcada como salida (-1 si la elige el despachador)</summary>
        public int Origin = -1;
        /// <summary>
        /// Vec of the arrival track, with -1 meaning unset; Hint leaves it out while it is
        /// negative.
        /// </summary>
        public int Dest = -1;
        /// <summary>
        /// Intermediate tracks in the order they were marked; Parse and Pick never add a Vec that
        /// is already present.
        /// </summary>
        public readonly List<int> Vias = new List<int>();

        private static string Tr(string s) => I18n.T(s);

        /// <summary>
        /// One entry per edge that has a Vec and at least two vertices, holding the edge index and
        /// its vertices in lat/lon; drawing and hit-testing re-project them through the current
        /// screen function, so they follow zoom and pan.
        /// </summary>
        private readonly List<(int edge, List<(double lat, double lon)> line)> _lines = new List<(int, List<(double, double)>)>();
        /// <summary>
        /// Stays null until the map paints for the first time, and until then EdgeAt reports no
        /// hit.
        /// </summary>
        private Func<double, double, PointF> _scr;
        /// <summary>
        /// Index into _g.Edges of the edge under the pointer, or -1 when the pointer is over no
        /// edge.
        /// </summary>
        private int _hover = -1;
        // Qué marca el próximo clic: 0 = vía de salida, 1 = vía de llegada, 2 = añadir vía de paso
        private int _mode;
        /// <summary>
        /// Where the last mouse press happened; MouseUp compares against it to tell a click from a
        /// drag.
        /// </summary>
        private Point _down;
        private readonly ListBox _vias;
        private readonly Label _help;
        /// <summary>
        /// Mode buttons indexed by mode number; each Tag holds the button's colour, which
        /// RefreshSelection reads back.
        /// </summary>
        private readonly Label[] _modeBtn = new Label[3];

        public HorarioRecorridoForm(string service, string origin, string dest, string hint,
            RouteGraph g, RouteMapData data)
        {
            // Null station names become empty strings, so the header text and the platform checks
            // in Pick have something to work with.
            _g = g; _origin = origin ?? ""; _dest = dest ?? "";
            Text = Tr("Recorrido del servicio");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(Theme.Px(1240), Theme.Px(780));
            MinimumSize = new Size(Theme.Px(900), Theme.Px(560));
            DialogKit.Dress(this);
            Font = Theme.Font(9.5f);
            // Parse runs before any control exists; the RefreshSelection call at the end of the
            // constructor shows what it loaded.
            Parse(hint);

            var header = new DialogKit.Header(string.Format(Tr("Recorrido de {0}"), service),
                _origin + "  →  " + _dest, "🗺") { Dock = DockStyle.Top };

            var side = new Panel { Dock = DockStyle.Right, Width = Theme.Px(330), BackColor = Theme.Surface,
                Padding = new Padding(Theme.Px(14)) };
            _help = new Label { Dock = DockStyle.Top, Height = Theme.Px(150), ForeColor = Theme.Subtle,
                BackColor = side.BackColor, Font = Theme.Font(8.75f),
                Text = Tr("Elige qué marcar y pincha en la vía del mapa (rueda: acercar; arrastrar: mover).")
                    + "\n\n" + Tr("Son preferencias: si la vía está ocupada, hay un tren de frente o se acumulan "
                    + "trenes a la entrada de una estación, el despachador de la sala usa otra.") };
            _vias = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.Surface2,
                ForeColor = Theme.Text, Font = Theme.Font(9f), IntegralHeight = false };
            var bar = new Panel { Dock = DockStyle.Top, Height = Theme.Px(40), BackColor = side.BackColor,
                Padding = new Padding(0, Theme.Px(6), 0, 0) };
            var rm = DialogKit.Secondary(Tr("Quitar la elegida"), 150); rm.Dock = DockStyle.Left;
            // The list rows are rebuilt in the same order as Vias, so the selected row index is
            // also the index into Vias.
            rm.Click += (s, e) => { if (_vias.SelectedIndex >= 0 && _vias.SelectedIndex < Vias.Count) { Vias.RemoveAt(_vias.SelectedIndex); RefreshSelection(); } };
            var clr = DialogKit.Secondary(Tr("Borrar todo"), 120); clr.Dock = DockStyle.Right;
            // Clears every mark but keeps the current mode.
            clr.Click += (s, e) => { Origin = Dest = -1; Vias.Clear(); RefreshSelection(); };
            bar.Controls.Add(rm); bar.Controls.Add(clr);
            var listLbl = new Label { Dock = DockStyle.Top, Height = Theme.Px(26), Text = Tr("PASA POR (EN ORDEN)"), Font = Theme.Font(8.5f, FontStyle.Bold),
                ForeColor = Theme.Subtle, BackColor = side.BackColor, TextAlign = ContentAlignment.BottomLeft };

            var modes = new Panel { Dock = DockStyle.Top, Height = Theme.Px(144), BackColor = side.BackColor };
            string[] mt = { Tr("① Vía de salida"), Tr("② Vía de llegada"), Tr("③ Añadir una vía de paso") };
            Color[] mc = { COrigin, CDest, CVia };
            for (int i = 0; i < 3; i++)
            {
                // A copy of the loop variable, so each click handler keeps its own mode number
                // instead of the shared i.
                int k = i;
                var b = new Label { Location = new Point(0, i * Theme.Px(46)), Size = new Size(Theme.Px(300), Theme.Px(40)),
                    Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(Theme.Px(10), 0, 0, 0), Font = Theme.Font(9.5f, FontStyle.Bold), Tag = mc[i] };
                b.Click += (s, e) => { _mode = k; RefreshSelection(); };
                _modeBtn[i] = b; modes.Controls.Add(b); b.Text = mt[i];
            }
            // Docked controls are laid out starting from the last one added, so modes ends up at
            // the very top and _help, bar and listLbl stack under it, while the Fill list, added
            // first, takes whatever space remains.
            side.Controls.Add(_vias); side.Controls.Add(listLbl); side.Controls.Add(bar); side.Controls.Add(_help); side.Controls.Add(modes);

            _map = new RouteLiveMap { Dock = DockStyle.Fill };
            _map.SetData(data);
            // Keeping the projection the map has just drawn with means clicks and hover are tested
            // against exactly what is on screen.
            _map.Overlay = (gr, scr) => { _scr = scr; Draw(gr, scr); };
            _map.MouseDown += (s, e) => _down = e.Location;
            _map.MouseUp += (s, e) =>
            {
                // un clic limpio (sin apenas desplazamiento) marca; arrastrar mueve el mapa
                if (e.Button != MouseButtons.Left || Math.Abs(e.X - _down.X) + Math.Abs(e.Y - _down.Y) > 5) return;
                // A click that lands on no edge (-1) does nothing.
                int edge = EdgeAt(e.Location);
                if (edge >= 0) Pick(edge);
            };
            _map.MouseMove += (s, e) =>
            {
                int edge = EdgeAt(e.Location);
                // Repaints only when the hovered edge changes, not on every mouse move.
                if (edge != _hover) { _hover = edge; _map.Cursor = edge >= 0 ? Cursors.Hand : Cursors.Default; _map.Invalidate(); }
            };

            var footer = new DialogKit.Footer();
            var ok = DialogKit.Primary(Tr("Guardar"), 140); var cancel = DialogKit.Secondary(Tr("Cancelar"), 120);
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            footer.AddRight(cancel, ok);

            // The map is added first so it fills the space left after the side panel, header and
            // footer dock.
            Controls.Add(_map); Controls.Add(side); Controls.Add(header); Controls.Add(footer);

            // Las vías en grados, por el vértice de cada arista
            for (int i = 0; i < _g.Edges.Length; i++)
            {
                var E = _g.Edges[i];
                // Edges without a Vec or with fewer than two vertices can be neither drawn nor
                // hit, so they get no line.
                if (E.Vec < 0 || E.X == null || E.X.Length < 2) continue;
                var pts = new List<(double, double)>();
                for (int k = 0; k < E.X.Length; k++) pts.Add(g.Unproj(E.X[k], E.Y[k]));
                _lines.Add((i, pts));
            }
            Shown += (s, e) =>
            {
                // Centrado en lo que se va a marcar, no en toda la red
                var area = HorarioSalaForm.PathPoints(_g, _origin, _dest);
                // Runs once the form is shown, after layout; if the path yields fewer than two
                // points, the whole network is shown instead.
                if (area != null && area.Count > 1) _map.FitLL(area); else _map.FitAll();
            };
            RefreshSelection();
        }

        /// <summary>Los hint se guardan como texto ("o=123;d=67;v=4,5").</summary>
        private void Parse(string h)
        {
            // Example: "o=123;d=67;v=4,5" gives Origin 123, Dest 67 and Vias [4,5]; parts without
            // exactly one '=' and non-integer values are skipped, a repeated o= or d= overwrites
            // the earlier one, and repeated vias are dropped.
            if (string.IsNullOrWhiteSpace(h)) return;
            foreach (var part in h.Split(';'))
            {
                var kv = part.Split('=');
                if (kv.Length != 2) continue;
                if (kv[0] == "o" && int.TryParse(kv[1], out int o)) Origin = o;
                else if (kv[0] == "d" && int.TryParse(kv[1], out int d)) Dest = d;
                else if (kv[0] == "v") foreach (string x in kv[1].Split(','))
                        if (int.TryParse(x, out int v) && !Vias.Contains(v)) Vias.Add(v);
            }
        }
        public string Hint
        {
            get
            {
                // Returns empty when nothing is marked; otherwise only the parts that are set are
                // joined, so Origin -1, Dest 67 and Vias [4,5] give "d=67;v=4,5".
                if (Origin < 0 && Dest < 0 && Vias.Count == 0) return "";
                return string.Join(";", new[]
                {
                    Origin >= 0 ? "o=" + Origin : null,
                    Dest >= 0 ? "d=" + Dest : null,
                    Vias.Count > 0 ? "v=" + string.Join(",", Vias) : null
                }.Where(x => x != null));
            }
        }

        /// <summary>
        /// Compares trimmed values, ignoring case under the current culture; a null a never
        /// matches, and a null b matches nothing either.
        /// </summary>
        private static bool Is(string a, string b) => a != null && string.Equals(a.Trim(), b?.Trim(), StringComparison.CurrentCultureIgnoreCase);

        /// <summary>El grafo tiene varias aristas por vía (tramos); la elegida es la del nodo marcado.</summary>
        private RouteGraph.Edge EdgeOfVec(int vec) => _g.Edges.FirstOrDefault(E => E.Vec == vec);

        private string Describe(int vec)
        {
            var E = EdgeOfVec(vec);
            if (E == null) return string.Format(Tr("vía (nodo {0})"), vec);
            // Takes the first non-blank third item of PlatformNames, or failing that the second
            // item of the first Platforms entry, and shows it followed by the Vec in parentheses.
            string pf = E.PlatformNames.Select(x => x.Item3).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))
                ?? E.Platforms.Select(x => x.Item2).FirstOrDefault();
            return pf != null ? pf + " (" + vec + ")" : string.Format(Tr("vía (nodo {0})"), vec);
        }

        /// <summary>Marca según el modo: la de salida tiene que tener andén de la estación de origen,
        /// y la de llegada, de la de destino.</summary>
        public void Pick(int edge)
        {
            // edge is an index into _g.Edges as returned by EdgeAt, not a Vec.
            var E = _g.Edges[edge];
            if (E.Vec < 0) return;
            // A valid departure pick moves on to mode 1 and a valid arrival pick to mode 2, so
            // successive clicks mark departure, then arrival, then intermediate tracks; a rejected
            // pick shows a warning and leaves the mode unchanged.
            if (_mode == 0)
            {
                bool ok = E.Platforms.Any(p => Is(p.Item2, _origin));
                if (!ok) { Warn(string.Format(Tr("Esa vía no tiene andén de {0}: la de salida tiene que ser una vía de la estación de origen."), _origin)); return; }
                Origin = E.Vec; _mode = 1;
            }
            else if (_mode == 1)
            {
                bool ok = E.Platforms.Any(p => Is(p.Item2, _dest));
                if (!ok) { Warn(string.Format(Tr("Esa vía no tiene andén de {0}: la de llegada tiene que ser una vía de la estación de destino."), _dest)); return; }
                Dest = E.Vec; _mode = 2;
            }
            else
            {
                // In intermediate mode a click toggles the track: a marked one is removed, a new
                // one is added at the end, so the order follows the clicks.
                if (Vias.Contains(E.Vec)) Vias.Remove(E.Vec); else Vias.Add(E.Vec);
            }
            RefreshSelection();
        }

        private void Warn(string msg) => ThemedBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

        private void RefreshSelection()
        {
            string[] names = { Tr("① Vía de salida"), Tr("② Vía de llegada"), Tr("③ Añadir una vía de paso") };
            string[] val = { Origin >= 0 ? Describe(Origin) : Tr("la que esté libre"),
                Dest >= 0 ? Describe(Dest) : Tr("la que esté libre"),
                string.Format(Tr("{0} marcadas"), Vias.Count) };
            for (int i = 0; i < 3; i++)
            {
                var b = _modeBtn[i]; var c = (Color)b.Tag;
                b.Text = names[i] + "\n" + val[i];
                b.Font = Theme.Font(8.75f, FontStyle.Bold);
                // The active mode's button gets a tint of its own colour at alpha 70.
                b.BackColor = _mode == i ? Color.FromArgb(70, c) : Theme.Surface2;
                b.ForeColor = _mode == i ? Color.White : Theme.Text;
            }
            // BeginUpdate and EndUpdate stop the list from redrawing while it is being rebuilt.
            _vias.BeginUpdate(); _vias.Items.Clear();
            for (int i = 0; i < Vias.Count; i++) _vias.Items.Add((i + 1) + ".  " + Describe(Vias[i]));
            _vias.EndUpdate();
            _map?.Invalidate();
        }

        private int EdgeAt(Point p)
        {
            if (_scr == null) return -1;
            // Only segments within 9 scaled pixels count, and the closest segment across all lines
            // wins.
            double best = Theme.Px(9); int hit = -1;
            foreach (var (edge, line) in _lines)
            {
                var prev = new PointF(); bool first = true;
                foreach (var (lat, lon) in line)
                {
                    var sp = _scr(lat, lon);
                    if (!first)
                    {
                        // Each pair of consecutive screen points forms one segment to test.
                        double d = SegDist(p, prev, sp);
                        if (d < best) { best = d; hit = edge; }
                    }
                    prev = sp; first = false;
                }
            }
            return hit;
        }

        private static double SegDist(Point p, PointF a, PointF b)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y, l2 = vx * vx + vy * vy;
            // Projects p onto the segment and clamps t to [0,1]; a segment shorter than about a
            // millipixel is treated as point a. Example: a=(0,0), b=(10,0), p=(15,3) gives t=1.5,
            // clamped to 1, which yields the point (10,0) and a distance of about 5.83.
            double t = l2 < 1e-6 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / l2));
            double dx = a.X + t * vx - p.X, dy = a.Y + t * vy - p.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Las vías en color: salida en verde, llegada en rojo y cada vía de paso en azul con su número
        /// (el orden importa: por esas vías pasa, en ese orden).
        /// </summary>
        private static readonly Color COrigin = Color.FromArgb(102, 187, 106);
        private static readonly Color CDest = Color.FromArgb(239, 83, 80);
        private static readonly Color CVia = Color.FromArgb(66, 165, 245);

        private void Draw(Graphics g, Func<double, double, PointF> scr)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Finds the polyline of the first edge with that Vec and returns without drawing
            // anything if there is none; a tag is drawn in a dark box centred above the middle
            // vertex.
            void Hl(int vec, Color c, float w, string tag = null)
            {
                var E = EdgeOfVec(vec);
                // Array.IndexOf turns the edge object back into the index under which _lines
                // stores it.
                var l = E == null ? null : _lines.FirstOrDefault(x => x.edge == Array.IndexOf(_g.Edges, E)).line;
                if (l == null) return;
                var pts = l.Select(x => scr(x.lat, x.lon)).ToArray();
                using (var pen = new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    if (pts.Length > 1) g.DrawLines(pen, pts);
                    if (tag != null && pts.Length > 0)
                    {
                        // Middle vertex by index, so a five-point line places the label at point
                        // 2.
                        var p = pts[pts.Length / 2];
                        using (var f = Theme.Font(8.5f, FontStyle.Bold))
                        {
                            var ts = TextRenderer.MeasureText(tag, f);
                            var rr = new Rectangle((int)p.X - ts.Width / 2 - 3, (int)p.Y - ts.Height - 8, ts.Width + 6, ts.Height + 2);
                            using (var bg = new SolidBrush(Color.FromArgb(230, 24, 28, 34))) g.FillRectangle(bg, rr);
                            ColorText.Text(g, tag, f, rr, c, TextFormatFlags.HorizontalCenter);
                        }
                    }
                }
            }
            // Drawing order matters: hover first, then the intermediate tracks, then departure and
            // arrival with wider strokes on top, so a track that is both departure and
            // intermediate shows as departure.
            if (_hover >= 0 && _hover < _g.Edges.Length) Hl(_g.Edges[_hover].Vec, Color.FromArgb(200, 255, 255, 255), 5);
            for (int i = 0; i < Vias.Count; i++) Hl(Vias[i], CVia, 6, (i + 1).ToString(CultureInfo.InvariantCulture));
            if (Origin >= 0) Hl(Origin, COrigin, 7, Tr("salida"));
            if (Dest >= 0) Hl(Dest, CDest, 7, Tr("llegada"));
        }
    }
}
