/*
 * Fills the schematic's lists of furniture from the tracks already laid out in Tracks, _byEdge and
 * _offRange, using the layout context c. It works in a fixed order: single switches, then slip
 * groups, scissors, crossings without a node, buffers, signals, level crossings, and then
 * platforms, siding labels and km posts for each track. After that it computes Bounds, and last of
 * all the exits. The exits must come after Bounds, because each exit's Right flag is measured
 * against the middle of Bounds. Scissors add their two diagonals to HiddenEdges.
 */
using System.Drawing;

namespace SelectOR;

// lo que se pone sobre las vías ya trazadas: agujas, escapes, tijeras, cruces, topes, señales, pasos a
// nivel, andenes, rótulos, PK, salidas y el cuadro
public sealed partial class Schematic
{
    void Furnish(LayoutContext c)
    {
        var g = _g;
        // Without this early return, the Min over an empty point list in the Bounds step would
        // throw.
        if (Tracks.Count == 0) return;
        var tip = new DrawnEndsContext { g = g, schematic = this };
        // agujas sueltas (las de un escape van en su grupo)
        foreach (int n in c.ns.Keys)
        {
            // Switches that belong to a slip group are drawn by their group, so they are skipped
            // here. Nodes that are not junctions, or that have fewer than two exits, are also
            // skipped.
            if (c.group.ContainsKey(n) || !g.JunctionOf(n, out _, out _, out _, out var ex) || ex == null || ex.Length < 2) continue;
            var reach = new SwitchReachContext { n = n, owner = c };
            // A switch is placed only if at least two of the node's edges are drawn up to the node
            // and the node has a drawn position.
            if (g.EdgesAt(n).Count(reach.DrawnToNode) < 2 || tip.NodePos(n) is not PointF at) continue;
            var sw = new Switch { Node = n, Order = c.NodeOrder(n), At = at };
            var ro = c.RolesOf(n);
            // Only exits 0 and 1 become legs, even when ex has more entries.
            for (int j = 0; j < 2; j++)
            {
                int le = sw.LegEdge[j] = ex[j];
                if (le < 0) continue;
                sw.LegFromA[j] = g.Edges[le].A == n; sw.LegLen[j] = g.Edges[le].Len;
                // A leg stub of 12 is added only for a leg edge that is drawn up to the node.
                if (reach.DrawnToNode(le)) sw.Legs[j] = Stub(_byEdge[le], sw.LegFromA[j], 12);
                // Straight is the leg whose edge matches the second item of the node's roles.
                if (ro?.Item2 == le) sw.Straight = j;
            }
            Switches.Add(sw);
        }
        foreach (var gr in c.group.GroupBy(kv => kv.Value, kv => kv.Key))
        {
            // c.group maps each node to a group key, so each IGrouping here is one slip group,
            // with its nodes sorted by number.
            var nodes = gr.OrderBy(n => n).ToArray();
            // The row comes from c.nrow if the key has one, otherwise from the row nearest to the
            // group's y. It is then scaled by Row.
            var at = new PointF(X(c.groupAt[gr.Key].Item1), (c.nrow.TryGetValue(gr.Key, out int r) ? r : c.NearestRow(c.groupAt[gr.Key].Item2)) * Row);
            SlipGroups.Add(new SlipGroup { At = at, Nodes = nodes, Orders = nodes.Select(c.NodeOrder).ToArray() });
            SlipNodes.AddRange(nodes); Slips.Add(at);
        }
        // tijeras: sus cuatro agujas, arriba la paralela de la fila menor; las diagonales se dibujan en la caja
        var done = new HashSet<int>();
        foreach (int n in c.sciss.Straight.Keys.Where(c.ns.ContainsKey).OrderBy(n => n))
        {
            // A scissors visited from one of its four nodes marks all four as done, so it is built
            // only once.
            if (done.Contains(n)) continue;
            int m = c.OtherEnd(c.sciss.Straight[n], n);
            int dn = g.EdgesAt(n).FirstOrDefault(c.sciss.Diagonals.Contains, -1), dm = m < 0 ? -1 : g.EdgesAt(m).FirstOrDefault(c.sciss.Diagonals.Contains, -1);
            if (dn < 0 || dm < 0) continue;
            int n2 = c.OtherEnd(dn, n), m2 = c.OtherEnd(dm, m), p1 = c.sciss.Straight[n], p2 = c.EdgeBetween(n2, m2);
            var quad = new[] { n, m, m2, n2 };
            // The quad needs the second parallel edge, both parallels drawn, and a drawn position
            // for all four nodes.
            if (p2 < 0 || !_byEdge.ContainsKey(p1) || !_byEdge.ContainsKey(p2) || quad.Any(q => tip.NodePos(q) == null)) continue;
            done.UnionWith(quad);
            // The pair on the parallel with the lower or equal RowIdx goes on top.
            var top = _byEdge[p1].RowIdx <= _byEdge[p2].RowIdx ? new[] { n, m } : new[] { m2, n2 };
            var bot = top[0] == n ? new[] { m2, n2 } : new[] { n, m };
            float Xn(int q) => tip.NodePos(q).Value.X;
            // The order is top pair by X, then bottom pair by X. So ord[0]-ord[1] and
            // ord[2]-ord[3] are the parallels, and 0-3 and 2-1 are the diagonals.
            var ord = top.OrderBy(Xn).Concat(bot.OrderBy(Xn)).ToArray();
            var sg = new ScissorGroup
            {
                Nodes = ord, Orders = ord.Select(c.NodeOrder).ToArray(), At = ord.Select(q => tip.NodePos(q).Value).ToArray(),
                ParTop = c.EdgeBetween(ord[0], ord[1]), ParBot = c.EdgeBetween(ord[2], ord[3]), DiagDown = c.EdgeBetween(ord[0], ord[3]), DiagUp = c.EdgeBetween(ord[2], ord[1]),
            };
            for (int k = 0; k < 4; k++)
                sg.Straight[k] = g.JunctionOf(ord[k], out _, out _, out _, out var ex) && ex != null ? Array.IndexOf(ex, c.sciss.Straight[ord[k]]) : -1;
            sg.Center = new PointF(sg.At.Average(q => q.X), sg.At.Average(q => q.Y));
            ScissorGroups.Add(sg);
            HiddenEdges.Add(sg.DiagDown); HiddenEdges.Add(sg.DiagUp);
        }
        // cruces a nivel sin nudo: donde dos aristas se cortan de verdad y sus trazos también
        for (int i = 0; i < Tracks.Count; i++)
            for (int j = i + 1; j < Tracks.Count; j++)
            {
                var a = Tracks[i]; var b = Tracks[j];
                // The bounding box test, inflated by 1 px, is a cheap filter that runs before
                // TracesCross and the test of every segment pair.
                if (!Box(a.Pts).IntersectsWith(RectangleF.Inflate(Box(b.Pts), 1, 1)) || !c.TracesCross(a.Edge, b.Edge)) continue;
                for (int p = 1; p < a.Pts.Length; p++)
                    for (int q = 1; q < b.Pts.Length; q++)
                        if (Cut(a.Pts[p - 1], a.Pts[p], b.Pts[q - 1], b.Pts[q], out var x) && !Crossings.Any(o => Dist(o, x) < 3)) Crossings.Add(x);
            }
        // topes: las puntas en una vía muerta o en un extremo abierto
        foreach (var t in Tracks)
            for (int s = 0; s < 2; s++)
            {
                int en = s == 0 ? g.Edges[t.Edge].A : g.Edges[t.Edge].B;
                // Because && binds tighter than ||, an 'e' end always gets a buffer. An 'o' end
                // gets one only when the edge has no node there.
                if (t.EndKind[s] == 'e' || en < 0 && t.EndKind[s] == 'o') Buffers.Add(s == 0 ? t.Pts[0] : t.Pts[^1]);
            }
        // señales sobre las vías dibujadas, mirando hacia donde gobiernan en el dibujo
        foreach (var sg in c.geo?.Signals ?? new List<RoomMapGeo.Sig>())
        {
            if (sg.Edge < 0 || !_byEdge.ContainsKey(sg.Edge) || !MapOff(sg.Edge, sg.Off, out var at)) continue;
            double len = g.Edges[sg.Edge].Len;
            var (ax, ay) = g.PointAt(sg.Edge, Math.Max(0, sg.Off - 3)); var (bx, by) = g.PointAt(sg.Edge, Math.Min(len, sg.Off + 3));
            // along is +1 when the signal has no heading, or when its heading points from offset-3
            // towards offset+3.
            int along = double.IsNaN(sg.Hdg) || Math.Cos(sg.Hdg) * (bx - ax) + Math.Sin(sg.Hdg) * (by - ay) >= 0 ? 1 : -1;
            MapOff(sg.Edge, Math.Max(0, sg.Off - 3), out var pa); MapOff(sg.Edge, Math.Min(len, sg.Off + 3), out var pb);
            // face flips along when the drawn trace runs leftwards between those two offsets. For
            // example, a heading along A→B on a trace drawn right to left gives a face of -1.
            int face = along * (pb.X < pa.X - 0.01f ? -1 : 1);
            var same = new SignalContext { sg = sg, face = face, p = at, se = sg.Edge, soff = sg.Off, sface = face, owner = c };
            if (!Signals.Any(same.SameSignal)) Signals.Add(new Signal { Sig = sg, At = at, Pos = at, Face = face });
        }
        foreach (var cr in c.geo?.LevelCrossings ?? new List<PasosNivel.Cr>())
            if (cr != null && _byEdge.ContainsKey(cr.Edge) && MapOff(cr.Edge, cr.Off, out var at)) LevelXs.Add(new LevelX { Cr = cr, At = at });
        // andenes: entre cada marca y la que enlaza (si ésta está en otra vía, hasta la punta hacia la que sigue),
        // con el nombre de la estación más cercana a su centro
        foreach (var t in Tracks)
        {
            var ed = g.Edges[t.Edge];
            var (f, to) = _offRange[t.Edge];
            var spans = new List<(double a, double b, string st, string label)>();
            foreach (var mk in ed.PlatformMarks)
            {
                var v = new PlatformMarkContext { m = mk };
                bool pair = ed.PlatformMarks.Any(v.IsLinkedMark);
                // A mark without a linked mark runs to Len if ToEnd is set, and to offset 0
                // otherwise.
                var o = pair ? ed.PlatformMarks.First(v.IsLinkedMark) : mk.ToEnd ? (Off: ed.Len, mk.Id, mk.Link, false) : (Off: 0d, mk.Id, mk.Link, true);
                // For a linked pair, only the mark with the lower Off adds the span, or the lower
                // Id when the offsets are equal, so each pair is added once.
                if (pair && (o.Off < mk.Off || o.Off == mk.Off && o.Id < mk.Id)) continue;
                var near = new PlatformCentreContext { outer = v, other = o };
                // The station is taken from the platform point closest to the span's centre. The
                // label comes from the mark's own name first, then from the other end's name.
                string st = ed.Platforms.OrderBy(near.DistanceToCentre).Select(q => q.Station).FirstOrDefault();
                string label = ed.PlatformNames.Where(v.NamesMark).Select(q => q.Label).FirstOrDefault()
                    ?? ed.PlatformNames.Where(q => q.Id == o.Id).Select(q => q.Label).FirstOrDefault();
                spans.Add((Math.Min(mk.Off, o.Off), Math.Max(mk.Off, o.Off), st, label));
            }
            // sin marcas: alrededor de los puntos de andén de cada estación
            foreach (var grp in ed.Platforms.Where(q => !spans.Any(s => s.st == q.Station)).GroupBy(q => q.Station))
                spans.Add((grp.Min(q => q.Off) - 40, grp.Max(q => q.Off) + 40, grp.Key, null));
            foreach (var (a, b, st, label) in spans)
            {
                // Each span is clipped to the part of the edge that is drawn.
                double lo = Math.Max(a, f), hi = Math.Min(b, to);
                if (!Mine(st) || hi - lo < 1 || !MapOff(t.Edge, lo, out var pa) || !MapOff(t.Edge, hi, out var pb)) continue;
                float xa = Math.Min(pa.X, pb.X), xb = Math.Max(pa.X, pb.X), y = t.Flat ? t.RowIdx * Row : (pa.Y + pb.Y) / 2;
                int rr = (int)Math.Round(y / Row);
                // The bar goes above when the row above is free over xa..xb, or when the row below
                // is not free.
                bool above = c.RunFree(rr - 1, xa, xb) || !c.RunFree(rr + 1, xa, xb);
                if (!Platforms.Any(q => Math.Abs(q.Bar.Left - xa) < 1 && Math.Abs(q.Bar.Top - y) < 1))
                    Platforms.Add(new Platform { Bar = new RectangleF(xa, y, xb - xa, 0), Label = label, Above = above, Station = st });
            }
            foreach (var (off, name) in ed.Sidings)
                if (!string.IsNullOrWhiteSpace(name) && off >= f && off <= to && !SidingLabels.Any(q => q.Name == name) && MapOff(t.Edge, off, out var at))
                    SidingLabels.Add(new SidingLabel { Edge = t.Edge, Off = off, At = at, Name = name });
            foreach (var (off, km) in ed.MilePosts)
                if (off >= f && off <= to && MapOff(t.Edge, off, out var at)) KmPosts.Add(new KmPost { Edge = t.Edge, Off = off, At = at, V = km });
        }
        var all = Tracks.SelectMany(t => t.Pts).ToList();
        Bounds = RectangleF.FromLTRB(all.Min(q => q.X), all.Min(q => q.Y), all.Max(q => q.X), all.Max(q => q.Y));
        // Platform bars widen Bounds by 3 px vertically.
        foreach (var p in Platforms) Bounds = RectangleF.Union(Bounds, RectangleF.Inflate(p.Bar, 0, 3));
        // salidas: las puntas cortadas y las que llegan a un nudo del que sale vía no dibujada; hacia la
        // estación que hay más allá (en la misma arista, si la tiene tras el corte)
        float mid = Bounds.Left + Bounds.Width / 2;
        foreach (var t in Tracks)
            for (int s = 0; s < 2; s++)
            {
                var ed = g.Edges[t.Edge];
                int n = s == 0 ? ed.A : ed.B;
                var (f, to) = _offRange[t.Edge];
                // Only a cut end ('x') looks for a station beyond the cut on the same edge, taking
                // the foreign platform nearest the cut.
                string beyond = t.EndKind[s] != 'x' ? null : ed.Platforms.Where(c.ForeignPlatform).Where(q => s == 0 ? q.Off < f : q.Off > to)
                    .OrderBy(q => Math.Abs(q.Off - (s == 0 ? f : to))).Select(q => q.Station).FirstOrDefault();
                // A cut end counts as an exit if it has a station beyond or a node that is not a
                // dead end. Any other end at a node except 'e' counts if an undrawn, non-internal
                // edge leaves that node towards a non-dead end.
                bool open = t.EndKind[s] == 'x' && (beyond != null || n >= 0 && !g.IsDeadEnd(n)) || n >= 0 && t.EndKind[s] != 'e' && t.EndKind[s] != 'x'
                    && g.EdgesAt(n).Any(e => !_byEdge.ContainsKey(e) && !c.internalEdge.Contains(e) && !g.IsDeadEnd(c.OtherEnd(e, n)));
                if (!open) continue;
                var p = s == 0 ? t.Pts[0] : t.Pts[^1];
                var x = new ExitContext { nm = beyond ?? NextStation(t.Edge, s), p = p, right = p.X >= mid };
                // SameExit stops a second exit with the same station and side from being added.
                if (!Exits.Any(x.SameExit)) Exits.Add(new Exit { At = p, Edge = t.Edge, Node = n, Station = x.nm, Right = x.right });
            }
    }

    /// <summary>
    /// Gives the bounding rectangle of a point array, used above as a cheap test before checking
    /// segment cuts.
    /// </summary>
    static RectangleF Box(PointF[] p) => RectangleF.FromLTRB(p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X), p.Max(q => q.Y));
}
