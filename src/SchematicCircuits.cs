/*
 * Derives track-circuit pieces and signal-to-signal itineraries for a station schematic from a
 * route graph. SignalsByEdge builds an edge-to-signals map in which each signal carries its
 * offset, a travel sense of +1 or -1 and its object id. SignalPlace, Walk and Options all read
 * that map. Circuits cuts drawn edge ranges at signal offsets, and PieceLatLon turns one such
 * piece into a lat/lon polyline. Walk follows one route using the current switch positions and
 * reports each covered range through a callback, while Options branches at junctions through the
 * mutually recursive ExploreItinerary and ContinueFrom to list alternative itineraries, up to
 * fixed caps.
 */
namespace SelectOR
{
    public static class SchematicCircuits
    {
        /// <summary>
        /// Signals with a negative edge or a NaN heading are skipped, so they never appear in the
        /// map; several signals on one edge share a list in input order.
        /// </summary>
        public static System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double off, int dir, int obj)>> SignalsByEdge(RouteGraph g, RoomMapGeo geo)
        {
            var d = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double, int, int)>>();
            foreach (var s in geo.Signals)
            {
                if (s.Edge < 0 || double.IsNaN(s.Hdg))
                {
                    continue;
                }

                var len = g.Edges[s.Edge].Len;
                // Points 3 units on each side of the signal, clamped to [0, Len], give a local
                // chord of the edge.
                var p0 = g.PointAt(s.Edge, System.Math.Max(0, s.Off - 3));
                var p1 = g.PointAt(s.Edge, System.Math.Min(len, s.Off + 3));
                // The sense is the sign of the dot product between the heading's unit vector and
                // that chord: heading 0 on a chord from (10,0) to (16,0) gives 6 >= 0, so 1 (faces
                // increasing offset); a zero product also counts as 1.
                var dir = System.Math.Cos(s.Hdg) * (p1.X - p0.X) + System.Math.Sin(s.Hdg) * (p1.Y - p0.Y) >= 0 ? 1 : -1;
                if (!d.TryGetValue(s.Edge, out var l))
                {
                    d[s.Edge] = l = new System.Collections.Generic.List<(double, int, int)>();
                }

                l.Add((s.Off, dir, s.Obj));
            }

            return d;
        }

        /// <summary>
        /// Each drawn range is split at the signals lying strictly more than 1 inside it, and gaps
        /// of .5 or less are dropped; e.g. range 0..100 with signals at 0.5, 40 and 99.5 keeps only
        /// 40, giving pieces (0,40) and (40,100).
        /// </summary>
        public static System.Collections.Generic.List<(int e, double a, double b)> Circuits(Schematic s)
        {
            // signal positions per (drawn) edge
            var sigsOn = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<double>>();
            foreach (var g in s.Signals)
            {
                if (g.Sig == null || g.Sig.Edge < 0)
                {
                    continue;
                }

                if (!sigsOn.TryGetValue(g.Sig.Edge, out var l))
                {
                    sigsOn[g.Sig.Edge] = l = new System.Collections.Generic.List<double>();
                }

                l.Add(g.Sig.Off);
            }

            var res = new System.Collections.Generic.List<(int e, double a, double b)>();
            var pieces = new System.Collections.Generic.List<(int e, double a, double b)>();
            // With Parts present, the ranges come from each part, so an edge drawn in two parts
            // yields separate pieces; otherwise the schematic's own ranges are used.
            if (s.Parts != null)
            {
                foreach (var p in s.Parts)
                {
                    foreach (var e in p.DrawnEdges)
                    {
                        if (p.DrawnRange(e, out var a, out var b))
                        {
                            pieces.Add((e, a, b));
                        }
                    }
                }
            }
            else
            {
                foreach (var e in s.DrawnEdges)
                {
                    if (s.DrawnRange(e, out var a, out var b))
                    {
                        pieces.Add((e, a, b));
                    }
                }
            }

            foreach (var (e, a, b) in pieces)
            {
                var pts = new System.Collections.Generic.List<double> { a, b };
                if (sigsOn.TryGetValue(e, out var sg))
                {
                    pts.AddRange(System.Linq.Enumerable.Where(sg, o => o > a + 1 && o < b - 1));
                }

                pts.Sort();
                for (var i = 1; i < pts.Count; i++)
                {
                    if (pts[i] - pts[i - 1] > .5)
                    {
                        res.Add((e, pts[i - 1], pts[i]));
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// The ends are ordered so a &lt;= b, and intermediate vertex offsets from Cum are added
        /// only when more than .5 inside both ends, which avoids near-duplicate points next to the
        /// endpoints.
        /// </summary>
        public static System.Collections.Generic.List<(double lat, double lon)> PieceLatLon(RouteGraph g, int e, double a, double b)
        {
            var line = new System.Collections.Generic.List<(double, double)>();
            void p(double o)
            {
                var (x, y) = g.PointAt(e, o);
                line.Add(g.Unproj(x, y));
            }

            var ed = g.Edges[e];
            if (b < a)
            {
                (a, b) = (b, a);
            }

            p(a);
            for (var i = 0; i < ed.Cum.Length; i++)
            {
                if (ed.Cum[i] > a + .5 && ed.Cum[i] < b - .5)
                {
                    p(ed.Cum[i]);
                }
            }

            p(b);
            return line;
        }

        // posición y dirección del objeto de señal sobre su tramo de esquema
        public static bool SignalPlace(System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double off, int dir, int obj)>> sbe, RoomMapGeo.Sig sg, out int e, out double off, out int dir)
        {
            // The out values are set before any return, so a false result still reports the
            // signal's edge and offset; dir stays 0 unless the signal's object is found in that
            // edge's list.
            e = sg != null ? sg.Edge : -1;
            off = sg != null ? sg.Off : 0;
            dir = 0;
            if (sg == null || e < 0 || !sbe.TryGetValue(e, out var l))
            {
                return false;
            }

            foreach (var x in l)
            {
                if (x.obj == sg.Obj)
                {
                    dir = x.dir;
                    return true;
                }
            }

            return false;
        }

        // recorre el circuito hasta la siguiente señal del mismo sentido siguiendo la posición de los desvíos; devuelve si pasó por alguno
        public static bool Walk(RouteGraph g, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double off, int dir, int obj)>> sbe, int e, double off, int dir, System.Func<int, int> posOfNode, System.Action<int, double, double> mark, double maxM = 4000)
        {
            // cota defensiva (el grafo del juego no tiene ciclos, pero un auto-loop accidental no debe colgar la app)
            var cur = off;
            double acc = 0;
            var ce = e;
            var cd = dir;
            var open = false;
            for (var hop = 0; hop < 300; hop++)
            {
                var ed = g.Edges[ce];
                var goal = cd > 0 ? ed.Len : 0;
                double? first = null;
                // This picks the nearest same-sense signal ahead of cur by more than .5: with cd =
                // 1, cur = 10 and signals at 10.3, 50 and 30, 10.3 is too close, 50 is taken and
                // then replaced by 30.
                if (sbe.TryGetValue(ce, out var ss))
                {
                    foreach (var t in ss)
                    {
                        if (t.dir != cd || (cd > 0 ? t.off <= cur + .5 : t.off >= cur - .5))
                        {
                            continue;
                        }

                        if (first != null && (cd > 0 ? t.off > first.Value : t.off < first.Value))
                        {
                            continue;
                        }

                        first = t.off;
                    }
                }

                var z = first ?? goal;
                // The range is ordered low-to-high whatever the travel sense, and the edge holding
                // the next signal is marked only up to that signal.
                mark(ce, System.Math.Min(cur, z), System.Math.Max(cur, z));
                acc += System.Math.Abs(z - cur);
                // The distance cap is checked after marking, so the piece that crosses maxM is
                // still reported.
                if (first != null || acc > maxM)
                {
                    break;
                }

                // The exit node depends on the sense: B when travelling towards Len, A when
                // travelling towards 0; a negative node means the track ends.
                var nd = cd > 0 ? ed.B : ed.A;
                if (nd < 0)
                {
                    break;
                }

                int nxt = -1;
                // At a junction with at least two core edges, posOfNode gives the index of the
                // selected core branch; an index outside core stops the walk.
                if (g.JunctionOf(nd, out _, out _, out _, out var core) && core != null && core.Length >= 2)
                {
                    var i = posOfNode(nd);
                    if (i < 0 || i >= core.Length)
                    {
                        break;
                    }

                    // open is set before the branch checks, so the result is true even if the walk
                    // stops right after at this junction.
                    open = true;
                    // Coming in on a core branch, the walk continues only if it is the selected
                    // one, and then leaves on the first edge at the node that is not in core.
                    if (System.Linq.Enumerable.Contains(core, ce))
                    {
                        if (core[i] != ce)
                        {
                            break; // este circuito no pisa ambos ramos del homólogo
                        }

                        foreach (var te in g.EdgesAt(nd))
                        {
                            if (!System.Linq.Enumerable.Contains(core, te))
                            {
                                nxt = te;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Coming in from outside the core, the walk follows the selected branch.
                        nxt = core[i];
                    }
                }
                else
                {
                    // At a plain node the walk takes the first other edge listed there.
                    foreach (var te in g.EdgesAt(nd))
                    {
                        if (te != ce)
                        {
                            nxt = te;
                            break;
                        }
                    }
                }

                if (nxt < 0)
                {
                    break;
                }

                // The next edge is entered at offset 0 going up if it starts at the node,
                // otherwise at its Len going down.
                cd = g.Edges[nxt].A == nd ? 1 : -1;
                cur = cd > 0 ? 0 : g.Edges[nxt].Len;
                ce = nxt;
            }

            return open;
        }

        /// <summary>
        /// One candidate itinerary: Dest is the object of the ending signal or -1 at the end of
        /// track; Switches lists (node, branch index) in the order crossed, and Pieces the covered
        /// edge ranges.
        /// </summary>
        public sealed class ItinOption
        {
            public int Dest = -1;
            public int EndEdge;
            public double EndOff;
            public double Len;
            public bool Mine;
            public System.Collections.Generic.List<(int nd, int pos)> Switches = new System.Collections.Generic.List<(int nd, int pos)>();
            public System.Collections.Generic.List<(int e, double a, double b)> Pieces = new System.Collections.Generic.List<(int e, double a, double b)>();
        }

        /// <summary>
        /// Los itinerarios posibles desde la señal que está en (e, off) mirando en el sentido dir, hasta la
        /// siguiente señal del mismo sentido o el final de la vía, a lo sumo maxM metros.
        /// </summary>
        public static System.Collections.Generic.List<ItinOption> Options(RouteGraph g, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double off, int dir, int obj)>> sbe, int e, double off, int dir, double maxM)
        {
            // All branches of the recursion append to the single res list held in this search
            // state.
            var a = new ItinSearch { g = g, sbe = sbe, res = new System.Collections.Generic.List<ItinOption>(), maxM = maxM };
            ExploreItinerary(e, off, dir, 0, new System.Collections.Generic.List<(int nd, int pos)>(), new System.Collections.Generic.List<(int e, double a, double b)>(), 0, ref a);
            return a.res;
        }

        private static void ExploreItinerary(int ce, double cur, int cd, double acc, System.Collections.Generic.List<(int nd, int pos)> sw, System.Collections.Generic.List<(int e, double a, double b)> pcs, int depth, ref ItinSearch a)
        {
            var (g, sbe, res, emax) = (a.g, a.sbe, a.res, a.maxM);
            // The search stops adding options once 24 are collected or past depth 60, which bounds
            // the work when the graph branches a lot.
            if (res.Count >= 24 || depth > 60)
            {
                return;
            }

            var ed = g.Edges[ce];
            var goal = cd > 0 ? ed.Len : 0;
            double? first = null;
            int dest = -1;
            if (sbe.TryGetValue(ce, out var ss))
            {
                foreach (var t in ss)
                {
                    if (t.dir != cd || (cd > 0 ? t.off <= cur + .5 : t.off >= cur - .5))
                    {
                        continue;
                    }

                    // Unlike Walk, a tie at the same offset keeps the signal listed first, so dest
                    // matches that signal.
                    if (first != null && (cd > 0 ? t.off >= first.Value : t.off <= first.Value))
                    {
                        continue;
                    }

                    first = t.off;
                    dest = t.obj;
                }
            }

            var z = first ?? goal;
            // The pieces list is copied per call so that sibling branches never share or alter
            // each other's paths.
            var p2 = new System.Collections.Generic.List<(int e, double a, double b)>(pcs) { (ce, System.Math.Min(cur, z), System.Math.Max(cur, z)) };
            var acc2 = acc + System.Math.Abs(z - cur);
            // Reaching a signal is checked before the distance cap, so a signal on the edge that
            // crosses maxM still yields an option.
            if (first != null)
            {
                res.Add(new ItinOption() { Dest = dest, Switches = new System.Collections.Generic.List<(int, int)>(sw), Pieces = p2, EndEdge = ce, EndOff = z, Len = acc2 });
                return;
            }

            // A branch over budget is dropped with no option, unlike the end of track below.
            if (acc2 > emax)
            {
                return;
            }

            var nd = cd > 0 ? ed.B : ed.A;
            // A missing node, a dead end or a node with at most one edge ends the itinerary with
            // Dest -1.
            if (nd < 0 || g.IsDeadEnd(nd) || g.EdgesAt(nd).Count <= 1)
            {
                res.Add(new ItinOption() { Dest = -1, Switches = new System.Collections.Generic.List<(int, int)>(sw), Pieces = p2, EndEdge = ce, EndOff = z, Len = acc2 });
                return;
            }

            var step = new ItinStep { n = nd, acc = acc2, p2 = p2, depth = depth };
            if (g.JunctionOf(nd, out _, out _, out _, out var core) && core != null && core.Length >= 2)
            {
                // Arriving on core branch i means that switch must lie at i; the search records
                // (nd, i) and leaves on the first non-core edge.
                var i = System.Array.IndexOf(core, ce);
                if (i >= 0)
                {
                    foreach (var te in g.EdgesAt(nd))
                    {
                        if (System.Array.IndexOf(core, te) < 0)
                        {
                            ContinueFrom(te, new System.Collections.Generic.List<(int, int)>(sw) { (nd, i) }, ref a, ref step);
                            break;
                        }
                    }
                }
                else
                {
                    // Arriving from outside the core, the search tries at most the first two core
                    // branches, skipping negative entries, each with its own copy of the switch
                    // list.
                    for (var i2 = 0; i2 < core.Length && i2 < 2; i2++)
                    {
                        if (core[i2] < 0)
                        {
                            continue;
                        }

                        ContinueFrom(core[i2], new System.Collections.Generic.List<(int, int)>(sw) { (nd, i2) }, ref a, ref step);
                    }
                }
            }
            else
            {
                // A plain node sets no switch, so sw passes on unchanged along the first other
                // edge.
                foreach (var te in g.EdgesAt(nd))
                {
                    if (te == ce)
                    {
                        continue;
                    }

                    ContinueFrom(te, sw, ref a, ref step);
                    break;
                }
            }
        }

        /// <summary>
        /// Search parameters shared by every recursive call: the result list, the graph, the signal
        /// map and the distance budget.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ItinSearch
        {
            public System.Collections.Generic.List<ItinOption> res;
            public RouteGraph g;
            public System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<(double off, int dir, int obj)>> sbe;
            public double maxM;
        }

        /// <summary>
        /// One step of the search: the node being left, the distance so far, the pieces so far and
        /// the current depth.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ItinStep
        {
            public int n;
            public double acc;
            public System.Collections.Generic.List<(int e, double a, double b)> p2;
            public int depth;
        }

        // sigue la exploración por el tramo f saliendo del nodo b.n
        private static void ContinueFrom(int f, System.Collections.Generic.List<(int nd, int pos)> s2, ref ItinSearch a, ref ItinStep b)
        {
            // The sense on edge f follows the same rule as in Walk, and depth grows by one per
            // edge entered.
            int d = a.g.Edges[f].A == b.n ? 1 : -1;
            ExploreItinerary(f, d > 0 ? 0 : a.g.Edges[f].Len, d, b.acc, s2, b.p2, b.depth + 1, ref a);
        }
    }
}
