/*
 * Geometry helpers on point polylines, plus management of the sub-schematics in _parts, _partOf
 * and _partsOf, which are looked up by edge number. AlongPts, Cut, Length and Dedup are static and
 * work on raw point arrays. PartOf picks a part for an edge, and when several parts share that
 * edge it uses an offset along the edge to choose. Translate shifts every drawn element by one
 * offset and adds the shift to _ox and _oy. Ends gathers the track end points that sit at graph
 * nodes.
 */
using System.Collections.Generic;
using System.Drawing;

namespace SelectOR
{
    public sealed partial class Schematic
    {
        /// <summary>
        /// Walks the polyline, subtracting each segment's length from d until d fits, then
        /// interpolates. For (0,0),(10,0),(10,10) with d=15, the first segment leaves d=5 and the
        /// point is half way up the second, at (10,5). Past the end it stops at the last point, and
        /// a one-point array returns that point.
        /// </summary>
        private static PointF AlongPts(PointF[] p, float d)
        {
            for (int i = 1; i < p.Length; i++)
            {
                float seg = Dist(p[i - 1], p[i]);
                if (d <= seg || i == p.Length - 1)
                {
                    float f = seg > 0 ? System.Math.Min(1f, d / seg) : 0f;
                    return new PointF(p[i - 1].X + (p[i].X - p[i - 1].X) * f,
                                      p[i - 1].Y + (p[i].Y - p[i - 1].Y) * f);
                }
                d -= seg;
            }
            return p[p.Length - 1];
        }
        // Intersection strictly inside both segments.
        private static bool Cut(PointF a, PointF b, PointF c, PointF d, out PointF x)
        {
            x = default;
            float u = b.X - a.X, v = b.Y - a.Y;
            float w = d.X - c.X, z = d.Y - c.Y;
            float den = u * z - v * w;
            // Parallel or collinear segments have a near-zero determinant and count as no
            // crossing.
            if (System.Math.Abs(den) < 1e-6f) return false;
            float t = ((c.X - a.X) * z - (c.Y - a.Y) * w) / den;
            float s = ((c.X - a.X) * v - (c.Y - a.Y) * u) / den;
            // The 0.001 margins reject hits at or next to an endpoint, so segments that only meet
            // end to end are not cut.
            if (t <= 0.001f || t >= 0.999f || s <= 0.001f || s >= 0.999f) return false;
            x = new PointF(a.X + u * t, a.Y + v * t);
            return true;
        }
        private static float Length(PointF[] p)
        {
            float L = 0;
            for (int i = 1; i < p.Length; i++) L += Dist(p[i - 1], p[i]);
            return L;
        }
        /// <summary>
        /// Drops each point within 0.3 of the last point kept. A lone survivor is doubled so the
        /// result still forms a segment, while empty input stays empty.
        /// </summary>
        private static PointF[] Dedup(List<PointF> pts)
        {
            var r = new List<PointF>();
            foreach (var p in pts)
                if (r.Count == 0 || Dist(r[r.Count - 1], p) > 0.3f) r.Add(p);
            if (r.Count == 1) r.Add(r[0]);
            return r.ToArray();
        }
        public IReadOnlyList<Schematic> Parts => _parts;
        private Schematic PartOf(int e)
            => _partOf != null && _partOf.TryGetValue(e, out var s) ? s : null;
        /// <summary>
        /// Picks the part whose drawn range [a,b] on edge e lies nearest to off, where the distance
        /// is 0 inside the range. Ranges 0–40 and 60–100 with off=50 give a tie, and the first part
        /// wins. With fewer than two parts, or none drawing the edge, it falls back to the
        /// single-part lookup.
        /// </summary>
        private Schematic PartOf(int e, double off)
        {
            if (_partsOf == null || !_partsOf.TryGetValue(e, out var list) || list.Count < 2)
                return PartOf(e);
            Schematic best = null; double bd = double.MaxValue;
            foreach (var p in list)
            {
                if (!p.DrawnRange(e, out var a, out var b)) continue;
                double d = off < a ? a - off : off > b ? off - b : 0;
                if (d < bd) { bd = d; best = p; }
            }
            return best ?? PartOf(e);
        }
        /// <summary>
        /// Returns every registered part, else the single part as a one-item array, else an empty
        /// array.
        /// </summary>
        public IReadOnlyList<Schematic> PartsOf(int e)
            => _partsOf != null && _partsOf.TryGetValue(e, out var l)
                ? l
                : (PartOf(e) is var p && p != null ? new[] { p } : System.Array.Empty<Schematic>());
        private void Translate(float dx, float dy)
        {
            // A zero shift returns at once, so _arc is kept.
            if (dx == 0 && dy == 0) return;
            PointF Move(PointF p) => new PointF(p.X + dx, p.Y + dy);
            PointF[] MoveAll(PointF[] p) => p == null ? null : System.Array.ConvertAll(p, Move);
            foreach (var t in Tracks) t.Pts = MoveAll(t.Pts);
            foreach (var s in Switches) { s.At = Move(s.At); for (int i = 0; i < s.Legs.Length; i++) s.Legs[i] = MoveAll(s.Legs[i]); }
            for (int i = 0; i < Slips.Count; i++) Slips[i] = Move(Slips[i]);
            for (int i = 0; i < Crossings.Count; i++) Crossings[i] = Move(Crossings[i]);
            for (int i = 0; i < Bridges.Count; i++) Bridges[i] = (Move(Bridges[i].Item1), Bridges[i].Item2, Bridges[i].Item3);
            foreach (var g in SlipGroups) g.At = Move(g.At);
            foreach (var g in ScissorGroups) for (int i = 0; i < g.At.Length; i++) g.At[i] = Move(g.At[i]);
            for (int i = 0; i < Buffers.Count; i++) Buffers[i] = Move(Buffers[i]);
            foreach (var s in Signals) s.At = Move(s.At);
            foreach (var x in LevelXs) x.At = Move(x.At);
            foreach (var l in SidingLabels) l.At = Move(l.At);
            foreach (var k in KmPosts) k.At = Move(k.At);
            foreach (var p in Platforms) p.Bar = new RectangleF(p.Bar.X + dx, p.Bar.Y + dy, p.Bar.Width, p.Bar.Height);
            foreach (var ex in Exits) ex.At = Move(ex.At);
            for (int i = 0; i < Links.Count; i++) Links[i] = MoveAll(Links[i]);
            Bounds = new RectangleF(Bounds.X + dx, Bounds.Y + dy, Bounds.Width, Bounds.Height);
            _ox += dx; _oy += dy;
            _arc.Clear();
        }
        /// <summary>
        /// Maps each node to the end points of tracks that stop there; several tracks may share one
        /// node.
        /// </summary>
        private static Dictionary<int, List<PointF>> Ends(Schematic s)
        {
            var m = new Dictionary<int, List<PointF>>();
            foreach (var t in s.Tracks)
            {
                if (t.Pts == null || t.Pts.Length < 2) continue;
                for (int e = 0; e < 2; e++)
                {
                    int n = t.EndNode[e];
                    // Negative nodes and ends of kind 'e' are never collected.
                    if (n < 0 || t.EndKind[e] == 'e') continue;
                    var ed = s._g.Edges[t.Edge];
                    // An end must sit on the edge's own endpoint for its side (A for the start, B
                    // for the end), unless its kind is 'g' or 'j'.
                    if (n != (e == 0 ? ed.A : ed.B) && t.EndKind[e] != 'g' && t.EndKind[e] != 'j') continue;
                    if (s._offRange.TryGetValue(t.Edge, out var r))
                        if (e == 0 ? r.Item1 > 0.5 : r.Item2 < ed.Len - 0.5) continue;
                    if (!m.TryGetValue(n, out var l)) m[n] = l = new List<PointF>();
                    l.Add(e == 0 ? t.Pts[0] : t.Pts[t.Pts.Length - 1]);
                }
            }
            return m;
        }

        public static Schematic Placeholder() => new Schematic();
    }
}
