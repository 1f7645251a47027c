/*
 * Paints one frame of a track schematic with GDI+, layer by layer: background, platform boxes,
 * track pieces, bridge links, queued dashes, switches, scissor and slip groups, crossings,
 * parapets, buffers, level crossings, signals, switch numbers, platform tags, trains, exits,
 * kilometre posts, siding names and station labels. Schematic points map to the screen as origin +
 * p * zoom, and most items outside the view widened by 160 px are skipped. When a live snapshot is
 * given, it supplies the colours for occupancy, routes, switch positions, locks and aspects;
 * without one, everything is drawn in neutral colours. Later layers keep clear of earlier ones
 * through shared lists of screen rectangles and drawn track segments. Per-schematic stores keep
 * piece bounds, signal boxes, drawn numbers and exit columns between frames.
 */
#pragma warning disable CA1416 // Windows-only (GDI) builds

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace SelectOR;

public static partial class SchematicDraw
{
    /// <summary>
    /// Entry point for one repaint: g is the target, s the layout, live the optional runtime state,
    /// origin and zoom the view transform and area the region to clear. Order matters throughout,
    /// because every later layer paints over the earlier ones.
    /// </summary>
    public static void Draw(Graphics g, Schematic s, SchematicLive? live,
        PointF origin, float zoom, Rectangle area)
    {
        // Antialiasing and ClearType are set before anything is drawn, so every shape and string
        // in the frame uses them.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (var bg = new SolidBrush(Bg)) g.FillRectangle(bg, area);
        // The background is filled even when there is no schematic, so an empty view still paints
        // cleanly.
        if (s == null) return;
        // Maps a schematic point to screen pixels; for example origin (100,50), zoom 2 and point
        // (10,5) give (120,60).
        PointF ToScreen(PointF p) => new(origin.X + p.X * zoom, origin.Y + p.Y * zoom);

        // Grosor de la vía según el zoom.
        var shx = Math.Max(2.6f, Math.Min(6f, 3.4f * zoom));
        // Cajas de andén: se pintan antes que las vías para que las líneas
        // pasen por encima.
        var vis = RectangleF.Inflate(new RectangleF((area.Left - origin.X) / zoom,
            (area.Top - origin.Y) / zoom, area.Width / zoom, area.Height / zoom),
            160f / zoom, 160f / zoom);
        // InView tests a single schematic point against the widened view; InViewLine tests a
        // polyline by its bounding box and rejects empty arrays.
        bool InView(PointF p) => vis.Contains(p);
        bool InViewLine(PointF[] pts) => pts.Length > 0 && vis.IntersectsWith(RectangleF.FromLTRB(
            pts.Min(q => q.X), pts.Min(q => q.Y), pts.Max(q => q.X), pts.Max(q => q.Y)));
        // Platform box height follows zoom, clamped to 3.5–9 px: zoom 1 gives 7 px and zoom 0.4
        // gives 2.8, raised to 3.5.
        var plH = Math.Max(3.5f, Math.Min(9f, 7f * zoom));
        // Collects the screen rectangles of the drawn platform boxes, which are later passed to
        // PlaceSignals as obstacles.
        var platCols = new List<RectangleF>();
        using (var pf = new SolidBrush(PlatCol))
        using (var pe = new Pen(PlatEdge, 1f))
            foreach (var pl in s.Platforms)
            {
                // The bar is widened by 2 horizontally and 20 vertically before the cull, so a box
                // drawn just beside the bar is not lost at the edge.
                if (!vis.IntersectsWith(RectangleF.Inflate(pl.Bar, 2, 20))) continue;
                // Only the bar's top edge is used: the box sits on the track line, shifted by half
                // the track width plus 1.5 px to the side that Above selects.
                var a = ToScreen(new PointF(pl.Bar.Left, pl.Bar.Top));
                var b = ToScreen(new PointF(pl.Bar.Right, pl.Bar.Top));
                var box = new RectangleF(a.X, pl.Above ? a.Y - shx / 2 - 1.5f - plH : a.Y + shx / 2 + 1.5f,
                    b.X - a.X, plH);
                g.FillRectangle(pf, box); g.DrawRectangle(pe, box.X, box.Y, box.Width, box.Height);
                platCols.Add(box);
            }
        // Prof, when set, receives a phase name before each stage of the frame.
        Prof?.Invoke("circ");
        // Track pieces are (edge, from, to) triples obtained from _circ for this schematic, with
        // SchematicCircuits.Circuits supplied as the producer.
        var pieces = _circ.GetValue(s, SchematicCircuits.Circuits);
        // Bounding boxes of pieces in schematic units, kept per schematic and filled lazily below,
        // so a later frame can cull a piece before asking the schematic for its points.
        var boxes = _circBox.GetValue(s, _ => new Dictionary<(int, double, double), RectangleF>());
        var lw = Math.Max(1.2f, Math.Min(2.5f, 1.6f * zoom));
        // Receives every drawn, trimmed screen polyline; label placement later turns these into
        // segments to avoid.
        var lines = new List<PointF[]>();
        // Item3 of each bridge is read here as an edge number: pieces on these edges belong to the
        // upper level of a grade-separated crossing.
        var overE = new HashSet<int>(s.Bridges.Select(q => q.Item3)); // cruces a distinto nivel
        var colPen = new Dictionary<Color, Pen>();
        // OrderBy is a stable sort, so pieces keep their order and only the upper-level edges move
        // to the end, where they are painted on top. The sort is skipped when there are no such
        // edges.
        IEnumerable<(int edge, double from, double to)> red = overE.Count == 0
            ? (IEnumerable<(int, double, double)>)pieces
            : pieces.OrderBy(q => overE.Contains(q.Item1) ? 1 : 0); // las de otro nivel (puente) van al final, encima; orden estable
        foreach (var (e, f, t) in red)
        {
            // Hidden edges are not drawn at all, and they also never enter the lines list used for
            // label avoidance.
            if (s.HiddenEdges.Contains(e)) continue; // interior 3D del túnel
            // A cached box gives a cheap rejection before Piece is called; on a first sighting
            // there is no box yet, so the piece is built and then culled by InViewLine.
            if (boxes.TryGetValue((e, f, t), out var box) && !vis.IntersectsWith(box)) continue;
            var raw = s.Piece(e, f, t);
            if (raw == null || raw.Length == 0) continue; // arista ausente
            // The cached box has a margin of 1 unit on each side of the raw points.
            if (!boxes.ContainsKey((e, f, t)))
                boxes[(e, f, t)] = RectangleF.FromLTRB(raw.Min(q => q.X) - 1, raw.Min(q => q.Y) - 1,
                    raw.Max(q => q.X) + 1, raw.Max(q => q.Y) + 1);
            if (raw == null || !InViewLine(raw)) continue; // fuera de la vista: no hay ni pluma
            // Trim takes the line width as its amount and may return null, in which case the piece
            // is not drawn.
            var pts = Trim(raw.Select(ToScreen).ToArray(), lw); if (pts == null) continue;
            // Color por estado: ocupada, en cancelación, ruta (o rebase) o libre.
            var col = TrackCol;
            // Colour priority: occupied, then cancelling, then route or call-on, else plain track.
            // The first test that matches wins.
            if (live != null)
            {
                // TryGetValue leaves braw at its default when the edge has no occupancy entry, and
                // ElemRanges is called with it anyway.
                live.Occupied.TryGetValue(e, out var braw);
                if (ElemRanges(braw, f, t)) col = Busy;
                else if (live.Cancelling.TryGetValue(e, out var oraw) && ElemRanges(oraw, f, t))
                    col = CancelCol;
                else if (live.Route.TryGetValue(e, out var segs))
                {
                    // A route segment counts only when it overlaps the piece by more than 0.5 at
                    // each end. For piece 0–10, a segment 9.6–20 fails because 9.6 < 9.5 is false,
                    // while 9.4–20 counts.
                    var mine = segs.Where(q => q.From < t - 0.5 && f < q.To - 0.5).ToList();
                    // The piece turns call-on coloured only when every overlapping segment is
                    // call-on; a mix gives the normal route colour.
                    if (mine.Count > 0)
                        col = mine.All(q => q.CallOn) ? CallOnCol : RouteCol;
                }
            }
            // Upper-level pieces first get a wider background-coloured stroke, trimmed further
            // back, which blanks the track beneath where they cross. If the extra trim returns
            // null, the untrimmed points are used.
            if (overE.Contains(e))
            {
                // Paso a otro nivel: halo del color de fondo que corta las vías de debajo.
                using var fondo = new Pen(Bg, shx + Math.Max(4f, 3f * zoom))
                { LineJoin = LineJoin.Round, StartCap = LineCap.Flat, EndCap = LineCap.Flat };
                g.DrawLines(fondo, Trim(pts, Math.Max(6f, 5f * zoom)) ?? pts);
            }
            // One pen per colour is created on demand and reused for every piece of that colour;
            // all of them are disposed once the loop ends.
            if (!colPen.TryGetValue(col, out var pen))
                colPen[col] = pen = new Pen(col, shx)
                { LineJoin = LineJoin.Miter, StartCap = LineCap.Flat, EndCap = LineCap.Flat };
            // Miter joins with flat caps make consecutive pieces meet without rounded bulges.
            g.DrawLines(pen, pts);
            // Acumula los trozos pintados (ya recortados).
            lines.Add(pts);
        }
        foreach (var q in colPen.Values) q.Dispose();

        Prof?.Invoke("links");
        // Enlaces (puentes, viaductos): donde pasan por encima de otra vía,
        // un halo corta la de debajo.
        if (s.Links.Count > 0)
        {
            // Maps a link index to its crossing cuts. A bridge with negative Item3 encodes link -1
            // - Item3, so -1 means link 0 and -3 means link 2.
            var under = new Dictionary<int, List<(PointF, PointF)>>();
            foreach (var (ca, cb, cr) in s.Bridges)
                if (cr < 0) (under.TryGetValue(-1 - cr, out var u) ? u : under[-1 - cr] = new()).Add((ca, cb));
            using var rail = new Pen(TrackCol, shx)
            { LineJoin = LineJoin.Miter, StartCap = LineCap.Flat, EndCap = LineCap.Flat };
            using var halo = new Pen(Bg, shx + Math.Max(4f, 3f * zoom))
            { StartCap = LineCap.Flat, EndCap = LineCap.Flat };
            // Half-length of each cut across the lower track, clamped to 7–16 px; zoom 1 gives 8.
            var tri = Math.Max(7f, Math.Min(16f, 8f * zoom));
            for (int li = 0; li < s.Links.Count; li++)
            {
                var raw = s.Links[li];
                // Links are culled by the bounding box of their raw points.
                if (!InViewLine(raw)) continue;
                // Each cut is a halo centred on the crossing point, running tri px each way along
                // the direction cb. It is drawn before the link rail so the rail covers it.
                if (under.TryGetValue(li, out var cut))
                    foreach (var (ca, cb) in cut) // corte de la vía de debajo
                    {
                        var pa = ToScreen(ca);
                        g.DrawLine(halo, pa.X - cb.X * tri, pa.Y - cb.Y * tri, pa.X + cb.X * tri, pa.Y + cb.Y * tri);
                    }
                // Links are always drawn in plain track colour; no live state is applied to them.
                g.DrawLines(rail, raw.Select(ToScreen).ToArray());
            }
        }
        // Tramos en cola: trazo discontinuo sobre la vía.
        if (live != null && live.Queued.Count > 0)
            using (var cola = new Pen(QueueColor, Math.Max(1.6f, shx - 1.5f)) { DashStyle = DashStyle.Dash })
                foreach (var kv in live.Queued)
                    foreach (var (qa, qb) in kv.Value)
                    {
                        // Queued ranges are dashed over the track, slightly thinner than it, and
                        // hidden edges are skipped exactly as for the solid pieces.
                        if (s.HiddenEdges.Contains(kv.Key)) continue;
                        var qp = s.Piece(kv.Key, qa, qb);
                        if (qp != null && qp.Length >= 2 && InViewLine(qp))
                            g.DrawLines(cola, qp.Select(ToScreen).ToArray());
                    }

        Prof?.Invoke("agujas");
        // Nodes that belong to scissor groups; their switches are skipped here and drawn inside
        // the scissor box instead.
        var paObj = new HashSet<int>(s.ScissorGroups.SelectMany(q => q.Nodes));
        // Switch state is drawn only when live positions are available; otherwise switches show
        // only as the track pieces already drawn.
        if (live?.SwitchPos != null)
        {
            foreach (var w in s.Switches)
            {
                if (paObj.Contains(w.Node) || !InView(w.At)) continue; // las de cruce-vía se pintan aparte
                // Position is -1 when the switch has no order. Otherwise SwitchPos returns it, and
                // only 0 and 1 select a leg colour.
                var orden = w.Order >= 0 ? live.SwitchPos(w.Order) : -1;
                var cerrada = live.Locked != null && w.Order >= 0 && live.Locked(w.Order);
                // Leg 0 and leg 1 are converted to screen space when present; a missing leg
                // becomes null.
                var legP = w.Legs[0] is PointF[] rLeg ? rLeg.Select(ToScreen).ToArray() : null;
                var legD = w.Legs[1] is PointF[] dLeg ? dLeg.Select(ToScreen).ToArray() : null;
                var colorLeg = orden is 0 or 1
                    ? LegLiveCol(live, w.LegEdge[orden], w.LegFromA[orden], w.LegLen[orden]) : null;
                // The leg for the current position goes first: position 1 puts leg 1 first. When
                // Straight is negative, FlatLeg chooses which leg counts as straight.
                DrawSwitchState(g, orden == 1 ? legD : legP, orden == 1 ? legP : legD, orden, cerrada, shx, w.Straight >= 0 ? w.Straight : FlatLeg(w.Legs), colorLeg);
                // A switch listed in Discord gets an extra marker at its point, drawn after its
                // state.
                if (w.Order >= 0 && live.Discord.Contains(w.Order))
                    DrawDiscord(g, ToScreen(w.At), shx); // aguja en discordancia
            }
        }
        // Números pequeños junto a cada aguja (rojo si cerrada); se colocan al final.
        var numBoxes = new List<RectangleF>();
        // Switch numbers are measured now but drawn later, after signals, so they can be moved
        // away from them. Entries without a switch (null) come from slips.
        var numList = new List<(Schematic.Switch? sw, RectangleF box, string text, bool locked, float side, PointF at, SizeF size)>();
        // Numbers appear only from zoom 0.7 upward.
        if (zoom >= 0.7f)
            using (var numF = Theme.Font(6.6f))
                foreach (var w in s.Switches)
                {
                    if (paObj.Contains(w.Node) || !InView(w.At)) continue;
                    var nm = SwitchNumber(s, w.Node);
                    // A switch whose number is zero or negative gets no label.
                    if (nm <= 0) continue;
                    var cerr = live?.Locked != null && w.Order >= 0 && live.Locked(w.Order);
                    // El número va del lado contrario al que abren las dos ramas.
                    var side = 1f;
                    var l0 = w.Legs[0];
                    var l1 = w.Legs[1];
                    // side -1 puts the number above the track. Example: switch at Y 100 with leg
                    // ends at Y 100 and 120 gives a mean of 110 > 100.5, so the number goes above,
                    // opposite the branches.
                    if (l0 != null && l1 != null)
                        side = (l0[^1].Y + l1[^1].Y) / 2f > w.At.Y + 0.5f ? -1 : 1;
                    var at = ToScreen(w.At);
                    var txt = nm.ToString();
                    var sz = g.MeasureString(txt, numF);
                    // The box is the measured text plus 1 px each side, centred on the switch
                    // point and kept clear of the track stroke by 3 px.
                    var nb = new RectangleF(at.X - sz.Width / 2f - 1f,
                        side > 0f ? at.Y + shx / 2f + 3f : at.Y - shx / 2f - 3f - sz.Height, sz.Width + 2f, sz.Height);
                    numBoxes.Add(nb);
                    numList.Add((w, nb, txt, cerr, side, at, sz));
                }

        Prof?.Invoke("cruces");
        // Reads a switch position, or -1 when positions are unavailable or the order is negative.
        int PosOf(int order) => live?.SwitchPos != null && order >= 0 ? live.SwitchPos(order) : -1;
        IEnumerable<(double, double, bool)> RouteOf(int edge) =>
            live != null && live.Route.TryGetValue(edge, out var r) ? r : Enumerable.Empty<(double, double, bool)>();
        // Colour of one inner scissor segment: live occupancy first, then route (call-on only if
        // every route entry is call-on), else setCol when the path is set, else a fixed dim grey.
        // Callers compare against that grey to tell lit from unlit.
        Color ScissorSegCol(int edge, bool set, Color setCol)
        {
            if (live != null)
            {
                if (HasRanges(live.Occupied, edge)) return Busy;
                if (live.Route.TryGetValue(edge, out var r) && r.Count > 0)
                    return r.All(q => q.Item3) ? CallOnCol : RouteCol;
            }
            return set ? setCol : Color.FromArgb(62, 70, 80);
        }
        foreach (var sg in s.ScissorGroups)
        {
            // A whole scissor group is culled by its first access point only.
            if (!InView(sg.At[0])) continue;
            var sb = ScissorBox(sg, origin, zoom);
            var pos = sg.Orders.Select(PosOf).ToArray();
            // known is true only when every switch of the group reports a position; without it no
            // path counts as set.
            var known = pos.All(x => x >= 0);
            // A parallel path is set when both of its switches sit at their straight position.
            bool SetPar(int i, int j) => known && pos[i] == sg.Straight[i] && pos[j] == sg.Straight[j];
            // A diagonal is set when both switches have a known straight value and sit at its
            // opposite, 1 - Straight. For Straight 0, that means position 1.
            bool SetDia(int i, int j) => known && sg.Straight[i] >= 0 && sg.Straight[j] >= 0
                && pos[i] == 1 - sg.Straight[i] && pos[j] == 1 - sg.Straight[j];
            var cs = ScissorCorners(sg, origin, zoom);
            PointF c0 = cs[0], c1 = cs[1], c2 = cs[2], c3 = cs[3];
            // Corners are ordered c0, c1, c3, c2 so the outline runs around the box without
            // crossing: top c0–c1, right side, bottom c3–c2.
            var poly = new[] { c0, c1, c3, c2 };
            // For each corner k, the two inner edges that meet there; an access leg takes its
            // colour from them.
            var legEdges = new[]
            {
                new[] { sg.ParTop, sg.DiagDown }, new[] { sg.ParTop, sg.DiagUp },
                new[] { sg.ParBot, sg.DiagUp }, new[] { sg.ParBot, sg.DiagDown },
            };
            // Patas de acceso a la planta, con el color de sus aristas.
            for (int k = 0; k < 4; k++)
            {
                var col = TrackCol;
                if (live != null)
                {
                    var ed = legEdges[k];
                    // Same priority as plain pieces: occupied, then cancelling, then route or
                    // call-on, else track colour.
                    if (ed.Any(x => HasRanges(live.Occupied, x))) col = Busy;
                    else if (ed.Any(x => HasRanges(live.Cancelling, x))) col = CancelCol;
                    else
                    {
                        var mine = ed.SelectMany(RouteOf).ToList();
                        if (mine.Count > 0) col = mine.All(q => q.Item3) ? CallOnCol : RouteCol;
                    }
                }
                using (var pen = new Pen(col, shx) { StartCap = LineCap.Flat, EndCap = LineCap.Flat })
                {
                    g.DrawLine(pen, ToScreen(sg.At[k]), cs[k]);
                    // The queued dash is added only on legs left in plain track colour, so it
                    // never covers a busy or routed leg.
                    if (live != null && col == TrackCol && legEdges[k].Any(x => HasRanges(live.Queued, x)))
                        using (var cola = new Pen(QueueColor, Math.Max(1.6f, shx - 1.5f)) { DashStyle = DashStyle.Dash })
                            g.DrawLine(cola, ToScreen(sg.At[k]), cs[k]);
                }
            }
            // The group counts as locked if any of its switches is locked, and that status decides
            // the frame and label colour.
            var locked = live?.Locked != null && sg.Orders.Any(o => o >= 0 && live.Locked(o));
            // Filling the box with background hides any track drawn beneath it before the inner
            // segments are painted.
            using (var fondo = new SolidBrush(Bg)) g.FillPolygon(fondo, poly);
            var iw = Math.Max(1.6f, shx - 0.6f);
            var segs = new (int edge, PointF a, PointF b, bool set, Color col)[]
            {
                (sg.ParTop, c0, c1, SetPar(0, 1), SwitchStraightCol),
                (sg.ParBot, c2, c3, SetPar(2, 3), SwitchStraightCol),
                (sg.DiagDown, c0, c3, SetDia(0, 3), SwitchDivergeCol),
                (sg.DiagUp, c2, c1, SetDia(2, 1), SwitchDivergeCol),
            };
            // Primero los tramos apagados, luego los encendidos por encima.
            foreach (var lit in new[] { false, true })
                foreach (var sgm in segs)
                {
                    var c = ScissorSegCol(sgm.edge, sgm.set, sgm.col);
                    var on = c != Color.FromArgb(62, 70, 80);
                    if (on != lit) continue;
                    using var p = new Pen(c, on ? iw + 0.8f : iw) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                    g.DrawLine(p, sgm.a, sgm.b);
                }
            // Queued dashes go only on inner segments that are neither occupied nor part of a
            // non-empty route.
            if (live != null)
                using (var cola = new Pen(QueueColor, Math.Max(1.4f, iw - 0.4f)) { DashStyle = DashStyle.Dash })
                    foreach (var sgm in segs)
                        if (HasRanges(live.Queued, sgm.edge) && !HasRanges(live.Occupied, sgm.edge)
                            && (!live.Route.TryGetValue(sgm.edge, out var rr) || rr.Count <= 0))
                            g.DrawLine(cola, sgm.a, sgm.b);
            // Frame colour: locked wins; with known positions, or with no positions at all, the
            // frame is neutral; it shows the unknown colour only when positions exist but some are
            // missing.
            var frame = locked ? LockCol
                : known || live?.SwitchPos == null ? Color.FromArgb(110, 120, 132) : SwitchUnknownCol;
            using (var fp = new Pen(frame, 1.2f)) g.DrawPolygon(fp, poly);
            // The "T" label sits centred over the top edge, from zoom 0.55 up. Its box and the
            // group box are added to numBoxes so that signal placement avoids them.
            if (zoom >= 0.55f)
            {
                using var tf = Theme.Font(6.6f, FontStyle.Bold);
                var txt = "T" + ScissorNumber(s, sg).ToString();
                var ts = g.MeasureString(txt, tf);
                var nb = new RectangleF((c0.X + c1.X) / 2f - ts.Width / 2f - 1f, sb.Top - ts.Height - 2f, ts.Width + 2f, ts.Height);
                using (var b = new SolidBrush(Color.FromArgb(230, 22, 26, 32))) g.FillRectangle(b, nb);
                using (var p = new Pen(locked ? LockCol : Color.FromArgb(95, 105, 115), 1f)) g.DrawRectangle(p, nb.X, nb.Y, nb.Width, nb.Height);
                using (var b = new SolidBrush(locked ? LockCol : Color.FromArgb(190, 196, 204))) g.DrawString(txt, tf, b, nb.X + 1f, nb.Y);
                numBoxes.Add(nb);
            }
            numBoxes.Add(sb);
        }
        // Escapes (slips): rombo con el estado de sus agujas.
        foreach (var sl in s.SlipGroups)
        {
            if (!InView(sl.At)) continue;
            var c = ToScreen(sl.At);
            // Diamond half-width is 5 px times zoom capped at 1.6, so at most 8 px; the vertical
            // half is 70% of that.
            var rr = 5f * Math.Min(1.6f, zoom);
            var col = TrackCol;
            if (live?.SwitchPos != null)
            {
                var pos = sl.Orders.Select(PosOf).ToList();
                // Any unknown position gives the unknown colour, otherwise any diverged switch
                // gives the diverge colour, otherwise straight. A lock overrides all three.
                col = pos.Any(x => x < 0) ? SwitchUnknownCol : pos.Any(x => x == 1) ? SwitchDivergeCol : SwitchStraightCol;
                if (live.Locked != null && sl.Orders.Any(o => o >= 0 && live.Locked(o))) col = LockCol;
            }
            var dia = new[]
            {
                new PointF(c.X - rr, c.Y), new PointF(c.X, c.Y - rr * 0.7f),
                new PointF(c.X + rr, c.Y), new PointF(c.X, c.Y + rr * 0.7f),
            };
            using (var b = new SolidBrush(Bg)) g.FillPolygon(b, dia);
            // A stateless diamond gets a thinner 1.4 px outline; a coloured one gets 2 px.
            using (var p = new Pen(col, col == TrackCol ? 1.4f : 2f)) g.DrawPolygon(p, dia);
            if (zoom >= 0.7f)
            {
                // Slips are labelled with the number of their first node and queued with side -1,
                // so the label sits above the diamond.
                var nr = SwitchNumber(s, sl.Nodes[0]);
                if (nr > 0)
                {
                    var lk = live?.Locked != null && sl.Orders.Any(o => o >= 0 && live.Locked(o));
                    using var nf = Theme.Font(6.6f);
                    var txt = nr.ToString();
                    var ts = g.MeasureString(txt, nf);
                    var nb = new RectangleF(c.X - ts.Width / 2f - 1f, c.Y - rr * 0.7f - 3f - ts.Height, ts.Width + 2f, ts.Height);
                    numBoxes.Add(nb);
                    numList.Add((null, nb, txt, lk, -1f, c, ts));
                }
            }
        }
        // Cruces sencillos (fuera de las cajas de cruce-vía).
        var scBoxes = s.ScissorGroups.Select(q => ScissorBox(q, origin, zoom)).ToList();
        using (var xp = new Pen(TrackCol, 1.4f))
            foreach (var cx in s.Crossings)
            {
                if (!InView(cx)) continue;
                var q = ToScreen(cx);
                // A crossing whose screen point falls inside any scissor box is left to the
                // scissor drawing.
                if (scBoxes.Any(b => b.Contains(q))) continue;
                var k = 4f;
                g.DrawLine(xp, q.X - k, q.Y - k, q.X + k, q.Y + k);
                g.DrawLine(xp, q.X - k, q.Y + k, q.X + k, q.Y - k);
            }
        // Pretiles de puente a ambos lados de la vía.
        using (var bp = new Pen(Color.FromArgb(170, 180, 190), Math.Max(1.2f, shx * 0.4f)))
            foreach (var (at, dir, _) in s.Bridges)
            {
                if (!InView(at)) continue;
                var q = ToScreen(at);
                // n is dir turned a quarter turn. Each parapet runs ±len along dir at distance off
                // from the centre, with ends flaring outwards by ala. At zoom 1: len 7, off 1.7 +
                // 2.5 = 4.2, ala 2.5.
                var n = new PointF(-dir.Y, dir.X);
                var len = Math.Max(6f, Math.Min(14f, 7f * zoom));
                var off = shx / 2f + Math.Max(2.5f, 2f * zoom);
                var ala = Math.Max(2.5f, 2.2f * zoom);
                foreach (var side in new[] { -1, 1 })
                {
                    PointF P(float along, float across) => new(q.X + dir.X * along + n.X * across * side,
                        q.Y + dir.Y * along + n.Y * across * side);
                    g.DrawLines(bp, new[] { P(-len - ala, off + ala), P(-len, off), P(len, off), P(len + ala, off + ala) });
                }
            }
        // Toperas.
        using (var bufPen = new Pen(TrackCol, shx))
            foreach (var bz in s.Buffers)
            {
                if (!InView(bz)) continue;
                var q = ToScreen(bz);
                // A buffer stop is a fixed 10 px vertical bar in track width at the buffer point.
                g.DrawLine(bufPen, q.X, q.Y - 5f, q.X, q.Y + 5f);
            }
        // Pasos a nivel: los del mismo grupo y columna se dibujan juntos.
        var pnBoxes = new List<RectangleF>();
        if (s.LevelXs.Count > 0)
        {
            // Marker half-width and reach beyond the outer tracks grow with zoom, capped at zoom
            // 2.2.
            var half = Math.Max(3.5f, 2.6f * Math.Min(2.2f, zoom));
            var reach = Math.Max(6f, shx / 2f + 4f * Math.Min(2.2f, zoom));
            // Crossings already drawn as part of a group, so each is drawn only once.
            var done = new HashSet<Schematic.LevelX>();
            foreach (var lx in s.LevelXs)
            {
                if (!InView(lx.At) || !done.Add(lx)) continue;
                var grp = new List<Schematic.LevelX> { lx };
                var p0 = ToScreen(lx.At);
                foreach (var o in s.LevelXs)
                {
                    // Crossings of the same cluster whose screen X lies within 14 px of the first
                    // one join its group and share one marker.
                    if (done.Contains(o) || !(o.Cr.Cluster == lx.Cr.Cluster)) continue;
                    if (Math.Abs(ToScreen(o.At).X - p0.X) < 14f) { grp.Add(o); done.Add(o); }
                }
                var pts = grp.Select(o => ToScreen(o.At)).ToList();
                var cx = pts.Average(q => q.X);
                var top = pts.Min(q => q.Y) - reach;
                var bot = pts.Max(q => q.Y) + reach;
                var r = RectangleF.FromLTRB(cx - half, top, cx + half, bot);
                // closed is null when there is no closure callback, which gives a dashed outline;
                // any closed member closes the whole group.
                bool? closed = live?.LevelClosed != null ? grp.Any(o => live.LevelClosed(o.Cr)) : null;
                using (var fb = new SolidBrush(closed == true ? Color.FromArgb(214, 58, 46) : Bg)) g.FillRectangle(fb, r);
                using (var fp = new Pen(closed == true ? Color.FromArgb(255, 205, 200) : Color.FromArgb(190, 198, 206), 1.3f)
                { DashStyle = closed.HasValue ? DashStyle.Solid : DashStyle.Dash })
                    g.DrawRectangle(fp, r.X, r.Y, r.Width, r.Height);
                using (var vp = new Pen(closed == true ? Color.FromArgb(255, 225, 220) : TrackCol, Math.Max(1f, shx * 0.6f)))
                    foreach (var q in pts) g.DrawLine(vp, r.Left + 1f, q.Y, r.Right - 1f, q.Y);
                // The hit box, widened and joined with the label, goes into both numBoxes (for
                // signal placement) and pnBoxes (kept for number placement).
                var hitBox = RectangleF.Inflate(r, 1.5f, 1.5f);
                if (zoom >= 0.6f)
                {
                    using var lf = Theme.Font(Math.Max(6.4f, 6.4f * Math.Min(1.8f, zoom / 1.2f)), FontStyle.Bold);
                    var txt = PnLabel(grp.Select(o => o.Cr));
                    var ts = g.MeasureString(txt, lf);
                    var tb = new RectangleF(cx - ts.Width / 2f, top - ts.Height, ts.Width, ts.Height);
                    using (var tbr = new SolidBrush(closed == true ? Color.FromArgb(255, 120, 105) : Color.FromArgb(170, 178, 186)))
                        g.DrawString(txt, lf, tbr, tb.X, tb.Y);
                    hitBox = RectangleF.Union(hitBox, tb);
                }
                numBoxes.Add(hitBox);
                pnBoxes.Add(hitBox);
            }
        }

        Prof?.Invoke("senales0");
        // an scales signals with zoom, clamped to 1–3.5: zoom 2.8 gives 2 and any zoom up to 1.4
        // gives 1.
        var an = Math.Max(1f, Math.Min(3.5f, zoom / 1.4f));
        var ap = 2.3f * Math.Max(0.85f, Math.Min(1.4f, zoom)) * an;
        var sigBoxes = new List<(Schematic.Signal, RectangleF)>();
        // The list is registered for this schematic here and filled by AddSig as each signal is
        // drawn.
        _sigBoxes.AddOrUpdate(s, sigBoxes);
        // Each signal's box is joined with a 2×2 px square round its foot, so the hit area reaches
        // the track.
        void AddSig(Schematic.Signal sig, PointF foot, RectangleF r) =>
            sigBoxes.Add((sig, RectangleF.Union(r, new RectangleF(foot.X - 1f, foot.Y - 1f, 2f, 2f))));
        var ar = 6.6f * Math.Min(1.8f, an);
        var papSize = 6.8f * Math.Min(2.2f, an);
        var sigs = s.Signals.Where(q => InView(q.At)).ToList();
        Prof?.Invoke("place");
        // PlaceSignals receives the drawn track lines, number and scissor boxes, and platform
        // boxes as obstacles. It returns a placement per signal, which may lack some signals.
        var places = PlaceSignals(g, s, sigs, live, ToScreen, zoom, an, ap, shx, ar, papSize, lines, numBoxes, platCols);
        var gantries = new HashSet<(double, double, double)>();
        using (var mast = new Pen(Color.FromArgb(150, 160, 170), 1.1f * Math.Min(2f, an)))
        using (var ring = new Pen(Color.FromArgb(220, 15, 17, 19), 1.2f * Math.Min(2f, an)))
            foreach (var sn in sigs)
            {
                var foot = ToScreen(sn.At);
                // A signal without a placement falls back to a mast of 8·an on the side given by
                // the sign of Face, with a 4.5·an arm.
                var pl = places.TryGetValue(sn, out var pp) ? pp
                    : new SigPlace { Side = sn.Face < 0 ? -1 : 1, Mast = 8f * an, Dir = sn.Face, Arm = 4.5f * an };
                var dir = pl.Dir;
                var up = pl.Side * pl.Mast;
                var arm = pl.Arm;
                // A gantry signal shifts its foot by Gx; otherwise the foot moves along the facing
                // direction by Fo, or by FootOff(an) when Fo is zero.
                foot = pl.G ? new PointF(foot.X + pl.Gx, foot.Y)
                    : new PointF(foot.X + dir * (pl.Fo != 0f ? pl.Fo : FootOff(an)), foot.Y);
                if (pl.G)
                {
                    // Pórtico: se dibuja una sola vez por posición.
                    var key = (Math.Round((double)foot.X), Math.Round((double)(foot.Y + pl.B0)), Math.Round((double)(foot.Y + pl.B1)));
                    if (gantries.Add(key)) DrawGantry(g, foot.X, foot.Y + pl.B0, foot.Y + pl.B1, an);
                    using (var gb = new SolidBrush(Color.FromArgb(150, 160, 170)))
                        g.FillRectangle(gb, foot.X - 1.6f * Math.Min(2f, an), foot.Y - 0.8f, 3.2f * Math.Min(2f, an), 1.6f);
                }
                else g.DrawLine(mast, foot.X, foot.Y + pl.Side * shx / 2f, foot.X, foot.Y + up);
                g.DrawLine(mast, foot.X, foot.Y + up, foot.X + arm * dir, foot.Y + up);
                // Aspect is -1 when there is no live state or no aspect callback.
                var aspect = live?.Aspect?.Invoke(sn.Sig) ?? -1;
                var rad = 3.2f * an;
                var cx = foot.X + (arm + rad) * dir;
                var cy = foot.Y + up;
                // The flash ring shows during the first 600 ms of each wall-clock second, so it
                // blinks only if the view keeps repainting.
                if (live != null && sn.Sig != null && live.Flash.Contains(sn.Sig.Obj) && DateTime.Now.Millisecond < 600)
                    using (var fl = new Pen(Color.FromArgb(255, 213, 79), 2.2f))
                        g.DrawEllipse(fl, cx - rad - 6f, cy - rad - 6f, 2f * rad + 12f, 2f * rad + 12f);
                var fig = live?.Figure?.Invoke(sn.Sig);
                if (fig != null)
                {
                    // A flashing figure sets Blinking on the live state.
                    if (RoomMapDraw.Flashing(fig)) live!.Blinking = true;
                    var fr = RoomMapDraw.DrawFigure(g, fig, new PointF(foot.X + arm * dir, cy), ap, zoom < 0.7f, dir);
                    // edge follows the outer end of the drawn group in the facing direction:
                    // figure, then Pap plate, then id. Each one is placed beyond the previous with
                    // a 2·an gap.
                    var edge = dir > 0 ? fr.Right + 2f * an : fr.Left - 2f * an;
                    if (fig.Pap != null)
                        using (var pf = Theme.Font(papSize, FontStyle.Bold))
                        {
                            var ps = g.MeasureString(fig.Pap, pf);
                            var px = dir > 0 ? edge : edge - ps.Width - 1f;
                            var pz = RoomMapDraw.DrawPap(g, fig, px, cy - ps.Height / 2f, papSize);
                            edge = dir > 0 ? edge + pz.Width + 2f * an : edge - pz.Width - 2f * an;
                        }
                    // Signal ids appear from zoom 1 up, and only for non-negative object numbers.
                    if (zoom >= 1f && sn.Sig?.Obj >= 0)
                    {
                        var id = sn.Sig.Obj.ToString(CultureInfo.InvariantCulture);
                        using var idf = Theme.Font(ar);
                        var isz = g.MeasureString(id, idf);
                        var ix = dir > 0 ? edge : edge - isz.Width + 2f;
                        using (var ib = new SolidBrush(Color.FromArgb(150, 160, 170)))
                            g.DrawString(id, idf, ib, ix, cy - isz.Height / 2f);
                        edge = dir > 0 ? ix + isz.Width : ix;
                    }
                    // The hit box spans from the figure to the furthest drawn element.
                    AddSig(sn, foot, RectangleF.FromLTRB(Math.Min(fr.Left, edge), fr.Top, Math.Max(fr.Right, edge), fr.Bottom));
                }
                else
                {
                    // For a call-on aspect, GDI+ angles run clockwise with Y down, so the 180–360
                    // sweep is the upper half, filled with AspectColor(0), and 0–180 the lower
                    // half, filled white.
                    if (RoomMapDraw.IsCallOn(aspect))
                    {
                        using (var lo = new SolidBrush(RoomMapDraw.AspectColor(0)))
                            g.FillPie(lo, cx - rad, cy - rad, 2f * rad, 2f * rad, 180f, 180f);
                        using (var hi = new SolidBrush(RoomMapDraw.CallOnWhite))
                            g.FillPie(hi, cx - rad, cy - rad, 2f * rad, 2f * rad, 0f, 180f);
                    }
                    else
                        using (var lb = new SolidBrush(aspect < 0 ? Color.FromArgb(70, 76, 84) : RoomMapDraw.AspectColor(aspect)))
                            g.FillEllipse(lb, cx - rad, cy - rad, 2f * rad, 2f * rad);
                    g.DrawEllipse(ring, cx - rad, cy - rad, 2f * rad, 2f * rad);
                    if (zoom >= 1f && sn.Sig?.Obj >= 0)
                    {
                        var id = sn.Sig.Obj.ToString(CultureInfo.InvariantCulture);
                        using var idf = Theme.Font(ar);
                        var isz = g.MeasureString(id, idf);
                        var ix = dir > 0 ? cx + rad + 1f : cx - rad - isz.Width + 2f;
                        using (var ib = new SolidBrush(Color.FromArgb(150, 160, 170)))
                            g.DrawString(id, idf, ib, ix, cy - isz.Height / 2f);
                    }
                    AddSig(sn, foot, RectangleF.FromLTRB(Math.Min(foot.X, cx - rad), cy - rad, Math.Max(foot.X, cx + rad), cy + rad));
                }
            }

        Prof?.Invoke("nums");
        // Los números se colocan ahora, esquivando señales, cruce-vías y pasos a nivel.
        numBoxes.Clear();
        numBoxes.AddRange(pnBoxes);
        var numDrawn = new List<(string, RectangleF)>();
        // Drawn numbers and their final boxes are stored for this schematic as they are placed.
        _numDrawn.AddOrUpdate(s, numDrawn);
        foreach (var sc in s.ScissorGroups)
            numBoxes.Add(RectangleF.Inflate(ScissorBox(sc, origin, zoom), 2f, 14f));
        // NumTaken says whether a box hits anything; NumCost counts how many boxes it hits, for
        // choosing the least bad spot.
        bool NumTaken(RectangleF r) =>
            numBoxes.Any(o => o.IntersectsWith(r)) || sigBoxes.Any(b => b.Item2.IntersectsWith(r));
        float NumCost(RectangleF r) =>
            numBoxes.Count(o => o.IntersectsWith(r)) + sigBoxes.Count(b => b.Item2.IntersectsWith(r));
        if (numList.Count > 0)
            using (var nf = Theme.Font(6.6f))
                foreach (var (sw, box0, txt, locked, side, at0, size) in numList)
                {
                    var box = box0;
                    // The original spot is kept when it is free; otherwise candidates are tried in
                    // order.
                    if (NumTaken(box))
                    {
                        // Se aleja primero del lado hacia el que abren las ramas.
                        var lean = 0f;
                        // lean adds up how far each leg end lies right of the switch; positive
                        // means the branches open to the right, so the number moves left (away
                        // -1). Slips have no switch, so their numbers move right first.
                        if (sw != null)
                            foreach (var leg in sw.Legs)
                                if (leg != null && leg.Length > 1) lean += leg[^1].X - sw.At.X;
                        float away = lean > 0f ? -1 : 1;
                        // Candidates: three offsets away from the branches on the original row and
                        // the other row, then four offsets toward them, then one far offset away.
                        // With a box 10 px wide, step is 13 and the first offsets are 9.5, 16 and
                        // 23.8 px.
                        var step = box.Width + 3f;
                        var other = side > 0f ? at0.Y - shx / 2f - 3f - size.Height : at0.Y + shx / 2f + 3f;
                        var cands = new List<RectangleF>();
                        foreach (var y in new[] { box.Y, other })
                            foreach (var dx in new[] { step / 2f + 3f, step + 3f, 1.6f * step + 3f })
                                cands.Add(new RectangleF(box.X + away * dx, y, box.Width, box.Height));
                        foreach (var y in new[] { box.Y, other })
                            foreach (var dx in new[] { step / 2f + 3f, step + 3f, 2.4f * step + 3f, 3.2f * step + 3f })
                                cands.Add(new RectangleF(box.X - away * dx, y, box.Width, box.Height));
                        foreach (var y in new[] { box.Y, other })
                            cands.Add(new RectangleF(box.X + away * (2.4f * step + 3f), y, box.Width, box.Height));
                        // The first free candidate in list order wins.
                        var free = cands.Where(c => !NumTaken(c)).Select(c => (RectangleF?)c).FirstOrDefault();
                        // With no free spot, the box hitting the fewest obstacles wins. The
                        // original is prepended and OrderBy is stable, so it wins ties.
                        box = free ?? cands.Prepend(box).OrderBy(NumCost).First();
                    }
                    // Each placed number becomes an obstacle for the numbers after it.
                    numBoxes.Add(box);
                    numDrawn.Add((txt, box));
                    using (var nb = new SolidBrush(Color.FromArgb(230, 22, 26, 32))) g.FillRectangle(nb, box);
                    using (var np = new Pen(locked ? LockCol : Color.FromArgb(95, 105, 115), 1f))
                        g.DrawRectangle(np, box.X, box.Y, box.Width, box.Height);
                    using (var nt = new SolidBrush(locked ? LockCol : Color.FromArgb(190, 196, 204)))
                        g.DrawString(txt, nf, nt, box.X + 1f, box.Y);
                }

        Prof?.Invoke("tags");
        var tagBoxes = new List<RectangleF>();
        if (zoom >= 0.45f) // con menos zoom las etiquetas quedan demasiado pequeñas
        {
            // Tag font size works out to 6·zoom clamped to 6.2–15, since 26·0.42 exceeds 6.
            using var hFont = Theme.Font(Math.Max(6.2f, Math.Min(15f, Math.Min(6f * zoom, 26f * zoom * 0.42f))), FontStyle.Bold);
            using var bgB = new SolidBrush(TagBg);
            using var fgB = new SolidBrush(TagTxt);
            using var npen = new Pen(Bg, 2.5f);
            using var sidePen = new Pen(Color.FromArgb(70, 120, 180), 1f);
            // Platform labels repeat on platforms sharing a label and top edge; only the first is
            // drawn.
            var seen = new HashSet<string>();
            bool Taken(RectangleF r) => tagBoxes.Any(o => o.IntersectsWith(r));

            // Etiquetas de andén: a la izquierda del andén o, si no cabe, en otra posición libre.
            foreach (var pl in s.Platforms)
            {
                if (!vis.IntersectsWith(RectangleF.Inflate(pl.Bar, 2, 20))) continue;
                if (pl.Label == null) continue;
                var tag = pl.Label + "@" + pl.Bar.Top.ToString("0");
                if (!seen.Add(tag)) continue;
                var a = ToScreen(new PointF(pl.Bar.Left, pl.Bar.Top));
                var sz = g.MeasureString(pl.Label, hFont);
                var cy = pl.Above ? a.Y - shx / 2 - 1.5f - plH / 2 : a.Y + shx / 2 + 1.5f + plH / 2;
                // The default spot is left of the platform box, vertically centred on it.
                var box = new RectangleF(a.X - sz.Width - 6, cy - sz.Height / 2, sz.Width + 2, sz.Height);
                var b = ToScreen(new PointF(pl.Bar.Right, pl.Bar.Top));
                var grid = new List<RectangleF>();
                // Candidate spots: four steps further left, then four to the right of the
                // platform's right end.
                for (int line = 0; line < 4; line++) grid.Add(new RectangleF(a.X - sz.Width - 6 - line * (sz.Width + 5), box.Y, box.Width, box.Height));
                for (int top = 0; top < 4; top++) grid.Add(new RectangleF(b.X + 4 + top * (sz.Width + 5), box.Y, box.Width, box.Height));
                // FirstOrDefault gives an empty rectangle when every spot is taken, hence the
                // width test.
                var clear = grid.FirstOrDefault(r => !Taken(r));
                if (clear.Width > 0) box = clear;
                else
                {
                    // If no candidate is free, the box is moved left by its width plus 3 px, up to
                    // six times.
                    for (int i = 0; i < 6 && Taken(box); i++) box.X -= box.Width + 3;
                }
                tagBoxes.Add(box);
                using (var path = Rounded(box, 3))
                {
                    // The background-coloured outline is drawn first, separating the tag from the
                    // track beneath before it is filled and edged.
                    g.DrawPath(npen, path); g.FillPath(bgB, path); g.DrawPath(sidePen, path);
                }
                g.DrawString(pl.Label, hFont, fgB, box.X + 1, box.Y);
            }
        }

        Prof?.Invoke("trenes");
        if (live != null)
            using (var tf = Theme.Font(7.4f, FontStyle.Bold))
            using (var subF = Theme.Font(6.8f))
                foreach (var (name, sub, path, own, room) in live.Trains)
                {
                    // Trains without path points are skipped; a single point still gets a label
                    // and head arrow.
                    if (path == null || path.Length < 1) continue;
                    // Own trains use Occ, room trains the room colour, others AiCol.
                    var tc = own ? Occ : room ? RoomAi.Color : AiCol;
                    var sp = path.Select(ToScreen).ToArray();
                    // The name box sits 12 px above the middle path point; the sub-text is centred
                    // 7 px below it.
                    var mid = sp[sp.Length / 2];
                    using (var tp = new Pen(Color.FromArgb(235, tc), Math.Max(1.5f, shx - 2.5f)) { StartCap = LineCap.Flat, EndCap = LineCap.Flat })
                        if (sp.Length >= 2) g.DrawLines(tp, sp);
                    DrawHeadArrow(g, sp, tc, shx);
                    var ns = g.MeasureString(name, tf);
                    var nb = new RectangleF(mid.X - ns.Width / 2f - 3f, mid.Y - 12f - ns.Height, ns.Width + 6f, ns.Height);
                    using (var b = new SolidBrush(Color.FromArgb(235, 26, 31, 38))) g.FillRectangle(b, nb);
                    using (var p = new Pen(tc, 1f)) g.DrawRectangle(p, nb.X, nb.Y, nb.Width, nb.Height);
                    using (var b = new SolidBrush(tc)) g.DrawString(name, tf, b, nb.X + 3f, nb.Y);
                    if (!string.IsNullOrEmpty(sub))
                    {
                        var ss = g.MeasureString(sub, subF);
                        using (var b = new SolidBrush(Txt)) g.DrawString(sub, subF, b, mid.X - ss.Width / 2f, mid.Y + 7f);
                    }
                }

        Prof?.Invoke("salidas");
        // Columnas de salida a izquierda y derecha, fuera de señales y etiquetas.
        var xR = ToScreen(new PointF(s.Bounds.Right, 0f)).X;
        var xL = ToScreen(new PointF(s.Bounds.Left, 0f)).X;
        foreach (var r in sigBoxes.Select(b => b.Item2).Concat(tagBoxes))
        {
            xR = Math.Max(xR, r.Right);
            xL = Math.Min(xL, r.Left);
        }
        xR += 14f;
        xL -= 14f;
        // Both columns are stored for this schematic in schematic X units, converted back with (x
        // - origin.X) / zoom.
        _exitCols.AddOrUpdate(s, new[] { (xL - origin.X) / zoom, (xR - origin.X) / zoom });
        using (var ef = Theme.Font(Math.Max(6.5f, Math.Min(8.4f, 26f * zoom * 0.5f)), FontStyle.Bold))
        using (var eb = new SolidBrush(Txt))
        using (var ep = new Pen(Dim, 1.2f) { DashStyle = DashStyle.Dot })
        using (var ea = new SolidBrush(Color.FromArgb(170, 182, 196)))
            foreach (var right in new[] { false, true })
            {
                var col0 = right ? xR : xL;
                foreach (var ex in s.Exits.Where(q => q.Right == right))
                {
                    var p = ToScreen(ex.At);
                    // When the schematic has parts, each exit uses its own column 8 px from its
                    // point, and its text gets a veil.
                    if (s.Parts != null) col0 = p.X + (right ? 8 : -8);
                    // The dotted leader is drawn only when the column is more than 3 px from the
                    // exit point.
                    if (Math.Abs(col0 - p.X) > 3f) g.DrawLine(ep, p.X, p.Y, col0, p.Y);
                    float sgn = right ? 1 : -1;
                    var hh = 5f;
                    g.FillPolygon(ea, new[] { new PointF(col0, p.Y - hh), new PointF(col0 + sgn * 7f, p.Y), new PointF(col0, p.Y + hh) });
                    var name = ex.Station ?? "";
                    var ns = g.MeasureString(name, ef);
                    var tx = right ? col0 + 10f : col0 - 10f - ns.Width;
                    if (s.Parts != null)
                        using (var veil = new SolidBrush(Color.FromArgb(225, Bg)))
                            g.FillRectangle(veil, tx - 2f, p.Y - ns.Height / 2f + 1f, ns.Width + 4f, ns.Height - 2f);
                    g.DrawString(name, ef, eb, tx, p.Y - ns.Height / 2f);
                }
            }

        // Puntos kilométricos y nombres de vías de apartado, en huecos libres.
        var showPk = ShowPk && s.KmPosts.Count > 0 && zoom >= 0.12f;
        var showSid = s.SidingLabels.Count > 0 && zoom >= 0.25f;
        if (showPk | showSid)
        {
            // Kilometre posts and siding names avoid numbers, tags, signals, platform bars and
            // every drawn track and link segment.
            var taken = new List<RectangleF>(numBoxes);
            taken.AddRange(tagBoxes);
            taken.AddRange(sigBoxes.Select(b => b.Item2));
            foreach (var pl in s.Platforms)
            {
                var a = ToScreen(new PointF(pl.Bar.Left, pl.Bar.Top));
                var b = ToScreen(new PointF(pl.Bar.Right, pl.Bar.Bottom));
                taken.Add(RectangleF.FromLTRB(a.X, a.Y - 2f, b.X, b.Y + 2f));
            }
            var tsegs = new List<(PointF, PointF)>();
            bool Free(RectangleF r) => !taken.Any(o => o.IntersectsWith(r))
                && !tsegs.Any(q => SegHitsRect(q.Item1, q.Item2, r));
            foreach (var ln in lines)
                for (int k = 1; k < ln.Length; k++) tsegs.Add((ln[k - 1], ln[k]));
            foreach (var lk in s.Links)
                if (InViewLine(lk))
                    for (int k = 1; k < lk.Length; k++) tsegs.Add((ToScreen(lk[k - 1]), ToScreen(lk[k])));
            using var veil = new SolidBrush(Color.FromArgb(200, Bg));
            if (showPk)
                using (var kf = Theme.Font(Math.Max(6.6f, Math.Min(8.4f, 6.4f * zoom + 2.6f)), FontStyle.Bold))
                using (var kb = new SolidBrush(PkCol))
                using (var kmPen = new Pen(PkCol, 1.3f))
                {
                    var shown = new List<(double v, PointF at)>();
                    var culture = I18n.Culture ?? CultureInfo.CurrentCulture;
                    foreach (var kp in s.KmPosts.OrderBy(k => k.At.Y))
                    {
                        if (!InView(kp.At)) continue;
                        var q = ToScreen(kp.At);
                        // Posts are visited by Y, and one is skipped when a post of nearly the
                        // same value (within 0.05) has already been shown within 300×160 px of it.
                        if (shown.Any(d => Math.Abs(d.v - kp.V) < 0.05 && Math.Abs(d.at.X - q.X) < 300f && Math.Abs(d.at.Y - q.Y) < 160f))
                            continue;
                        // Values within 0.05 of a whole number show without decimals: 12.04 shows
                        // "PK 12" and 12.3 shows "PK 12.3".
                        var txt = "PK " + kp.V.ToString(Math.Abs(kp.V - Math.Round(kp.V)) < 0.05 ? "0" : "0.#", culture);
                        var ks = g.MeasureString(txt, kf);
                        var half = shx / 2f + 3f;
                        var below = new RectangleF(q.X - ks.Width / 2f, q.Y + half + 1f, ks.Width, ks.Height - 2f);
                        var above = new RectangleF(q.X - ks.Width / 2f, q.Y - half - 1f - (ks.Height - 2f), ks.Width, ks.Height - 2f);
                        // Below the track is tried first, then above; with neither free, the post
                        // is not drawn.
                        RectangleF? spot = Free(below) ? below : Free(above) ? above : default(RectangleF?);
                        if (spot is not RectangleF kr) continue;
                        taken.Add(kr);
                        shown.Add((kp.V, q));
                        g.DrawLine(kmPen, q.X, q.Y - half, q.X, q.Y + half);
                        g.FillRectangle(veil, kr);
                        g.DrawString(txt, kf, kb, kr.X, kr.Y - 1f);
                    }
                }
            if (showSid)
                using (var sdf = Theme.Font(Math.Max(6.4f, Math.Min(8.2f, 6.2f * zoom + 2.4f))))
                using (var sdb = new SolidBrush(SidingCol))
                    foreach (var sl in s.SidingLabels)
                    {
                        if (!InView(sl.At)) continue;
                        var q = ToScreen(sl.At);
                        var ls = g.MeasureString(sl.Name, sdf);
                        var below = new RectangleF(q.X - ls.Width / 2f, q.Y + shx / 2f + 2f, ls.Width, ls.Height - 2f);
                        var above = new RectangleF(q.X - ls.Width / 2f, q.Y - shx / 2f - 2f - (ls.Height - 2f), ls.Width, ls.Height - 2f);
                        // Siding names follow the same below-then-above rule and are dropped when
                        // neither spot is free.
                        RectangleF? spot = Free(below) ? below : Free(above) ? above : default(RectangleF?);
                        if (spot is not RectangleF sr) continue;
                        taken.Add(sr);
                        g.FillRectangle(veil, sr);
                        g.DrawString(sl.Name, sdf, sdb, sr.X, sr.Y - 1f);
                    }
        }

        Prof?.Invoke("rotulos");
        // A band holds several stations; after their labels are drawn, the method returns before
        // the single-station label.
        if (s.IsBand)
        {
            // Banda de varias estaciones: un rótulo por estación, sin pisar vías.
            using var mid = Theme.Font(10.5f, FontStyle.Bold);
            using var main = new SolidBrush(StationCol);
            using var mainPen = new Pen(Color.FromArgb(120, StationCol), 1.2f);
            using var back = new SolidBrush(Color.FromArgb(235, 18, 21, 26));
            var placed = new List<RectangleF>();
            var tracks = s.Tracks.Where(tk => InViewLine(tk.Pts)).ToList();
            // Segments to avoid are gathered only when the band has parts; without them labels
            // stay at the default spot.
            List<(PointF, PointF)>? segs = null;
            if (s.Parts != null)
            {
                segs = new List<(PointF, PointF)>();
                foreach (var tr in tracks)
                {
                    if (s.HiddenEdges.Contains(tr.Edge)) continue;
                    for (int k = 1; k < tr.Pts.Length; k++) segs.Add((ToScreen(tr.Pts[k - 1]), ToScreen(tr.Pts[k])));
                }
                foreach (var lk in s.Links)
                    if (InViewLine(lk))
                        for (int k = 1; k < lk.Length; k++) segs.Add((ToScreen(lk[k - 1]), ToScreen(lk[k])));
                var clipR = RectangleF.Inflate(g.VisibleClipBounds, 200f, 200f);
                // Segments lying wholly outside the visible clip, widened by 200 px, are dropped
                // before testing.
                segs.RemoveAll(q => !clipR.Contains(q.Item1) && !clipR.Contains(q.Item2) && !SegHitsRect(q.Item1, q.Item2, clipR));
            }
            var focusB = s.Focus?.Bounds;
            // With no focus, every station is main; otherwise only those whose part touches the
            // focus bounds.
            bool IsMain(RectangleF pb) => focusB == null || focusB.Value.IntersectsWith(pb);
            RectangleF PartOf(Schematic.Platform p)
            {
                if (s.Parts != null)
                    foreach (var part in s.Parts)
                        if (part.Bounds.IntersectsWith(p.Bar)) return part.Bounds;
                // A platform outside every part, or a band without parts, falls back to the whole
                // layout bounds.
                return s.Bounds;
            }
            // Platforms are grouped by station name and part, with main groups first so they claim
            // space before dimmed ones.
            var groups = s.Platforms.Where(p => p.Station != null)
                .GroupBy(p => (p.Station!, PartOf(p)))
                .OrderBy(q => IsMain(q.Key.Item2) ? 0 : 1).ToList();
            using var dimBrush = new SolidBrush(Color.FromArgb(110, StationCol));
            using var dimPen = new Pen(Color.FromArgb(45, StationCol), 1.2f);
            foreach (var grp in groups)
            {
                var x0 = grp.Min(p => p.Bar.Left);
                var x1 = grp.Max(p => p.Bar.Right);
                var top = grp.Min(p => p.Bar.Top);
                var pb = grp.Key.Item2;
                var isMain = IsMain(pb);
                var near = tracks.Where(tk => tk.Pts.Any(q => q.X >= x0 && q.X <= x1)).SelectMany(tk => tk.Pts).Select(q => q.Y);
                // The anchor height is the highest point of nearby track within 260 units above
                // the platforms, no higher than the part's top edge. With no such point, the
                // platform top is used.
                var own = tracks.Count > 0
                    ? Math.Min(top, near.Where(y => y >= top - 260f && y >= pb.Top - 1f).DefaultIfEmpty(top).Min())
                    : top;
                var anchor = ToScreen(new PointF((x0 + x1) / 2f, own));
                var name = grp.Key.Item1.ToUpperInvariant();
                var ns = g.MeasureString(name, mid);
                var box = new RectangleF(anchor.X - ns.Width / 2f - 8f, anchor.Y - 34f - ns.Height, ns.Width + 16f, ns.Height + 6f);
                bool Hits(RectangleF r) => segs!.Any(q => SegHitsRect(q.Item1, q.Item2, r));
                // On a hit, the label tries one and two steps up, then below the lowest nearby
                // track, then three and four steps up; if all of them hit, it returns to the first
                // spot.
                if (segs != null && Hits(box))
                {
                    // Sube el rótulo; si no hay hueco, prueba debajo y luego más arriba.
                    var step = Math.Max(8f, 26f * zoom);
                    var y0 = box.Y;
                    int k = 1;
                    for (; k <= 2; k++)
                    {
                        box.Y = y0 - k * step;
                        if (!Hits(box)) break;
                    }
                    if (k > 2)
                    {
                        var bot = grp.Max(p => p.Bar.Bottom);
                        var low = near.Where(y => y <= bot + 260f && y <= pb.Bottom + 1f).DefaultIfEmpty(bot).Max();
                        var below = new RectangleF(box.X, ToScreen(new PointF(0f, Math.Max(bot, low))).Y + 18f, box.Width, box.Height);
                        if (!Hits(below)) box = below;
                        else
                        {
                            for (k = 3; k <= 4; k++)
                            {
                                box.Y = y0 - k * step;
                                if (!Hits(box)) break;
                            }
                            if (k > 4) box.Y = y0;
                        }
                    }
                }
                // Main labels move up by their height plus 4 px, at most four times, to clear
                // labels already placed; a dimmed label that overlaps one is not drawn.
                if (isMain)
                {
                    for (int n = 0; n < 4 && placed.Any(o => o.IntersectsWith(box)); n++) box.Y -= box.Height + 4f;
                }
                else if (placed.Any(o => o.IntersectsWith(box))) continue;
                placed.Add(box);
                g.FillRectangle(back, box);
                g.DrawRectangle(isMain ? mainPen : dimPen, box.X, box.Y, box.Width, box.Height);
                g.DrawString(name, mid, isMain ? main : dimBrush, box.X + 8f, box.Y + 3f);
            }
            return;
        }
        // Estación única: rótulo centrado sobre el esquema.
        using (var stf = Theme.Font(12f, FontStyle.Bold))
        using (var stb = new SolidBrush(StationCol))
        using (var stp = new Pen(Color.FromArgb(120, StationCol), 1.2f))
        using (var stk = new SolidBrush(Color.FromArgb(235, 18, 21, 26)))
        {
            var l = ToScreen(new PointF(s.Bounds.Left, s.Bounds.Top));
            var r = ToScreen(new PointF(s.Bounds.Right, s.Bounds.Top));
            var name = s.Station.ToUpperInvariant();
            var ns = g.MeasureString(name, stf);
            // The single station name is centred over the layout's top edge, 58 px above it.
            var box = new RectangleF((l.X + r.X) / 2f - ns.Width / 2f - 10f, l.Y - 58f, ns.Width + 20f, ns.Height + 6f);
            g.FillRectangle(stk, box);
            g.DrawRectangle(stp, box.X, box.Y, box.Width, box.Height);
            g.DrawString(name, stf, stb, box.X + 10f, box.Y + 3f);
        }
    }
}
