/*
 * Draws the overlay layers of the dispatch canvas and handles the block-direction menu. The
 * overlays are each dependency's coloured stretch, the ticks where one dependency meets another,
 * kilometre posts and room objects. LayersTick is called repeatedly. It starts a one-time
 * background computation of the zone spans and hands the result to the UI thread through
 * BeginInvoke, which fills _zoneSpans, _zoneLimits and the schematic cache. It then polls notes,
 * alerts and tunnels, and starts a room-object reload at most once per 15 seconds. DrawZonesUnder
 * rebuilds _zoneHits on every paint, and ZoneBandAt hit-tests against that list, so clicks match
 * the last painted frame. The layers menu only flips the show flags and repaints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static SelectOR.Trayectos;

namespace SelectOR
{
    public sealed partial class DispatchForm : Form
    {
        /// <summary>
        /// Returns false when the point hits no block marker or its state is missing or too short,
        /// so the caller can treat the click otherwise. Each state string must have at least three
        /// characters: a direction ('A', 'B' or '0'), '1' for occupied, and 'j' when the direction
        /// is set by the jefe.
        /// </summary>
        bool BlockClick(Point p)
        {
            // The last hit containing the point is taken, since later markers are drawn on top.
            // With no match, LastOrDefault yields a default element whose Rect is empty, which the
            // next check catches.
            var hit = _bHits.LastOrDefault(x => x.Rect.Contains(p));
            if (hit.Rect.IsEmpty || _bvias == null)
                return false;
            var st = BlockStates();
            // The hit index has to fall inside the state array before it is used to index both the
            // states and _bvias.
            if (st == null || hit.I >= st.Length)
                return false;
            var (T, V, _) = _bvias[hit.I];
            if (st[hit.I].Length < 3)
                return false;
            char dir = st[hit.I][0];
            bool occ = st[hit.I][1] == '1';
            // The track number is added only when the section has several tracks, and K is
            // zero-based: K = 0 shows as track 1.
            string nm = T.Vias.Count > 1 ? T.Name + ", " + Tr("vía") + " " + (V.K + 1) : T.Name;

            var m = MenuStyle.Apply(new ContextMenuStrip());
            m.Items.Add(new ToolStripMenuItem(nm) { Enabled = false });
            bool jefe = st[hit.I][2] == 'j';
            m.Items.Add(new ToolStripMenuItem((dir == '0' ? Tr("Sin sentido de bloqueo") :
                Tr("Sentido de bloqueo hacia") + " " + (dir == 'A' ? T.A : T.B)) + " · " +
                (occ ? Tr("ocupada") : Tr("libre")) + " · " +
                (jefe ? Tr("lo lleva el jefe de circulación") : Tr("automático"))) { Enabled = false });
            // Admins, or users owning any of the section's zones, get the direction choices;
            // everyone else gets one disabled line saying who sets the direction.
            bool mine = IsAdmin || (Me != null && T.Zones.Any(Mine));
            if (mine)
            {
                m.Items.Add(new ToolStripSeparator());
                void Add(string label, char d)
                {
                    var it = new ToolStripMenuItem(label);
                    // The current direction is shown ticked, and choosing it again still posts it.
                    if (d == dir) it.Checked = true;
                    // T, V and d are captured per item, so each entry posts its own direction.
                    it.Click += (_, _) => PostBlock(T, V, d);
                    m.Items.Add(it);
                }
                Add($"{Tr("Hacia")} {T.A}", 'A');
                Add($"{Tr("Hacia")} {T.B}", 'B');
                Add(Tr("Sin sentido establecido"), '0');
                // With the track occupied, the choices still appear; only a disabled hint is
                // added.
                if (occ)
                    m.Items.Add(new ToolStripMenuItem(Tr("Solo se cambia con la vía libre")) { Enabled = false });
            }
            else
            {
                m.Items.Add(new ToolStripMenuItem(jefe ? Tr("Lo cambia el jefe de circulación del trayecto") : Tr("Automático: lo pone el primer tren que entra")) { Enabled = false });
            }
            m.Show(_canvas, p);
            return true;
        }
        /// <summary>
        /// A zone in a band (band &gt; 0) takes the band colour. Any other zone takes the palette
        /// colour at its index in _zones, wrapping around; an unknown name falls back to index 0.
        /// With an 8-colour palette, the tenth zone (index 9) gets colour 1.
        /// </summary>
        Color ZoneColor(string name)
        {
            int bd = BandOfZone(name);
            if (bd > 0) return Bandas.Colors[bd];
            int i = _zones?.FindIndex(z => z.Name == name) ?? -1;
            return ZonePalette[(i < 0 ? 0 : i) % ZonePalette.Length];
        }

        /// El botón de las capas: lo que se ve encima del trazado.
        void BuildLayersBtn(Panel top)
        {
            _layersBtn = new EmojiLabel
            {
                Text = "🗺  " + Tr("Capas"), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                Font = Theme.Font(9f, FontStyle.Bold), Cursor = Cursors.Hand, Dock = DockStyle.Right,
                Width = Theme.Px(104), Margin = Padding.Empty, ForeColor = Theme.Text, BackColor = Theme.Surface2,
            };
            // The menu is rebuilt on every click, so each item's tick reads the current flag
            // value.
            _layersBtn.Click += (_, _) =>
            {
                var m = MenuStyle.Apply(new ContextMenuStrip());
                void Add(string label, Func<bool> get, Action<bool> set)
                {
                    var it = new ToolStripMenuItem(label) { CheckOnClick = true, Checked = get() };
                    // Toggling writes the flag through the setter and repaints the canvas, so the
                    // layer shows or hides at once.
                    it.CheckedChanged += (_, _) => { set(it.Checked); _canvas.Invalidate(); };
                    m.Items.Add(it);
                }
                Add(Tr("Tramo de cada dependencia"), () => _showZones, v => _showZones = v);
                // The PK flag is also copied into SchematicDraw.ShowPk, so the schematic drawing
                // follows it too.
                Add(Tr("Puntos kilométricos (PK)"), () => _showPk, v => { _showPk = v; SchematicDraw.ShowPk = v; });
                Add(Tr("Objetos de la sala"), () => _showObjs, v => _showObjs = v);
                Add(Tr("Túneles"), () => _showTunnels, v => _showTunnels = v);
                Add(Tr("Notas del administrador"), () => _showNotes, v => _showNotes = v);
                Add(Tr("Sentido de bloqueo"), () => _showBlocks, v => _showBlocks = v);
                m.Show(_layersBtn, new Point(0, _layersBtn.Height));
            };
            new ToolTip().SetToolTip(_layersBtn, Tr("Lo que se ve encima del trazado: el tramo de cada dependencia, los PK y los objetos de la sala"));
            var gap = new Panel { Dock = DockStyle.Right, Width = Theme.Px(6), BackColor = top.BackColor };
            top.Controls.Add(_layersBtn);
            top.Controls.Add(gap);
        }

        /// Las dependencias se calculan una a una fuera del hilo de la ventana, una sola vez, y se
        /// guardan; los trenes siguen repintándose mientras.
        void LayersTick()
        {
            // Runs only while no spans exist and none are being computed, and once graph, zones
            // and board are all loaded. _zoneSpansBusy keeps a second task from starting
            // meanwhile.
            if (_zoneSpans == null && !_zoneSpansBusy && _g != null && _zones != null && _board != null)
            {
                _zoneSpansBusy = true;
                // Locals and a copy of the zone list are handed to the task, so it works on a
                // snapshot rather than the live list.
                var g = _g; var geo = _geo; var zones = _zones.ToList();
                Task.Run(() =>
                {
                    var d = new Dictionary<string, List<(int, double, double)>>();
                    var maps = new Dictionary<string, Schematic>();
                    foreach (var z in zones)
                    {
                        Schematic sk;
                        // A zone whose schematic throws or comes back null is skipped and gets no
                        // spans.
                        try { sk = Schematic.Build(g, geo, z); }
                        catch { continue; }
                        if (sk == null) continue;
                        maps[z.Name] = sk;
                        var spans = new List<(int, double, double)>();
                        // Only drawn ranges longer than 0.5 are kept: a range from 10.0 to 10.4 is
                        // dropped.
                        foreach (int ei in sk.DrawnEdges)
                            if (sk.DrawnRange(ei, out double f, out double t) && t - f > 0.5)
                                spans.Add((ei, f, t));
                        d[z.Name] = spans;
                    }
                    return (d, maps);
                }).ContinueWith(t =>
                {
                    // On a fault or a disposed form the busy flag is cleared but _zoneSpans stays
                    // null, so the next tick starts the computation again.
                    if (IsDisposed || t.IsFaulted) { _zoneSpansBusy = false; return; }
                    try
                    {
                        // The results are assigned on the UI thread, which is also where painting
                        // reads them.
                        BeginInvoke(new Action(() =>
                        {
                            _zoneSpans = t.Result.d;
                            _zoneLimits = Limits(t.Result.d);
                            _zoneSpansBusy = false;
                            // Los diagramas que llegan, a la caché.
                            foreach (var kv in t.Result.maps)
                                if (!_cache.ContainsKey(kv.Key)) _cache[kv.Key] = kv.Value;
                            // Schematics that are already cached are kept; only new zone names are
                            // added.
                            _canvas.Invalidate();
                        }));
                    }
                    catch { _zoneSpansBusy = false; }
                });
            }
            // Las notas, los avisos y los túneles se miran en cada vuelta.
            NotesTick();
            AlertsTick();
            TunnelsTick();
            // The next reload is scheduled 15 seconds after this one starts. _objBusy is set here
            // and is not cleared in this method.
            if (!_objBusy && DateTime.UtcNow >= _objNext)
            {
                _objBusy = true; _objNext = DateTime.UtcNow.AddSeconds(15);
                _ = LoadRoomObjectsAsync();
            }
        }

        /// La dependencia del tramo de trazado bajo el cursor, o null. Cuenta el ancho con que
        /// se pinta el tramo.
        string ZoneBandAt(Point p)
        {
            // Hit-tests the polylines recorded by the last DrawZonesUnder pass, so it finds
            // nothing before the first paint or while the layer is hidden.
            if (!_showZones || _zoneHits.Count == 0) return null;
            string zn = null;
            double bd = double.MaxValue;
            bool lines = true;
            foreach ((string z, PointF[] pts, float w) in _zoneHits)
            {
                // The tolerance is half the drawn stroke plus 3 scaled pixels: a 20 px band
                // accepts clicks up to 10 px + 3 px from the centre line.
                double tol = w / 2 + Theme.Px(3);
                double d = double.MaxValue;
                // Por tramos rectos, como el dibujo, no por vértices: cerca de una curva entre
                // dos puntos de la polilínea no cae ninguno y no había tramo en el que clicar.
                for (int i = 1; i < pts.Length; i++) d = Math.Min(d, SegDist(p, pts[i - 1], pts[i]));
                if (d > tol) continue;
                // Una dependencia que no es línea gana a una línea; entre iguales, la más cercana.
                bool line = IsLineZone(z);
                // The first candidate is always taken because zn is null. After that, a non-line
                // zone replaces a line zone whatever the distance, and between zones of the same
                // kind the nearer one wins.
                if (zn == null || (lines && !line) || (lines == line && d < bd)) { zn = z; bd = d; lines = line; }
            }
            return zn;
        }

        /// Dónde se tocan dos dependencias en un mismo tramo del trazado: el punto medio entre el
        /// final de una y el principio de la otra.
        static List<(int Edge, double At)> Limits(Dictionary<string, List<(int, double, double)>> d)
        {
            // Collects both endpoints of every span, keyed by edge and tagged with the zone name.
            var pts = new Dictionary<int, List<(double P, string Z)>>();
            foreach (var kv in d)
                foreach (var (e, fr, to) in kv.Value)
                {
                    if (!pts.TryGetValue(e, out var l)) pts[e] = l = new List<(double, string)>();
                    l.Add((fr, kv.Key));
                    l.Add((to, kv.Key));
                }
            var every = new List<(int, double)>();
            foreach (var kv in pts)
            {
                // After sorting, neighbouring endpoints from different zones less than 3 apart
                // make a boundary at their midpoint. Positions within 3 of a boundary already
                // found on that edge are not added again. If one zone ends at 120.0 and another
                // starts at 121.0 on edge 5, the result is (5, 120.5).
                var all = kv.Value.OrderBy(x => x.P).ToList();
                for (int i = 1; i < all.Count; i++)
                    if (all[i].Z != all[i - 1].Z && all[i].P - all[i - 1].P < 3 &&
                        !every.Any(r => r.Item1 == kv.Key && Math.Abs(r.Item2 - all[i].P) < 3))
                        every.Add((kv.Key, (all[i].P + all[i - 1].P) / 2));
            }
            return every;
        }

        /// El tramo de cada dependencia, debajo de los trenes: un trazo ancho y translúcido de su
        /// color, el nombre de las líneas y una raya donde una dependencia da paso a otra.
        private void DrawZonesUnder(Graphics g, Func<PointF, PointF> P, float zoom, RectangleF view)
        {
            bool InView(PointF[] pts)
            {
                foreach (var p in pts) if (view.Contains(p)) return true;
                return false;
            }
            _zoneHits.Clear();
            if (!_showZones || _zoneSpans == null || _board == null) return;
            // Stroke width is 1 + 1.7·zoom, clamped to 1.6–7. At zoom 2 that gives 4.4 and a band
            // of 4.4·3 + 7 = 20.2; at zoom 0.02 it gives 1.6 and a band of 1.6·2 + 4 = 7.2.
            float wid = Math.Max(1.6f, Math.Min(7f, 1f + zoom * 1.7f));
            float band = zoom < 0.05f ? wid * 2 + 4 : wid * 3 + 7;
            var labels = new List<(string, PointF, Color)>();
            foreach (var kv in _zoneSpans)
            {
                Color c = ZoneColor(kv.Key);
                bool linea = IsLineZone(kv.Key);
                // With a band selected, its zones are drawn at alpha 120 and the others almost
                // hidden at 14. With no band selected, line zones use 30 and other zones 64.
                using (var pen = new Pen(Color.FromArgb(_curBand > 0 ? (BandOfZone(kv.Key) == _curBand ? 120 : 14) : (linea ? 30 : 64), c), band)
                    { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    PointF[] mejorDib = null; float mejorLen = 0f;
                    foreach (var (edge, from, to) in kv.Value)
                    {
                        var pts0 = _board.Piece(edge, from, to);
                        if (pts0 == null || pts0.Length < 2) continue;
                        var pts = pts0.Select(P).ToArray();
                        // A piece is skipped, and left out of the hit list, when none of its
                        // vertices lies in the view.
                        if (!InView(pts)) continue;
                        g.DrawLines(pen, pts);
                        _zoneHits.Add((kv.Key, pts, band));
                        float len = 0f;
                        for (int i = 1; i < pts.Length; i++) len += Dist(pts[i - 1], pts[i]);
                        // The longest visible piece of each zone is kept as the place for its
                        // name.
                        if (len > mejorLen) { mejorLen = len; mejorDib = pts; }
                    }
                    // Only line zones are named, only when that piece is longer than 140 scaled
                    // pixels, and only below zoom 1.2.
                    if (linea && mejorDib != null && mejorLen > Theme.Px(140) && zoom < 1.2f) labels.Add((kv.Key, Mid(mejorDib), c));
                }
            }
            // Boundary ticks are left out at the smallest zooms, the same threshold at which the
            // band width changes.
            if (zoom >= 0.05f)
            {
                // Una raya donde una dependencia da paso a otra.
                using (var pen = new Pen(Color.FromArgb(215, 230, 235, 240), Math.Max(1.6f, wid * 0.55f)))
                    foreach (var (edge, at) in _zoneLimits)
                    {
                        // La perpendicular, a medio camino entre un metro antes y uno después.
                        var a = P(_board.At(edge, Math.Max(0, at - 1)));
                        // The points one unit either side of the boundary are clamped to 0 and the
                        // edge length, so boundaries at an edge end still get a direction.
                        var b = P(_board.At(edge, Math.Min(_board.G.Edges[edge].Len, at + 1)));
                        var m = new PointF((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                        // The tick crosses the midpoint, perpendicular to the a→b direction.
                        if (view.Contains(m)) Tick(g, pen, m, b, band * 1.1f);
                    }
            }
            if (labels.Count == 0) return;
            // Sin que un rótulo pise a otro.
            using var font = Theme.Font(8f, FontStyle.Bold);
            var labelBoxes = new List<RectangleF>();
            foreach (var (z, m, c) in labels)
            {
                var sz = g.MeasureString(z, font);
                // The label box is centred horizontally on the midpoint and placed just below the
                // stroke.
                var lb = new RectangleF(m.X - sz.Width / 2, m.Y + band / 2 + 2, sz.Width, sz.Height);
                // The first label placed wins; any later one that overlaps it is dropped.
                if (labelBoxes.Any(t => t.IntersectsWith(lb))) continue;
                labelBoxes.Add(lb);
                using (var back = new SolidBrush(Color.FromArgb(200, 20, 24, 30))) g.FillRectangle(back, RectangleF.Inflate(lb, 3, 1));
                using (var br = new SolidBrush(Color.FromArgb(235, c))) g.DrawString(z, font, br, lb.X, lb.Y);
            }
        }

        /// <summary>
        /// Draws a segment through end, perpendicular to end→next, with half-length 0.75·w. Nothing
        /// is drawn when the two points are under 0.01 apart.
        /// </summary>
        static void Tick(Graphics g, Pen pen, PointF end, PointF next, float w)
        {
            float dx = next.X - end.X, dy = next.Y - end.Y;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len < 0.01f) return;
            // (-dy, dx)/len is the unit normal of the direction vector.
            float px = -dy / len, py = dx / len; // la perpendicular
            w *= 0.75f;
            g.DrawLine(pen, end.X - px * w, end.Y - py * w, end.X + px * w, end.Y + py * w);
        }

        static float Dist(PointF a, PointF b) { float dx = a.X - b.X, dy = a.Y - b.Y; return (float)Math.Sqrt(dx * dx + dy * dy); }

        /// El punto a mitad del recorrido de la polilínea.
        static PointF Mid(PointF[] pts)
        {
            // Walks the segments until the running length reaches half the total, then
            // interpolates inside that segment. For (0,0), (10,0), (10,10) the total is 20, the
            // halfway mark is 10, and the result is (10,0). If every segment has zero length, the
            // middle vertex is returned.
            float total = 0; for (int i = 1; i < pts.Length; i++) total += Dist(pts[i - 1], pts[i]);
            float at = total / 2, so = 0;
            for (int i = 1; i < pts.Length; i++)
            {
                float seg = Dist(pts[i - 1], pts[i]);
                if (so + seg >= at && seg > 0)
                {
                    float f = (at - so) / seg;
                    return new PointF(pts[i - 1].X + (pts[i].X - pts[i - 1].X) * f, pts[i - 1].Y + (pts[i].Y - pts[i - 1].Y) * f);
                }
                so += seg;
            }
            return pts[pts.Length / 2];
        }

        /// Lo de encima del trazado de la estación: los PK y los objetos de la sala.
        void DrawBoardLayers(Graphics g, Rectangle area)
        {
            if (_board == null) return;
            // The view is enlarged by 20 px, so markers just off the edge still appear partly
            // drawn.
            var view = RectangleF.Inflate(area, 20, 20);
            if (_showPk && _bZoom >= 0.05f)
            {
                var placed = new List<PointF>();
                float gap = Theme.Px(80);
                using var font = Theme.Font(7.6f);
                using var brush = new SolidBrush(Color.FromArgb(200, 205, 210));
                var ci = I18n.Culture;
                var edges = _board.G.Edges;
                for (int i = 0; i < edges.Length; i++)
                    foreach ((double at, float val) in edges[i].MilePosts)
                    {
                        var pp = Bp(_board.At(i, at));
                        if (!view.Contains(pp)) continue;
                        // Uno solo por sitio: el que cae junto a otro ya puesto no se rotula.
                        if (placed.Any(s => Math.Abs(s.X - pp.X) < gap && Math.Abs(s.Y - pp.Y) < gap * 0.4f)) continue;
                        placed.Add(pp);
                        g.FillEllipse(brush, pp.X - 2.4f, pp.Y - 2.4f, 4.8f, 4.8f);
                        // Values within 0.05 of a whole number print without decimals, others with
                        // one, using I18n.Culture's separator: 12.03 prints as "PK 12" and 12.4 as
                        // "PK 12.4".
                        string text = "PK " + val.ToString(Math.Abs(val - Math.Round(val)) < 0.05 ? "0" : "0.#", ci);
                        var po = new PointF(pp.X + 5, pp.Y - font.Height - 1);
                        // A dark copy offset by 1 px is drawn first, as a shadow behind the text.
                        using (var shade = new SolidBrush(Color.FromArgb(200, 10, 12, 14))) g.DrawString(text, font, shade, po.X + 1, po.Y + 1);
                        using (var text2 = new SolidBrush(Color.FromArgb(205, 212, 218))) g.DrawString(text, font, text2, po.X, po.Y);
                    }
            }
            // Object positions are projected from latitude and longitude into board coordinates.
            // The last argument is true only from zoom 0.45 upward.
            if (_showObjs && _roomObjs.Count > 0)
                DrawObjects(g, view, o => { var (x, y) = _board.G.Proj(o.Lat, o.Lon); return Bp(_board.W(x, y)); }, _bZoom >= 0.45f);
        }

        /// Lo mismo sobre el diagrama de una dependencia.
        void DrawSchematicLayers(Graphics g, Rectangle area)
        {
            // Only room objects are drawn over a schematic.
            if (!_showObjs || _cur == null || _roomObjs.Count == 0) return;
            var view = RectangleF.Inflate(area, 20, 20);
            DrawObjects(g, view, o =>
            {
                // An object that cannot be located on the schematic maps to null.
                if (!_cur.Locate(o.Lat, o.Lon, out int ei, out double dd)) return null;
                // The object is placed at the middle point of the piece one unit either side of
                // its position, then scaled by _zoom and offset by _origin.
                var pts = _cur.Piece(ei, dd - 1, dd + 1);
                if (pts == null || pts.Length == 0) return (PointF?)null;
                var p = pts[pts.Length / 2];
                return new PointF(_origin.X + p.X * _zoom, _origin.Y + p.Y * _zoom);
            }, true);
        }
    }
}
