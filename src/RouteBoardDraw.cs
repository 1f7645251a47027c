/*
 * Paints one route board onto a Graphics surface in layers: background, platforms, track circuits
 * coloured by live state, queued routes, switches, scissors crossings, buffers, level crossings,
 * signals, trains and labels. Most layers are skipped below a zoom threshold or when outside the
 * view. Each Draw of a non-null board stores its origin, zoom, signal hit boxes and placed station
 * label boxes in a per-board record, and SignalAt, SwitchAt, ScissorAt and StationLabels answer
 * from that record, so they reflect the latest Draw of the same board. Draw also writes screen
 * positions back onto switches and signals. With null live data everything takes its free or
 * unknown colour.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using static SelectOR.SchematicDraw;

namespace SelectOR;

/// <summary>
/// Dibuja el puente de mando de toda la ruta (<see cref="RouteBoard"/>): circuitos de vía con su estado vivo, andenes,
/// agujas, tijeras, topes, pasos a nivel, señales, trenes y rótulos de estación. Las búsquedas bajo el cursor usan la
/// transformación (origen, zoom) del último dibujo de cada cuadro.
/// </summary>
public static class RouteBoardDraw
{
    /// <summary>
    /// Transformation and hit boxes from the latest Draw of one board; the lookup methods read only
    /// this.
    /// </summary>
    sealed class Last
    {
        public PointF O; public float Z = 1;
        public readonly List<(RouteBoard.Sg sg, RectangleF box)> Sigs = new();
        public readonly List<(string name, RectangleF box)> Labels = new();
    }
    /// <summary>
    /// Keyed weakly on the board, so an entry goes away with its board and never needs removing.
    /// </summary>
    static readonly ConditionalWeakTable<RouteBoard, Last> _last = new();
    static readonly Color Unlit = Color.FromArgb(62, 70, 80);

    /// <summary>
    /// origin and zoom map board coordinates to pixels through S: with origin (100,50) and zoom 2,
    /// the point (10,5) lands at (120,60).
    /// </summary>
    public static void Draw(Graphics g, RouteBoard b, SchematicLive live, PointF origin, float zoom, Rectangle area)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var bg = new SolidBrush(Bg)) g.FillRectangle(bg, area);
        if (b == null) return;
        // Replaced before anything is drawn; a null board returns earlier, leaving the previous
        // record in place.
        var last = new Last { O = origin, Z = zoom };
        _last.AddOrUpdate(b, last);
        PointF S(PointF p) => new(origin.X + p.X * zoom, origin.Y + p.Y * zoom);
        // 60 px margin so items just outside the area, whose strokes reach into it, still get
        // drawn.
        var vis = RectangleF.Inflate(area, 60, 60);
        // The bounding-box test catches a polyline that crosses the view while all its points lie
        // outside it.
        bool InView(PointF[] pts) => pts.Any(vis.Contains) || pts.Length > 1 && vis.IntersectsWith(RectangleF.FromLTRB(pts.Min(q => q.X), pts.Min(q => q.Y), pts.Max(q => q.X), pts.Max(q => q.Y)));
        // Track width is 1 + 1.5·zoom clamped to [1.5, 5]: zoom 1 gives 2.5, zoom 4 gives 5. lw is
        // 1.6·zoom clamped to [1.2, 2.5].
        float shx = Math.Max(1.5f, Math.Min(5f, 1f + 1.5f * zoom)), lw = Math.Max(1.2f, Math.Min(2.5f, 1.6f * zoom));
        // Priority is occupied, then cancelling, then route; a range overlapping a route piece
        // makes it RouteCol, or CallOnCol when every overlapping piece is call-on.
        Color StateCol(int e, double f, double t, Color free)
        {
            if (live == null) return free;
            if (live.Occupied.TryGetValue(e, out var o) && ElemRanges(o, f, t)) return Busy;
            if (live.Cancelling.TryGetValue(e, out var c) && ElemRanges(c, f, t)) return CancelCol;
            // The 0.5 tolerance drops pieces that only touch the range: with f=0, t=100, a route
            // from 100 to 200 gives 100 < 99.5, false, so it does not colour this circuit.
            var m = live.Route.TryGetValue(e, out var r) ? r.Where(q => Math.Min(q.From, q.To) < t - 0.5 && f < Math.Max(q.From, q.To) - 0.5).ToList() : null;
            return m == null || m.Count == 0 ? free : m.All(q => q.CallOn) ? CallOnCol : RouteCol;
        }

        // andenes, por el lado libre de su vía
        if (zoom >= 0.2f)
        {
            // Platform thickness is 3·zoom clamped to [2, 7].
            float plH = Math.Max(2f, Math.Min(7f, 3f * zoom));
            using var pp = new Pen(PlatCol, plH) { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
            foreach (var pl in b.Platforms)
            {
                var pts = b.Piece(pl.E, pl.A, pl.B)?.Select(S).ToArray();
                if (pts == null || !InView(pts)) continue;
                // Shift clears half the track stroke, a 1.5 px gap and half the platform stroke;
                // the sign of Side picks which side of the line.
                g.DrawLines(pp, Offset(pts, pl.Side * (shx / 2 + 1.5f + plH / 2)));
            }
        }
        // circuitos de vía: ocupados, en anulación, con ruta o libres
        var pens = new Dictionary<Color, Pen>();
        foreach (var (e, f, t) in b.Circuits)
        {
            var raw = b.Piece(e, f, t);
            if (raw == null) continue;
            var pts = raw.Select(S).ToArray();
            if (!InView(pts)) continue;
            // When Trim returns null the circuit is not drawn at all.
            if (zoom >= 0.3f && (pts = Trim(pts, lw)) == null) continue;
            var col = StateCol(e, f, t, TrackCol);
            // One pen per colour for this draw, all disposed right after the loop.
            if (!pens.TryGetValue(col, out var pen)) pens[col] = pen = new Pen(col, shx) { LineJoin = LineJoin.Round, StartCap = LineCap.Flat, EndCap = LineCap.Flat };
            g.DrawLines(pen, pts);
        }
        foreach (var p in pens.Values) p.Dispose();
        // Queued ranges are dashed over the track, and only pieces with at least two points are
        // drawn.
        if (live != null && live.Queued.Count > 0)
            using (var cola = new Pen(QueueColor, Math.Max(1.4f, shx - 1f)) { DashStyle = DashStyle.Dash })
                foreach (var kv in live.Queued)
                    foreach (var (qa, qb) in kv.Value)
                        if (b.Piece(kv.Key, qa, qb)?.Select(S).ToArray() is { Length: >= 2 } qp && InView(qp)) g.DrawLines(cola, qp);

        // agujas: la pata puesta y la otra cortada; sus palancas
        int Pos(int order) => live?.SwitchPos != null && order >= 0 ? live.SwitchPos(order) : -1;
        // Pos gives -1 and Locked gives false when there is no live callback or the switch has no
        // order.
        bool Locked(int order) => live?.Locked != null && order >= 0 && live.Locked(order);
        using (var nf = Theme.Font(6.6f))
        using (var nb = new SolidBrush(Color.FromArgb(190, 196, 204)))
        using (var lb = new SolidBrush(LockCol))
            foreach (var w in b.Switches)
            {
                // The screen position is written back for every switch, including those skipped
                // just below.
                var at = S(w.At);
                (w.X, w.Y) = (at.X, at.Y);
                // Switches that belong to a scissors crossing are drawn by the scissors block
                // instead.
                if (zoom < 0.25f || b.ScissorNodes.Contains(w.Node) || !vis.Contains(at)) continue;
                var legs = w.Legs.Select(l => l?.Select(S).ToArray()).ToArray();
                int pos = Pos(w.Order);
                bool lk = Locked(w.Order);
                if (live?.SwitchPos != null)
                {
                    // The leg colour is taken from the exit edge of the set position only when
                    // that position is 0 or 1 and such an edge exists; the call is also told
                    // whether that edge starts at this node, and its length.
                    b.G.JunctionOf(w.Node, out _, out _, out _, out var ex);
                    var legCol = pos is 0 or 1 && ex != null && pos < ex.Length && ex[pos] >= 0
                        ? LegLiveCol(live, ex[pos], b.G.Edges[ex[pos]].A == w.Node, b.G.Edges[ex[pos]].Len) : null;
                    // The set leg goes first: position 1 swaps the legs, while 0 or unknown keeps
                    // legs[0] first.
                    DrawSwitchState(g, pos == 1 ? legs[1] : legs[0], pos == 1 ? legs[0] : legs[1], pos, lk, shx, StraightLeg(b, w, legs), legCol);
                    if (w.Order >= 0 && live.Discord.Contains(w.Order)) DrawDiscord(g, at, shx);
                }
                // Caption at zoom ≥ 0.6: the label, else the number if positive, else nothing;
                // locked switches use LockCol.
                if (zoom >= 0.6f && (w.Label ?? (w.Number > 0 ? w.Number.ToString() : null)) is string txt)
                    g.DrawString(txt, nf, lk ? lb : nb, at.X + shx, at.Y + shx / 2);
            }

        // tijeras: caja con sus dos paralelas y sus dos diagonales, encendidas según sus agujas
        foreach (var tj in b.Scissors)
        {
            // Corners come from the four switches; the frame polygon visits them as 0,1,3,2, so
            // 0–1 and 2–3 are the parallels and 0–3 and 2–1 the diagonals.
            var c = tj.S.Select(w => S(w.At)).ToArray();
            if (!InView(c) || zoom < 0.25f) continue;
            var pos = tj.S.Select(w => Pos(w.Order)).ToArray();
            bool known = pos.All(x => x >= 0);
            // A segment lights only when all four positions are known, both its switches define a
            // straight position, and both stand straight for a parallel or both off straight for a
            // diagonal.
            bool Set(int i, int j, bool straight) => known && tj.StraightK[i] >= 0 && tj.StraightK[j] >= 0
                && (pos[i] == tj.StraightK[i]) == straight && (pos[j] == tj.StraightK[j]) == straight;
            var segs = new[] { (0, 1, true, SwitchStraightCol), (2, 3, true, SwitchStraightCol), (0, 3, false, SwitchDivergeCol), (2, 1, false, SwitchDivergeCol) };
            using (var frame = new Pen(tj.S.Any(w => Locked(w.Order)) ? LockCol : Color.FromArgb(110, 120, 132), 1.2f)) g.DrawPolygon(frame, new[] { c[0], c[1], c[3], c[2] });
            for (int k = 0; k < 4; k++)
            {
                var (i, j, st, setCol) = segs[k];
                // Live state covers the whole edge (0 to MaxValue) and overrides the lit or unlit
                // colour.
                var col = StateCol(tj.Edges[k], 0, double.MaxValue, Set(i, j, st) ? setCol : Unlit);
                using var p = new Pen(col, Math.Max(1.4f, shx - 0.6f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawLine(p, c[i], c[j]);
            }
            if (zoom >= 0.6f && tj.Name != null)
                using (var tf = Theme.Font(6.6f, FontStyle.Bold))
                using (var tb = new SolidBrush(Color.FromArgb(190, 196, 204)))
                    g.DrawString(tj.Name, tf, tb, c.Average(q => q.X), c.Min(q => q.Y) - 14f);
        }

        // topes y pasos a nivel
        if (zoom >= 0.3f)
        {
            using (var bp = new Pen(TrackCol, shx))
                foreach (var bz in b.Buffers.Select(S).Where(vis.Contains))
                    g.DrawEllipse(bp, bz.X - shx, bz.Y - shx, 2 * shx, 2 * shx);
            using var lf = Theme.Font(6.4f, FontStyle.Bold);
            foreach (var pn in b.LevelXs)
            {
                var at = S(pn.At);
                if (!vis.Contains(at)) continue;
                // null when there is no live callback, drawn dashed grey; false draws solid grey,
                // true solid red.
                bool? closed = live?.LevelClosed != null ? live.LevelClosed(pn.Cr) : null;
                float reach = shx / 2 + 5f;
                // n is perpendicular to the crossing direction with length reach; the two bars sit
                // 2.5 px either side along Dir.
                var n = new PointF(-pn.Dir.Y * reach, pn.Dir.X * reach);
                using (var p = new Pen(closed == true ? Color.FromArgb(214, 58, 46) : Color.FromArgb(190, 198, 206), 2.2f) { DashStyle = closed.HasValue ? DashStyle.Solid : DashStyle.Dash })
                    foreach (float d in new[] { -2.5f, 2.5f })
                        g.DrawLine(p, at.X - n.X + pn.Dir.X * d, at.Y - n.Y + pn.Dir.Y * d, at.X + n.X + pn.Dir.X * d, at.Y + n.Y + pn.Dir.Y * d);
                if (zoom >= 0.8f)
                    using (var tb = new SolidBrush(closed == true ? Color.FromArgb(255, 120, 105) : Color.FromArgb(170, 178, 186)))
                        g.DrawString(PnLabel(new[] { pn.Cr }), lf, tb, at.X + Math.Abs(n.X) + 3f, at.Y + Math.Abs(n.Y) + 1f);
            }
        }

        // señales: mástil hacia su lado, brazo en el sentido de la marcha y el foco o la figura
        if (zoom >= 0.08f)
        {
            // Signal scale is zoom/1.4 clamped to [0.7, 2.5]: at zoom 1.4 it is 1, giving lamp
            // radius 3.2, mast 7 and arm 4.5 px.
            float an = Math.Max(0.7f, Math.Min(2.5f, zoom / 1.4f)), rad = 3.2f * an, mastL = 7f * an, armL = 4.5f * an;
            float ap = 2.3f * Math.Max(0.85f, Math.Min(1.4f, zoom)) * an;
            using var mast = new Pen(Color.FromArgb(150, 160, 170), 1.1f * Math.Min(2f, an));
            using var ring = new Pen(Color.FromArgb(220, 15, 17, 19), 1.2f * Math.Min(2f, an));
            foreach (var sg in b.Signals)
            {
                var foot = S(sg.At);
                if (!vis.Contains(foot)) continue;
                var sv = sg.SideV;
                var top = new PointF(foot.X + sv.X * mastL, foot.Y + sv.Y * mastL);
                var end = new PointF(top.X + sg.Dir.X * armL, top.Y + sg.Dir.Y * armL);
                g.DrawLine(mast, foot, top);
                g.DrawLine(mast, top, end);
                // Only signals pointing mostly sideways (|Dir.X| ≥ 0.5) ask for a figure; the rest
                // fall back to a plain lamp.
                var fig = Math.Abs(sg.Dir.X) >= 0.5f ? live?.Figure?.Invoke(sg.S) : null;
                RectangleF box;
                // The highlight ring shows while the clock's millisecond is below 600, so each
                // repaint within a second shows it or not.
                if (live != null && sg.S.Obj >= 0 && live.Flash.Contains(sg.S.Obj) && DateTime.Now.Millisecond < 600)
                    using (var fl = new Pen(Color.FromArgb(255, 213, 79), 2.2f)) g.DrawEllipse(fl, end.X - rad - 6f, end.Y - rad - 6f, 2 * rad + 12f, 2 * rad + 12f);
                if (fig != null)
                {
                    // Records on live that a flashing figure was drawn in this pass.
                    if (RoomMapDraw.Flashing(fig)) live.Blinking = true;
                    box = RoomMapDraw.DrawFigure(g, fig, end, ap, zoom < 0.7f, sg.Dir.X >= 0 ? 1 : -1);
                }
                else
                {
                    // -1 when there is no aspect callback, drawn as a dark grey lamp.
                    int aspect = live?.Aspect?.Invoke(sg.S) ?? -1;
                    var c = new PointF(end.X + sg.Dir.X * rad, end.Y + sg.Dir.Y * rad);
                    box = new RectangleF(c.X - rad, c.Y - rad, 2 * rad, 2 * rad);
                    // Sweep 180°→360° on a y-down surface fills the upper half with aspect 0's
                    // colour; 0°→180° fills the lower half white.
                    if (RoomMapDraw.IsCallOn(aspect))
                    {
                        using (var lo = new SolidBrush(RoomMapDraw.AspectColor(0))) g.FillPie(lo, box.X, box.Y, box.Width, box.Height, 180f, 180f);
                        using (var hi = new SolidBrush(RoomMapDraw.CallOnWhite)) g.FillPie(hi, box.X, box.Y, box.Width, box.Height, 0f, 180f);
                    }
                    else using (var lb = new SolidBrush(aspect < 0 ? Color.FromArgb(70, 76, 84) : RoomMapDraw.AspectColor(aspect))) g.FillEllipse(lb, box);
                    g.DrawEllipse(ring, box);
                }
                (sg.X, sg.Y) = (box.X + box.Width / 2, box.Y + box.Height / 2);
                // The hit box joins the lamp or figure box with 2 px around the mast foot, so the
                // foot is clickable too.
                last.Sigs.Add((sg, RectangleF.Union(box, new RectangleF(foot.X - 1, foot.Y - 1, 2, 2))));
            }
        }

        // trenes
        if (live != null)
            using (var tf = Theme.Font(7.4f, FontStyle.Bold))
                foreach (var (name, sub, path, own, room) in live.Trains)
                {
                    if (path == null || path.Length < 1) continue;
                    // Own train uses Occ, a room train RoomAi.Color, any other AiCol.
                    var tc = own ? Occ : room ? RoomAi.Color : AiCol;
                    var sp = path.Select(S).ToArray();
                    if (!InView(sp)) continue;
                    if (sp.Length >= 2) using (var tp = new Pen(Color.FromArgb(235, tc), Math.Max(1.5f, shx + 1f))) g.DrawLines(tp, sp);
                    DrawHeadArrow(g, sp, tc, shx);
                    // The name box sits 12 px above the middle point of the path.
                    var mid = sp[sp.Length / 2];
                    var ns = g.MeasureString(name, tf);
                    var r = new RectangleF(mid.X - ns.Width / 2 - 3, mid.Y - 12 - ns.Height, ns.Width + 6, ns.Height);
                    using (var bb = new SolidBrush(Color.FromArgb(235, 26, 31, 38))) g.FillRectangle(bb, r);
                    using (var p = new Pen(tc, 1f)) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
                    using (var tb = new SolidBrush(tc)) g.DrawString(name, tf, tb, r.X + 3, r.Y);
                }

        // rótulos: estaciones (clicables) y apartaderos con nombre
        if (zoom >= 0.15f)
            using (var ff = Theme.Font(7f, FontStyle.Italic))
            using (var fb = new SolidBrush(SidingCol))
                foreach (var (name, at) in b.Freight)
                {
                    var q = S(at);
                    // Siding names are placed 4 px right and below their point, with no overlap
                    // check.
                    if (vis.Contains(q)) g.DrawString(name, ff, fb, q.X + 4, q.Y + 4);
                }
        using var sf = Theme.Font(zoom >= 0.5f ? 10f : 8.5f, FontStyle.Bold);
        using var sb = new SolidBrush(StationCol);
        using var sk = new SolidBrush(Color.FromArgb(235, 18, 21, 26));
        using var spn = new Pen(Color.FromArgb(120, StationCol), 1.2f);
        foreach (var (name, c, box) in b.Stations)
        {
            var txt = name.ToUpperInvariant();
            var ts = g.MeasureString(txt, sf);
            var q = S(new PointF(c.X, box.Top));
            var r = new RectangleF(q.X - ts.Width / 2 - 6, q.Y - 10 - ts.Height - 4, ts.Width + 12, ts.Height + 4);
            // A station label overlapping one already placed is skipped, so earlier entries in
            // Stations win.
            if (!vis.IntersectsWith(r) || last.Labels.Any(o => o.box.IntersectsWith(r))) continue;
            g.FillRectangle(sk, r);
            g.DrawRectangle(spn, r.X, r.Y, r.Width, r.Height);
            g.DrawString(txt, sf, sb, r.X + 6, r.Y + 2);
            // Only labels actually drawn are recorded, so StationLabels returns exactly what is on
            // screen.
            last.Labels.Add((name, r));
        }
    }

    /// <summary>La polilínea desplazada <paramref name="d"/> px a su izquierda (normal (-dy, dx) de cada tramo).</summary>
    static PointF[] Offset(PointF[] p, float d)
    {
        var r = new PointF[p.Length];
        for (int i = 0; i < p.Length; i++)
        {
            // Direction comes from the neighbours on both sides, or one side at the ends: for
            // (0,0),(10,0) and d=2, dx=10, dy=0 and each point moves to y=2. Coincident neighbours
            // leave the point unchanged.
            var a = p[Math.Max(0, i - 1)]; var c = p[Math.Min(p.Length - 1, i + 1)];
            float dx = c.X - a.X, dy = c.Y - a.Y, l = (float)Math.Sqrt(dx * dx + dy * dy);
            r[i] = l < 1e-6f ? p[i] : new PointF(p[i].X - dy / l * d, p[i].Y + dx / l * d);
        }
        return r;
    }

    /// <summary>La pata que sigue la dirección de la vía de entrada (talón) de la aguja: la directa.</summary>
    static int StraightLeg(RouteBoard b, RouteBoard.Sw w, PointF[][] legs)
    {
        // Falls back to FlatLeg when the node is no junction, has no trailing edge, or a leg has
        // fewer than two points.
        if (!b.G.JunctionOf(w.Node, out _, out int tr, out _, out _) || tr < 0 || legs.Any(l => l == null || l.Length < 2)) return FlatLeg(legs);
        var E = b.G.Edges[tr];
        // Samples the trailing edge 20 units in from the switch end, clamped to its length; t runs
        // from there to the switch.
        var q = b.At(tr, E.A == w.Node ? Math.Min(E.Len, 20) : Math.Max(0, E.Len - 20));
        float tx = w.At.X - q.X, ty = w.At.Y - q.Y;
        float Dot(PointF[] l) { float dx = l[^1].X - l[0].X, dy = l[^1].Y - l[0].Y; return (tx * dx + ty * dy) / Math.Max(1e-6f, (float)Math.Sqrt(dx * dx + dy * dy)); }
        // The leg whose end-to-end chord projects furthest along t counts as straight; a tie gives
        // 0.
        return Dot(legs[1]) > Dot(legs[0]) ? 1 : 0;
    }

    /// <summary>
    /// Same mapping as S inside Draw, but using the stored transformation.
    /// </summary>
    static PointF Screen(Last l, PointF p) => new(l.O.X + p.X * l.Z, l.O.Y + p.Y * l.Z);

    /// <summary>La señal cuya caja dibujada (con <paramref name="slack"/> px de holgura) tiene el punto, la de centro más cercano; null si ninguna.</summary>
    public static RouteBoard.Sg SignalAt(RouteBoard b, Point p, float slack) =>
        b != null && _last.TryGetValue(b, out var l)
            ? l.Sigs.Where(q => RectangleF.Inflate(q.box, slack, slack).Contains(p))
                .OrderBy(q => Math.Pow(q.box.X + q.box.Width / 2 - p.X, 2) + Math.Pow(q.box.Y + q.box.Height / 2 - p.Y, 2)).Select(q => q.sg).FirstOrDefault()
            : null;

    /// <summary>La aguja (no de tijera) más cercana al punto dentro de <paramref name="r"/> px; null si ninguna.</summary>
    public static RouteBoard.Sw SwitchAt(RouteBoard b, Point p, float r)
    {
        if (b == null || !_last.TryGetValue(b, out var l)) return null;
        // Distances use screen positions from the last Draw's transformation.
        return b.Switches.Where(w => !b.ScissorNodes.Contains(w.Node)).Select(w => (w, d: Dist(Screen(l, w.At), p)))
            .Where(x => x.d <= r).OrderBy(x => x.d).Select(x => x.w).FirstOrDefault();
    }

    static float Dist(PointF a, Point p) => (float)Math.Sqrt((a.X - p.X) * (a.X - p.X) + (a.Y - p.Y) * (a.Y - p.Y));

    /// <summary>La tijera cuya caja (sus cuatro agujas, con 6 px de holgura) tiene el punto; null si ninguna.</summary>
    public static RouteBoard.Tij ScissorAt(RouteBoard b, Point p)
    {
        if (b == null || !_last.TryGetValue(b, out var l)) return null;
        foreach (var tj in b.Scissors)
        {
            var c = tj.S.Where(w => w != null).Select(w => Screen(l, w.At)).ToList();
            // Only non-null switches form the box; overlapping scissors resolve to the first in
            // list order.
            if (c.Count > 0 && RectangleF.FromLTRB(c.Min(q => q.X) - 6, c.Min(q => q.Y) - 6, c.Max(q => q.X) + 6, c.Max(q => q.Y) + 6).Contains(p)) return tj;
        }
        return null;
    }

    /// <summary>Los rótulos de estación del último dibujo, con su caja en pantalla.</summary>
    public static List<(string name, RectangleF box)> StationLabels(RouteBoard b) =>
        b != null && _last.TryGetValue(b, out var l) ? l.Labels : new List<(string, RectangleF)>();
}
