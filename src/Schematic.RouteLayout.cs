/*
 * Helpers for laying out route schematics: each zone becomes a drawn block, zones are linked
 * through their ports, and the blocks are then placed along an axis without overlapping.
 * RouteLayout.ConnectPorts fills the shared conn set of zone-to-zone port links. Linked, LinkKeys,
 * LinkPorts and LinkPoint read that set, so they only report links after ConnectPorts has run.
 * BandRouteContext answers the same kind of adjacency questions over its own conn tuples, searches
 * for the longest chain of bands and tests candidate offsets against the blocks already placed.
 * The small context classes hold the index or list that a predicate or lookup needs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SelectOR
{
    public sealed partial class Schematic
    {
        private sealed partial class BandRouteContext
        {
            /// <summary>
            /// True when any conn tuple joins i and j in either direction, so the relation is
            /// symmetric.
            /// </summary>
            internal bool Adjacent(int i, int j)
            {
                return conn.Any<(int, int, int, int)>((ValueTuple<int, int, int, int> c) => { return c.Item1 == i && c.Item3 == j || c.Item1 == j && c.Item3 == i; });
            }
            /// <summary>
            /// Tuples stored as (i, _, j, _) come first; tuples stored the other way round are
            /// swapped. Every pair therefore lists i's end first and j's end second.
            /// </summary>
            internal List<(int, int)> EndPairs(int i, int j)
            {
                return conn.Where<(int, int, int, int)>((ValueTuple<int, int, int, int> c) => { return c.Item1 == i && c.Item3 == j; }).Select<(int, int, int, int), ValueTuple<int, int>>((ValueTuple<int, int, int, int> c) => { return new ValueTuple<int, int>(c.Item2, c.Item4); }).Concat<ValueTuple<int, int>>(conn.Where<(int, int, int, int)>((ValueTuple<int, int, int, int> c) => { return c.Item1 == j && c.Item3 == i; }).Select<(int, int, int, int), ValueTuple<int, int>>((ValueTuple<int, int, int, int> c) => { return new ValueTuple<int, int>(c.Item4, c.Item2); })).ToList<ValueTuple<int, int>>();
            }
            /// <summary>
            /// Depth-first search over simple paths of adjacent bands, backtracking through the
            /// shared path list. It keeps in chain a copy of the path with the largest sum of cw.
            /// acc does not include the first node's cw, so the caller seeds it. The run time grows
            /// exponentially with N.
            /// </summary>
            internal void LongestChain(List<int> path, double acc)
            {
                // The comparison is strict, so among chains of equal length the first one found is
                // kept. The copy stops later backtracking from changing the stored chain.
                if (acc > bestLen) { bestLen = acc; chain = path.ToList(); }
                for (int a = 0; a < N; a++)
                {
                    if (!path.Contains(a) && Adjacent(path[path.Count - 1], a))
                    {
                        path.Add(a);
                        LongestChain(path, acc + P[a].cw);
                        // Removing the last node restores path before the next neighbour is tried.
                        path.RemoveAt(path.Count - 1);
                    }
                }
            }
            internal bool HasStart((BandDef def, List<(double Min, double Max)> ticks, List<List<(double, double)>> segs, Schematic s, double cw, double xMax) q)
            {
                return q.def.Stations.Contains(start);
            }
            internal bool Unordered(int j)
            {
                return !order.Contains(j);
            }
            internal string BranchName(int i)
            {
                int pp;
                // A band that has a parent gets the parent's name as a " (de …)" suffix. Other
                // bands get the bare name.
                return BandName(i) + (parent.TryGetValue(i, out pp) ? " (de " + BandName(pp) + ")" : "");
            }
            internal bool Blocks(int i, float dx, float dy, float margin = 50f)
            {
                Schematic s = P[i].s;
                // The band's bounds are shifted by (dx, dy) and grown by margin in height, half
                // above and half below. With the default 50, that adds 25 on each side.
                System.Drawing.RectangleF rt = new System.Drawing.RectangleF(s.Bounds.X + dx, s.Bounds.Y + dy - margin / 2f, s.Bounds.Width, s.Bounds.Height + margin);
                // Any overlap above 4 with a placed block counts as blocked. This tolerates bounds
                // that only touch.
                return placed.Any<int>((int o) => { return Overlap(P[o].s.Bounds, rt) > 4f; });
            }
            internal float BottomOf(int o)
            {
                return P[o].s.Bounds.Bottom;
            }
            internal Schematic BandSchematic(int i)
            {
                return P[i].s;
            }
            /// <summary>
            /// An exit is kept only when three things hold. No link end lies within 70 horizontally
            /// and 15.6 vertically of it. Its edge is negative or absent from r._partOf. Its
            /// station is null or not in r._bandSt.
            /// </summary>
            internal bool KeepsExit(Exit x)
            {
                if (!linkEnds.Any<PointF>((PointF q) => { return Math.Abs(q.X - x.At.X) < 70f && Math.Abs(q.Y - x.At.Y) < 15.6f; }))
                {
                    if (x.Edge < 0 || !r._partOf.ContainsKey(x.Edge))
                    {
                        return x.Station == null || !r._bandSt.Contains(x.Station);
                    }
                }
                return false;
            }
        }
        private class NeighbourContext
        {
            /// <summary>
            /// The fixed zone index that IsNeighbour compares every candidate j against.
            /// </summary>
            public int i;
            public BandRouteContext owner;
            internal bool IsNeighbour(int j)
            {
                return j != i && owner.Adjacent(i, j);
            }
        }
        private class BranchContext
        {
            public int i;
            public BandRouteContext owner;
            internal bool IsBranch(int j)
            {
                // A branch is a band that is adjacent to i but not on the chosen chain. The chain
                // must already be filled in by LongestChain.
                return !owner.chain.Contains(j) && owner.Adjacent(i, j);
            }
        }
        private class StationNameContext
        {
            public List<(string n, double x, double y, int b)> stl;
            internal string NearestName(System.ValueTuple<double, double> q)
            {
                // Picks the entry with the smallest squared distance, which avoids a square root.
                // First throws when stl is empty.
                return stl.OrderBy<(string n, double x, double y, int b), double>(((string n, double x, double y, int b) t) => { return (t.x - q.Item1) * (t.x - q.Item1) + (t.y - q.Item2) * (t.y - q.Item2); }).First<(string n, double x, double y, int b)>().n;
            }
            internal string EndsLabel(List<System.ValueTuple<double, double>> q)
            {
                // Labels a polyline by the names nearest its first and last points, for example
                // "A→B".
                return NearestName(q[0]) + "→" + NearestName(q[q.Count - 1]);
            }
        }
        private sealed partial class RouteLayout
        {
            public RouteGraph g;
            public List<Zone> Z;
            public List<Schematic> S;
            public Dictionary<int, HashSet<int>> preSkip;
            public List<HashSet<int>> skip;
            public List<Dictionary<int, (double, double)>> clip;
            public HashSet<(int, string, int, string)> conn;
            public int N;
            public string start;
            public List<int> order;
            public Dictionary<int, int> parent;
            public double[] gcum;
            public List<(double x, double y)> gsp;
            public List<int> placed;
            public List<(double q, float X, float Y)> axisX;
            public List<(int i, System.Drawing.RectangleF rt)> blocks;
            public HashSet<int> placedSet;
            public List<List<int>> adjL;
            public HashSet<int> isChain;
            public double[] GV;
            public List<(string n, double x, double y, int b)> stl;
            public List<(System.Drawing.PointF a, System.Drawing.PointF b)> segs;
            public List<System.Drawing.RectangleF> bars;
            public Dictionary<(int, int), List<(System.Drawing.PointF a, System.Drawing.PointF b)>> segGrid;
            public List<System.Drawing.PointF> linkEnds;
            public List<Exit> exitsAdd;
            public Schematic r;
            internal bool SharedLongEdge(KeyValuePair<int, List<(int, double, double)>> kv)
            {
                // Needs at least three entries and an edge longer than 1500.
                return kv.Value.Count >= 3 && g.Edges[kv.Key].Len > 1500d;
            }
            internal string ClaimText(ValueTuple<int, double, double> t)
            {
                // Offsets are rounded to whole numbers, for example 12.6..340.2 becomes "13..340".
                // The zone's port keys are then joined with commas.
                return (string)(Z[t.Item1].Name + " " + t.Item2.ToString("0") + ".." + t.Item3.ToString("0") + " puertos " + string.Join(",", S[t.Item1].Ports().Select<Schematic.Port, string>((Schematic.Port p) => { return p.Key; })));
            }
            internal bool ClaimIsStation(ValueTuple<int, double, double> t)
            {
                return !Z[t.Item1].Line;
            }
            internal string ClaimZoneName(ValueTuple<int, double, double> t)
            {
                return Z[t.Item1].Name;
            }
            internal HashSet<int> PreSkipOf(int i)
            {
                HashSet<int> ss;
                // Returns a copy, so callers can add to the set without changing preSkip.
                return preSkip.TryGetValue(i, out ss) ? new HashSet<int>(ss) : new HashSet<int>();
            }
            internal int ClaimLineRank(ValueTuple<int, double, double> t)
            {
                // Sort key that puts station zones (0) before line zones (1).
                return Z[t.Item1].Line ? 1 : 0;
            }
            internal bool AllSkipped(int i)
            {
                // This is also true for a zone with no drawn edges, because All on an empty
                // sequence returns true.
                return S[i].DrawnEdges.All<int>((int e) => { return skip[i].Contains(e); });
            }
            internal string ZoneName(int i)
            {
                return Z[i].Name;
            }
            // === CONECTIVIDAD POR PUERTOS ===
            internal void ConnectPorts()
            {
                // Rebuilds the link set from scratch on every call.
                conn.Clear();
                var portsBy = S.Select(s => s.Ports()).ToList();
                // These are edges drawn by some zone. The later path search does not cross them,
                // so a link cannot pass through another zone's drawing.
                var at = new HashSet<int>(S.SelectMany(s => s._byEdge.Keys));
                var edgePorts = new Dictionary<int, List<(int zone, Port p)>>();
                for (int i = 0; i < N; i++)
                    foreach (var p in portsBy[i])
                        if (p.Edge >= 0)
                        {
                            if (!edgePorts.TryGetValue(p.Edge, out var lst)) edgePorts[p.Edge] = lst = new List<(int, Port)>();
                            lst.Add((i, p));
                        }
                var same = new HashSet<(int zone, string key)>();
                foreach (var kv in edgePorts)
                {
                    // Side 1 ports are treated as starts and side 0 ports as ends on the same
                    // edge.
                    var st = kv.Value.Where(q => q.p.Side == 1).ToList();
                    var en = kv.Value.Where(q => q.p.Side == 0).ToList();
                    foreach (var a in st)
                    {
                        // Picks the end port of another zone with the smallest offset that is no
                        // more than 60 before the start. For example, a start at 500 accepts an
                        // end at 450 but not one at 430.
                        var b = en.Where(q => q.zone != a.zone && q.p.Off >= a.p.Off - 60.0).OrderBy(q => q.p.Off).FirstOrDefault();
                        // FirstOrDefault yields a default tuple when nothing matches, so a null
                        // port means no partner was found.
                        if (b.p != null)
                        {
                            // The lower zone index goes first, so a link found from either side is
                            // stored only once in the set.
                            if (a.zone < b.zone) conn.Add((a.zone, a.p.Key, b.zone, b.p.Key)); else conn.Add((b.zone, b.p.Key, a.zone, a.p.Key));
                            // Ports paired on a shared edge are left out of the node grouping and
                            // the path search below.
                            same.Add((a.zone, a.p.Key)); same.Add((b.zone, b.p.Key));
                        }
                    }
                }
                var byNode = new Dictionary<int, List<(int zone, Port p)>>();
                for (int i = 0; i < N; i++)
                    foreach (var p in portsBy[i])
                        if (!same.Contains((i, p.Key)))
                        {
                            if (!byNode.TryGetValue(p.Node, out var lst)) byNode[p.Node] = lst = new List<(int, Port)>();
                            lst.Add((i, p));
                        }
                for (int i = 0; i < N; i++)
                    foreach (var p in portsBy[i])
                    {
                        if (same.Contains((i, p.Key))) continue;
                        // The search starts at the port's node with the port's own distance to it,
                        // D0.
                        double dist = p.D0;
                        var dsts = new Dictionary<int, double> { [p.Node] = dist };
                        var pq = new PriorityQueue<int, double>();
                        pq.Enqueue(p.Node, dist);
                        while (pq.TryDequeue(out var cur, out double d))
                        {
                            // Skips queue entries that are stale because a shorter distance to the
                            // node has been recorded since they were queued.
                            if (d > dsts[cur] + 1e-9) continue;
                            bool hit = false;
                            if (byNode.TryGetValue(cur, out var list)) foreach (var q in list)
                                { int z = q.zone; Port pt = q.p; if (z != i && d + pt.D0 <= 3000.0) { hit = true; if (i < z) conn.Add((i, p.Key, z, pt.Key)); } }
                            // The search stops at a node that holds another zone's port, unless
                            // that node is the starting node. So links go to the nearest ports and
                            // not through them.
                            if (hit) { if (cur != p.Node) continue; }
                            foreach (var ei in g.EdgesAt(cur))
                            {
                                if (at.Contains(ei)) continue;
                                var e = g.Edges[ei];
                                int o = e.A == cur ? e.B : e.A;
                                // A negative endpoint marks an edge with no node at that end.
                                if (o < 0) continue;
                                double nd = d + e.Len;
                                // Paths longer than 3000 are pruned before they are queued.
                                if (nd > 3000.0) continue;
                                if (!dsts.TryGetValue(o, out var cd) || nd < cd) { dsts[o] = nd; pq.Enqueue(o, nd); }
                            }
                        }
                    }
            }

            internal bool SameBand(int i, int j)
            {
                int bi, bj;
                // Zones whose names are missing from Bandas.Of count as the same band as any other
                // zone.
                return !Bandas.Of.TryGetValue(Z[i].Name, out bi) || !Bandas.Of.TryGetValue(Z[j].Name, out bj) || bi == bj;
            }

            // True si las direcciones de dos zonas difieren más de 25º.
            internal bool DirectionsDiffer(int x, int y)
            {
                // The angle difference is taken modulo π, so opposite directions count as
                // parallel. For example, 10° and 170° differ by 160°, which folds to 20° and does
                // not exceed the 25° limit.
                double d = Math.Abs(Math.Atan2(S[x]._ay, S[x]._ax) - Math.Atan2(S[y]._ay, S[y]._ax)) % Math.PI;
                return Math.Min(d, Math.PI - d) * 180.0 / Math.PI > 25.0;
            }

            internal bool IsStationZone(int k) => !Z[k].Line;
            internal int TrackCount(int k) => S[k].Tracks.Count;
            internal System.Collections.Generic.IEnumerable<int> DrawnEdgesOf(int k) => S[k].DrawnEdges;
            /// <summary>
            /// A null anchor list becomes an empty one.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<System.ValueTuple<double, double>> AnchorsOf(int k) => Z[k].Anchors ?? new System.Collections.Generic.List<(double, double)>();
            /// <summary>
            /// A zone with no member list counts as its own only member.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<string> MembersOf(int k) => Z[k].Members ?? new System.Collections.Generic.List<string> { Z[k].Name };
            internal System.Collections.Generic.IEnumerable<Schematic.Signal> ZoneSignals(int k) => S[k].Signals;
            internal bool Linked(int i, int j)
            {
                return conn.Any<(int, string, int, string)>((ValueTuple<int, string, int, string> c) => { return c.Item1 == i && c.Item3 == j || c.Item1 == j && c.Item3 == i; });
            }
            internal List<(string, string)> LinkKeys(int i, int j)
            {
                // Each pair is oriented with i's port key first, in the same way as EndPairs.
                return conn.Where<(int, string, int, string)>((ValueTuple<int, string, int, string> c) => { return c.Item1 == i && c.Item3 == j; }).Select<(int, string, int, string), ValueTuple<string, string>>((ValueTuple<int, string, int, string> c) => { return new ValueTuple<string, string>(c.Item2, c.Item4); }).Concat<ValueTuple<string, string>>(conn.Where<(int, string, int, string)>((ValueTuple<int, string, int, string> c) => { return c.Item1 == j && c.Item3 == i; }).Select<(int, string, int, string), ValueTuple<string, string>>((ValueTuple<int, string, int, string> c) => { return new ValueTuple<string, string>(c.Item4, c.Item2); })).ToList<ValueTuple<string, string>>();
            }
            internal double BlockWidth(int i)
            {
                // Blocks are at least 50 wide, even when the schematic is narrower.
                return Math.Max(50f, S[i].Bounds.Width);
            }
            internal bool IsStart(Schematic s)
            {
                return s.Station == start;
            }
            internal bool IsStartEntry(ValueTuple<double, string> q)
            {
                return q.Item2 == start;
            }
            internal bool Unordered(int j)
            {
                return !order.Contains(j);
            }
            internal string BranchLabel(int i)
            {
                int rp;
                return S[i].Station + (parent.TryGetValue(i, out rp) ? " (de " + S[rp].Station + ")" : "");
            }
            internal (double, double) SpineDirection(double u)
            {
                int a = 0; int b = gcum.Length - 1;
                // Binary search for the last index a with gcum[a] <= u. It assumes gcum is
                // ascending.
                while (b - a > 1) { int m = (a + b) / 2; if (gcum[m] <= u) a = m; else b = m; }
                // The chord runs from three samples before a to four samples after it, clamped to
                // the list ends. This smooths the direction. For example, a = 1 gives samples 0 to
                // 5.
                int p0 = Math.Max(0, a - 3), p1 = Math.Min(gsp.Count - 1, a + 4);
                double dx = gsp[p1].x - gsp[p0].x, dy = gsp[p1].y - gsp[p0].y, l = Math.Sqrt(dx * dx + dy * dy);
                // Coincident samples fall back to the +x direction.
                return l < 1e-9 ? (1, 0) : (dx / l, dy / l);
            }
            internal int BandOf(int i)
            {
                int k;
                // Stations that are not in Bandas.Of get band 0.
                return Bandas.Of.TryGetValue(S[i].Station, out k) ? k : 0;
            }
            /// <summary>
            /// Band 0 means unknown, so a pair differs only when both bands are known.
            /// </summary>
            internal bool DifferentBands(int a, int b) { int ba = BandOf(a), bb = BandOf(b); return ba > 0 && bb > 0 && ba != bb; }
            internal float GapBetween(int a, int b)
            {
                return DifferentBands(a, b) ? 480f : 60f;
            }
            internal bool BlockedAt(int i, float dx, float dy)
            {
                System.Drawing.RectangleF b = S[i].Bounds;
                // The shifted block is grown by 40 on every side before it is tested against the
                // placed blocks.
                System.Drawing.RectangleF rt = System.Drawing.RectangleF.Inflate(new System.Drawing.RectangleF(b.X + dx, b.Y + dy, b.Width, b.Height), 40f, 40f);
                return OverlapsPlaced(rt);
            }
            internal (float x, float y) AxisPoint(double u)
            {
                // With a single axis entry, the axis is a horizontal line through that entry.
                if (axisX.Count == 1) return (axisX[0].X + (float)(u - axisX[0].q), axisX[0].Y);
                // Before the first entry and after the last, the point extends horizontally at
                // that entry's Y.
                if (u <= axisX[0].q) return (axisX[0].X - (float)(axisX[0].q - u), axisX[0].Y);
                double uu = u;
                List<(double q, float X, float Y)> f = axisX;
                if (uu >= f[f.Count - 1].q) { float xe = axisX[axisX.Count - 1].X + (float)(u - axisX[axisX.Count - 1].q); return (xe, axisX[axisX.Count - 1].Y); }
                int s = 1; while (axisX[s].q < u) s++;
                var (q0, x0, y0) = axisX[s - 1]; var (q1, x1, y1) = axisX[s];
                // Linear interpolation between the bracketing entries, guarded against equal q.
                // For example, entries (0, 100, 50) and (200, 300, 90) at u = 50 give k = 0.25 and
                // the point (150, 60). This assumes axisX is sorted by q.
                double k = (u - q0) / Math.Max(1e-9, q1 - q0);
                return ((float)(x0 + (x1 - x0) * k), (float)(y0 + (y1 - y0) * k));
            }
            internal List<int> LinkedZones(int i)
            {
                Schematic.LinkedZoneContext a = new Schematic.LinkedZoneContext();
                a.layout = this;
                a.i = i;
                // Zone indices from 0 to N-1 that pass IsLinked for zone i.
                return System.Linq.Enumerable.ToList<int>((System.Collections.Generic.IEnumerable<int>)System.Linq.Enumerable.Where<int>(System.Linq.Enumerable.Range(0, this.N), new Func<int, bool>(a.IsLinked)));
            }
            internal (double, double) PortPoint(Schematic.Port p)
            {
                if (p.Edge >= 0) return g.PointAt(p.Edge, p.Off);
                // A port on a node takes the coordinates of the first incident edge's endpoint at
                // that node. A node with no edges gives NaN.
                foreach (int ei in g.EdgesAt(p.Node)) { var e = g.Edges[ei]; var (px, py) = e.A == p.Node ? (e.X[0], e.Y[0]) : (e.X[e.X.Length - 1], e.Y[e.Y.Length - 1]); return (px, py); }
                return (double.NaN, double.NaN);
            }
            internal List<Schematic.Port> LinkPorts(int i, int j)
            {
                var keys = new HashSet<string>(LinkKeys(i, j).Select(t => t.Item1));
                var res = new List<Schematic.Port>();
                foreach (var p in S[i].Ports())
                    if (keys.Contains(p.Key) && !res.Any(q => Math.Abs(q.At.X - p.At.X) < 0.5f && Math.Abs(q.At.Y - p.At.Y) < 0.5f)) res.Add(p);
                return res;
            }
            internal (double, double) LinkPoint(int i, int j)
            {
                var pts = LinkPorts(i, j).Select(PortPoint).Where(q => !double.IsNaN(q.Item1)).ToList();
                // Averages the valid port points. When none exist, it falls back to the zone's
                // centre.
                return pts.Count > 0 ? (pts.Average(q => q.Item1), pts.Average(q => q.Item2)) : (S[i]._cx, S[i]._cy);
            }
        }
    }
}
