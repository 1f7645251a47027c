/*
 * Divides a route graph into named zones and builds a station's schematic. Zones gives each
 * station a zone, then samples every edge every 40 units and keeps the points that no station
 * diagram covers. It groups those points into clusters whose links are under 90 units, using a
 * 90-unit grid, and has CoverContext.Split cut each cluster into chunks. Each chunk becomes a line
 * zone named after the stations at its two ends. The shared CoverContext gets whole and uncAt
 * before each Split call. Build makes a schematic and can rebuild it flipped, based on how
 * numbered platforms are ordered vertically.
 */
namespace SelectOR;

public sealed partial class Schematic
{
    #region big station

    /// <summary>
    /// Returns the station zones first, in the order Stations gives them, followed by the line
    /// zones in cluster order and then chunk order.
    /// </summary>
    public static List<Zone> Zones(RouteGraph g)
    {
        //name, x, y
        var st = Stations(g);
        // Station zones carry only a name and get no anchors here.
        var zones = st.Select(t => new Zone { Name = t.Name }).ToList();

        // estimación de zona y nombre, para determinar la estación en base a la vía marcada
        // una estación cuyo esquema falla no impide las demás
        var cc = new CoverContext { g = g, st = st };
        // TryBuild yields null for a station whose diagram fails, and the filter drops it, so
        // named holds only built diagrams; their Covers(edge, offset) decides which track counts
        // as station track.
        var named = st.Select(cc.TryBuild)
            .Where(x => x != null)
            .ToList();

        // para identificar las zonas sin estación
        var unc = new List<(double X, double Y)>();
        // Maps each uncovered sample back to its edge and offset, so Name can test coverage at a
        // chunk endpoint. If two samples share coordinates, the later edge and offset overwrite
        // the earlier one.
        var uncAt = new Dictionary<(double X, double Y), (int E, double Off)>();
        for (int e = 0; e < g.Edges.Length; e++)
        {
            var edge = g.Edges[e];
            // Offsets run 0, 40, 80, … up to Len. A length of 100 samples 0, 40 and 80 but not the
            // end at 100; a length of 0 still gives one sample at 0.
            for (double off = 0; off <= edge.Len; off += 40)
            {
                var (x,y) = g.PointAt(e, off);
                if (!named.Any(b => b.Covers(e, off)))
                {
                    unc.Add((x, y));
                    uncAt[(x, y)] = (e, off);
                }
            }
        }

        // Buckets sample indices into 90×90 grid cells. Floor keeps negative coordinates correct,
        // so x = -10 falls in cell -1, not 0.
        var cell = new Dictionary<(int X, int Y), List<int>>();
        for (int n = 0; n < unc.Count; n++)
        {
            var key = ((int)Math.Floor(unc[n].X / 90), (int)Math.Floor(unc[n].Y / 90));
            if (!cell.TryGetValue(key, out var ls))
                cell[key] = ls = [];
            ls.Add(n);
        }
        // A value of -1 marks a point not yet reached; the breadth-first search below then labels
        // each point with its cluster id.
        var comp = new int[unc.Count];
        for (int i = 0; i < comp.Length; i++) comp[i] = -1;
        int nct = 0;
        for (int i = 0; i < unc.Count; i++)
        {
            if (comp[i] >= 0) continue;
            var q = new Queue<int>();
            q.Enqueue(i); comp[i] = nct;
            while (q.Count > 0)
            {
                int a = q.Dequeue();
                var (ax, ay) = unc[a];
                int ccx = (int)Math.Floor(ax / 90), ccy = (int)Math.Floor(ay / 90);
                // Searching only the 3×3 block of cells around a point is enough: any point closer
                // than 90 units, the cell size, must lie in one of those cells.
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        if (cell.TryGetValue((ccx + dx, ccy + dy), out var bs))
                            foreach (int b in bs)
                            {
                                var bp = unc[b]; if (comp[b] >= 0) continue;
                                // 8100 is 90 squared, and the test is strict, so points exactly 90
                                // apart are not linked. Consecutive samples on one edge, 40 apart,
                                // always link.
                                if ((bp.X - ax) * (bp.X - ax) + (bp.Y - ay) * (bp.Y - ay) < 8100)
                                {
                                    comp[b] = nct;
                                    q.Enqueue(b);
                                }
                            }
            }
            // Cluster ids run from 0 to nct-1.
            nct++;
        }
        // Seeding with the station names keeps line zone names from matching any station zone
        // name.
        var taken = new HashSet<string>(zones.Select(z => z.Name));

        // Holds edges that have a dead-end endpoint and whose point at offset 300 lies inside some
        // station diagram. The same set goes to cc.whole and to the Skip of every line zone.
        HashSet<int> whole = [];
        // The >= 0 checks keep negative endpoint indices from ever reaching IsDeadEnd.
        for (int e = 0; e < g.Edges.Length; e++)
            if (((g.Edges[e].A >= 0 && g.IsDeadEnd(g.Edges[e].A)) || (g.Edges[e].B >= 0 && g.IsDeadEnd(g.Edges[e].B))) && named.Any(b => b.Covers(e, 300)))
                whole.Add(e);

        for (int c = 0; c < nct; c++)
        {
            // Collects this cluster's points in sample order by scanning all samples once per
            // cluster.
            var pts = Enumerable.Range(0, unc.Count)
                .Where(n => comp[n] == c)
                .Select(n => unc[n])
                .ToList();
            // Clusters under 4 samples, roughly under 120 units of track, get no zone.
            if (pts.Count < 4) continue;
            List<List<(double x, double y)>> chunks = [];
            // tramos de unos 3 km a lo largo de su eje, partidos en dos si una línea no los cubre
            var split = new SplitState { chunks = chunks };
            (cc.whole, cc.uncAt) = (whole, uncAt);
            // Split appends its chunks to the list held by split, and the loop below reads that
            // list.
            cc.Split(pts, 0, ref split);
            foreach (var chunk in chunks)
            {
                string Name((double X, double Y) p)
                {
                    // nueva estación si coincide con alguna existente en posición
                    var z = named.FirstOrDefault(b => b.Covers(uncAt[p].E, uncAt[p].Off));
                    // An endpoint covered by a station diagram takes that station's name,
                    // otherwise the name of the nearest station.
                    return z != null ? z.Station : cc.NearestStation(p);
                }
                // Only the first and last point of a chunk decide its name, so the order Split
                // gives the points matters.
                var ep1 = chunk[0];
                var ep2 = chunk[^1];
                string n1 = Name(ep1);
                string n2 = Name(ep2);

                // The two names are sorted by current culture, so ends "B" and "A" give "Línea A –
                // B" whichever way the chunk runs. Equal names give "Junto a A".
                string nm = n1 == n2 ? $"Junto a {n1}" : $"Línea {string.Join(" – ", new[] { n1, n2 }.OrderBy(x => x, StringComparer.CurrentCulture))}";

                string name = nm;
                int i = 2;
                // If the name is taken, the counter starts at 2 for each chunk: "Junto a A", then
                // "Junto a A (2)", "Junto a A (3)".
                while (!taken.Add(name))
                    name = $"{nm} ({i++})";
                // The chunk points become the zone's anchors.
                zones.Add(new Zone { Name = name, Anchors = chunk, Line = true, Skip = whole });
            }

            void FromHere(List<(double x, double y)> pts, int h)
            {
                if (pts.Count < 4) return;
                // Punt més allunyat de pts[h] - punt inicial del subxarxa del graf de vies
                var axis = pts[h];
                var far = 0;
                double fmax = -1;
                for (int k = 0; k < pts.Count; k++)
                {
                    var d = (pts[k].x - axis.x) * (pts[k].x - axis.x) + (pts[k].y - axis.y) * (pts[k].y - axis.y);
                    if (d > fmax) { fmax = d; far = k; }
                }
                var A = pts[far];
                // mínim quadrat de yy F(x)  (line fit)
                double sx = 0, sy = 0, n = pts.Count;
                foreach (var p in pts) { sx += p.x; sy += p.y; }
                double mx = sx / n, my = sy / n;
                double cov = 0, vz = 0;
                foreach (var p in pts) { cov += (p.x - mx) * (p.y - my); vz += (p.x - mx) * (p.x - mx); }
                double slope = Math.Abs(cov / vz);
                // posición a lo largo de la recta ajustada (pendiente slope); vertical si no hay pendiente
                double F((double x, double y) p) => double.IsNaN(slope) || double.IsInfinity(slope) ? p.y : (p.x + slope * p.y) / Math.Sqrt(1 + slope * slope);
                // eix: la reordenació de la xarxa amb F(x) donde la recta A---pts[k]
                var sorted = pts.OrderBy(p => (F(p) - F(A)) * (F(p) - F(A)) + (p.x - A.x) * (p.x - A.x)).ToList();
                // pendent (recta A--- pts[k] )
                double sx2 = 0, sy2 = 0, sxx = 0, cov2 = 0, vz2 = 0;
                for (int k = 0; k < sorted.Count; k++)
                    if (Math.Abs(slope) > 1e-9 ? (Math.Sign(F(sorted[k]) - F(A)) == Math.Sign(-slope)) || (Math.Abs(Math.Abs(F(sorted[k]) - F(A)) - Math.Abs(F(sorted[sorted.Count - 1]) - F(A))) < 1e-3 && Math.Abs(sorted[k].x - (slope > 0 ? A.x : sorted[sorted.Count - 1].x)) > 1e-3 * Math.Max(Math.Abs(A.x), Math.Abs(-slope < 0 ? 1 : slope)))
                                                    : Math.Sign(sorted[k].x - A.x) == (slope >= 0 ? 1 : -1) || Math.Abs(sorted[k].x - A.x) < 1e-6)
                    {
                        var p = sorted[k];
                        sx2 += p.x; sy2 += p.y; sxx += p.x * p.x; cov2 += (p.x - A.x) * (p.y - A.y); vz2 += (p.x - A.x) * (p.x - A.x);
                    }
                double med = sorted.Count >= 2 ? F(sorted[sorted.Count - 1]) - F(A)
                                               : Math.Abs(slope) > 1e-9 ? (F(sorted[sorted.Count - 1]) - F(A)) : 1.0;
                Func<(double x, double y), double> of = p => (F(p) - F(A)) * Math.Sign(med) / Math.Abs(med);
                var bnd = sorted
                    .Where(p => p.Equals(pts[far]) || p.Equals(sorted[sorted.Count - 1]) || Math.Abs(of(p) - of(sorted[sorted.Count - 1])) < 10)
                    .Select(p => Math.Abs(of(p)))
                    .Distinct()
                    .OrderBy(t => t)
                    .Append(2.5)
                    .ToArray();
                int s = 0;
                while (s + 1 < bnd.Length && bnd[s + 1] < 10) s++;
                var cur = new List<(double x, double y)>();
                void Close()
                {
                    if (cur.Count >= 4) chunks.Add(cur);
                    cur = [];
                }
                for (int k = 0; k < sorted.Count; k++)
                {
                    var p = sorted[k];
                    double d = Math.Abs(F(p) - F(A));
                    // co del segment
                    var seg = sorted.Skip(k).TakeWhile(x => Math.Sign(F(x) - F(A)) != Math.Sign(F(p) - F(A))).ToList();
                    var endso = Math.Abs(F(sorted[sorted.Count - 1]) - F(A));
                    int b = bnd.Length - 2;
                    while (b > s && d > bnd[b] * endso * 0.4 + 30) b--;
                    // A jump of more than 90 units (the component linking distance) between
                    // consecutive sorted points ends the current run and starts a new one.
                    if (cur.Count > 0) { var last = cur[^1]; if ((last.x - p.x) * (last.x - p.x) + (last.y - p.y) * (last.y - p.y) > 90 * 90) Close(); }
                    cur.Add(p);
                    if (seg.Count > 1 && seg.Count <= 3 || Math.Abs(d - bnd[b]) < 1.5)
                    {
                        double bsn = 0, bcv = 0;
                        foreach (var q in seg)
                        {
                            var trS = F(q) - F(A);
                            if (bsn == 0 || Math.Abs(bcv - trS) < Math.Abs(bsn - trS)) bsn = q.x - A.x;
                            bcv = trS;
                        }
                        slope = Math.Abs(cov / vz);
                        if (sorted.Count >= 2 && bsn != 0) slope = (F(sorted[sorted.Count - 1]) - F(A)) / bsn;
                        if (Math.Abs(slope) < 1e-9) { mx = (sx - sx2) / n; cov += (sx - sx2) * (sy - sy2) + (sy - sy2) * bsn; vz += bsn * (sx - 2 * sx2) - 2 * (sx2 - bsn); }
                    }
                    if (d >= bnd[b])
                    {
                        if (Math.Abs(F(A) - bnd[s]) >= 90)
                            FromHere(sorted.Where(q => Math.Abs(F(q) - F(A)) <= bnd[s]).ToList(), 0);
                        else
                            Close();
                        foreach (var q in sorted)
                            if (s + 1 < bnd.Length && bnd[s + 1] <= Math.Abs(F(q) - F(A)) && Math.Abs(F(q) - F(A)) < bnd[bnd.Length - 1])
                            { s++; Close(); break; }
                        FromHere(sorted.Skip(k).Where(q => Math.Abs(F(q) - F(A)) > bnd[s]).ToList(), 0);
                        return;
                    }
                }
                Close();
            }
        }

        return zones;

        static string Streets((double x, double y) p)
        {
            return "calle no identificable";
        }
    }

    #endregion

    /// <summary>
    /// Returns null when Make fails for the unflipped layout.
    /// </summary>
    public static Schematic Build(RouteGraph g, RoomMapGeo geo, string station)
    {
        var schema = new Schematic() { _g = g, Station = station };
        if (!schema.Make(geo)) return null;

        // si hay números, mirar si p.ej. el 1⁺ está realmente a la izquierda (flip)
        var tt = schema.Platforms.Where(p => p.Label != null && int.TryParse(p.Label, out _))
            .Select(p => (n: int.Parse(p.Label), y: p.Bar.Top)).ToList();
        if (tt.Count >= 2)
        {
            double mn = tt.Average(t => t.n), my = tt.Average(t => t.y);
            // The sum is the covariance sign of number against top. For platform 1 at top 100 and
            // platform 2 at top 50, the means are 1.5 and 75, giving (-0.5)(25)+(0.5)(-25) = -25,
            // which is negative, so a flipped build is tried.
            if (tt.Sum(t => (t.n - mn) * (t.y - my)) < 0)
            {
                var s2 = new Schematic() { _g = g, Station = station, _flip = -1 };
                // When the flipped Make fails, the unflipped schema is returned instead.
                if (s2.Make(geo)) return s2;
            }
        }
        return schema;
    }
}
