/*
 * Builds a schematic board from a route graph: it bends world coordinates around station platforms
 * and compact switch clusters so those dense areas spread out, then places circuits, buffer stops,
 * switches, scissors, signals, level crossings, platforms, stations and named sidings in the bent
 * space. Build must run the steps in order: MakeFields derives the zones that Warp reads,
 * WarpEdges resamples, warps and smooths every edge into the _wx/_wy/_woff arrays, and Finish
 * reads those arrays through At and Piece. Warp depends only on the fields and the static Stretch.
 * At interpolates the cached samples and falls back to Warp for edges that have none.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelectOR
{
    /// <summary>
    /// Holds one warped layout of a RouteGraph; Build is the only code here that fills its arrays
    /// and lists.
    /// </summary>
    public sealed class RouteBoard
    {
        public RouteGraph G;
        public RoomMapGeo Geo;
        /// <summary>
        /// Bounding box of the warped edge samples only; switches, signals and labels are not
        /// included in it.
        /// </summary>
        public RectangleF Bounds;
        /// Señales indexadas por arista
        public Dictionary<int, List<(double, int, int)>> Sbe;

        // Coordenadas mundo. [Spread = 4] diluye la densidad sin deshacerla del todo.
        public const double Spread = 4.0;

        /// <summary>
        /// Warped x and y of each edge's resampled points, parallel to _woff; the entry stays null
        /// for an edge with fewer than two vertices, which makes At warp directly and Piece return
        /// null.
        /// </summary>
        private float[][] _wx;
        private float[][] _wy;
        /// <summary>
        /// Raw arc-length offsets of those samples, rising from the edge start; At binary-searches
        /// them and Piece filters by them.
        /// </summary>
        private double[][] _woff;
        /// <summary>
        /// Cache filled on the first call to PlatformRanges and never rebuilt, so later changes to
        /// platform marks are not seen.
        /// </summary>
        private List<(string, int, double, double)> _pr;

        /// <summary>
        /// Smoothing settings for SmoothEdge: number of relaxation passes, distance from each edge
        /// end kept unsmoothed, and length over which smoothing then fades in.
        /// </summary>
        private const int SmoothPasses = 16;
        private const double SmoothKeep = 10.0;
        private const double SmoothRamp = 30.0;

        /// <summary>
        /// Track circuits as (edge, start offset, end offset), cut at each signal lying more than 1
        /// unit inside the edge.
        /// </summary>
        public List<(int, double, double)> Circuits = new List<(int, double, double)>();
        public readonly List<Sw> Switches = new List<Sw>();
        public readonly List<Tij> Scissors = new List<Tij>();
        /// Nodos de las tijeras
        public readonly HashSet<int> ScissorNodes = new HashSet<int>();
        public readonly List<Sg> Signals = new List<Sg>();
        public readonly List<Plat> Platforms = new List<Plat>();
        /// <summary>
        /// Name, centre and bounding box of each station, built from the warped pieces of its
        /// platforms.
        /// </summary>
        public readonly List<(string Name, PointF At, RectangleF Box)> Stations = new List<(string, PointF, RectangleF)>();
        /// <summary>
        /// Named siding groups, each with one label point on its track.
        /// </summary>
        public readonly List<(string, PointF)> Freight = new List<(string, PointF)>();
        /// Topes de fin de vía
        public readonly List<PointF> Buffers = new List<PointF>();
        public readonly List<Pn> LevelXs = new List<Pn>();
        /// <summary>
        /// Deformation zones: station fields first, then switch fields; MakeFields relies on that
        /// order when it tests only the first nst entries.
        /// </summary>
        private readonly List<Field> _fields = new List<Field>();

        /// <summary>
        /// Longitudinal stretch factor shared by every board; values at or below 1 turn the
        /// along-axis push off. Warp reads it on each call, so samples cached by Build keep the
        /// value in force at that time.
        /// </summary>
        public static double Stretch = 1.0;

        /// <summary>
        /// Finds a track number after "via" or "vía": for "Vía 2B" the capture group is "2B"; the
        /// word boundary stops matches inside longer words.
        /// </summary>
        private static readonly Regex TrackNo = new Regex(@"\bv[ií]a\s*(\d+[a-zA-Z]?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // ---- Campo de deformación ---------------------------------------

        public (double, double) Warp(double x, double y)
        {
            // Sums the shifts from every field in that field's local frame: u along the axis (Ax,
            // Ay), v across it, the lateral direction being (-Ay, Ax).
            double sx = 0.0;
            double sy = 0.0;
            double wsum = 0.0;

            foreach (var f in _fields)
            {
                double dx = x - f.Cx;
                double dy = y - f.Cy;
                double u = dx * f.Ax + dy * f.Ay;
                double v = -dx * f.Ay + dy * f.Ax;

                // Weight along the axis: 1 between U0 and U1, easing to 0 over 260 units beyond
                // either end.
                double wu = u < f.U0 ? Smooth(1.0 - (f.U0 - u) / 260.0)
                          : u > f.U1 ? Smooth(1.0 - (u - f.U1) / 260.0)
                          : 1.0;
                // Longitudinal push, zero unless Stretch exceeds 1; its ramp can reach farther
                // than 260, so a point with zero wu still counts when along is not zero.
                double along = Along(f, u, 260.0);

                if (wu <= 0.0 && along == 0.0)
                    continue;

                double av = Math.Abs(v);
                // Points more than 220 units past the band's half-width V0 feel nothing from this
                // field.
                if (av > f.V0 + 220.0)
                    continue;

                // Inside the band the lateral distance is multiplied by Spread; outside, the point
                // keeps the offset V0*(Spread-1) gained at the band edge, so the mapping stays
                // continuous. With V0=20, v=10 maps to 40 (a shift of 30) and v=30 maps to 90 (a
                // shift of 60, scaled by wv).
                double nv = av <= f.V0 ? av * Spread : f.V0 * Spread + (av - f.V0);
                // Lateral fade from 1 at V0 to 0 at V0+220, so the outer shift dies away smoothly.
                double wv = av <= f.V0 ? 1.0 : Smooth(1.0 - (av - f.V0) / 220.0);
                double lat = (nv - av) * Math.Sign(v) * wu * wv;
                double lon = along * wv;

                // Rotates the local (lat, lon) shift back to world axes.
                sx += -f.Ay * lat + f.Ax * lon;
                sy += f.Ax * lat + f.Ay * lon;
                wsum += wu * wv;
            }

            // Where overlapping fields add up to more than one unit of weight the shifts are
            // averaged; with a total weight of at most 1 they are just summed, so a lone field
            // acts at full strength.
            if (wsum > 1.0)
            {
                sx /= wsum;
                sy /= wsum;
            }

            return (x + sx, y + sy);
        }

        /// <summary>
        /// Smoothstep on t clamped to [0,1]: it maps 0 to 0, 0.5 to 0.5 and 1 to 1, with zero slope
        /// at both ends and a greatest slope of 1.5 in the middle.
        /// </summary>
        private static double Smooth(double t)
        {
            t = Math.Max(0.0, Math.Min(1.0, t));
            return t * t * (3.0 - 2.0 * t);
        }

        /// <summary>
        /// Along-axis shift that pushes points away from the held interval [P0,P1] by (Stretch-1)
        /// times their distance to it, out to U0 or U1, then eases back to zero beyond the field.
        /// </summary>
        private static double Along(Field f, double u, double ramp)
        {
            if (Stretch <= 1.0)
                return 0.0;

            double k = Stretch - 1.0;
            double before = Math.Max(0.0, f.P0 - f.U0);
            double after = Math.Max(0.0, f.U1 - f.P1);
            // The ramp is at least 260 units and long enough that the smoothstep slope
            // 1.5*k*before/ramp stays at 0.6 or less, so u plus its shift keeps a slope of at
            // least 0.4 and never folds back. With Stretch=2 and before=300 the ramp is 750.
            double rampBefore = Math.Max(ramp, 1.5 * k * before / 0.6);
            double rampAfter = Math.Max(ramp, 1.5 * k * after / 0.6);

            if (u >= f.P0 && u <= f.P1)
                return 0.0;

            if (u < f.P0)
            {
                // Between U0 and P0 the shift grows linearly and reaches -k*before at U0, which is
                // where the ramp below starts, so the two pieces meet.
                if (u >= f.U0)
                    return -k * (f.P0 - u);
                if (u >= f.U0 - rampBefore)
                    return -k * before * Smooth((u - (f.U0 - rampBefore)) / rampBefore);
                return 0.0;
            }

            // Mirror of the lower side: a positive shift past P1, then a ramp beyond U1.
            if (u <= f.U1)
                return k * (u - f.P1);
            if (u <= f.U1 + rampAfter)
                return k * after * Smooth((f.U1 + rampAfter - u) / rampAfter);
            return 0.0;
        }

        /// <summary>
        /// Warp rounded to a PointF, for points that are not on cached edge samples, such as switch
        /// positions and legs.
        /// </summary>
        public PointF W(double x, double y)
        {
            var (wx, wy) = Warp(x, y);
            return new PointF((float)wx, (float)wy);
        }

        /// <summary>
        /// Exposes each field's name, centre, half-width and along-axis extent, but not its axis or
        /// held interval.
        /// </summary>
        public IEnumerable<(string, double, double, double, double, double)> FieldsInfo
        {
            get { return _fields.Select(f => (f.Name, f.Cx, f.Cy, f.V0, f.U0, f.U1)); }
        }

        /// <summary>
        /// Builds station fields from named platform points and platform ranges, fitting each
        /// group's main direction by its principal axis, then adds fields for compact switch
        /// clusters outside those stations.
        /// </summary>
        private void MakeFields()
        {
            // Campos de las estaciones: andenes y tramos de andén agrupados por nombre
            var pts = new Dictionary<string, List<(double, double)>>(StringComparer.Ordinal);

            for (int e = 0; e < G.Edges.Length; e++)
            {
                // Each named platform point on an edge counts once; blank names are skipped.
                foreach (var (off, name) in G.Edges[e].Platforms)
                {
                    if (string.IsNullOrWhiteSpace(name))
                        continue;

                    if (!pts.TryGetValue(name, out var l))
                        pts[name] = l = new List<(double, double)>();

                    l.Add(G.PointAt(e, off));
                }
            }

            // Platform ranges add a point every 10 units along their length, so long platforms
            // weigh more in the fit than single points; ranges with a null name are skipped.
            foreach (var (name, e, a, bOff) in PlatformRanges())
            {
                if (name == null)
                    continue;

                if (!pts.TryGetValue(name, out var l))
                    pts[name] = l = new List<(double, double)>();

                for (double o = a; o <= bOff; o += 10.0)
                    l.Add(G.PointAt(e, o));
            }

            foreach (var kv in pts)
            {
                var v = kv.Value;
                // A single point has no direction, so a field needs at least two points.
                if (v.Count < 2)
                    continue;

                double cx = v.Average(q => q.Item1);
                double cy = v.Average(q => q.Item2);
                double sxx = 0.0, syy = 0.0, sxy = 0.0;

                foreach (var (x, y) in v)
                {
                    sxx += (x - cx) * (x - cx);
                    syy += (y - cy) * (y - cy);
                    sxy += (x - cx) * (y - cy);
                }

                // Angle of the principal axis from the covariance terms; for points spread along x
                // only, sxy is 0 and sxx exceeds syy, giving angle 0 and axis (1,0).
                double ang = 0.5 * Math.Atan2(2.0 * sxy, sxx - syy);
                double ax = Math.Cos(ang);
                double ay = Math.Sin(ang);
                double uMin = double.MaxValue;
                double uMax = double.MinValue;
                double vMax = 0.0;

                foreach (var (x, y) in v)
                {
                    double u = (x - cx) * ax + (y - cy) * ay;
                    double w = -(x - cx) * ay + (y - cy) * ax;
                    uMin = Math.Min(uMin, u);
                    uMax = Math.Max(uMax, u);
                    vMax = Math.Max(vMax, Math.Abs(w));
                }

                // The field reaches 120 units past the outermost points along the axis, and its
                // band is at least 14 wide on either side, or 10 more than the farthest point. P0
                // and P1 both sit at the middle, so Along stretches away from the centre.
                _fields.Add(new Field
                {
                    Name = kv.Key,
                    Cx = cx,
                    Cy = cy,
                    Ax = ax,
                    Ay = ay,
                    U0 = uMin - 120.0,
                    U1 = uMax + 120.0,
                    V0 = Math.Max(14.0, vMax + 10.0),
                    P0 = (uMin + uMax) / 2.0,
                    P1 = (uMin + uMax) / 2.0
                });
            }

            // Campos de agujas: grupos de agujas visibles fuera de las estaciones
            int nst = _fields.Count;

            // Tests only the station fields added above, with 60 units trimmed off each end and 2
            // off the band, so switches near a station's edges still count as outside.
            bool InStation(double x, double y)
            {
                for (int i = 0; i < nst; i++)
                {
                    var f = _fields[i];
                    double dx = x - f.Cx;
                    double dy = y - f.Cy;
                    double u = dx * f.Ax + dy * f.Ay;
                    double w = -dx * f.Ay + dy * f.Ax;
                    if (u >= f.U0 + 60.0 && u <= f.U1 - 60.0 && Math.Abs(w) <= f.V0 - 2.0)
                        return true;
                }
                return false;
            }

            // Hidden switches are ignored here; the rest are projected into world coordinates.
            var sws = Geo.Switches
                .Where(w => !w.Hidden)
                .Select(w => G.Proj(w.Lat, w.Lon))
                .Where(q => !InStation(q.Item1, q.Item2))
                .ToList();

            // Union-find over the switches: grp holds each switch's parent, and Root halves the
            // path as it climbs.
            var grp = new int[sws.Count];
            for (int i = 0; i < grp.Length; i++)
                grp[i] = i;

            int Root(int i)
            {
                while (grp[i] != i)
                {
                    grp[i] = grp[grp[i]];
                    i = grp[i];
                }
                return i;
            }

            for (int i = 0; i < sws.Count; i++)
            {
                for (int j = i + 1; j < sws.Count; j++)
                {
                    double dx = sws[i].Item1 - sws[j].Item1;
                    double dy = sws[i].Item2 - sws[j].Item2;
                    // Switches closer than 130 units (130 squared is 16900) are joined; chains
                    // link up, so a cluster can be much longer than 130.
                    if (dx * dx + dy * dy < 16900.0)
                        grp[Root(i)] = Root(j);
                }
            }

            // Only clusters of three or more switches make a field.
            foreach (var group in Enumerable.Range(0, sws.Count).GroupBy(Root).Where(g2 => g2.Count() >= 3))
            {
                var sp = group.Select(i => sws[i]).ToList();
                double minX = sp.Min(q => q.Item1) - 150.0;
                double maxX = sp.Max(q => q.Item1) + 150.0;
                double minY = sp.Min(q => q.Item2) - 150.0;
                double maxY = sp.Max(q => q.Item2) + 150.0;

                var track = new List<(double, double)>();

                // Samples all track every 10 units inside the cluster's box padded by 150, keeping
                // points within 150 units of some switch.
                for (int e = 0; e < G.Edges.Length; e++)
                {
                    var ed = G.Edges[e];
                    for (double o = 0.0; o <= ed.Len; o += 10.0)
                    {
                        var (x, y) = G.PointAt(e, o);
                        if (x < minX || x > maxX || y < minY || y > maxY)
                            continue;
                        if (sp.Any(q => (q.Item1 - x) * (q.Item1 - x) + (q.Item2 - y) * (q.Item2 - y) < 22500.0))
                            track.Add((x, y));
                    }
                }

                // Fewer than four track samples are too few for a direction fit.
                if (track.Count < 4)
                    continue;

                double cx = track.Average(q => q.Item1);
                double cy = track.Average(q => q.Item2);
                double sxx = 0.0, syy = 0.0, sxy = 0.0;

                foreach (var (x, y) in track)
                {
                    sxx += (x - cx) * (x - cx);
                    syy += (y - cy) * (y - cy);
                    sxy += (x - cx) * (y - cy);
                }

                double ang = 0.5 * Math.Atan2(2.0 * sxy, sxx - syy);
                double ax = Math.Cos(ang);
                double ay = Math.Sin(ang);
                double uMin = double.MaxValue;
                double uMax = double.MinValue;
                double vMax = 0.0;

                // The along-axis extent comes from the switches themselves, while the width comes
                // from track samples within 40 units of that extent.
                foreach (var (x, y) in sp)
                {
                    double u = (x - cx) * ax + (y - cy) * ay;
                    uMin = Math.Min(uMin, u);
                    uMax = Math.Max(uMax, u);
                }

                foreach (var (x, y) in track)
                {
                    double u = (x - cx) * ax + (y - cy) * ay;
                    double w = -(x - cx) * ay + (y - cy) * ax;
                    if (u >= uMin - 40.0 && u <= uMax + 40.0)
                        vMax = Math.Max(vMax, Math.Abs(w));
                }

                // A cluster whose track spreads more than 70 units to either side of the axis gets
                // no field; a narrower one gets a band 6 wider than its track, at least 10, padded
                // 60 along the axis.
                if (vMax <= 70.0)
                {
                    _fields.Add(new Field
                    {
                        Name = "agujas",
                        Cx = cx,
                        Cy = cy,
                        Ax = ax,
                        Ay = ay,
                        U0 = uMin - 60.0,
                        U1 = uMax + 60.0,
                        V0 = Math.Max(10.0, vMax + 6.0),
                        P0 = (uMin + uMax) / 2.0,
                        P1 = (uMin + uMax) / 2.0
                    });
                }
            }
        }

        /// <summary>
        /// Splits each edge's platform marks into platform ranges (name, edge, start, end), cached
        /// in _pr.
        /// </summary>
        private List<(string, int, double, double)> PlatformRanges()
        {
            if (_pr != null)
                return _pr;

            _pr = new List<(string, int, double, double)>();

            for (int e = 0; e < G.Edges.Length; e++)
            {
                var ed = G.Edges[e];
                if (ed.PlatformMarks.Count == 0)
                    continue;

                // Marks are taken in offset order; each unused mark pairs with the first later
                // mark whose Item2 equals its Item3 or whose Item3 equals its Item2. Marks at 20
                // (7, 9) and 80 (9, 7) give the range 20 to 80, and both marks are then consumed.
                var marks = ed.PlatformMarks.OrderBy(m => m.Item1).ToList();
                var used = new HashSet<int>();

                for (int i = 0; i < marks.Count; i++)
                {
                    if (used.Contains(i))
                        continue;

                    int j = marks.FindIndex(i + 1, m => m.Item2 == marks[i].Item3 || m.Item3 == marks[i].Item2);
                    double a, bOff;

                    if (j > i)
                    {
                        a = marks[i].Item1;
                        bOff = marks[j].Item1;
                        used.Add(i);
                        used.Add(j);
                    }
                    else if (marks[i].Item4)
                    {
                        // An unpaired mark with Item4 set runs to the edge end; any other unpaired
                        // mark gives a range from the edge start up to the mark.
                        a = marks[i].Item1;
                        bOff = ed.Len;
                    }
                    else
                    {
                        a = 0.0;
                        bOff = marks[i].Item1;
                    }

                    double mid = (a + bOff) / 2.0;
                    // Name of the edge platform point nearest the range middle; null when the edge
                    // has none.
                    string st = ed.Platforms
                        .OrderBy(p => Math.Abs(p.Item1 - mid))
                        .Select(p => p.Item2)
                        .FirstOrDefault();

                    // Ranges shorter than 5 units are dropped.
                    if (bOff - a >= 5.0)
                        _pr.Add((st, e, a, bOff));
                }
            }

            return _pr;
        }

        /// <summary>
        /// Resamples every edge that has at least two vertices so its samples lie at most about 8
        /// units apart, warps each sample, then smooths the result.
        /// </summary>
        private void WarpEdges()
        {
            int n = G.Edges.Length;
            _wx = new float[n][];
            _wy = new float[n][];
            _woff = new double[n][];

            for (int e = 0; e < n; e++)
            {
                var ed = G.Edges[e];
                if (ed.X.Length < 2)
                    continue;

                var offs = new List<double>();
                for (int i = 0; i < ed.X.Length; i++)
                {
                    if (i > 0)
                    {
                        double c0 = ed.Cum[i - 1];
                        double c1 = ed.Cum[i];
                        // Adds k evenly spaced interior samples, k being the segment length
                        // divided by 8 and rounded down: a 20-unit segment gains samples at one
                        // third and two thirds, and a segment under 8 units gains none.
                        int k = (int)((c1 - c0) / 8.0);
                        for (int s = 1; s <= k; s++)
                            offs.Add(c0 + (c1 - c0) * s / (k + 1));
                    }
                    // Vertices stay in the sample set, so the offsets rise through every original
                    // Cum value.
                    offs.Add(ed.Cum[i]);
                }

                _woff[e] = offs.ToArray();
                _wx[e] = new float[offs.Count];
                _wy[e] = new float[offs.Count];

                for (int j = 0; j < offs.Count; j++)
                {
                    var (x, y) = G.PointAt(e, offs[j]);
                    var (wx, wy) = Warp(x, y);
                    _wx[e][j] = (float)wx;
                    _wy[e][j] = (float)wy;
                }

                // Must follow the warp of all samples on the edge, because SmoothEdge reads the
                // whole array.
                SmoothEdge(e);
            }
        }

        /// <summary>
        /// Relaxes the warped polyline of one edge while holding its ends, so edges still meet
        /// where they share nodes.
        /// </summary>
        private void SmoothEdge(int e)
        {
            float[] xs = _wx[e];
            float[] ys = _wy[e];
            double[] offs = _woff[e];
            int n = xs.Length;
            // Fewer than five samples are left as they are.
            if (n < 5)
                return;

            double len = offs[n - 1];
            var weight = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Weight is 0 within 10 units of either end and rises linearly to 1 at 40 units,
                // so smoothing fades in away from the ends; an edge 20 units long or less gets
                // weight 0 everywhere and returns below.
                double d = Math.Min(offs[i] - offs[0], len - offs[i]);
                weight[i] = (float)Math.Max(0.0, Math.Min(1.0, (d - SmoothKeep) / SmoothRamp));
            }

            if (weight.All(v => v == 0f))
                return;

            // The copies are needed because the buffer swap below turns the arrays held in _wx and
            // _wy into scratch space after the first pass.
            var origX = (float[])xs.Clone();
            var origY = (float[])ys.Clone();
            var nx = new float[n];
            var ny = new float[n];

            for (int pass = 0; pass < SmoothPasses; pass++)
            {
                nx[0] = xs[0];
                ny[0] = ys[0];
                nx[n - 1] = xs[n - 1];
                ny[n - 1] = ys[n - 1];

                for (int i = 1; i < n - 1; i++)
                {
                    // Each interior sample moves halfway toward the point on the chord between its
                    // neighbours at its own offset: with dp=2 and dn=6, wp is 0.75 and wn is 0.25.
                    // The 0.01 floor avoids dividing by zero where offsets repeat.
                    double dp = Math.Max(0.01, offs[i] - offs[i - 1]);
                    double dn = Math.Max(0.01, offs[i + 1] - offs[i]);
                    double wp = dn / (dp + dn);
                    double wn = dp / (dp + dn);
                    nx[i] = (float)(0.5 * xs[i] + 0.5 * (wp * xs[i - 1] + wn * xs[i + 1]));
                    ny[i] = (float)(0.5 * ys[i] + 0.5 * (wp * ys[i - 1] + wn * ys[i + 1]));
                }

                // Swaps buffers; after 16 passes xs is again the array held in _wx[e], which the
                // final blend reads and overwrites index by index.
                var tx = nx;
                nx = xs;
                xs = tx;
                var ty = ny;
                ny = ys;
                ys = ty;
            }

            // Blends smoothed and warped positions by weight, so points near the ends keep their
            // unsmoothed warp.
            for (int i = 0; i < n; i++)
            {
                _wx[e][i] = origX[i] + (xs[i] - origX[i]) * weight[i];
                _wy[e][i] = origY[i] + (ys[i] - origY[i]) * weight[i];
            }
        }

        /// <summary>
        /// Warped position at a raw offset along an edge: interpolates between cached samples,
        /// clamps to the edge ends, and warps directly when there are no samples (before WarpEdges,
        /// or for an edge with fewer than two vertices).
        /// </summary>
        public PointF At(int e, double off)
        {
            double[] cm = _woff?[e];

            if (cm == null)
            {
                var (s, y) = G.PointAt(e, off);
                return W(s, y);
            }

            if (off <= cm[0])
                return new PointF(_wx[e][0], _wy[e][0]);

            if (off >= cm[cm.Length - 1])
                return new PointF(_wx[e][_wx[e].Length - 1], _wy[e][_wy[e].Length - 1]);

            // búsqueda binaria
            int lo = 0;
            int hi = cm.Length - 1;

            // Narrows the search until cm[lo] <= off < cm[hi] with hi = lo+1.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (cm[mid] <= off) lo = mid; else hi = mid;
            }

            // The 1e-9 floor guards against two samples at the same offset.
            double f = (off - cm[lo]) / Math.Max(1e-9, cm[hi] - cm[lo]);

            return new PointF(
                (float)(_wx[e][lo] + (_wx[e][hi] - _wx[e][lo]) * f),
                (float)(_wy[e][lo] + (_wy[e][hi] - _wy[e][lo]) * f));
        }

        /// <summary>
        /// Creates a board in the required order: signal lookup first, then fields, then warped
        /// edges, then everything placed on them. numberOf, when given, maps a switch node to its
        /// station and number.
        /// </summary>
        public static RouteBoard Build(RouteGraph g, RoomMapGeo geo, Func<int, (string, int)?> numberOf = null)
        {
            // Signal entries per edge, which Finish reads as (offset, direction, object key).
            var b = new RouteBoard
            {
                G = g,
                Geo = geo,
                Sbe = SchematicCircuits.SignalsByEdge(g, geo)
            };

            // Campos de deformación
            b.MakeFields();
            // Cada traza se desliza con su campo
            b.WarpEdges();
            Finish(b, g, geo, numberOf);
            return b;
        }

        /// <summary>
        /// Fills the bounds and every placed item from the warped edges; WarpEdges and Sbe must
        /// already be in place.
        /// </summary>
        private static void Finish(RouteBoard b, RouteGraph g, RoomMapGeo geo, Func<int, (string, int)?> numberOf)
        {
            // ---- Límites + circuitos de vía ----------------------------------
            float mnX = float.MaxValue, mnY = float.MaxValue, mxX = float.MinValue, mxY = float.MinValue;

            // Bounds span the warped samples only; edges without samples do not count.
            for (int e = 0; e < g.Edges.Length; e++)
            {
                if (b._wx[e] == null)
                    continue;

                for (int i = 0; i < b._wx[e].Length; i++)
                {
                    mnX = Math.Min(mnX, b._wx[e][i]);
                    mxX = Math.Max(mxX, b._wx[e][i]);
                    mnY = Math.Min(mnY, b._wy[e][i]);
                    mxY = Math.Max(mxY, b._wy[e][i]);
                }
            }

            b.Bounds = RectangleF.FromLTRB(mnX, mnY, mxX, mxY);

            for (int e = 0; e < g.Edges.Length; e++)
            {
                var E = g.Edges[e];

                // Edges with fewer than two vertices or shorter than 0.3 get no circuits and no
                // buffer stops.
                if (E.X.Length >= 2 && !(E.Len < 0.3)) // isla: sin pieza de vía
                {
                    var cs = new List<double> { 0.0, E.Len };

                    // Signal offsets within 1 unit of either end do not cut the edge.
                    if (b.Sbe.TryGetValue(e, out var ls))
                        cs.AddRange(ls.Select(q => q.Item1).Where(o => o > 1.0 && o < E.Len - 1.0));

                    cs.Sort();

                    // Gaps of 0.5 or less are dropped. Len 100 with signals at 0.5, 40, 40.2 and
                    // 99.5 gives cuts 0, 40, 40.2 and 100, and the circuits (0,40) and (40.2,100).
                    for (int i = 1; i < cs.Count; i++)
                        if (cs[i] - cs[i - 1] > 0.5)
                            b.Circuits.Add((e, cs[i - 1], cs[i]));

                    // A negative A or B marks an open end, which gets a buffer stop at the warped
                    // end point.
                    if (E.A < 0)
                        b.Buffers.Add(b.At(e, 0.0));

                    if (E.B < 0)
                        b.Buffers.Add(b.At(e, E.Len));
                }
            }

            // ---- Agujas -------------------------------------------------------
            foreach (var w in geo.Switches)
            {
                // Unlike MakeFields, this places every switch, hidden ones too; positions go
                // through W directly, not through the smoothed edge samples.
                var (s, y) = g.Proj(w.Lat, w.Lon);

                var sw = new Sw
                {
                    S = w,
                    Node = w.Node,
                    Order = w.Order,
                    At = b.W(s, y)
                };

                // A leg is built only when its branch has two or more points; otherwise Legs[k]
                // stays null.
                for (int k = 0; k < 2; k++)
                {
                    if (w.Branch[k] != null && w.Branch[k].Count >= 2)
                    {
                        sw.Legs[k] = w.Branch[k].Select(q =>
                        {
                            var (hs, hz) = g.Proj(q.Item1, q.Item2);
                            return b.W(hs, hz);
                        }).ToArray();
                    }
                }

                (string, int)? num = numberOf?.Invoke(w.Node);

                // Station and Number keep their defaults when numberOf is absent or returns null.
                if (num.HasValue)
                {
                    sw.Station = num.Value.Item1;
                    sw.Number = num.Value.Item2;
                }

                b.Switches.Add(sw);
            }

            // ---- Tijeras ------------------------------------------------------
            foreach (var sl in geo.ScissorList)
            {
                // Each scissor member is matched to the first built switch with the same node; the
                // scissor is kept only when every member is found, and its nodes then go into
                // ScissorNodes.
                var sw = sl.S.Select(s => b.Switches.FirstOrDefault(q => q.Node == s.Node)).ToArray();

                if (!sw.Any(w => w == null))
                {
                    b.Scissors.Add(new Tij
                    {
                        S = sw,
                        StraightK = sl.StraightK.ToArray(),
                        Edges = sl.Edges.ToArray()
                    });

                    foreach (var a in sw)
                        b.ScissorNodes.Add(a.Node);
                }
            }

            // ---- Señales ------------------------------------------------------
            foreach (var sg in geo.Signals)
            {
                // Signals with no edge, or with no entry for their edge, are skipped.
                if (sg.Edge < 0 || !b.Sbe.TryGetValue(sg.Edge, out var lst))
                    continue;

                int dir = 0;

                // Direction comes from the entry with the same object key at the same offset
                // (within 0.01), otherwise from the first entry with that key; with neither, dir
                // stays 0 and the signal is skipped.
                foreach (var (x, d, o) in lst)
                {
                    if (o == sg.Obj && Math.Abs(x - sg.Off) < 0.01)
                    {
                        dir = d;
                        break;
                    }
                }

                if (dir == 0)
                {
                    foreach (var (x, d, o) in lst)
                    {
                        if (o == sg.Obj)
                        {
                            dir = d;
                            break;
                        }
                    }
                }

                if (dir == 0)
                    continue;

                var ed = g.Edges[sg.Edge];
                var (p0x, p0y) = g.PointAt(sg.Edge, sg.Off);
                var (q0x, q0y) = g.PointAt(sg.Edge, Math.Max(0.0, sg.Off - 3.0));
                // Raw tangent over 3 units on either side, clamped to the edge, turned by dir to
                // face the direction of travel.
                var (q1x, q1y) = g.PointAt(sg.Edge, Math.Min(ed.Len, sg.Off + 3.0));

                double tdx = (q1x - q0x) * dir;
                double tdy = (q1y - q0y) * dir;
                double tk = Math.Sqrt(tdx * tdx + tdy * tdy);

                if (tk < 1e-6)
                    continue;

                tdx /= tk;
                tdy /= tk;

                // lado de la señal respecto al sentido de la marcha
                var (sv, sy) = g.Proj(sg.Lat, sg.Lon);
                // Cross product of the tangent with the vector to the signal's own position: a
                // positive value puts the signal on the side of the perpendicular (-tdy, tdx).
                // Values within 0.4 of zero default to side 1.
                double cross = tdx * (sy - p0y) - tdy * (sv - p0x);
                int side = Math.Abs(cross) > 0.4 ? Math.Sign(cross) : 1;

                var at = b.At(sg.Edge, sg.Off);
                var a0 = b.At(sg.Edge, Math.Max(0.0, sg.Off - 3.0));
                var a1 = b.At(sg.Edge, Math.Min(ed.Len, sg.Off + 3.0));

                // The same tangent measured on the warped track, falling back to the raw one if
                // the warped points coincide.
                double adx = (a1.X - a0.X) * dir;
                double ady = (a1.Y - a0.Y) * dir;
                double an = Math.Sqrt(adx * adx + ady * ady);

                if (an < 1e-6)
                {
                    adx = tdx;
                    ady = tdy;
                }
                else
                {
                    adx /= an;
                    ady /= an;
                }

                float fx = (float)adx;
                float fy = (float)ady;
                var sgo = sg;

                // SideV's setter stores the default side vector; SideFn runs on the first read
                // and, when the signal has a post position, may replace it.
                b.Signals.Add(new Sg
                {
                    S = sg,
                    At = at,
                    Dir = new PointF(fx, fy),
                    SideV = new PointF(-fy * side, fx * side),
                    SideFn = () =>
                    {
                        // A NaN post latitude means no post; returning null leaves the default
                        // side vector in use.
                        if (double.IsNaN(sgo.PostLat))
                            return null;

                        var (poLat, poLon) = g.Proj(sgo.PostLat, sgo.PostLon);
                        // The post side is judged with the raw tangent, but the result is a
                        // perpendicular of the warped direction; the post counts only when its
                        // cross product exceeds 0.3 and it lies within 25 units, otherwise the
                        // side is 1.
                        double pcross = tdx * (poLon - p0y) - tdy * (poLat - p0x);
                        double dist = Math.Sqrt((poLat - p0x) * (poLat - p0x) + (poLon - p0y) * (poLon - p0y));
                        int pside = Math.Abs(pcross) > 0.3 && dist < 25.0 ? Math.Sign(pcross) : 1;

                        return new PointF(-fy * pside, fx * pside);
                    }
                });
            }

            // ---- Pasos a nivel ------------------------------------------------
            if (geo.LevelCrossings != null)
            {
                foreach (var cr in geo.LevelCrossings)
                {
                    // Crossings on edges without warped samples are skipped.
                    if (cr.Edge >= 0 && b._wx[cr.Edge] != null)
                    {
                        var ed = g.Edges[cr.Edge];
                        var q0 = b.At(cr.Edge, Math.Max(0.0, cr.Off - 3.0));
                        var q1 = b.At(cr.Edge, Math.Min(ed.Len, cr.Off + 3.0));
                        double dx = q1.X - q0.X;
                        double dy = q1.Y - q0.Y;
                        double n = Math.Sqrt(dx * dx + dy * dy);

                        // Coinciding points give the horizontal direction (1,0).
                        if (n < 1e-6)
                        {
                            dx = 1.0;
                            dy = 0.0;
                        }
                        else
                        {
                            dx /= n;
                            dy /= n;
                        }

                        cr.PkText(b.G);
                        b.LevelXs.Add(new Pn { Cr = cr, At = b.At(cr.Edge, cr.Off), Dir = new PointF((float)dx, (float)dy) });
                    }
                }
            }

            // ---- Andenes: las marcas de la arista parten tramos; cada tramo toma el
            //      nombre de la plataforma más cercana a su centro.
            for (int e = 0; e < g.Edges.Length; e++)
            {
                var ed = g.Edges[e];

                if (ed.Platforms.Count == 0 && ed.PlatformMarks.Count == 0)
                    continue;

                // Marks are paired exactly as in PlatformRanges; an edge with platform points but
                // no marks gets no cuts, and so no platform.
                var marks = ed.PlatformMarks.OrderBy(m => m.Item1).ToList();
                var cuts = new List<(double, double, uint)>();
                var used = new HashSet<int>();

                for (int i = 0; i < marks.Count; i++)
                {
                    if (used.Contains(i))
                        continue;

                    int j = marks.FindIndex(i + 1, m => m.Item2 == marks[i].Item3 || m.Item3 == marks[i].Item2);

                    if (j > i)
                    {
                        cuts.Add((marks[i].Item1, marks[j].Item1, marks[i].Item2));
                        used.Add(i);
                        used.Add(j);
                    }
                    else if (marks[i].Item4)
                    {
                        cuts.Add((marks[i].Item1, ed.Len, marks[i].Item2));
                    }
                    else
                    {
                        cuts.Add((0.0, marks[i].Item1, marks[i].Item2));
                    }
                }

                foreach (var (a, bOff, _) in cuts)
                {
                    // Cuts under 5 units are dropped, matching PlatformRanges.
                    if (bOff - a < 5.0)
                        continue;

                    double mid = (a + bOff) / 2.0;

                    string st = ed.Platforms
                        .OrderBy(p => Math.Abs(p.Item1 - mid))
                        .Select(p => p.Item2)
                        .FirstOrDefault();

                    // The label comes from the nearest named platform entry, reduced by TrackNo to
                    // its track number; it stays null when there is no entry or no match.
                    string lab = ed.PlatformNames
                        .OrderBy(p => Math.Abs(p.Item1 - mid))
                        .Select(p => p.Item3)
                        .FirstOrDefault();

                    var m = lab != null ? TrackNo.Match(lab) : Match.Empty;

                    b.Platforms.Add(new Plat
                    {
                        E = e,
                        A = a,
                        B = bOff,
                        Station = st,
                        Label = m.Success ? m.Groups[1].Value : null,
                        Side = b.FreeSide(e, mid)
                    });
                }
            }

            // Estaciones: rectángulo que abarca todos sus andenes
            foreach (var gr in b.Platforms.Where(p => !string.IsNullOrWhiteSpace(p.Station)).GroupBy(p => p.Station))
            {
                // Station names group case-sensitively here, and platforms with blank names form
                // no station.
                var ps = new List<PointF>();

                foreach (var p in gr)
                {
                    var piece = b.Piece(p.E, p.A, p.B);
                    if (piece != null)
                        ps.AddRange(piece);
                }

                // Platforms on edges without warped samples add no points; a station left with
                // none is not listed.
                if (ps.Count != 0)
                {
                    var r = RectangleF.FromLTRB(
                        ps.Min(q => q.X),
                        ps.Min(q => q.Y),
                        ps.Max(q => q.X),
                        ps.Max(q => q.Y));

                    b.Stations.Add((gr.Key, new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f), r));
                }
            }

            // ---- Otras agrupaciones (apartaderos con nombre) ------------------
            try
            {
                // Names already used by stations, compared case-insensitively, including those
                // from Schematic.Stations; an exception from that call only leaves those names
                // out.
                var conNum = new HashSet<string>(b.Stations.Select(s => s.Item1), StringComparer.OrdinalIgnoreCase);

                try
                {
                    foreach (var pt in Schematic.Stations(b.G))
                        conNum.Add(pt.Item1);
                }
                catch
                {
                }

                var pts = new Dictionary<string, List<PointF>>(StringComparer.OrdinalIgnoreCase);

                for (int e = 0; e < b.G.Edges.Length; e++)
                {
                    foreach (var (off, nm) in b.G.Edges[e].Sidings)
                    {
                        // FreightName maps a siding name to a group name, given the station names;
                        // a null result drops the siding.
                        string nm2 = MainMenuForm.FreightName(nm, conNum);
                        if (nm2 == null)
                            continue;

                        if (!pts.TryGetValue(nm2, out var l))
                            pts[nm2] = l = new List<PointF>();

                        l.Add(b.At(e, off));
                    }
                }

                // An exception anywhere in this step is discarded, leaving Freight with the groups
                // added before it.
                foreach (var kv in pts)
                {
                    var v = kv.Value;

                    var r = RectangleF.FromLTRB(
                        v.Min(q => q.X),
                        v.Min(q => q.Y),
                        v.Max(q => q.X),
                        v.Max(q => q.Y));

                    var mid = new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);
                    // Each group is labelled at its member point nearest the centre of its
                    // bounding box, so the label sits on the track.
                    b.Freight.Add((kv.Key, v.OrderBy(q => (q.X - mid.X) * (q.X - mid.X) + (q.Y - mid.Y) * (q.Y - mid.Y)).First()));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Platform side for an edge offset, worked out on raw geometry.
        /// </summary>
        private int FreeSide(int e, double off)
        {
            return PlatformSide(G, e, off);
        }

        /// <summary>
        /// Returns 1 or -1: the side of the perpendicular (-dy, dx) with more room to other tracks
        /// near the given offset. A degenerate tangent and ties both give 1.
        /// </summary>
        public static int PlatformSide(RouteGraph G, int e, double off)
        {
            var (ax, ay) = G.PointAt(e, Math.Max(0.0, off - 2.0));
            var (bx, by) = G.PointAt(e, Math.Min(G.Edges[e].Len, off + 2.0));

            double dx = bx - ax;
            double dy = by - ay;
            double n = Math.Sqrt(dx * dx + dy * dy);

            if (n < 1e-6)
                return 1;

            dx = dx / n;
            dy = dy / n;

            var (px, py) = G.PointAt(e, off);

            // Lado con más hueco respecto a las demás vías
            double Near(int s)
            {
                // Distances are capped at 99, so a side with no other track within reach reads 99.
                double dmin = 99.0;

                // Probes at 2.5, 4.25 and 6.0 units out on side s.
                for (double k = 2.5; k <= 6.0; k += 1.75)
                {
                    double x = px - dy * s * k;
                    double y = py + dx * s * k;

                    for (int j = 0; j < G.Edges.Length; j++)
                    {
                        if (j == e)
                            continue;

                        var o = G.Edges[j];

                        for (int i = 1; i < o.X.Length; i++)
                        {
                            double sax = o.X[i - 1], say = o.Y[i - 1];
                            double sbx = o.X[i], sby = o.Y[i];

                            // A box test skips segments more than 8 units away on either axis
                            // before the exact distance is computed.
                            if (Math.Min(sax, sbx) > x + 8.0
                                || Math.Max(sax, sbx) < x - 8.0
                                || Math.Min(say, sby) > y + 8.0
                                || Math.Max(say, sby) < y - 8.0)
                                continue;

                            double rx = sbx - sax;
                            double ry = sby - say;
                            double t2 = rx * rx + ry * ry;
                            // Closest point on the segment, with t clamped to its ends; a
                            // zero-length segment uses its start.
                            double t = t2 < 1e-9
                                ? 0.0
                                : Math.Max(0.0, Math.Min(1.0, ((x - sax) * rx + (y - say) * ry) / t2));
                            double ex = sax + rx * t - x;
                            double ey = say + ry * t - y;
                            double d = Math.Sqrt(ex * ex + ey * ey);
                            if (d < dmin)
                                dmin = d;
                        }
                    }
                }

                return dmin;
            }

            // The side whose nearest other track is farther away wins.
            return Near(1) >= Near(-1) ? 1 : -1;
        }

        /// <summary>
        /// Warped polyline of an edge between two raw offsets given in either order and clamped to
        /// the edge: interpolated start, every stored sample strictly between, interpolated end.
        /// Returns null for an edge without samples or a span under 0.05.
        /// </summary>
        public PointF[] Piece(int e, double a, double b)
        {
            var ed = G.Edges[e];
            if (ed.X.Length < 2 || _woff?[e] == null)
                return null;

            if (a > b)
            {
                double t = b;
                b = a;
                a = t;
            }

            a = Math.Max(0.0, a);
            b = Math.Min(ed.Len, b);

            if (b - a < 0.05)
                return null;

            var pts = new List<PointF> { At(e, a) };
            double[] offs = _woff[e];

            for (int i = 0; i < offs.Length; i++)
                if (offs[i] > a && offs[i] < b)
                    pts.Add(new PointF(_wx[e][i], _wy[e][i]));

            pts.Add(At(e, b));
            return pts.ToArray();
        }

        /// <summary>
        /// Finds an edge and offset near a lat/lon by forwarding to G.Nearest with a fixed 8.0
        /// argument; the warp plays no part.
        /// </summary>
        public bool Locate(double lat, double lon, out int e, out double off)
        {
            return G.Nearest(lat, lon, 8.0, out e, out off, out _);
        }

        /// <summary>
        /// A placed switch: At is its warped position and Legs holds its two warped branches.
        /// </summary>
        public sealed class Sw
        {
            public RouteGraph.SwitchGeo S;
            public int Node;
            public int Order;
            public PointF At;
            public int Number;
            public string Station;
            public string Label;
            /// <summary>
            /// One entry for each of branch indexes 0 and 1; an entry stays null when its branch
            /// has fewer than two points.
            /// </summary>
            public PointF[][] Legs = new PointF[2][];
            public float X, Y;   // en pantalla, del último dibujo
        }

        /// <summary>
        /// A placed signal with its warped position and unit direction of travel.
        /// </summary>
        public sealed class Sg
        {
            public RoomMapGeo.Sig S;
            public PointF At;
            public PointF Dir;
            public float X, Y;   // foco en pantalla, del último dibujo
            public PointF P => new PointF(X, Y);
            /// <summary>
            /// Set by Finish to compute the side vector from the signal post.
            /// </summary>
            internal Func<PointF?> SideFn;
            private PointF? _sv;
            private PointF _def;

            /// <summary>
            /// The first read runs SideFn and keeps a non-null result; a null result is not kept,
            /// so SideFn runs again on each read and _def is returned.
            /// </summary>
            public PointF SideV
            {
                get
                {
                    if (!_sv.HasValue && SideFn != null)
                        _sv = SideFn();
                    return _sv ?? _def;
                }
                set { _def = value; }
            }
        }

        /// <summary>
        /// A platform span on edge E from raw offset A to B, with A below B; Side is 1 or -1 from
        /// PlatformSide.
        /// </summary>
        public sealed class Plat
        {
            public int E;
            public double A;
            public double B;
            public int Side;
            public string Label;
            public string Station;
        }

        /// <summary>
        /// A scissor crossing: its switches, with StraightK and Edges copied from the geometry in
        /// the same order.
        /// </summary>
        public sealed class Tij
        {
            /// <summary>
            /// Not set by Finish.
            /// </summary>
            public string Name;
            public Sw[] S = new Sw[4];
            public int[] StraightK = new int[4];
            public int[] Edges = new int[4];
        }

        /// <summary>
        /// A level crossing at its warped position, with a unit direction along the track.
        /// </summary>
        public sealed class Pn
        {
            public PasosNivel.Cr Cr;
            public PointF At;
            public PointF Dir;
        }

        /// Una zona = cinta alrededor de una alineación (eje local u, lateral v)
        private sealed class Field
        {
            /// <summary>
            /// Centre of the group's points in world coordinates.
            /// </summary>
            public double Cx;
            public double Cy;
            /// <summary>
            /// Unit axis of the field; the lateral axis is (-Ay, Ax).
            /// </summary>
            public double Ax;
            public double Ay;
            /// <summary>
            /// Extent along the axis, relative to the centre, where wu is 1.
            /// </summary>
            public double U0;
            public double U1;
            /// <summary>
            /// Half-width of the band that is multiplied by Spread.
            /// </summary>
            public double V0;
            /// <summary>
            /// Interval along the axis that Along holds in place; MakeFields sets both ends to the
            /// middle.
            /// </summary>
            public double P0;
            public double P1;
            public string Name;
        }
    }
}
