/*
 * Gives the layout context its geometric queries over edges and chains. Each edge's trace T holds
 * (station, lateral, offset) samples, and chains, levels and rows are built on top of those
 * samples. Lateral interpolation along chains feeds ChainOrder, which combines forced orders, the
 * after sets and sampled geometry into a symmetric memo rel. FitsAt and CanMoveTo then test level
 * placements against that memo. EndRow and NearestRow decide which row an edge end attaches to,
 * and TipSlack builds on EndRow. IsWeak and TracesCross keep their own memos, while RecordRuns and
 * RecordSegments fill occ and segs during drawing so that RunFree can later check a row for free
 * space.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelectOR
{
    public sealed partial class Schematic
    {
        private sealed partial class LayoutContext
        {
            /// <summary>
            /// Returns the weighted median lateral over the listed edges. Each consecutive pair of
            /// trace points becomes one sample at its mid lateral, weighted by the station span
            /// between them plus 0.010, so segments with no station span still count.
            /// </summary>
            internal double WeightedMedianX(List<int> ids)
            {
                var n = new List<(double, double)>();
                foreach (int e in ids) { var p = T[e].Item1; for (int k = 1; k < p.Count; k++) n.Add(((p[k].Item2 + p[k - 1].Item2) / 2, Math.Abs(p[k].Item1 - p[k - 1].Item1) + 0.010)); }
                n.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                // Walks the samples in lateral order until the running weight reaches half the
                // total. For example, samples at 2 (weight 1) and 5 (weight 3) give a half of 2,
                // reached only at 5, so 5 is returned.
                double a0 = n.Sum(x => x.Item2) / 2, a = 0;
                foreach (var e in n) { a += e.Item2; if (a >= a0) { return e.Item1; } }
                // When samples exist the loop above returns first; an empty list yields 0.
                return n.Count > 0 ? n[^1].Item1 : 0;
            }

            // Puntos de la cadena ordenados por estación.
            internal List<(double u, double x)> ChainPoints(List<int> ch) => ch.SelectMany(EdgePoints).OrderBy(pt => pt.u).ToList();

            /// <summary>
            /// Drops the offset of each trace point, keeping station and lateral in trace order.
            /// </summary>
            internal IEnumerable<(double u, double x)> EdgePoints(int e) => T[e].Item1.Select(p => (p.Item1, p.Item2));
            /// <summary>
            /// Turns an offset along edge e into map coordinates and passes that point, together
            /// with the offset, to KeepsPoint.
            /// </summary>
            internal bool KeepsOffset(int e, double off)
            {
                (double X, double Y) pt = g.PointAt(e, off);
                double x = pt.X;
                double y = pt.Y;
                return KeepsPoint(e, (x, y, off));
            }
            /// <summary>
            /// Same as ChainPoints but keeps only trace points whose offset passes KeepsOffset; the
            /// result is sorted by station, as the lateral interpolators below expect of their
            /// lists.
            /// </summary>
            internal List<(double u, double x)> KeptChainPoints(List<int> ch) => ch.SelectMany(e => KeptEdgePoints(e)).OrderBy(pt => pt.u).ToList();

            /// <summary>
            /// Item3 of a trace point is its offset along the edge, so the filter runs KeepsOffset
            /// once per point.
            /// </summary>
            internal IEnumerable<(double u, double x)> KeptEdgePoints(int e) => T[e].Item1.Where(p => KeepsOffset(e, p.Item3)).Select(p => (p.Item1, p.Item2));

            /// <summary>
            /// Memoized in weakC. A chain is weak only when it has points, fewer than 20% of them
            /// were kept, and its edges run more across than along: the summed V spans of edge
            /// endpoints must exceed 0.7 of the summed U spans. For example, 10 points with 1 kept,
            /// a U total of 100 and a V total of 80 give 80 &gt; 70, so the chain is weak.
            /// </summary>
            internal bool IsWeak(int c) { if (weakC.TryGetValue(c, out bool v)) { return v; } v = false; if (cpts[c].Count > 0 && cptsR[c].Count < 0.20 * cpts[c].Count) { double sL = 0, sB = 0; foreach (int e in chains[c]) { var ed = g.Edges[e]; sL += Math.Abs(schematic.U(ed.X[^1], ed.Y[^1]) - schematic.U(ed.X[0], ed.Y[0])); sB += Math.Abs(schematic.V(ed.X[^1], ed.Y[^1]) - schematic.V(ed.X[0], ed.Y[0])); } v = sB > 0.7 * sL; } weakC[c] = v; return v; }

            /// <summary>
            /// Linearly interpolates the kept lateral of chain c at station u, with cptsR sorted by
            /// station. Returns null outside the covered stations or when the bracketing points are
            /// more than 30 apart. For example, points (10, 2) and (20, 6) give 4 at u = 15; points
            /// closer than 1e-6 return the lower one's lateral.
            /// </summary>
            internal double? KeptLateralAt(int c, double u) { var l = cptsR[c]; if (l.Count == 0 || u < l[0].u || u > l[^1].u) { return null; } int h = l.FindIndex(p => p.u >= u); if (h <= 0) { return l[Math.Max(0, h)].x; } var a = l[h - 1]; var b = l[h]; if (b.u - a.u > 30) { return null; } return b.u - a.u < 1e-6 ? a.x : a.x + (b.x - a.x) * (u - a.u) / (b.u - a.u); }
            /// <summary>
            /// Same interpolation over all chain points in cpts, with a wider gap limit of 60
            /// before returning null.
            /// </summary>
            internal double? LateralAt(int c, double u) { var l = cpts[c]; if (l.Count == 0 || u < l[0].u || u > l[^1].u) { return null; } int h = l.FindIndex(p => p.u >= u); if (h <= 0) { return l[Math.Max(0, h)].x; } var a = l[h - 1]; var b = l[h]; if (b.u - a.u > 60) { return null; } return b.u - a.u < 1e-6 ? a.x : a.x + (b.x - a.x) * (u - a.u) / (b.u - a.u); }

            internal bool ShareEdge(int a, int b)
            {
                // True when at least one edge id belongs to both chains; ChainOrder compares
                // chains by geometry only in that case.
                return chains[a].Any(e => chains[b].Contains(e));
            }

            /// <summary>
            /// Gives the point at distance d from node n along edge e. From the A end the offset is
            /// d capped at Len; otherwise it is measured back from B and floored at 0. For example,
            /// Len 50 and d 20 from B give offset 30. Any n other than A is treated as B.
            /// </summary>
            internal (double X, double Y) PointAtFrom(int e, int n, double d)
            {
                RouteGraph.Edge a = g.Edges[e];
                double b = a.A == n ? Math.Min(d, a.Len) : Math.Max(0, a.Len - d);
                return g.PointAt(e, b);
            }

            /// <summary>
            /// Gives the station at distance d from node n on edge e, using the same offset rule as
            /// PointAtFrom. It then interpolates between the two trace points whose offsets bracket
            /// that offset.
            /// </summary>
            internal double StationFrom(int e, int n, double d)
            {
                var t = T[e].Item1;
                RouteGraph.Edge a = g.Edges[e];
                double b = a.A == n ? Math.Min(d, a.Len) : Math.Max(0, a.Len - d);
                // Stops at the second-to-last point so that t[k + 1] always exists; this needs at
                // least two trace points, ordered by offset.
                int k = 0; while (k + 2 < t.Count && t[k + 1].Item3 < b) { k++; }
                double sp = t[k + 1].Item3 - t[k].Item3;
                // The fraction is clamped to 0..1, so offsets beyond the bracketing pair hold the
                // end station; zero spacing gives the first point's station.
                double f = sp > 0 ? Math.Max(0, Math.Min(1, (b - t[k].Item3) / sp)) : 0;
                return t[k].Item1 + (t[k + 1].Item1 - t[k].Item1) * f;
            }

            /// <summary>
            /// chainOf maps an edge to its chain list. IndexOf on the list of lists matches by
            /// reference, so it finds that exact chain; -1 means the edge belongs to no chain.
            /// </summary>
            internal int ChainIndexOf(int e)
            {
                if (!chainOf.TryGetValue(e, out List<int> value))
                {
                    return -1;
                }
                return chains.IndexOf(value);
            }

            // ¿se llega por el grafo de un nodo de una cadena a uno de la otra (excluyendo ambas cadenas)?
            internal bool ChainsConnected(int a, int b)
            {
                // Negative node ids are not graph nodes and are left out of both endpoint sets.
                var s = new HashSet<int>(chains[a].SelectMany(e => new[] { g.Edges[e].A, g.Edges[e].B }).Where(n => n >= 0));
                var c = new HashSet<int>(chains[b].SelectMany(e => new[] { g.Edges[e].A, g.Edges[e].B }).Where(n => n >= 0));
                // Runs Dijkstra from every node of chain a at once; the first node of chain b
                // taken from the queue ends the search with true.
                var dist = new Dictionary<int, double>();
                var pq = new PriorityQueue<int, double>();
                foreach (int n in s)
                {
                    dist[n] = 0;
                    pq.Enqueue(n, 0);
                }
                while (pq.TryDequeue(out int n, out double d))
                {
                    // Skips stale queue entries left behind when a node's distance was later
                    // lowered.
                    if (d > dist[n] + 1e-6) { continue; }
                    // A node shared by both chains is found at distance 0.
                    if (c.Contains(n)) { return true; }
                    foreach (int e in g.EdgesAt(n))
                    {
                        // Paths may not run along either chain, so only links outside both chains
                        // count.
                        if (chains[a].Contains(e) || chains[b].Contains(e)) { continue; }
                        RouteGraph.Edge ed = g.Edges[e];
                        int m = ed.A == n ? ed.B : ed.A;
                        if (m < 0) { continue; }
                        double nd = d + ed.Len;
                        // Paths longer than SpCell are cut off, so only nearby connections make
                        // the chains count as connected.
                        if (nd > SpCell) { continue; }
                        if (!dist.TryGetValue(m, out double old) || nd < old)
                        {
                            dist[m] = nd;
                            pq.Enqueue(m, nd);
                        }
                    }
                }
                return false;
            }

            // Lado local de la cadena `a` respecto a la `b` entre las estaciones lo y hi:
            // -1 si queda a la izquierda, 1 a la derecha, 0 si no se decide.
            internal int LocalSide(int a, int b, double lo, double hi)
            {
                // Without a short link outside both chains, the side is left undecided.
                if (!ChainsConnected(a, b))
                {
                    return 0;
                }
                int left = 0, right = 0;
                var pts = new List<(double X, double Y)>();
                foreach (int e in chains[b])
                {
                    RouteGraph.Edge ed = g.Edges[e];
                    // Chain b is sampled every 4 units of length to serve as nearest-point
                    // candidates.
                    for (double s = 0; s <= ed.Len; s += 4) { pts.Add(g.PointAt(e, s)); }
                }
                foreach (int e in chains[a])
                {
                    RouteGraph.Edge ed = g.Edges[e];
                    // Chain a is probed every 10 units, keeping 3 units clear of each end so that
                    // the s-3 and s+3 points stay on the edge.
                    for (double s = 3; s <= ed.Len - 3; s += 10)
                    {
                        if (!schematic.PathUV(e, s - 3, out double u0, out _) || !schematic.PathUV(e, s + 3, out double u1, out _)) { continue; }
                        // Skips probes where the 6-unit step changes station by less than 1, and
                        // probes whose mid station falls outside lo..hi.
                        if (Math.Abs(u1 - u0) < 1 || (u0 + u1) / 2 < lo || (u0 + u1) / 2 > hi) { continue; }
                        var (px, py) = g.PointAt(e, s);
                        double us = schematic.U(px, py);
                        if (us < loU - SpCell || us > hiU + SpCell) { continue; }
                        var (x0, y0) = g.PointAt(e, s - 3);
                        var (x1, y1) = g.PointAt(e, s + 3);
                        double dx = x1 - x0, dy = y1 - y0;
                        // Orients the local direction toward increasing station.
                        if (u1 < u0) { dx = -dx; dy = -dy; }
                        // 625 is 25 squared, so only chain b samples within 25 units of the probe
                        // count.
                        double best = 625;
                        (double X, double Y) near = default;
                        bool found = false;
                        foreach (var p in pts)
                        {
                            double d2 = (p.X - px) * (p.X - px) + (p.Y - py) * (p.Y - py);
                            if (d2 < best) { best = d2; near = p; found = true; }
                        }
                        // A probe needs a neighbour, and that neighbour must not be closer than 1
                        // unit, which is where the two traces coincide.
                        if (!found || best < 1) { continue; }
                        double len = Math.Sqrt(dx * dx + dy * dy);
                        // Rejects the probe when the neighbour lies more along the direction than
                        // across it. The along-track component may not exceed half the distance,
                        // so the neighbour must sit at least 60 degrees off the direction.
                        if (Math.Abs((dx * (near.X - px) + dy * (near.Y - py)) / Math.Max(1e-6, len)) > 0.5 * Math.Sqrt(best)) { continue; }
                        // The sign of the cross product of the direction with the offset to the
                        // neighbour picks which counter gets the vote.
                        if (dx * (near.Y - py) - dy * (near.X - px) > 0) { left++; } else { right++; }
                    }
                }
                // When SELECTOR_ESQ_DEBUG is set to part of the station name, prints the vote
                // counts.
                string dbg = Environment.GetEnvironmentVariable("SELECTOR_ESQ_DEBUG");
                if (!string.IsNullOrEmpty(dbg) && schematic.Station.Contains(dbg))
                {
                    Console.WriteLine($"  lado local {a} [{string.Join(",", chains[a])}] / {b} [{string.Join(",", chains[b])}]: izq {left} dcha {right}");
                }
                // Needs at least one vote and a 75% majority. For example, 6 against 1 passes (6 ≥
                // 5.25), while 4 against 3 returns 0. A tie never passes, so left <= right acts as
                // left < right.
                if (left + right < 1 || Math.Max(left, right) < 0.75 * (left + right))
                {
                    return 0;
                }
                // A majority of positive cross products returns -1; otherwise the result is 1.
                return left <= right ? 1 : -1;
            }

            // Orden relativo entre las cadenas a y b: -1, 1 o 0 si no se decide (memorizado en rel).
            internal int ChainOrder(int a, int b)
            {
                // A chain has no order against itself.
                if (a == b)
                {
                    return 0;
                }
                // Results are memoized in rel for both pairs with opposite signs, including an
                // undecided 0, so every later call returns the stored value.
                if (rel.TryGetValue((a, b), out int value))
                {
                    return value;
                }
                // A non-zero forced order takes precedence over every other rule.
                if (forced.TryGetValue((a, b), out int f) && f != 0)
                {
                    rel[(a, b)] = f;
                    rel[(b, a)] = -f;
                    return f;
                }
                // When exactly one chain lists the other in its after set, that decides the order:
                // b in a's set gives -1.
                bool ab = after.TryGetValue(a, out var sa) && sa.Contains(b);
                bool ba = after.TryGetValue(b, out var sb) && sb.Contains(a);
                if (ab != ba)
                {
                    int r = ab ? -1 : 1;
                    rel[(a, b)] = r;
                    rel[(b, a)] = -r;
                    return r;
                }
                // Otherwise geometry decides, and only for chains that share an edge; all other
                // pairs stay 0.
                value = 0;
                if (ShareEdge(a, b))
                {
                    // Overlap of the two chains' station ranges; reading the first and last points
                    // needs both cpts lists to be non-empty. If lo > hi, no samples are taken.
                    double lo = Math.Max(cpts[a][0].u, cpts[b][0].u);
                    double hi = Math.Min(cpts[a][^1].u, cpts[b][^1].u);
                    bool weak = IsWeak(a) || IsWeak(b);
                    int left = 0, right = 0;
                    // Every 8 units of station, a vote goes to whichever chain has the smaller
                    // kept lateral; differences under 0.8 count as level and are ignored.
                    for (double u = lo; u <= hi; u += 8)
                    {
                        double? xa = KeptLateralAt(a, u), xb = KeptLateralAt(b, u);
                        if (xa.HasValue && xb.HasValue && !(Math.Abs(xa.Value - xb.Value) < 0.8))
                        {
                            if (xa.Value < xb.Value) { left++; } else { right++; }
                        }
                    }
                    // Fewer than 3 kept votes is too little, so the local side test is tried next,
                    // then the full point sets.
                    if (left + right < 3)
                    {
                        int loc = LocalSide(a, b, lo, hi);
                        string dbg = Environment.GetEnvironmentVariable("SELECTOR_ESQ_DEBUG");
                        if (!string.IsNullOrEmpty(dbg) && schematic.Station.Contains(dbg))
                        {
                            int w = 0, x = 0;
                            // Debug only: recounts votes over all points for printing, and the
                            // counts are not used afterwards.
                            for (double u = lo; u <= hi; u += 8)
                            {
                                double? xa = LateralAt(a, u), xb = LateralAt(b, u);
                                if (xa.HasValue && xb.HasValue && !(Math.Abs(xa.Value - xb.Value) < 0.8))
                                {
                                    if (xa.Value < xb.Value) { w++; } else { x++; }
                                }
                            }
                            Console.WriteLine($"  REL {a}[{string.Join(",", chains[a])}] / {b}[{string.Join(",", chains[b])}]: local {loc} · enderezado {w}/{x}");
                        }
                        // A decisive local side becomes a single vote, which satisfies the
                        // majority test by itself.
                        if (loc != 0)
                        {
                            left = loc < 0 ? 1 : 0;
                            right = loc > 0 ? 1 : 0;
                        }
                        else if (!weak)
                        {
                            // Only pairs where neither chain is weak are recounted over all
                            // points; for a weak pair the few kept votes stand.
                            left = right = 0;
                            for (double u = lo; u <= hi; u += 8)
                            {
                                double? xa = LateralAt(a, u), xb = LateralAt(b, u);
                                if (xa.HasValue && xb.HasValue && !(Math.Abs(xa.Value - xb.Value) < 0.8))
                                {
                                    if (xa.Value < xb.Value) { left++; } else { right++; }
                                }
                            }
                        }
                    }
                    // Needs a 70% majority. For example, 5 against 2 passes (5 ≥ 4.9) and yields
                    // -1 when left leads, meaning a had the smaller lateral.
                    if (left + right > 0 && Math.Max(left, right) >= 0.7 * (left + right))
                    {
                        value = left > right ? -1 : 1;
                    }
                }
                rel[(a, b)] = value;
                rel[(b, a)] = -value;
                return value;
            }

            /// <summary>
            /// Station span between a chain's first and last points, or 0 when it has none.
            /// </summary>
            internal double ChainSpan(int i) => cpts[i].Count == 0 ? 0 : cpts[i][^1].u - cpts[i][0].u;
            internal double ChainValue(int i) => cv[i];

            /// <summary>
            /// Index of the first level whose chain list contains c, or -1; LevelIndexOf below
            /// computes the same thing.
            /// </summary>
            internal int LevelOf(int c) => lvl.FindIndex(l => l.Item2.Contains(c));
            /// <summary>
            /// Placing c at level index at fits when every chain ordered before c (ChainOrder &lt;
            /// 0) sits on a lower level and every chain ordered after c sits at or above at.
            /// Undecided pairs impose nothing. For example, a chain before c at level 2 rules out
            /// at = 2.
            /// </summary>
            internal bool FitsAt(int c, int at)
            {
                for (int a = 0; a < lvl.Count; a++)
                {
                    foreach (int n in lvl[a].Item2)
                        if (n != c)
                        {
                            int oc = ChainOrder(n, c);
                            if ((oc < 0 && a >= at) || (oc > 0 && a < at)) { return false; }
                        }
                }
                return true;
            }
            internal int LevelIndexOf(int c) => lvl.FindIndex(l => l.Item2.Contains(c));
            /// <summary>
            /// Returns the chain of the first edge at node n other than except, in the order
            /// EdgesAt lists them; -1 when there is none.
            /// </summary>
            internal int ChainAtNode(int n, int except)
            {
                foreach (int q in g.EdgesAt(n))
                    if (q != except && chainOf.TryGetValue(q, out List<int> m)) { return chains.IndexOf(m); }
                return -1;
            }
            /// <summary>
            /// True unless divergeOf maps node n to exactly e.
            /// </summary>
            internal bool NotDiverging(int n, int e) => !divergeOf.TryGetValue(n, out int v) || v != e;
            internal bool CanMoveTo(int c, int to)
            {
                // Refuses any target level holding a chain u for which some divergeOf node n
                // satisfies divergeFrom(n, u, c) while its divergeOf entry differs from u.
                if (lvl[to].Item2.Any(u => divergeOf.Keys.Any(n => divergeFrom(n, u, c) && divergeOf[n] != u))) { return false; }
                for (int a = 0; a < lvl.Count; a++)
                {
                    foreach (int n in lvl[a].Item2)
                        if (n != c)
                        {
                            int oc = ChainOrder(n, c);
                            // Unlike FitsAt, a chain ordered after c must also not share row `to`.
                            if ((oc < 0 && a >= to) || (oc > 0 && a <= to)) { return false; }
                        }
                }
                return true;
            }
            // ¿tiene la cadena algún andén de la estación?
            internal bool ChainHasPlatform(int c) => chains[c].Any(x => EdgeHasPlatform(x));
            /// <summary>
            /// An edge has a platform when any of its platforms satisfies MinePlatformA.
            /// </summary>
            internal bool EdgeHasPlatform(int x) => g.Edges[x].Platforms.Any(MinePlatformA);

            // expande los índices de cadena de un nivel a sus tramos
            internal (double cota, List<int> ch) LevelEdges((double cota, List<int> ch) l) => (l.cota, l.ch.SelectMany(i => chains[i]).ToList());
            internal IEnumerable<int> ChainEdges(int i) => chains[i];
            // la fila más cercana a una cota, con su desplazamiento
            internal int NearestRow(double v)
            {
                // lv must be sorted ascending for BinarySearch; a miss returns the complement of
                // the insertion index.
                int i = lv.BinarySearch(v);
                if (i < 0) { i = ~i; }
                int k = Math.Max(0, Math.Min(lv.Count - 1, i));
                // Picks the closer of the two neighbours around the insertion point. For example,
                // lv = [0, 10, 20] and v = 12 give insertion 2, and 10 is closer than 20, so row 1
                // is chosen.
                if (i - 1 >= 0 && Math.Abs(lv[i - 1] - v) < Math.Abs(lv[k] - v)) { k = i - 1; }
                // When rowShift covers the row, its entry is added as a per-row correction.
                return rowShift is null || k >= rowShift.Length ? k : k + rowShift[k];
            }
            internal int RowOfEdge(int e) => rowOf[e];
            // el nudo contrario del tramo `e` a `n`
            internal int OtherEnd(int e, int n) => g.Edges[e].A == n ? g.Edges[e].B : g.Edges[e].A;
            internal bool NoNodeRow(int q) => !nrow.ContainsKey(q);
            /// <summary>
            /// Replaces only the first component of the node's tuple and keeps the rest.
            /// </summary>
            internal void SetNodeU(int q, double u) { var o = ns[q]; ns[q] = (u, o.Item2, o.Item3, o.Item4, o.Item5); }
            /// <summary>
            /// NodeUKey and NodeUValue both return the first component of NodeUV.
            /// </summary>
            internal double NodeUKey(int q) => NodeUV(q).Item1;
            internal double NodeUValue(int q) => NodeUV(q).Item1;
            // a qué fila se une el tramo `e` por cada uno de sus extremos
            internal (double u, int row, char k, int n) EndRow(int e, int side)
            {
                (List<(double u, double x, double o16)> pts, bool oA, bool oB) = T[e];
                (double u, double x, double o16) q = side == 0 ? pts[0] : pts[^1];
                // The end flag from T for this side; flagged ends skip the node and group lookups.
                bool o16 = side == 0 ? oA : oB;
                int n = side == 0 ? g.Edges[e].A : g.Edges[e].B;
                // An explicit xrow entry for this end overrides every other rule.
                if (xrow.TryGetValue((e, side), out int rr)) { return (q.u, rr, 'x', n); }
                if (!o16 && n >= 0)
                {
                    int gr = GroupOf(n);
                    if (groupAt.TryGetValue(gr, out var gc))
                    {
                        // A group with a groupAt entry gives its stored station and its nrow row,
                        // kind 'g'.
                        return (gc.Item1, nrow[gr], 'g', gr);
                    }
                    if (g.IsDeadEnd(n))
                    {
                        // A dead end keeps the edge's own row, or else the row nearest the end's
                        // lateral, at the node's station, kind 'e'.
                        int i = rowOf.TryGetValue(e, out var vv) ? vv : NearestRow(q.x);
                        return (NodeUV(n).Item1, i, 'e', n);
                    }
                    if (nrow.TryGetValue(gr, out var ww))
                    {
                        // Otherwise the group's row is used if it has one, kind 'j'.
                        return (NodeUV(gr).Item1, ww, 'j', gr);
                    }
                }
                int v = rowOf.TryGetValue(e, out var yy) ? yy : -1;
                // A flagged end with no row of its own borrows the row of the opposite end's
                // group, unless that end is flagged too.
                if (v < 0 && o16)
                {
                    int m = side == 0 ? g.Edges[e].B : g.Edges[e].A;
                    bool divide = side == 0 ? oB : oA;
                    if (!divide && m >= 0 && nrow.TryGetValue(GroupOf(m), out int r1)) { v = r1; }
                }
                // The last resort is the row nearest the end's lateral; the kind is 'x' for
                // flagged ends and 'o' otherwise.
                if (v < 0) { v = NearestRow(q.x); }
                return (q.u, v, o16 ? 'x' : 'o', n);
            }
            // cota del tramo `e` interpolada en la estación `u`
            internal double EdgeLateralAt(int e, double u)
            {
                // Sorts by station first, so unlike StationFrom this interpolates on station. It
                // needs at least two points, returns NaN outside the covered stations and has no
                // gap limit.
                var t = T[e].Item1.OrderBy(p => p.Item1).ToList();
                if (u < t[0].Item1 || u > t[^1].Item1) { return double.NaN; }
                int k = 0; while (k + 2 < t.Count && t[k + 1].Item1 < u) { k++; }
                double sp = t[k + 1].Item1 - t[k].Item1;
                double f = sp > 0 ? (u - t[k].Item1) / sp : 0;
                return t[k].Item2 + (t[k + 1].Item2 - t[k].Item2) * f;
            }
            // separación entre dos filas: distancia mínima entre los tramos de una y otra
            internal double RowGap(int r0, int r1, ref RowGapContext a)
            {
                // A row missing from the context gives NaN.
                if (!a.byRow.TryGetValue(r0, out var A) || !a.byRow.TryGetValue(r1, out var B)) { return double.NaN; }
                double d = double.MaxValue;
                foreach (int ea in A)
                    foreach ((double u, double x, double o16) in T[ea].Item1)
                        foreach (int eb in B)
                        {
                            // Only r0's trace points are sampled, each against every r1 edge at
                            // the same station, so the gap is not symmetric in r0 and r1.
                            double yj = EdgeLateralAt(eb, u);
                            if (!double.IsNaN(yj)) { d = Math.Min(d, Math.Abs(x - yj)); }
                        }
                // NaN when no pair of edges overlaps in station.
                return d == double.MaxValue ? double.NaN : d;
            }
            // ¿cae la estación dentro del tramo mostrado?
            internal bool InShownSpan(double u) => u >= schematic._u0 - 1.0 && u <= schematic._u1 + 1.0;
            // holgura para la punta de `e` cuando otro tramo del mismo nudo sigue más allá hacia el mismo lado
            internal double TipSlack(int e, int side)
            {
                // Only edges with a row get slack, and only when this end joins a node or group
                // row ('j' or 'g') that differs from the edge's own row.
                if (!rowOf.TryGetValue(e, out int r)) { return 0; }
                var s = EndRow(e, side);
                if ((s.k != 'j' && s.k != 'g') || s.row == r) { return 0; }
                var o = EndRow(e, 1 - side);
                // dir is the row direction from the junction to this edge; du is the station
                // direction from this end to the far end.
                int dir = Math.Sign(r - s.row);
                int du = Math.Sign(o.u - s.u);
                foreach (int h in T.Keys)
                {
                    // Candidates are other edges that have no row and are not internal edges.
                    if (h == e || rowOf.ContainsKey(h) || internalEdge.Contains(h)) { continue; }
                    for (int q = 0; q < 2; q++)
                    {
                        if (EndRow(h, q).n != s.n) { continue; }
                        var f = EndRow(h, 1 - q);
                        // Another edge from the same node whose far end reaches further in the
                        // same row direction and the same station direction earns 52 of slack. For
                        // example: junction row 2, this edge on row 4, the other edge's far end on
                        // row 5.
                        if (Math.Sign(f.row - s.row) == dir && Math.Abs(f.row - s.row) > Math.Abs(r - s.row) && Math.Sign(f.u - s.u) == du)
                        {
                            return 52;
                        }
                    }
                }
                return 0;
            }
            // registra por fila los tramos horizontales ya dibujados
            internal void RecordRuns(System.Drawing.PointF[] pts)
            {
                for (int i = 1; i < pts.Length; i++)
                {
                    // Only horizontal pieces count: a rise under 0.1 and a length over 0.5 in
                    // drawing units.
                    if (Math.Abs(pts[i].Y - pts[i - 1].Y) < 0.1f && Math.Abs(pts[i].X - pts[i - 1].X) > 0.5f)
                    {
                        // The row index is the y coordinate divided by the row pitch and rounded;
                        // occ stores each run as a (min x, max x) interval.
                        int rr = (int)Math.Round(pts[i].Y / Row);
                        if (!occ.TryGetValue(rr, out var l)) { occ[rr] = l = new(); }
                        l.Add((Math.Min(pts[i].X, pts[i - 1].X), Math.Max(pts[i].X, pts[i - 1].X)));
                    }
                }
            }
            // ¿está libre el tramo horizontal entre x0 y x1 en esa fila?
            internal bool RunFree(int rr, float x0, float x1)
            {
                // Trims 1 unit from each end so that runs which only touch do not block, and
                // overlap must be strict. A span of 2 or less always counts as free.
                float a0 = Math.Min(x0, x1) + 1, a1 = Math.Max(x0, x1) - 1;
                return a1 <= a0 || !occ.TryGetValue(rr, out var l) || !l.Any(q => q.Item1 < a1 && a0 < q.Item2);
            }
            // registra los segmentos dibujados del tramo `e`
            internal void RecordSegments(System.Drawing.PointF[] pts, int e)
            {
                // Each consecutive pair of points is stored with its edge id in segs.
                for (int i = 1; i < pts.Length; i++) { segs.Add((pts[i - 1], pts[i], e)); }
            }
            // ¿se cruzan de verdad los trazados de dos tramos sin nudo común?
            internal bool TracesCross(int a, int b)
            {
                // Memoized in realX for both orders of the pair.
                if (realX.TryGetValue((a, b), out var v)) { return v; }
                EdgePair k = default; k.EA = g.Edges[a]; k.EB = g.Edges[b];
                // Edges sharing a non-negative end node are never reported as crossing; the loops
                // below do not run for them.
                bool r = false, ex = k.EA.A >= 0 && (k.EA.A == k.EB.A || k.EA.A == k.EB.B) || k.EA.B >= 0 && (k.EA.B == k.EB.A || k.EA.B == k.EB.B);
                for (int j = 1; j < k.EA.X.Length && !r && !ex; j++)
                {
                    for (int m = 1; m < k.EB.X.Length && !r; m++)
                    {
                        // Stops at the first segment pair that Cut reports as intersecting at a
                        // point for which NearEdgeEnd is false.
                        r = Cut(new System.Drawing.PointF(k.EA.X[j - 1], k.EA.Y[j - 1]), new System.Drawing.PointF(k.EA.X[j], k.EA.Y[j]),
                                new System.Drawing.PointF(k.EB.X[m - 1], k.EB.Y[m - 1]), new System.Drawing.PointF(k.EB.X[m], k.EB.Y[m]), out System.Drawing.PointF p)
                            && !NearEdgeEnd(p, ref k);
                    }
                }
                realX[(a, b)] = r;
                realX[(b, a)] = r;
                return r;
            }
        }
    }
}
