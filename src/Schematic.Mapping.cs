/*
 * Converts track offsets and geographic positions into points on a drawn station schematic and
 * cuts drawn paths out of its tracks. When _parts is set (a split view), most public queries pass
 * to the sub-view that owns the edge or offset. Otherwise they read the drawn tracks in _byEdge
 * and the drawn offset ranges in _offRange. Piece and PieceDir turn offsets into arc lengths
 * through ArcTable, which samples MapOff and caches its results in _arc; Redraw clears that cache
 * after it replaces geometry. Apex searches for a switch triangle, builds new polylines and hands
 * them to Redraw, which then moves signals, labels, posts, crossings, switches and bounds to
 * match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SelectOR
{
    public sealed partial class Schematic
    {
        /// <summary>Première gare (autre que celle du schéma) atteinte en largeur depuis l'extrémité
        /// <paramref name="side"/> de la voie, sans repasser par les voies du schéma.</summary>
        string NextStation(int e, int side)
        {
            var g = _g;
            // A side of 0 starts the search from end A; any other value starts it from end B.
            int start = side == 0 ? g.Edges[e].A : g.Edges[e].B;
            var q = new Queue<(int node, int hops)>();
            var seen = new HashSet<int> { start };
            // Seeding edgesSeen with every drawn edge keeps the breadth-first search off the
            // schematic's own tracks. The name found is therefore the nearest one in hops outside
            // the drawing.
            var edgesSeen = new HashSet<int>(_byEdge.Keys) { e };
            q.Enqueue((start, 0));
            while (q.Count > 0)
            {
                var (n, d) = q.Dequeue();
                // Negative node ids are skipped. Nodes more than 400 hops out are not expanded,
                // which bounds the search.
                if (n < 0 || d > 400) continue;
                foreach (var e2 in g.EdgesAt(n))
                {
                    if (!edgesSeen.Add(e2)) continue;
                    // Platforms with blank names are skipped, as are names for which Mine holds.
                    // The first remaining name on the first new edge reached is returned, so nodes
                    // queued earlier win ties.
                    var plt = g.Edges[e2].Platforms.FirstOrDefault(p => !Mine(p.Item2) && !string.IsNullOrWhiteSpace(p.Item2)).Item2;
                    if (plt != null) return plt;
                    int other = g.Edges[e2].A == n ? g.Edges[e2].B : g.Edges[e2].A;
                    if (seen.Add(other)) q.Enqueue((other, d + 1));
                }
            }
            // Returns null when no qualifying platform can be reached.
            return null;
        }

        /// <summary>Position d'un PK sur le schéma : linéaire sur la plage dessinée, par table de PK
        /// à plat sur sa rangée, ou proportionnelle à la longueur de la voie ; hors plage → faux.</summary>
        public bool MapOff(int e, double off, out PointF p)
        {
            p = default;
            // In a split view, the sub-view that owns the offset does the mapping. The result is
            // false when no sub-view owns it.
            if (_parts != null) { var par = PartOf(e, off); return par != null && par.MapOff(e, off, out p); }
            if (!_byEdge.TryGetValue(e, out var tr)) return false;
            // Without a recorded drawn range, the whole edge length counts as drawn.
            var rg = _offRange.TryGetValue(e, out var r) ? r : (f: 0.0, t: _g.Edges[e].Len);
            if (tr.Linear)
            {
                // Linear tracks accept offsets up to 0.5 outside the drawn range and clamp them to
                // its ends. Example: a range of 100 to 300 with off 200 gives f = 0.5, the point
                // halfway along LenPx pixels.
                if (off < rg.f - 0.5 || off > rg.t + 0.5) return false;
                double f = rg.t - rg.f > 0 ? Math.Max(0, Math.Min(1, (off - rg.f) / (rg.t - rg.f))) : 0;
                p = Along(tr.Pts, f * tr.LenPx);
                return true;
            }
            // Flat tracks use a table that maps offsets to layout x on their row. A table with
            // fewer than two entries falls through to the proportional case.
            if (tr.Flat && tr.Map != null && tr.Map.Length >= 2)
            {
                var cm = tr.Map;
                if (off < cm[0].off - 0.5 || off > cm[^1].off + 0.5) return false;
                int i = 0;
                // Finds the table segment that contains off, stopping at the last pair so that i +
                // 1 stays in bounds. Example: offsets 0, 100, 200 with x values 10, 30, 50 and off
                // 150 give i = 1, f = 0.5 and x = 40, before X and _ox convert it.
                while (i + 2 < cm.Length && cm[i + 1].off < off)
                    i++;
                var (o1, x1) = cm[i];
                double span = cm[i + 1].off - o1;
                double f = span > 0 ? Math.Max(0, Math.Min(1, (off - o1) / span)) : 0;
                double x = x1 + (cm[i + 1].x - x1) * f;
                float px = X(x) + _ox;
                // Only points lying on the row's y bound the result, so it stays on the horizontal
                // run of the line. With fewer than two such points, the end x values of the
                // polyline bound it instead.
                var ys = tr.Pts.Where(q => Math.Abs(q.Y - (tr.RowIdx * Schematic.Row + _oy)) < 0.1f)
                    .Select(q => q.X).ToList();
                float xmin = ys.Count < 2 ? Math.Min(tr.Pts[0].X, tr.Pts[^1].X) : ys.Min();
                float xmax = ys.Count < 2 ? Math.Max(tr.Pts[0].X, tr.Pts[^1].X) : ys.Max();
                p = new PointF(Math.Max(xmin, Math.Min(xmax, px)), tr.RowIdx * Schematic.Row + _oy);
                return true;
            }
            // All other tracks map the offset in proportion to the edge's real length. There is no
            // range test, so this branch always succeeds, and a zero-length edge maps to the
            // start.
            var edge = _g.Edges[e];
            double u = edge.Len > 0 ? Math.Max(0, Math.Min(1, off / edge.Len)) : 0;
            p = Along(tr.Pts, u * tr.LenPx);
            return true;
        }

        /// <summary>Lieu géographique (état du jeu) → position sur le schéma (feux et trains).</summary>
        public bool Map(double lat, double lon, out PointF p)
        {
            p = default;
            // Finds the nearest drawn edge (the sub-view edges in a split view) with search radius
            // 8, as Locate does, then maps the offset found on it.
            bool ok = _g.NearestOn(_parts == null ? _byEdge.Keys : _partOf.Keys, lat, lon, 8, out int e, out double off);
            return ok && MapOff(e, off, out p);
        }

        /// <summary>Triangle de voies autour d'un aiguillage : redessine ses branches au-dessus de
        /// l'aiguillage et renvoie un compte rendu, ou nul si aucun aiguillage ne s'y prête.</summary>
        internal string Apex()
        {
            // The local functions pass through to DrawnEndsContext so that the pattern search
            // below reads as plain calls.
            var g = _g;
            var f = new DrawnEndsContext { g = g, schematic = this };
            int Sense(int e, int n) => f.Sense(e, n);
            int Opposite(int e, int n) => f.Opposite(e, n);
            PointF? NodePos(int n) => f.NodePos(n);
            PointF[] PathFrom(int e, int n) => f.PathFrom(e, n);
            PointF[] Fit(int e, int n, PointF[] pts) => f.Fit(e, n, pts);
            foreach (var sw in Switches)
            {
                int n = sw.Node;
                var inc = g.EdgesAt(n).ToList();
                // Only switches with exactly three edges at their node and both leg edges set are
                // tried. The remaining edge t is the trunk.
                if (inc.Count != 3 || sw.LegEdge[0] < 0 || sw.LegEdge[1] < 0) continue;
                int t = inc.FirstOrDefault(e => e != sw.LegEdge[0] && e != sw.LegEdge[1]);
                if (!_byEdge.ContainsKey(t) || !_byEdge.ContainsKey(sw.LegEdge[0]) || !_byEdge.ContainsKey(sw.LegEdge[1])) continue;
                // dt is the trunk's Sense at the switch node; a value of zero skips the switch. Of
                // the two legs, postOut must share dt and hook must have the opposite sense.
                var dt = Sense(t, n);
                if (dt == 0) continue;
                var bend = new BendContext { t = t, dt = dt, outer = new ApexContext { sw = sw, owner = f } };
                PointF[] Bend(PointF from, float row, float farX) => bend.Bend(from, row, farX);
                int postOut = Sense(sw.LegEdge[0], n) == dt ? sw.LegEdge[0]
                    : Sense(sw.LegEdge[1], n) == dt ? sw.LegEdge[1] : -1;
                if (postOut < 0) continue;
                int hook = postOut == sw.LegEdge[0] ? sw.LegEdge[1] : sw.LegEdge[0];
                if (Sense(hook, n) != -dt) continue;
                // m is the trunk's far end. It must have exactly two other edges, and each is
                // tried in both roles, as joint and as side.
                int m = Opposite(t, n);
                var legs = g.EdgesAt(m).Where(e => e != t).ToList();
                if (legs.Count != 2) continue;
                int sL = -1, jA = -1, jB = -1, sHook = -1, jHook = -1;
                foreach (var (joint, side) in new[] { (legs[0], legs[1]), (legs[1], legs[0]) })
                {
                    if (!_byEdge.ContainsKey(joint) || !_byEdge.ContainsKey(side)) continue;
                    // The joint must share dt at m. The side's far node must have exactly two
                    // other edges: one (cross) leading straight back to m and one (ext) leading
                    // elsewhere, which closes the triangle.
                    if (Sense(joint, m) != dt) continue;
                    int far = Opposite(side, m);                  // leur autre extrémité
                    var to = g.EdgesAt(far).Where(e => e != side).ToList();
                    if (to.Count != 2) continue;
                    var cross = to.Where(e => Opposite(e, far) == m).ToList();
                    var ext = to.Where(e => Opposite(e, far) != m).ToList();
                    if (cross.Count == 1 && ext.Count == 1)
                    {
                        sL = side; jA = joint; jB = far; sHook = cross[0]; jHook = ext[0]; break;
                    }
                }
                if (sL < 0) continue;
                var P = NodePos(m); var N = NodePos(n); var Q = NodePos(jB);
                if (P == null || N == null || Q == null) continue;
                var curve = PathFrom(postOut, n);
                var jambe = PathFrom(hook, n);
                var primary = PathFrom(jHook, jB);
                var hookT = PathFrom(jA, m);
                var curveM = PathFrom(sHook, jB);
                // The curve's second segment must be horizontal, and the other paths need at least
                // one segment, because their point 1 anchors the new geometry.
                if (curve.Length < 3 || Math.Abs(curve[1].Y - curve[2].Y) > 0.5f || jambe.Length < 2 || primary.Length < 2) continue;
                // The new corners sit above the switch. Y0 is 52 px above the switch node, ciP
                // lies at least 20 px from m's x against dt, jB1 is one row above ciP, and jB2 is
                // one row further back and 52 px above Y0.
                var A = (float)P.Value.X; var Y0 = (float)N.Value.Y - 52; float d = Math.Abs((float)N.Value.X - P.Value.X);
                var ciP = new PointF(A - dt * Math.Max(20f, d), Y0); var jB1 = new PointF(ciP.X, Y0 - Schematic.Row);
                var jB2 = new PointF(ciP.X - dt * Schematic.Row, Y0 - 52);
                var yFinal = curve[1].Y;
                float jA1Y = Y0 - 104, ciCy = Y0 - 78;
                var np = new Dictionary<int, PointF[]>();
                np[t] = Fit(t, m, new[] { jB1, ciP });
                // Diagonals use equal horizontal and vertical offsets. Dropping from Y0 to yFinal
                // moves dt*(yFinal - Y0) across before the path rejoins the old one.
                np[postOut] = Fit(postOut, n, new[] { ciP }.Concat(new[]
                    { new PointF(ciP.X + dt * (yFinal - Y0), yFinal) }.Concat(curve.Skip(2))).ToArray());
                np[hook] = Fit(hook, n, new[] { ciP }.Concat(new[]
                    { new PointF(ciP.X - dt * (jambe[1].Y - Y0), jambe[1].Y) }.Concat(jambe.Skip(1))).ToArray());
                np[sL] = Fit(sL, jB, new[] { jB2, jB1 });
                np[jHook] = Fit(jHook, jB, new[] { jB2, new PointF(jB2.X - dt * (primary[1].Y - jB2.Y), primary[1].Y) }.Concat(primary.Skip(1)).ToArray());
                // The two crossing branches bend through the intermediate rows ciCy and jA1Y
                // toward the x of their old far ends.
                np[jA] = Fit(jA, m, Bend(jB1, ciCy, hookT[^1].X));
                np[sHook] = Fit(sHook, jB, Bend(jB2, jA1Y, curveM[^1].X));
                // Rejects the layout when the redrawn curve passes more than 0.5 px back beyond
                // ciP, or when any old branch end lies on the wrong side of its corner for
                // direction dt.
                if (dt < 0
                    ? (np[postOut].Max(q => q.X) > ciP.X + 0.5f || jambe[^1].X < ciP.X || primary[^1].X < jB2.X || hookT[^1].X > A || curveM[^1].X > jB2.X)
                    : (np[postOut].Min(q => q.X) < ciP.X - 0.5f || jambe[^1].X > ciP.X || primary[^1].X > jB2.X || hookT[^1].X < A || curveM[^1].X < jB2.X)) continue;
                // Only the first switch that passes every test is redrawn. The report names the
                // node, the station and the edges involved.
                Redraw(np);
                return $"triángulo en la aguja {n} ({Station}): la línea de las vías {sHook}/{jA} sale hacia arriba; cuerda {postOut}, línea {jHook}/{hook}";
            }
            // Returns null when no switch fits the pattern.
            return null;
        }
        /// <summary>Recale le schéma sur des géométries remaniées : voies, feux, libellés, bornes,
        /// passages à niveau, aiguillages et cadre.</summary>
        void Redraw(Dictionary<int, PointF[]> np)
        {
            // Signals and level crossings are clamped into the drawn range because linear mapping
            // rejects offsets more than 0.5 beyond it. Labels and kilometre posts are not clamped,
            // so they keep their old position when they fall outside.
            double Clamp(int e, double off) => _offRange.TryGetValue(e, out var r) ? Math.Max(r.f, Math.Min(r.t, off)) : off;

            foreach (var kv in np)
                if (_byEdge.TryGetValue(kv.Key, out var tr))
                {
                    // Each replaced track becomes linear, so later MapOff calls spread the drawn
                    // range evenly over the new polyline.
                    tr.Pts = kv.Value;
                    tr.Flat = false;
                    tr.Map = null;
                    tr.Linear = true;
                    tr.LenPx = Length(tr.Pts);
                }
            // Arc tables were sampled from the old geometry and must be dropped; otherwise Piece
            // would cut at stale positions.
            _arc.Clear();
            var changed = new HashSet<int>(np.Keys);
            foreach (var s in Signals)
                if (s.Sig != null && changed.Contains(s.Sig.Edge) && MapOff(s.Sig.Edge, Clamp(s.Sig.Edge, s.Sig.Off), out var p)) s.At = p;
            foreach (var lab in SidingLabels)
                if (changed.Contains(lab.Edge) && MapOff(lab.Edge, lab.Off, out var p)) lab.At = p;
            foreach (var km in KmPosts)
                if (changed.Contains(km.Edge) && MapOff(km.Edge, km.Off, out var p)) km.At = p;
            foreach (var x in LevelXs)
                if (changed.Contains(x.Cr.Edge) && MapOff(x.Cr.Edge, Clamp(x.Cr.Edge, x.Cr.Off), out var p)) x.At = p;
            foreach (var sw in Switches)
            {
                // A switch with no changed edge at its node keeps its position and its legs.
                if (!_g.EdgesAt(sw.Node).Any(changed.Contains)) continue;
                // position : extrémité d'une voie dessinée jusqu'au nœud de l'aiguillage
                foreach (int e in _g.EdgesAt(sw.Node))
                {
                    if (!_byEdge.TryGetValue(e, out var tr) || !_offRange.TryGetValue(e, out var r)) continue;
                    var ed = _g.Edges[e];
                    // The switch moves to the end of the first drawn track whose drawn range
                    // reaches the node within 0.5. If no track qualifies, the old position stays.
                    if (ed.A == sw.Node && r.f <= 0.5) { sw.At = tr.Pts[0]; break; }
                    if (ed.B == sw.Node && r.t >= ed.Len - 0.5) { sw.At = tr.Pts[^1]; break; }
                }
                // jambes : amorces orientées depuis le nœud de l'aiguillage
                for (int j = 0; j < 2; j++)
                    if (sw.LegEdge[j] >= 0 && _byEdge.TryGetValue(sw.LegEdge[j], out var tr))
                        sw.Legs[j] = Stub(tr, _g.Edges[sw.LegEdge[j]].A == sw.Node, 12);
            }
            // Bounds cover every track point. When there are no points, the old bounds stay.
            var allp = Tracks.Where(q => q.Pts != null).SelectMany(q => q.Pts).ToList();
            if (allp.Count > 0)
                Bounds = RectangleF.FromLTRB(allp.Min(q => q.X), allp.Min(q => q.Y), allp.Max(q => q.X), allp.Max(q => q.Y));
        }

        /// <summary>Amorce d'une voie : depuis l'extrémité choisie, jusqu'à
        /// <paramref name="len"/> px le long de son tracé.</summary>
        static PointF[] Stub(Track t, bool fromStart, float len)
        {
            // Example: points (0,0), (5,0), (20,0) with len 12 give (0,0), (5,0), (12,0). A
            // polyline with a single point, or a len of zero or less, returns null.
            var pts = fromStart ? t.Pts : Enumerable.Reverse(t.Pts).ToArray();
            var outp = new List<PointF> { pts[0] };
            float left = len;
            for (int i = 1; i < pts.Length && left > 0; i++)
            {
                float seg = Dist(pts[i - 1], pts[i]);
                if (seg >= left)
                {
                    float f = left / seg;
                    outp.Add(new PointF(pts[i - 1].X + (pts[i].X - pts[i - 1].X) * f,
                        pts[i - 1].Y + (pts[i].Y - pts[i - 1].Y) * f));
                    break;
                }
                outp.Add(pts[i]); left -= seg;
            }
            return outp.Count < 2 ? null : outp.ToArray();
        }

        /// <summary>Table {PK → pixel sur l'arc} le long de la voie, croissante dans le sens de lecture.</summary>
        (double f, float px)[] ArcTable(Track tr)
        {
            // Tables are cached per edge in _arc until Redraw clears the cache.
            if (_arc.TryGetValue(tr.Edge, out var t)) return t;
            var rg = _offRange.TryGetValue(tr.Edge, out var r) ? r : (f: 0.0, t: _g.Edges[tr.Edge].Len);
            var cum = new List<(double, float)> { (rg.f, 0f) };
            float mono = 0;
            // Samples the drawn range every 5 units, stopping before the last 2, and projects each
            // mapped point onto the polyline. Example: a range of 0 to 20 is sampled at 5, 10 and
            // 15, and then the end pair (20, LenPx) is added.
            for (double o = rg.f + 5; o < rg.t - 2; o += 5)
                if (MapOff(tr.Edge, o, out var p))
                {
                    // Offsets that fail to map add no sample. The running maximum keeps px from
                    // decreasing, so ArcOf never steps backward.
                    float pj = Project(tr.Pts, p);
                    mono = Math.Max(mono, pj);                // l'arc avance dans le sens de lecture
                    cum.Add((o, mono));
                }
            cum.Add((rg.t, (float)tr.LenPx));
            return _arc[tr.Edge] = cum.ToArray();
        }

        /// <summary>Distance cumulée du pixel q le long du polygone.</summary>
        static float Project(PointF[] pts, PointF q)
        {
            // Returns the arc distance of the point on the polyline closest to q. A later segment
            // must be closer by more than 1e-4 to win, so ties go to the earlier segment. A
            // degenerate segment projects to its start.
            float acc = 0, best = float.MaxValue, bestS = 0;
            for (int i = 1; i < pts.Length; i++)
            {
                var a = pts[i - 1]; var b = pts[i];
                float dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
                float len = (float)Math.Sqrt(l2);
                float u = l2 > 1e-6f ? Math.Max(0, Math.Min(1, ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / l2)) : 0;
                float cx = a.X + dx * u, cy = a.Y + dy * u;
                float d2 = (q.X - cx) * (q.X - cx) + (q.Y - cy) * (q.Y - cy);
                if (d2 < best - 1e-4f) { best = d2; bestS = acc + len * u; }
                acc += len;
            }
            return bestS;
        }

        /// <summary>
        /// Interpolates linearly between table samples and clamps below the first entry and above
        /// the last. Example: entries (5, 8) and (10, 20) map offset 7.5 to 14.
        /// </summary>
        float ArcOf(Track tr, double off)
        {
            var c = ArcTable(tr);
            if (off <= c[0].f) return c[0].px;
            for (int i = 1; i < c.Length; i++)
                if (off <= c[i].f)
                {
                    double span = c[i].f - c[i - 1].f;
                    return c[i - 1].px + (float)((off - c[i - 1].f) / (span > 0 ? span : 1)) * (c[i].px - c[i - 1].px);
                }
            return c[^1].px;
        }

        /// <summary>Chemin d'une tranche de voie entre deux PK (le long de l'arc), ou nul.</summary>
        public PointF[] Piece(int e, double o1, double o2)
        {
            if (_parts != null)
            {
                // portion dessinée par la sous-vue ; hors tracé ou trop courte → nul
                var par = PartOf(e, (o1 + o2) / 2);
                // The midpoint offset picks the sub-view, and the request is clipped to that
                // sub-view's drawn range. A clipped slice shorter than 0.3 returns null.
                if (par == null || !par.DrawnRange(e, out double a, out double b)) return null;
                double lo = Math.Max(Math.Min(o1, o2), a), hi = Math.Min(Math.Max(o1, o2), b);
                return hi - lo < 0.3 ? null : par.Piece(e, lo, hi);
            }
            if (!_byEdge.TryGetValue(e, out var tr) || tr.Pts.Length < 2) return null;
            // Offset order does not matter: the slice always runs toward increasing arc length.
            // Slices shorter than 0.3 px return null.
            float s1 = ArcOf(tr, Math.Min(o1, o2)), s2 = ArcOf(tr, Math.Max(o1, o2));
            if (s2 - s1 < 0.3f) return null;
            var piece = new List<PointF> { Along(tr.Pts, s1) };
            float acc = 0;
            for (int i = 1; i < tr.Pts.Length; i++)
            {
                acc += Dist(tr.Pts[i - 1], tr.Pts[i]);
                // Keeps only the vertices strictly inside the slice, between the two interpolated
                // end points.
                if (acc > s1 && acc < s2) piece.Add(tr.Pts[i]);
            }
            piece.Add(Along(tr.Pts, s2));
            return piece.ToArray();
        }

        /// <summary>Tranche orientée depuis → vers ; voie masquée d'un groupe de croisements : tracée
        /// par les coins du groupe. Vue dégroupée : la tranche appartient à une seule sous-vue.</summary>
        public PointF[] PieceDir(int e, double from, double to, float zoom)
        {
            if (_parts != null)
                return PartOf(e, (from + to) / 2)?.PieceDir(e, from, to, zoom);
            PointF[] pts;
            if (HiddenEdges.Contains(e))
            {
                // For a hidden edge, the path runs from the group position of its A node, through
                // the two corners at the same indices in gp.Nodes, to the position of its B node.
                var gp = ScissorGroups.FirstOrDefault(q => q.ParTop == e || q.ParBot == e || q.DiagDown == e || q.DiagUp == e);
                var ed2 = _g.Edges[e];
                if (gp == null || ed2.Len <= 0) return null;
                int ia = Array.IndexOf(gp.Nodes, ed2.A), ib = Array.IndexOf(gp.Nodes, ed2.B);
                if (ia < 0 || ib < 0) return null;
                float zw = Math.Max(0.05f, zoom);                 // évite la division par un zoom nul
                // Corners are computed at the current zoom around the origin and then divided by
                // that zoom, which gives unzoomed coordinates.
                var zc = SchematicDraw.ScissorCorners(gp, PointF.Empty, zw).Select(q => new PointF(q.X / zw, q.Y / zw)).ToArray();
                var corners = new[] { gp.At[ia], zc[ia], zc[ib], gp.At[ib] };
                // Offsets become fractions of the real edge length, clamped to the range 0 to 1.
                // SubLine reverses the path when from is greater than to.
                return SubLine(corners, Math.Clamp(from / ed2.Len, 0, 1), Math.Clamp(to / ed2.Len, 0, 1));
            }
            if ((pts = Piece(e, from, to)) == null) return null;
            // Piece always runs toward higher offsets, so reversing makes the path start at from.
            if (from > to) Array.Reverse(pts);
            return pts;
        }

        /// <summary>Sous-ligne d'un chemin entre deux fractions de sa longueur (le long de l'arc).</summary>
        static PointF[] SubLine(PointF[] pts, double f1, double f2)
        {
            // Example: on a straight 10 px path, fractions 0.8 and 0.2 give points at 2 and 8 px,
            // and the result is reversed to run from 8 to 2. A zero-length path returns null.
            bool rev = false;
            if (f1 > f2) { (f1, f2) = (f2, f1); rev = true; }
            float len = 0;
            for (int i = 1; i < pts.Length; i++) len += Dist(pts[i - 1], pts[i]);
            if (len <= 0) return null;
            float d1 = (float)(f1 * len), d2 = (float)(f2 * len);
            var outp = new List<PointF> { Along(pts, d1) };
            float acc = 0;
            for (int i = 1; i < pts.Length; i++)
            {
                acc += Dist(pts[i - 1], pts[i]);
                if (acc > d1 && acc < d2) outp.Add(pts[i]);
            }
            outp.Add(Along(pts, d2));
            if (rev) outp.Reverse();
            return outp.ToArray();
        }

        /// <summary>PK d'une voie bornés au tracé réellement dessiné (réunion des sous-vues en vue
        /// dégroupée) ; faux si la voie n'est pas dessinée.</summary>
        public bool DrawnRange(int e, out double a, out double b)
        {
            a = b = 0;
            if (_parts != null)
            {
                // The extreme seeds let the first sub-view's range replace them. When no sub-view
                // draws the edge, both ends reset to zero.
                bool any = false; a = double.MaxValue; b = double.MinValue;
                foreach (var par in PartsOf(e))
                    if (par.DrawnRange(e, out var pa, out var pb)) { any = true; a = Math.Min(a, pa); b = Math.Max(b, pb); }
                if (!any) a = b = 0;
                return any;
            }
            if (!_byEdge.ContainsKey(e)) return false;
            if (_offRange.TryGetValue(e, out var r)) { a = r.f; b = r.t; }
            else { a = 0; b = _g.Edges[e].Len; }
            return true;
        }

        /// <summary>Voies dessinées (celles de toutes les sous-vues en vue dégroupée).</summary>
        public IEnumerable<int> DrawnEdges => _parts == null ? _byEdge.Keys : _partOf.Keys;

        /// <summary>Voie dessinée la plus proche d'un point géographique et PK sur sa longueur réelle.</summary>
        public bool Locate(double lat, double lon, out int e, out double off) =>
            _g.NearestOn(_parts == null ? _byEdge.Keys : _partOf.Keys, lat, lon, 8, out e, out off);

        /// <summary>
        /// Walks the segments until distance d falls within one and interpolates there. A distance
        /// past the end returns the last point, and a zero-length segment returns its start.
        /// </summary>
        static PointF Along(PointF[] pts, double d)
        {
            for (int i = 1; i < pts.Length; i++)
            {
                float seg = Dist(pts[i - 1], pts[i]);
                if (d <= seg) { float f = seg > 0 ? (float)(d / seg) : 0; return new PointF(pts[i - 1].X + (pts[i].X - pts[i - 1].X) * f, pts[i - 1].Y + (pts[i].Y - pts[i - 1].Y) * f); }
                d -= seg;
            }
            return pts[^1];
        }

        static float Dist(PointF a, PointF b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>Longueur commune de deux segments parallèles à moins d'un pixel et demi l'un de
        /// l'autre ; 0 sinon.</summary>
        static float Collinear(PointF a, PointF b, PointF c, PointF d)
        {
            // Example: a(0,0), b(10,0), c(4,1), d(20,1) are parallel and 1 px apart, so their
            // overlap runs from 4 to 10, giving 6. A segment shorter than 0.5 px returns 0.
            float ux = b.X - a.X, uy = b.Y - a.Y, lu = (float)Math.Sqrt(ux * ux + uy * uy);
            if (lu < 0.5f) return 0;
            ux /= lu; uy /= lu;
            float vx = d.X - c.X, vy = d.Y - c.Y, lv = (float)Math.Sqrt(vx * vx + vy * vy);
            if (lv < 0.5f) return 0;
            // The segments count as parallel when the sine of the angle between them is at most
            // 0.02. The offset is measured from c to line ab.
            if (Math.Abs(ux * vy - uy * vx) / lv > 0.02f) return 0;                 // non parallèles
            if (Math.Abs((c.X - a.X) * uy - (c.Y - a.Y) * ux) > 1.5f) return 0;     // écart
            // Projects c and d onto ab and clips the overlap to the range 0 to lu.
            float p1 = (c.X - a.X) * ux + (c.Y - a.Y) * uy, p2 = (d.X - a.X) * ux + (d.Y - a.Y) * uy;
            return Math.Max(0, Math.Min(lu, Math.Max(p1, p2)) - Math.Max(0, Math.Min(p1, p2)));
        }
    }
}
