/*
 * Maps world points of a RouteGraph into along/across schematic coordinates (U, V) and supplies
 * per-graph station and crossover data for the layout. U and V use either a straight axis through
 * (_cx, _cy) with direction (_ax, _ay), or, once _sp holds a spine, projection onto that smoothed
 * polyline, with branch polylines in _branches able to take over. PrepareSpine must run after _sp
 * is filled and before any spine lookup, because SpineUV reads the _spCum and _spGrid it builds.
 * StationDist and Scissors compute their results once per graph through GetValue on _stDist and
 * _scissors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SelectOR
{
public sealed partial class Schematic
{
    public const float Row = 26f;
    private const double Scale = 0.9;
    private const double Gap = 8d;
    private const double VMax = 650d;
    private const double VPar = 140d;

    public string Station;
    public System.Collections.Generic.HashSet<string> ZoneNames;
    public System.Drawing.RectangleF Bounds;
    public int Rows;
    private RouteGraph _g;
    private double _cx, _cy, _ax, _ay, _u0, _u1;

    private List<(double S, double T)> _sp; // spine polyline
    /// <summary>
    /// Arc length from the first spine vertex to each vertex, so a projection becomes an
    /// along-spine U.
    /// </summary>
    private double[] _spCum;
    private Dictionary<(int, int), List<int>> _spGrid; // segment indices per grid cell
    private HashSet<string> _bandSt;
    private HashSet<int> _bandEdges;
    private const double SpCell = 120d; // spatial grid cell size
    private double _spLastLocal;
    private (double S, double T)? _want;
    private Dictionary<int, (double A, double B)> _clip;
    private List<(double u, double o)> _knots;
    private const double MinGap = 12d;
    private List<(double S, double T)> _anchors;
    private bool _line;
    private HashSet<int> _skip;
    private HashSet<int> _extra;
    private Dictionary<int, (double A, double B)> _extraRange;
    private List<Schematic> _parts; private Dictionary<int, Schematic> _partOf; private float _ox, _oy;
    public Schematic Focus; public HashSet<Schematic> FocusSet;
    Dictionary<int, List<Schematic>> _partsOf;

    /// <summary>
    /// For each platform name, runs a multi-source shortest-path search over nodes and returns the
    /// distance from the nearest platform of that name to each reached node.
    /// </summary>
    private static Dictionary<string, Dictionary<int, double>> StationDist(RouteGraph g)
    {
        return _stDist.GetValue(g, gg =>
        {
            var result = new Dictionary<string, Dictionary<int, double>>(StringComparer.Ordinal);
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in gg.Edges)
                foreach (var pl in e.Platforms)
                    if (!string.IsNullOrWhiteSpace(pl.Item2)) names.Add(pl.Item2);
            foreach (var nm in names)
            {
                var dist = new Dictionary<int, double>();
                var pq = new PriorityQueue<int, double>();
                foreach (var e in gg.Edges)
                {
                    // Platform offsets are measured from end A, so a platform at 30 on an edge of
                    // length 100 seeds A with 30 and B with 70.
                    var at = e.Platforms.Where(t => t.Item2 == nm).Select(t => t.Item1).ToList();
                    if (at.Count == 0) continue;
                    Relax(e.A, at.Min(), dist, pq);
                    Relax(e.B, e.Len - at.Max(), dist, pq);
                }
                while (pq.TryDequeue(out int node, out double d))
                {
                    // Skips queue entries left stale by a later, shorter enqueue of the same node,
                    // with a small tolerance for float error.
                    if (d > dist[node] + 1e-6) continue;
                    // Nodes farther than 5000 keep their distance but are not expanded, which
                    // bounds the search.
                    if (d > 5000d) continue;
                    foreach (int ei in gg.EdgesAt(node))
                    {
                        var edge = gg.Edges[ei];
                        int other = edge.A == node ? edge.B : edge.A;
                        // A negative node id marks an edge end with no node, so it is never
                        // reached.
                        if (other < 0) continue;
                        double nd = d + edge.Len;
                        if (!dist.TryGetValue(other, out double old) || nd < old)
                        {
                            dist[other] = nd;
                            pq.Enqueue(other, nd);
                        }
                    }
                }
                result[nm] = dist;
            }
            return result;
        });
    }

    /// <summary>
    /// Finds scissors crossovers: four nodes n, m0, n2, m1, each with exactly two neighbours,
    /// joined in a ring by four edges. The geometry decides which pair of opposite edges actually
    /// crosses; those become Diagonals and the other pair Parallels.
    /// </summary>
    public static ScissorsInfo Scissors(RouteGraph g)
    {
        return _scissors.GetValue(g, gg =>
        {
            var info = new ScissorsInfo();
            var used = new HashSet<int>();
            var nodes = new HashSet<int>();
            foreach (var e in gg.Edges)
            {
                if (e.A >= 0) nodes.Add(e.A);
                if (e.B >= 0) nodes.Add(e.B);
            }
            foreach (int n in nodes)
            {
                if (used.Contains(n)) continue;
                var k = Neighbours(gg, n);
                // A node whose two edges lead to the same neighbour cannot start the ring.
                if (k.Count != 2 || k[0].Item2 == k[1].Item2) continue;
                int m0 = k[0].Item2, m1 = k[1].Item2;
                var l = Neighbours(gg, m0);
                var m = Neighbours(gg, m1);
                if (l.Count != 2 || m.Count != 2) continue;
                int n2 = l.Select(x => x.Item2).FirstOrDefault(x => x != n, -1);
                // n2 must be m0's other neighbour, must be distinct from m1, and m1 must link to
                // both n2 and n.
                if (n2 < 0 || n2 == m1 || !m.Any(x => x.Item2 == n2) || !m.Any(x => x.Item2 == n)) continue;
                var o = Neighbours(gg, n2);
                if (o.Count != 2 || !o.Any(x => x.Item2 == m0) || !o.Any(x => x.Item2 == m1)) continue;
                int p = k[0].Item1, q = k[1].Item1;
                int r = o.First(x => x.Item2 == m0).Item1;
                int s = o.First(x => x.Item2 == m1).Item1;
                // Exactly one of the two pairings may cross; if both or neither cross, the shape
                // is ambiguous and is skipped.
                bool cross0 = SegmentsCross(NodeXY(gg, n), NodeXY(gg, m0), NodeXY(gg, n2), NodeXY(gg, m1));
                bool cross1 = SegmentsCross(NodeXY(gg, n), NodeXY(gg, m1), NodeXY(gg, n2), NodeXY(gg, m0));
                int[] diag, par;
                if (cross0 && !cross1) { diag = new[] { p, s }; par = new[] { q, r }; }
                else if (cross1 && !cross0) { diag = new[] { q, r }; par = new[] { p, s }; }
                else continue;
                // All four nodes are marked used so none joins a second crossover, and each
                // records its parallel edge as the straight route.
                foreach (int v in new[] { n, n2, m0, m1 })
                {
                    used.Add(v);
                    info.Straight[v] = gg.EdgesAt(v).First(ei => par.Contains(ei));
                }
                foreach (int w in diag) info.Diagonals.Add(w);
                foreach (int y in par) info.Parallels.Add(y);
            }
            return info;
        });
    }

    /// <summary>
    /// Averages the positions of every platform sharing a name, so a station with platforms on
    /// several edges gets one centroid and N counts those platforms; the list is sorted by name in
    /// the current culture.
    /// </summary>
    public static List<(string Name, double X, double Y, int N)> Stations(RouteGraph g)
    {
        var acc = new Dictionary<string, (double, double, int)>(StringComparer.Ordinal);
        if (g?.Edges == null) return new List<(string Name, double X, double Y, int N)>();
        for (int i = 0; i < g.Edges.Length; i++)
        {
            foreach (var (at, name) in g.Edges[i].Platforms)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                var (x, y) = g.PointAt(i, at);
                acc.TryGetValue(name, out var sum);
                acc[name] = (sum.Item1 + x, sum.Item2 + y, sum.Item3 + 1);
            }
        }
        return acc.Select(kv => (kv.Key, kv.Value.Item1 / kv.Value.Item3, kv.Value.Item2 / kv.Value.Item3, kv.Value.Item3))
            .OrderBy(t => t.Item1, StringComparer.CurrentCulture).ToList();
    }

    private double U(double x, double y)
    {
        // Straight-axis case is a dot product: with centre (0,0) and axis (1,0), point (3,4) gives
        // U = 3 times _flip.
        if (_sp == null) return _flip * ((x - _cx) * _ax + (y - _cy) * _ay);
        return _flip * SpineUV(x, y).u;
    }

    private double V(double x, double y)
    {
        // The perpendicular component of the same axis; for the example above V = 4 times _flip.
        if (_sp == null) return _flip * (-(x - _cx) * _ay + (y - _cy) * _ax);
        return _flip * SpineUV(x, y).v;
    }

    public bool IsBand => _bandSt != null;

    /// <summary>
    /// Builds cumulative arc lengths and a grid of SpCell-sized cells listing every segment whose
    /// bounding box touches a cell; a segment from (100,0) to (250,50) lands in columns 0 to 2 of
    /// row 0.
    /// </summary>
    private static (double[] cum, Dictionary<(int, int), List<int>> grid) PolyIndex(List<(double S, double T)> pts)
    {
        var cum = new double[pts.Count];
        var grid = new Dictionary<(int, int), List<int>>();
        for (int i = 1; i < pts.Count; i++)
            cum[i] = cum[i - 1] + Math.Sqrt((pts[i].S - pts[i - 1].S) * (pts[i].S - pts[i - 1].S)
                + (pts[i].T - pts[i - 1].T) * (pts[i].T - pts[i - 1].T));
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            int c0 = (int)Math.Floor(Math.Min(pts[i].S, pts[i + 1].S) / SpCell),
                c1 = (int)Math.Floor(Math.Max(pts[i].S, pts[i + 1].S) / SpCell),
                r0 = (int)Math.Floor(Math.Min(pts[i].T, pts[i + 1].T) / SpCell),
                r1 = (int)Math.Floor(Math.Max(pts[i].T, pts[i + 1].T) / SpCell);
            for (int c = c0; c <= c1; c++) for (int r = r0; r <= r1; r++)
            {
                if (!grid.TryGetValue((c, r), out var l)) grid[(c, r)] = l = new List<int>();
                l.Add(i);
            }
        }
        return (cum, grid);
    }
    /// <summary>
    /// Returns the squared distance to the closest point, its arc position and its signed
    /// perpendicular offset, positive to the left of the segment direction.
    /// </summary>
    private static (double d, double s, double perp) PolyNearest(List<(double S, double T)> P, double[] cum, Dictionary<(int, int), List<int>> grid, double x, double y, bool extStart, bool extEnd)
    {
        double bd = double.MaxValue, bu = 0, bv = 0;
        void Seg(int i)
        {
            var a = P[i]; var b = P[i + 1];
            double dx = b.S - a.S, dy = b.T - a.T;
            double den = dx * dx + dy * dy;
            double tt = den < 1e-9 ? 0d : ((x - a.S) * dx + (y - a.T) * dy) / den;
            // Projection is clamped to the segment, except that the first segment may extend
            // backwards when extStart is set and the last forwards when extEnd is set.
            tt = Math.Max((i == 0 && extStart) ? double.NegativeInfinity : 0, Math.Min((i + 2 == P.Count && extEnd) ? double.PositiveInfinity : 1, tt));
            double px = a.S + dx * tt, py = a.T + dy * tt;
            double d = (x - px) * (x - px) + (y - py) * (y - py);
            if (d < bd)
            {
                bd = d; double len = Math.Sqrt(den);
                bu = cum[i] + tt * len; bv = len < 1e-9 ? 0 : (-(x - a.S) * dy + (y - a.T) * dx) / len;
            }
        }
        // Searches square rings of cells outward from the query cell and stops once the best hit
        // is no farther than the ring radius; after eight rings without a hit, every segment is
        // tested.
        int bi = (int)Math.Floor(x / SpCell), bj = (int)Math.Floor(y / SpCell);
        for (int ring = 0; ring <= 8; ring++)
        {
            for (int ii = bi - ring; ii <= bi + ring; ii++) for (int jj = bj - ring; jj <= bj + ring; jj++)
                if (Math.Max(Math.Abs(ii - bi), Math.Abs(jj - bj)) == ring
                    && grid.TryGetValue((ii, jj), out var L)) foreach (int i in L) Seg(i);
            if (bd < double.MaxValue && Math.Sqrt(bd) <= ring * SpCell) break;
        }
        if (bd == double.MaxValue) for (int i = 0; i + 1 < P.Count; i++) Seg(i);
        return (bd, bu, bv);
    }

    private void PrepareSpine()
    {
        // Resamples the spine every 25 units, then smooths it with a moving average and adds the
        // end points SpineEnd gives for each direction.
        if (_sp.Count >= 2) {
            var native = new List<(double S, double T)>(_sp); var first = SpineEnd(native); native.Reverse(); var last = SpineEnd(native);
            var p = new List<(double S, double T)> { _sp[0] }; double carry = 0;
            for (int i = 1; i < _sp.Count; i++) { var a = _sp[i - 1]; var b = _sp[i]; double len = Math.Sqrt((b.S - a.S) * (b.S - a.S) + (b.T - a.T) * (b.T - a.T));
                double cut = 25d - carry;
                for (; cut <= len; cut += 25d) p.Add((a.S + (b.S - a.S) * cut / len, a.T + (b.T - a.T) * cut / len));
                // carry is the distance already covered since the last sample: a 60-long first
                // segment samples at 25 and 50 and leaves carry 10, so the next segment samples
                // first at 15.
                carry = len - (cut - 25d); }
            var tail = p[p.Count - 1]; var end = _sp[_sp.Count - 1]; if (tail.S != end.S || tail.T != end.T) p.Add(_sp[_sp.Count - 1]);
            var smooth = new List<(double S, double T)>();
            // The window is ±8 samples but shrinks symmetrically near the ends; with 20 samples, i
            // = 2 averages samples 0 to 4, and the first and last samples keep their positions.
            for (int i = 0; i < p.Count; i++) { int a = Math.Max(0, i - 8), b = Math.Min(p.Count - 1, i + 8), r = Math.Min(i - a, b - i); double S = 0, T = 0; for (int k = i - r; k <= i + r; k++) { S += p[k].S; T += p[k].T; } smooth.Add((S / (2 * r + 1), T / (2 * r + 1))); }
            smooth.Insert(0, first); smooth.Add(last); _sp = smooth;
        }
        // Same cumulative length and grid index that PolyIndex builds, stored in fields for
        // SpineUV.
        _spCum = new double[_sp.Count]; _spGrid = new Dictionary<(int, int), List<int>>();
        for (int i = 1; i < _sp.Count; i++) _spCum[i] = _spCum[i - 1] + Math.Sqrt((_sp[i].S - _sp[i - 1].S) * (_sp[i].S - _sp[i - 1].S) + (_sp[i].T - _sp[i - 1].T) * (_sp[i].T - _sp[i - 1].T));
        for (int i = 0; i + 1 < _sp.Count; i++)
        {
            int c0 = (int)Math.Floor(Math.Min(_sp[i].S, _sp[i + 1].S) / SpCell), c1 = (int)Math.Floor(Math.Max(_sp[i].S, _sp[i + 1].S) / SpCell),
                r0 = (int)Math.Floor(Math.Min(_sp[i].T, _sp[i + 1].T) / SpCell), r1 = (int)Math.Floor(Math.Max(_sp[i].T, _sp[i + 1].T) / SpCell);
            for (int c = c0; c <= c1; c++) for (int r = r0; r <= r1; r++)
            {
                if (!_spGrid.TryGetValue((c, r), out var l)) _spGrid[(c, r)] = l = new List<int>();
                l.Add(i);
            }
        }
    }

    /// <summary>
    /// Projects a point onto the spine, with both ends extended, and then lets a branch polyline
    /// claim it; the last query and its result are cached in _spLast.
    /// </summary>
    private (double u, double v) SpineUV(double x, double y)
    {
        if (x == _spLast.Item1 && y == _spLast.Item2) return (_spLast.Item3, _spLast.Item4);
        double bd = double.MaxValue, bu = 0, bv = 0;
        void Seg(int i)
        {
            var a = _sp[i]; var b = _sp[i + 1];
            double dx = b.S - a.S, dy = b.T - a.T;
            double l2 = dx * dx + dy * dy;
            double tt = l2 < 1e-9 ? 0d : ((x - a.S) * dx + (y - a.T) * dy) / l2;
            tt = Math.Max(i == 0 ? double.NegativeInfinity : 0, Math.Min(i + 2 == _sp.Count ? double.PositiveInfinity : 1, tt));   // projection extension
            double px = a.S + dx * tt, py = a.T + dy * tt;
            double d = (x - px) * (x - px) + (y - py) * (y - py);
            if (d < bd)
            {
                bd = d; double len = Math.Sqrt(l2);
                bu = _spCum[i] + tt * len; bv = len < 1e-9 ? 0 : (-(x - a.S) * dy + (y - a.T) * dx) / len;
            }
        }
        int gi = (int)Math.Floor(x / SpCell), gj = (int)Math.Floor(y / SpCell);
        for (int ring = 0; ring <= 8; ring++)
        {
            for (int i = gi - ring; i <= gi + ring; i++) for (int j = gj - ring; j <= gj + ring; j++)
                if (Math.Max(Math.Abs(i - gi), Math.Abs(j - gj)) == ring
                    && _spGrid.TryGetValue((i, j), out var L)) foreach (int k in L) Seg(k);
            if (bd < double.MaxValue && Math.Sqrt(bd) <= ring * SpCell) break;
        }
        if (bd == double.MaxValue) for (int k = 0; k + 1 < _sp.Count; k++) Seg(k);
        double v = bv;
        // A branch wins only if its distance is under 0.9 of the current best (0.81 on squared
        // values) and under 900, and the hit lies no more than 5 before the branch start S0; bd
        // then updates, so later branches must beat the winner.
        foreach (var b in _branches)
        {
            var q = PolyNearest(b.P, b.Cum, b.Grid, x, y, false, true);
            if (q.d < bd * 0.81 && q.d < 810000d && q.s >= b.S0 - 5)
            { bd = q.d; bu = b.U0 + b.Sign * (q.s - b.S0); bv = b.V0 + b.Sign * q.perp; v = q.perp; }
        }
        _spLast = (x, y, bu, bv);
        // _spLastLocal holds the offset from whichever polyline won, unlike the returned bv, which
        // is in spine terms.
        _spLastLocal = v; return (bu, bv);
    }
}
}
