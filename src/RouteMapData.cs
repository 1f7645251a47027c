using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;

namespace SelectOR
{
    /// <summary>
    /// The GPS vector basemap of the current route — the track graph (thin lines) plus
    /// station/terminus labels — the screen map's widget layer. This class converts the
    /// lat/lon geometry to a local metres plane, builds the per-level LOD simplifications,
    /// and answers the queries MapForm needs.
    /// </summary>
    public sealed class RouteMapData
    {
        // Plane origin (track-graph bounding-box centre) and the local metres-per-degree scales.
        public double Lat0, Lon0;
        public double Kx, Ky;

        // The basemap: <see cref="Levels"/>[0] is the full-detail LOD0, the others
        // Douglas-Peucker-simplified (see <see cref="BuildLevels"/>) — MapForm draws whichever
        // level is at ~0.75 px/screen-pixel rather than pushing every sample through GDI+.
        // <see cref="Points"/> counts LOD0's vertices.
        public float[][] X, Y;                  // LOD0: per-segment metre coordinates
        public float MinX, MinY, MaxX, MaxY;    // of LOD0
        public double[] StLat, StLon;           // station/terminus location + names
        public string[] StName;
        public float[] StX, StY;                // (StX/StY: metres-plane twin of StLat/StLon)
        public int[] StOrder; // station indices pre-ordered: major names first, then A-Z
        public bool FreightAsked;   // worker gate (see MapForm.RouteLoaded)
        public int Points;

        public sealed class Level
        {
            public float Eps;            // max DP error allowed, metres (0 = full detail)
            public float[][] X, Y;       // simplified geometry, same shape as the LOD0 fields
            public float[] Bb;           // per-segment bbox (minX,minY,maxX,maxY), 4*n floats
            public int Points;
        }
        public Level[] Levels;

        /// <summary>Chooses Douglas-Peucker simplification level: the coarsest one whose error
        /// is still within ~0.75 screen pixels at the given scale, else full detail.</summary>
        public Level LevelFor(double pxPerM)
        {
            // Walks from the coarsest level down, so the first level that fits wins; level 0 is
            // returned even when its error would not fit.
            for (int l = Levels.Length - 1; l > 0; l--)
                if (Levels[l].Eps * pxPerM <= 0.75) return Levels[l];
            return Levels[0];
        }

        /// <summary>The discovery pass's freight result: replaces the FrName/FrX/FrY this
        /// instance was built with and raises <see cref="Changed"/>.</summary>
        public void SetFreight(List<(string name, double lat, double lon)> fr)
        {
            // Replaces all three arrays wholesale, so readers holding the old arrays keep a
            // consistent set.
            FrName = fr.Select(f => f.name).ToArray();
            FrX = new float[fr.Count];
            FrY = new float[fr.Count];
            for (int i = 0; i < fr.Count; i++)
            {
                var (fx, fy) = Proj(fr[i].lat, fr[i].lon);
                FrX[i] = (float)fx; FrY[i] = (float)fy;
            }
            // Handler exceptions are swallowed so a failing subscriber cannot abort publishing the
            // freight data.
            try { Changed?.Invoke(); } catch { }
        }
        // Fires (via SetFreight) once the freight result is published.
        public event Action Changed;
        public string[] FrName = Array.Empty<string>();
        public float[] FrX = Array.Empty<float>(), FrY = Array.Empty<float>();   // metres plane

        public static RouteMapData Build(List<double[]> segLat, List<double[]> segLon,
                                          List<(string name, double lat, double lon, int maj)> stations)
        {
            var d = new RouteMapData();
            // Bounds start inverted so the first sample sets them; with no samples the origin
            // lands at (0, 0).
            double minLat = 90, maxLat = -90, minLon = 180, maxLon = -180;
            foreach (double[] a in segLat) foreach (double v in a) { minLat = Math.Min(minLat, v); maxLat = Math.Max(maxLat, v); }
            foreach (double[] a in segLon) foreach (double v in a) { minLon = Math.Min(minLon, v); maxLon = Math.Max(maxLon, v); }
            d.Lat0 = (minLat + maxLat) / 2; d.Lon0 = (minLon + maxLon) / 2;
            // Equirectangular plane at the centre latitude: at 45° Kx ≈ 111320 × 0.707 ≈ 78715 m
            // per degree of longitude, while Ky stays fixed.
            d.Ky = 111320.0; d.Kx = 111320.0 * Math.Cos(d.Lat0 * Math.PI / 180.0);

            int n = segLat.Count;
            d.X = new float[n][]; d.Y = new float[n][];
            // Same inverted start; when no segment has any point these bounds stay at the float
            // extremes.
            d.MinX = d.MinY = float.MaxValue; d.MaxX = d.MaxY = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                double[] la = segLat[i], lo = segLon[i];
                var xs = new float[la.Length]; var ys = new float[la.Length];
                for (int k = 0; k < la.Length; k++)
                {
                    var (px, py) = d.Proj(la[k], lo[k]);
                    xs[k] = (float)px; ys[k] = (float)py;
                    d.MinX = Math.Min(d.MinX, xs[k]); d.MaxX = Math.Max(d.MaxX, xs[k]);
                    d.MinY = Math.Min(d.MinY, ys[k]); d.MaxY = Math.Max(d.MaxY, ys[k]);
                }
                d.X[i] = xs; d.Y[i] = ys;
                d.Points += xs.Length;
            }

            d.StLat = new double[stations.Count];
            d.StLon = new double[stations.Count];
            d.StName = new string[stations.Count];
            d.StX = new float[stations.Count];
            d.StY = new float[stations.Count];
            for (int i = 0; i < stations.Count; i++)
            {
                d.StName[i] = stations[i].name;
                d.StLat[i] = stations[i].lat;
                d.StLon[i] = stations[i].lon;
                var (sx, sy) = d.Proj(stations[i].lat, stations[i].lon);
                d.StX[i] = (float)sx; d.StY[i] = (float)sy;
            }
            // Walk order the label placer uses — bigger stations claim space first;
            // alphabetical within a tier.
            var so = new int[stations.Count];
            for (int i = 0; i < so.Length; i++) so[i] = i;
            // Higher maj sorts first; ties use ordinal name order, so the result does not depend
            // on culture.
            Array.Sort(so, (a, b) => stations[a].maj == stations[b].maj
                ? string.CompareOrdinal(stations[a].name, stations[b].name)
                : stations[b].maj.CompareTo(stations[a].maj));
            d.StOrder = so;

            // The grid indexes LOD0 (X/Y), not the simplified levels, so snapping always uses
            // full-detail geometry.
            d.BuildGrid();
            d.BuildLevels();

            return d;
        }

        // LOD ladder, ascending error; each level simplifies the previous one.
        private void BuildLevels()
        {
            var lvls = new List<Level> { MakeLevel(0f, X, Y) };
            // Each tolerance is four times the previous one; each level simplifies the level
            // before it, not LOD0.
            foreach (float eps in new[] { 2f, 8f, 32f, 128f, 512f })
            {
                Level prev = lvls[^1];
                var xs = new List<float[]>();
                var ys = new List<float[]>();
                for (int i = 0; i < prev.X.Length; i++)
                {
                    // A segment whose bbox is narrower than eps in both axes disappears entirely,
                    // so segment indices differ from LOD0's above level 0.
                    if (Math.Max(prev.Bb[i * 4 + 2] - prev.Bb[i * 4],
                                 prev.Bb[i * 4 + 3] - prev.Bb[i * 4 + 1]) < eps)
                        continue; // segment smaller than the allowed error: dropped at this level
                    var (dpx, dpy) = Rdp(prev.X[i], prev.Y[i], eps);
                    xs.Add(dpx); ys.Add(dpy);
                }
                var lv = MakeLevel(eps, xs.ToArray(), ys.ToArray());
                // A level that saved almost nothing is dead weight — keep the coarser one.
                if (lv.Points > prev.Points * 0.85 && lvls.Count > 1) lvls[^1] = lv;
                else lvls.Add(lv);
            }
            Levels = lvls.ToArray();
        }

        private static Level MakeLevel(float eps, float[][] xs, float[][] ys)
        {
            var lv = new Level { Eps = eps, X = xs, Y = ys, Bb = new float[xs.Length * 4] };
            for (int i = 0; i < xs.Length; i++)
            {
                float mnX = float.MaxValue, mnY = float.MaxValue, mxX = float.MinValue, mxY = float.MinValue;
                for (int k = 0; k < xs[i].Length; k++)
                {
                    mnX = Math.Min(mnX, xs[i][k]); mxX = Math.Max(mxX, xs[i][k]);
                    mnY = Math.Min(mnY, ys[i][k]); mxY = Math.Max(mxY, ys[i][k]);
                }
                lv.Bb[i * 4] = mnX; lv.Bb[i * 4 + 1] = mnY; lv.Bb[i * 4 + 2] = mxX; lv.Bb[i * 4 + 3] = mxY;
                lv.Points += xs[i].Length;
            }
            return lv;
        }

        /// <summary>Ramer-Douglas-Peucker on a polyline, iterative (long segments; recursion
        /// could blow the stack), keeping endpoints, squared gate; inputs of two points or fewer
        /// are returned unchanged.</summary>
        private static (float[] x, float[] y) Rdp(float[] xs, float[] ys, float eps)
        {
            int n = xs.Length;
            // Two points or fewer are returned as the same arrays, not copies.
            if (n <= 2) return (xs, ys);
            var keep = new bool[n];
            keep[0] = keep[n - 1] = true;
            var st = new Stack<(int a, int b)>();
            st.Push((0, n - 1));
            // Distances are compared squared, so no square roots are needed; eps 8 gives a gate of
            // 64.
            double g2 = (double)eps * eps;
            while (st.Count > 0)
            {
                var (a, b) = st.Pop();
                double maxD = 0; int idx = -1;
                double ax = xs[a], ay = ys[a], vx = xs[b] - ax, vy = ys[b] - ay;
                double len2 = vx * vx + vy * vy;
                for (int i = a + 1; i < b; i++)
                {
                    double wx = xs[i] - ax, wy = ys[i] - ay;
                    // Distance is to the clamped chord, so points beyond the ends count by their
                    // distance to the nearer endpoint; a zero-length chord means plain distance to
                    // a.
                    double t = len2 > 0 ? Math.Max(0, Math.Min(1, (wx * vx + wy * vy) / len2)) : 0;
                    double dx = wx - t * vx, dy = wy - t * vy;
                    double d = dx * dx + dy * dy;
                    if (d > maxD) { maxD = d; idx = i; }
                }
                // The split point is shared by both halves; it is already marked, so neither half
                // checks it again.
                if (idx >= 0 && maxD > g2) { keep[idx] = true; st.Push((a, idx)); st.Push((idx, b)); }
            }
            int m = 0;
            for (int i = 0; i < n; i++) if (keep[i]) m++;
            var ox = new float[m]; var oy = new float[m]; m = 0;
            for (int i = 0; i < n; i++) if (keep[i]) { ox[m] = xs[i]; oy[m] = ys[i]; m++; }
            return (ox, oy);
        }

        /// <summary>lat/lon -> plane metres (x east, y south) around the origin.</summary>
        public (double x, double y) Proj(double lat, double lon) => ((lon - Lon0) * Kx, (Lat0 - lat) * Ky);

        /// <summary>plane metres (x east, y south) -> lat/lon, inverse of <see cref="Proj"/>.</summary>
        public (double lat, double lon) Unproj(double x, double y) => (Lat0 - y / Ky, Lon0 + x / Kx);

        // Metres-plane grid over the geometry for Snap: 250 m cells -> index holding, per cell,
        // (segment, point) pairs of every sub-segment touching it; sub-segments whose bbox covers
        // more than 400 cells are skipped (MSTS spans can be km-long).
        const float Cell = 250f;
        Dictionary<long, List<(int seg, int pt)>> _grid;
        /// <summary>
        /// cx fills the high 32 bits, cy (as unsigned) the low; negative cells stay distinct
        /// because the uint cast keeps cy from sign-extending into cx.
        /// </summary>
        static long Key(int cx, int cy) => ((long)cx << 32) ^ (uint)cy;

        void BuildGrid()
        {
            _grid = new Dictionary<long, List<(int, int)>>();
            for (int s = 0; s < X.Length; s++)
                for (int k = 0; k + 1 < X[s].Length; k++)
                {
                    int cx0 = (int)Math.Floor(Math.Min(X[s][k], X[s][k + 1]) / Cell);
                    int cx1 = (int)Math.Floor(Math.Max(X[s][k], X[s][k + 1]) / Cell);
                    int cy0 = (int)Math.Floor(Math.Min(Y[s][k], Y[s][k + 1]) / Cell);
                    int cy1 = (int)Math.Floor(Math.Max(Y[s][k], Y[s][k + 1]) / Cell);
                    // 400 cells is, for example, a 20 × 20 block, about 5 km across; such long
                    // spans are not indexed and so can never be snapped to.
                    if ((cx1 - cx0 + 1) * (cy1 - cy0 + 1) > 400) continue;   // >5 km span — skip
                    for (int cx = cx0; cx <= cx1; cx++)
                        for (int cy = cy0; cy <= cy1; cy++)
                        {
                            long key = Key(cx, cy);
                            if (!_grid.TryGetValue(key, out var l)) _grid[key] = l = new List<(int, int)>();
                            l.Add((s, k));
                        }
                }
        }

        /// <summary>Snaps lat/lon onto the nearest sub-segment within maxM metres; false (and the
        /// coords untouched) beyond that.</summary>
        public bool Snap(double lat, double lon, double maxM, out double sLat, out double sLon)
        {
            sLat = lat; sLon = lon;
            if (_grid == null) return false;
            var (ax, ay) = Proj(lat, lon);
            int cx0 = (int)Math.Floor(ax / Cell), cy0 = (int)Math.Floor(ay / Cell);
            // Starting best at maxM² enforces the radius; only the 3×3 block of cells is searched,
            // so maxM above about 250 m is not fully honoured.
            double best = maxM * maxM, bx = 0, by = 0; bool any = false;
            for (int cx = cx0 - 1; cx <= cx0 + 1; cx++)
                for (int cy = cy0 - 1; cy <= cy0 + 1; cy++)
                    if (_grid.TryGetValue(Key(cx, cy), out var l))
                        foreach (var (s, k) in l)
                        {
                            double x1 = X[s][k], y1 = Y[s][k];
                            double vx = X[s][k + 1] - x1, vy = Y[s][k + 1] - y1;
                            double len2 = vx * vx + vy * vy;
                            double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((ax - x1) * vx + (ay - y1) * vy) / len2)) : 0;
                            double px = x1 + t * vx, py = y1 + t * vy;
                            double d = (px - ax) * (px - ax) + (py - ay) * (py - ay);
                            if (d < best) { best = d; bx = px; by = py; any = true; }
                        }
            if (any) { var (dla, dlo) = Unproj(bx, by); sLat = dla; sLon = dlo; }
            return any;
        }

        /// <summary>Track bearing at (lat, lon): the bearing of the nearest non-zero-length
        /// sub-segment within maxM metres, found via the snap grid; false when there is none.</summary>
        public bool TrackBearing(double lat, double lon, double maxM, out double bearing)
        {
            bearing = 0;
            if (_grid == null) return false;
            var (ax, ay) = Proj(lat, lon);
            int cx0 = (int)Math.Floor(ax / Cell), cy0 = (int)Math.Floor(ay / Cell);
            double best = maxM * maxM;
            int bs = -1, bk = -1;
            for (int cx = cx0 - 1; cx <= cx0 + 1; cx++)
                for (int cy = cy0 - 1; cy <= cy0 + 1; cy++)
                    if (_grid.TryGetValue(Key(cx, cy), out var l))
                        foreach (var (s, k) in l)
                        {
                            double x1 = X[s][k], y1 = Y[s][k];
                            double vx = X[s][k + 1] - x1, vy = Y[s][k + 1] - y1;
                            double len2 = vx * vx + vy * vy;
                            // Below 0.1 m the sub-segment has no usable direction, so it is
                            // skipped rather than yielding a bearing of 0.
                            if (len2 < 0.01) continue;   // zero-length point pair
                            double t = Math.Max(0, Math.Min(1, ((ax - x1) * vx + (ay - y1) * vy) / len2));
                            double px = x1 + t * vx, py = y1 + t * vy;
                            double d = (px - ax) * (px - ax) + (py - ay) * (py - ay);
                            if (d < best) { best = d; bs = s; bk = k; }
                        }
            if (bs < 0) return false;
            var (a1, o1) = Unproj(X[bs][bk], Y[bs][bk]);
            var (a2, o2) = Unproj(X[bs][bk + 1], Y[bs][bk + 1]);
            // The bearing runs from point k to k+1, in the order the segment is stored, whatever
            // the train's actual direction.
            bearing = LiveMates.Bearing(a1, o1, a2, o2);     // between the points: direction of travel
            return true;
        }
    }
}
