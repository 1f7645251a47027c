/*
 * Builds schematic views of a route graph along a band of its edges. BandSpine picks one ordered
 * chain of edges through the band and turns it into a polyline; it tries, in turn, an entry and
 * exit, score stations, an entry alone, named stations and finally the band's longest stretch. Its
 * local Dijkstra FarFrom gives distances and predecessor links, PathTo walks those links back into
 * directed edge lists, and Beyond picks how far to extend a chain past one end in a given
 * direction. The other members create Schematic instances from a Zone and keep them only when Make
 * succeeds. They also map route positions to drawing coordinates through knots, breaks and
 * per-edge offset samples, handing the work to a part when _parts is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelectOR
{
    public sealed partial class Schematic
    {
        /// <summary>
        /// Returns the chain as a point list, or null when the band is empty or the chain yields
        /// fewer than two distinct points; pathEdges receives every edge index on the chosen chain.
        /// </summary>
        public static List<(double, double)> BandSpine(RouteGraph g, IEnumerable<int> edges, out HashSet<int> pathEdges,
            ICollection<string> stations = null, int entry = -1, string entryStation = null,
            int exit = -1, ICollection<string> scoreSt = null)
        {
            pathEdges = new HashSet<int>();
            // Only in-range indices whose Tv values are both nonzero join the band, so duplicates
            // in edges collapse here.
            var band = new HashSet<int>(edges.Where(e => e >= 0 && e < g.Count && g.Edges[e].Tv[0] != 0 && g.Edges[e].Tv[1] != 0));
            if (band.Count == 0) return null;

            // Nodes are the packed endpoint ids of each edge, and each edge is listed under both
            // of its ends with the opposite end, so the graph is undirected.
            var adj = new Dictionary<long, List<(int Edge, long Other)>>();
            foreach (int e in band)
            {
                long A = g.Pack(e, true), B = g.Pack(e, false);
                if (!adj.TryGetValue(A, out var la)) adj[A] = la = new List<(int, long)>();
                la.Add((e, B));
                if (!adj.TryGetValue(B, out var lb)) adj[B] = lb = new List<(int, long)>();
                lb.Add((e, A));
            }

            // Sums edge length over each connected component and keeps a node of the heaviest one
            // as start, for use by the last fallback; seen spans components, so each component is
            // walked once.
            long start = adj.Keys.First();
            double best = -1;
            var seen = new HashSet<long>();
            foreach (var s in adj.Keys)
            {
                if (!seen.Add(s)) continue;
                double len = 0;
                var queue = new Queue<long>(); queue.Enqueue(s);
                var vis = new HashSet<int>();
                while (queue.Count > 0)
                {
                    long n = queue.Dequeue();
                    foreach (var (e, o) in adj[n])
                    {
                        // vis stops an edge from being counted twice, since it is reached from
                        // both of its ends.
                        if (vis.Add(e)) len += g.Edges[e].Len;
                        if (seen.Add(o)) queue.Enqueue(o);
                    }
                }
                if (len > best) { best = len; start = s; }
            }

            List<(int, bool)> seq = null;
            long root = -1;
            // An entry is used as a node id directly, and only if it is one of the band's
            // endpoints.
            if (entry >= 0 && adj.ContainsKey(entry)) root = entry;
            else if (entryStation != null)
            {
                var hits = band.Where(e => string.Equals(g.Edges[e].Station[0], entryStation, StringComparison.Ordinal)
                                        || string.Equals(g.Edges[e].Station[1], entryStation, StringComparison.Ordinal)).ToList();
                if (hits.Count > 0)
                {
                    // With an entry station, the anchor is the node farthest from the first
                    // matching edge; the matching endpoint farthest from that anchor becomes root,
                    // which favours an outer end of the station.
                    long anchor = EndOf(g, adj, g.Pack(hits[0], true)).Item1;
                    var (dist0, _) = FarFrom(adj, anchor, null);
                    root = hits.SelectMany(e => new[] { g.Pack(e, true), g.Pack(e, false) })
                               .Where(dist0.ContainsKey).OrderByDescending(n => dist0[n]).First();
                }
            }

            // Endpoint coordinates are the first and last vertex of each edge, and Beyond uses
            // them to judge direction.
            var xy = new Dictionary<long, (double, double)>();
            foreach (int e in band)
            {
                var ed = g.Edges[e];
                xy[g.Pack(e, true)] = (ed.X[0], ed.Y[0]);
                xy[g.Pack(e, false)] = (ed.X[ed.X.Length - 1], ed.Y[ed.Y.Length - 1]);
            }

            // Entry-and-exit mode takes the shortest path root to exit, then extends past exit
            // through nodes not yet used; without an entry station it also extends back past root.
            if (root != -1 && exit >= 0 && adj.ContainsKey(exit) && root != exit)
            {
                var prev = FarFrom(adj, root, null).Item2;
                if (prev.ContainsKey(exit))
                {
                    seq = PathTo(g, prev, exit);
                    var used = new HashSet<long> { root };
                    foreach (var (e, _) in seq) { used.Add(g.Pack(e, true)); used.Add(g.Pack(e, false)); }
                    var block = new HashSet<long>(used);
                    // Exit is unblocked so the search can start there, while every other node on
                    // the path is blocked and the extension cannot run back along it.
                    block.Remove(exit);
                    var (distX, prevX) = FarFrom(adj, exit, block);
                    // The tail is the reached node lying farthest ahead in the root-to-exit
                    // direction; if none lies ahead, Beyond returns exit and nothing is added.
                    long tail = Beyond(xy, distX, exit, root);
                    if (tail != exit) seq.AddRange(PathTo(g, prevX, tail));
                    if (entryStation == null)
                    {
                        foreach (var (e, _) in seq) { used.Add(g.Pack(e, true)); used.Add(g.Pack(e, false)); }
                        block = new HashSet<long>(used);
                        block.Remove(root);
                        var (distR, prevR) = FarFrom(adj, root, block);
                        long head = Beyond(xy, distR, root, exit);
                        if (head != root)
                        {
                            var pre = PathTo(g, prevR, head);
                            pre.Reverse();
                            // The prefix runs root to head, so it is reversed and each direction
                            // flag flipped to run head to root before root.
                            seq.InsertRange(0, pre.Select(t => (t.Item1, !t.Item2)));
                        }
                    }
                }
            }

            // Score mode runs only without entry or exit: it tries leaf-to-leaf paths (nodes with
            // one edge), starting from root alone when an entry station set one.
            if (seq == null && exit < 0 && entry < 0 && scoreSt != null && scoreSt.Count > 0)
            {
                var leaves = adj.Where(kv => kv.Value.Count == 1).Select(kv => kv.Key).ToList();
                var roots = root == -1 ? leaves : new List<long> { root };
                double top = -1;
                foreach (long r in roots)
                {
                    var (dist, prev) = FarFrom(adj, r, null);
                    foreach (long t in leaves)
                    {
                        if (t == r || !prev.ContainsKey(t)) continue;
                        var path = PathTo(g, prev, t);
                        double hit = path.Sum(p => scoreSt.Contains(g.Edges[p.Item1].Station[0]) || scoreSt.Contains(g.Edges[p.Item1].Station[1])
                            ? g.Edges[p.Item1].Len : 0.0);
                        // Length on score stations counts three times on top of path length, so a
                        // 100-long path with 20 on score stations scores 3*20+100 = 160 and beats
                        // a plain 150-long path.
                        double score = 3 * hit + dist[t];
                        if (score > top) { top = score; seq = path; }
                    }
                }
            }

            // Entry fallback, reached when no exit path or score path exists: the chain runs from
            // the entry or entry-station node to the node farthest from it.
            if (seq == null)
            {
                if (entry >= 0 && adj.ContainsKey(entry))
                {
                    var (far, prev) = EndOf(g, adj, entry);
                    var path = PathTo(g, prev, far);
                    if (path.Count > 0) seq = path;
                }
                else if (entryStation != null)
                {
                    var hits = band.Where(e => string.Equals(g.Edges[e].Station[0], entryStation, StringComparison.Ordinal)
                                            || string.Equals(g.Edges[e].Station[1], entryStation, StringComparison.Ordinal)).ToList();
                    if (hits.Count > 0)
                    {
                        long anchor = EndOf(g, adj, g.Pack(hits[0], true)).Item1;
                        var (distE, _) = FarFrom(adj, anchor, null);
                        long near = hits.SelectMany(e => new[] { g.Pack(e, true), g.Pack(e, false) })
                                        .Where(distE.ContainsKey).OrderByDescending(n => distE[n]).First();
                        var (far, prev) = EndOf(g, adj, near);
                        var path = PathTo(g, prev, far);
                        if (path.Count > 0) seq = path;
                    }
                }
            }

            var ends = new List<long>();
            if (seq == null && stations != null && stations.Count >= 2)
            {
                foreach (string st in stations)
                {
                    // For each named station, picks a band edge touching it, preferring one with
                    // the station at both ends; stations with no such edge are dropped.
                    int pick = band.Where(e => string.Equals(g.Edges[e].Station[0], st, StringComparison.Ordinal)
                                            || string.Equals(g.Edges[e].Station[1], st, StringComparison.Ordinal))
                                   .OrderByDescending(e => (string.Equals(g.Edges[e].Station[0], st, StringComparison.Ordinal) ? 1 : 0)
                                                         + (string.Equals(g.Edges[e].Station[1], st, StringComparison.Ordinal) ? 1 : 0))
                                   .DefaultIfEmpty(-1).First();
                    // Only the A endpoint of the picked edge is kept, so the chain ends there
                    // rather than at whichever end names the station.
                    if (pick >= 0) ends.Add(g.Pack(pick, true));
                }
            }

            if (ends.Count >= 2)
            {
                double longest = -1;
                long a0 = 0, b0 = 0;
                Dictionary<long, (long, int)> via = null;
                foreach (long p in ends)
                {
                    var (dist, prev) = FarFrom(adj, p, null);
                    foreach (long q in ends)
                    {
                        // Among all ordered pairs of reachable ends, keeps the pair with the
                        // longest shortest-path distance and the predecessor map from its start.
                        if (q != p && dist.TryGetValue(q, out double d) && d > longest)
                        {
                            longest = d; a0 = p; b0 = q; via = prev;
                        }
                    }
                }
                if (via != null)
                {
                    seq = PathTo(g, via, b0);
                    var used = new HashSet<long> { a0 };
                    foreach (var (e, _) in seq) { used.Add(g.Pack(e, true)); used.Add(g.Pack(e, false)); }
                    var block = new HashSet<long>(used);
                    block.Remove(b0);
                    var (distB, prevB) = FarFrom(adj, b0, block);
                    // Unlike the exit case, both extensions go to the farthest reachable unused
                    // node, whatever its direction.
                    long tail = distB.OrderByDescending(kv => kv.Value).First().Key;
                    seq.AddRange(PathTo(g, prevB, tail));
                    foreach (var (e, _) in seq) { used.Add(g.Pack(e, true)); used.Add(g.Pack(e, false)); }
                    block = new HashSet<long>(used);
                    block.Remove(a0);
                    var (distA, prevA) = FarFrom(adj, a0, block);
                    long head = distA.OrderByDescending(kv => kv.Value).First().Key;
                    var pre = PathTo(g, prevA, head);
                    pre.Reverse();
                    seq.InsertRange(0, pre.Select(t => (t.Item1, !t.Item2)));
                }
            }

            // Last fallback: farthest node from start, then the farthest from that, giving a long
            // path within the heaviest component.
            if (seq == null)
            {
                long first = EndOf(g, adj, start).Item1;
                var (far, prev) = EndOf(g, adj, first);
                seq = PathTo(g, prev, far);
            }

            foreach (var (e, _) in seq) pathEdges.Add(e);

            var sp = new List<(double, double)>();
            foreach (var (e, fwd) in seq)
            {
                var ed = g.Edges[e];
                for (int k = 0; k < ed.X.Length; k++)
                {
                    // fwd means the edge is walked A to B; otherwise its vertices are read in
                    // reverse.
                    int qq = fwd ? k : ed.X.Length - 1 - k;
                    var pt = ((double)ed.X[qq], (double)ed.Y[qq]);
                    // A point is dropped when its Manhattan distance to the previous kept point is
                    // 0.5 or less, which removes the shared vertex where consecutive edges meet.
                    if (sp.Count == 0 || Math.Abs(sp[sp.Count - 1].Item1 - pt.Item1) + Math.Abs(sp[sp.Count - 1].Item2 - pt.Item2) > 0.5)
                        sp.Add(pt);
                }
            }
            return sp.Count >= 2 ? sp : null;

            // Dijkstra por la banda desde s sin entrar en los nudos de block: distancia y previo (nudo, arista).
            (Dictionary<long, double>, Dictionary<long, (long, int)>) FarFrom(Dictionary<long, List<(int Edge, long Other)>> a, long s, HashSet<long> block)
            {
                // The start node never gets a prev entry, which is where PathTo stops.
                var dist = new Dictionary<long, double> { [s] = 0 };
                var prev = new Dictionary<long, (long, int)>();
                var pq = new PriorityQueue<long, double>(); pq.Enqueue(s, 0);
                while (pq.TryDequeue(out long n, out double d))
                {
                    // Stale queue entries, whose distance is above the best already recorded, are
                    // skipped.
                    if (d > dist[n] + 1e-9 || !a.TryGetValue(n, out var l)) continue;
                    foreach (var (e, o) in l)
                    {
                        if (block != null && block.Contains(o)) continue;
                        double nd = d + g.Edges[e].Len;
                        // Only strictly shorter distances replace an entry, so on ties the
                        // first-found predecessor stays.
                        if (dist.TryGetValue(o, out double old) && nd >= old) continue;
                        dist[o] = nd; prev[o] = (n, e); pq.Enqueue(o, nd);
                    }
                }
                return (dist, prev);
            }
            // el nudo más lejano desde from, con los previos para volver a él
            (long, Dictionary<long, (long, int)>) EndOf(RouteGraph gg, Dictionary<long, List<(int Edge, long Other)>> a, long from)
            {
                var (dist, prev) = FarFrom(a, from, null);
                // If several nodes tie for the largest distance, one of them is taken with no set
                // preference.
                return (dist.OrderByDescending(kv => kv.Value).First().Key, prev);
            }
            // aristas (con su sentido A→B) del camino desde el origen de prev hasta t
            static List<(int, bool)> PathTo(RouteGraph gg, Dictionary<long, (long, int)> prev, long t)
            {
                var path = new List<(int, bool)>();
                // The flag is true when the predecessor node is the edge's A end, meaning the edge
                // is crossed A to B; a t equal to the origin or never reached gives an empty path.
                for (long n = t; prev.TryGetValue(n, out var p); n = p.Item1)
                    path.Add((p.Item2, gg.Pack(p.Item2, true) == p.Item1));
                path.Reverse();
                return path;
            }
            // el nudo alcanzado que más se adelanta más allá de from, en el sentido de away a from
            static long Beyond(Dictionary<long, (double, double)> xy, Dictionary<long, double> dist, long from, long away)
            {
                var (fx, fy) = xy[from]; var (ax, ay) = xy[away];
                double dx = fx - ax, dy = fy - ay, best = 0; long pick = from;
                foreach (var n in dist.Keys)
                {
                    if (!xy.TryGetValue(n, out var q)) continue;
                    // Projects the offset from from onto the away-to-from direction: with from
                    // (10,0) and away (0,0), a node at (15,3) scores 5*10 = 50, while nodes behind
                    // or level score 0 or less and are never picked.
                    double ahead = (q.Item1 - fx) * dx + (q.Item2 - fy) * dy;
                    if (ahead > best) { best = ahead; pick = n; }
                }
                return pick;
            }
        }

        public static Schematic BuildToward(RouteGraph g, RoomMapGeo geo, Zone z, double wx, double wy,
            HashSet<int> skip = null, Dictionary<int, (double span0, double span1)> clip = null)
        {
            // The target point is passed as the want pair, so wx fills Min and wy fills Max.
            return BuildWith(g, geo, z, (wx, wy), skip, clip);
        }

        public static Schematic BuildWith(RouteGraph g, RoomMapGeo geo, Zone z, (double Min, double Max)? want,
            HashSet<int> skip, Dictionary<int, (double span0, double span1)> clip = null)
        {
            // A zone's own skip list counts only for line zones; extra skip indices are added to
            // it, or used alone.
            var sk = z.Line && z.Skip != null ? new HashSet<int>(z.Skip) : null;
            if (skip != null && skip.Count > 0)
            {
                if (sk == null) sk = new HashSet<int>();
                sk.UnionWith(skip);
            }
            var m = new Schematic
            {
                _g = g,
                Station = z.Name,
                _anchors = z.Line ? z.Anchors : null,
                _line = z.Line,
                _skip = sk,
                _want = want,
                _clip = clip != null && clip.Count > 0 ? clip : null,
                _extra = z.Extra,
                _extraRange = z.ExtraRange,
                _bandSt = z.Also != null ? new HashSet<string>(z.Also.Append(z.Name), StringComparer.Ordinal) : null,
            };
            // A schematic whose Make fails is discarded and null returned.
            return m.Make(geo) ? m : null;
        }

        private bool Mine(string name)
        {
            // Without a band set only the zone's own station matches; with one, the zone name and
            // its Also names match and null never does.
            if (_bandSt == null) return name == Station;
            return name != null && _bandSt.Contains(name);
        }
        public double AxisU(double x, double y) => U(x, y);
        public bool Drawn(int e)
        {
            // When split into parts, an edge counts as drawn if some part owns it.
            if (_parts == null) return _byEdge.ContainsKey(e);
            return _partOf.ContainsKey(e);
        }
        public double AxisV(double x, double y) => V(x, y);

        public (double Min, double Max) Region => (_u0, _u1);

        /// <summary>
        /// Up to 60 the gap is 1.5 times du, but never below MinGap; above 60 it grows with the
        /// log, so du = 120 gives 90+55*ln 2, about 128.1, and both branches give 90 at du = 60.
        /// </summary>
        private static double KnotGap(double du) => du <= 60 ? Math.Max(MinGap, du * 1.5) : 90 + 55 * Math.Log(du / 60);

        /// <summary>
        /// Maps u to a drawing coordinate: plain scaling from _u0 without knots, linear extension
        /// at slope Scale beyond the first or last knot, and interpolation between knots otherwise.
        /// </summary>
        public float X(double u)
        {
            double r;
            var K = _knots;
            if (K == null || K.Count < 2) r = (u - _u0) * Scale;
            else if (u <= K[0].u) r = K[0].o + (u - K[0].u) * Scale;
            else if (u >= K[K.Count - 1].u) r = K[K.Count - 1].o + (u - K[K.Count - 1].u) * Scale;
            else
            {
                int lo = 0, hi = K.Count - 1;
                // Binary search for the knots around u, which needs knots sorted by u; with knots
                // (0,0) and (100,50), u = 40 gives wa 0.4 and r 20.
                while (hi - lo > 1) { int md = (lo + hi) / 2; if (K[md].u <= u) lo = md; else hi = md; }
                double wa = (u - K[lo].u) / Math.Max(1e-9, K[hi].u - K[lo].u);
                r = K[lo].o + (K[hi].o - K[lo].o) * wa;
            }
            // Each break at or before u shifts the result by its gap, so breaks add up.
            foreach (var (bu, gap) in _breaks) if (bu <= u) r += gap;
            return (float)r;
        }

        public static Schematic Build(RouteGraph g, RoomMapGeo geo, Zone z, int flip)
        {
            // This overload sets the flip but no want, clip, extras or band stations.
            var m = new Schematic { _g = g, Station = z.Name, _anchors = z.Line ? z.Anchors : null, _line = z.Line, _flip = flip, _skip = z.Line ? z.Skip : null };
            return m.Make(geo) ? m : null;
        }

        public int Flip => (int)_flip;

        public static Schematic Build(RouteGraph g, RoomMapGeo geo, Zone z)
        {
            // Zones with extras or extra band stations need BuildWith; other non-line zones go to
            // the overload taking a station name.
            if (z.Extra != null || z.Also != null)
                return BuildWith(g, geo, z, null, null);
            if (!z.Line) return Build(g, geo, z.Name);
            var m = new Schematic { _g = g, Station = z.Name, _anchors = z.Anchors, _line = true, _skip = z.Skip };
            return m.Make(geo) ? m : null;
        }

        public bool Covers(int e, double off)
        {
            // An edge owned by no part is reported as not covered.
            if (_parts != null) return PartOf(e, off)?.Covers(e, off) ?? false;
            if (Missing.Contains(e)) return true;
            if (!_byEdge.ContainsKey(e) || !_offRange.TryGetValue(e, out var r)) return false;
            // A range spanning the whole edge, within 0.5 at each end, covers every offset;
            // otherwise 25 is trimmed from each end, so a range of 100 to 400 covers 125 to 375.
            if (r.f <= 0.5 && r.t >= _g.Edges[e].Len - 0.5) return true;
            return off >= r.f + 25 && off <= r.t - 25;
        }

        public bool PathUV(int e, double off, out double u, out double v)
        {
            u = v = 0;
            if (_parts != null)
            {
                var p = PartOf(e, off);
                return p != null && p.PathUV(e, off, out u, out v);
            }
            // _full holds ordered samples of offset and u,v along each edge; at least two are
            // needed to interpolate.
            if (!_full.TryGetValue(e, out var P) || P.Count < 2) return false;
            int k = 0;
            while (k + 2 < P.Count && P[k + 1].off < off) k++;
            // The segment search stops at the last segment, and the weight is clamped to 0..1, so
            // offsets beyond the samples take the nearest end sample, and a zero-length segment
            // gives its first sample.
            var span = P[k + 1].off - P[k].off;
            double wv = span > 0 ? Math.Max(0, Math.Min(1, (off - P[k].off) / span)) : 0;
            u = P[k].u + (P[k + 1].u - P[k].u) * wv;
            v = P[k].v + (P[k + 1].v - P[k].v) * wv;
            return true;
        }
    }
}
