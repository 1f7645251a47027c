using System.Drawing;

namespace SelectOR;

// el esquema de toda la ruta: las zonas, cada una con su esquema, puestas unas junto a otras y unidas por hilos
public sealed partial class Schematic
{
    /// <summary>
    /// Esquema general de las zonas: cada una se traza sola (la que falla se queda fuera y las demás siguen),
    /// lo que dibujan dos a la vez se queda en una, y se colocan a lo largo de la línea principal desde la
    /// estación start, cada una junto a aquélla con la que empalma. onlyBands: sólo las zonas de alguna banda.
    /// </summary>
    public static Schematic RouteZones(RouteGraph g, RoomMapGeo geo, string label, List<Zone> zones, Action<string> log, string start, bool onlyBands)
    {
        var L = new RouteLayout
        {
            g = g, start = start, Z = new(), S = new(), preSkip = new(), conn = new(), stl = Stations(g), placed = new(), placedSet = new(),
            segs = new(), bars = new(), segGrid = new(), linkEnds = new(), exitsAdd = new(), order = new(), parent = new(),
        };
        foreach (var z in zones)
        {
            if (onlyBands && !Bandas.Of.ContainsKey(z.Name)) continue;
            Schematic s = null;
            try { s = Build(g, geo, z); } catch (Exception ex) { log?.Invoke(z.Name + ": " + ex.Message); }
            if (s == null || s.Tracks.Count == 0) { log?.Invoke(z.Name + ": sin esquema"); continue; }
            L.Z.Add(z); L.S.Add(s);
        }
        L.N = L.S.Count;
        if (L.N == 0) return null;
        // lo que dibujan varias zonas: primero las estaciones y, entre iguales, la que más dibuja; cada una de las
        // demás se queda con el trozo más largo de lo que le dejan las anteriores, o sin la arista
        var claims = new Dictionary<int, List<(int, double, double)>>();
        for (int i = 0; i < L.N; i++)
            foreach (int e in L.S[i].DrawnEdges)
                if (L.S[i].DrawnRange(e, out double a, out double b)) (claims.TryGetValue(e, out var l) ? l : claims[e] = new()).Add((i, a, b));
        foreach (var kv in claims.Where(L.SharedLongEdge)) log?.Invoke($"tramo {kv.Key}: " + string.Join(" · ", kv.Value.Select(L.ClaimText)));
        L.clip = Enumerable.Range(0, L.N).Select(_ => new Dictionary<int, (double, double)>()).ToList();
        foreach (var kv in claims.Where(kv => kv.Value.Count > 1))
        {
            var kept = new List<(double, double)>();
            foreach (var (i, a, b) in kv.Value.OrderBy(L.ClaimLineRank).ThenByDescending(t => t.Item3 - t.Item2))
            {
                var left = new List<(double, double)> { (a, b) };
                foreach (var (ka, kb) in kept)
                    left = left.SelectMany(p => p.Item2 <= ka + 1 || p.Item1 >= kb - 1 ? new[] { p } : new[] { (p.Item1, ka), (kb, p.Item2) })
                        .Where(p => p.Item2 - p.Item1 > 1).ToList();
                if (left.Count == 0) { (L.preSkip.TryGetValue(i, out var sk) ? sk : L.preSkip[i] = new()).Add(kv.Key); continue; }
                var best = left.OrderByDescending(p => p.Item2 - p.Item1).First();
                if (best != (a, b)) L.clip[i][kv.Key] = best;
                kept.Add(best);
            }
        }
        L.skip = Enumerable.Range(0, L.N).Select(L.PreSkipOf).ToList();
        var keep = new List<int>();
        for (int i = 0; i < L.N; i++)
        {
            if (L.AllSkipped(i)) { log?.Invoke(L.ZoneName(i) + ": todo lo dibuja otra zona"); continue; }
            if (L.skip[i].Count > 0 || L.clip[i].Count > 0)
            {
                Schematic s = null;
                try { s = BuildWith(g, geo, L.Z[i], null, L.skip[i], L.clip[i]); } catch (Exception ex) { log?.Invoke(L.ZoneName(i) + ": " + ex.Message); }
                if (s == null || s.Tracks.Count == 0) continue;
                L.S[i] = s;
            }
            keep.Add(i);
        }
        (L.Z, L.S, L.N) = (keep.Select(i => L.Z[i]).ToList(), keep.Select(i => L.S[i]).ToList(), keep.Count);
        if (L.N == 0) return null;
        L.ConnectPorts();
        L.adjL = Enumerable.Range(0, L.N).Select(L.LinkedZones).ToList();
        // posición de cada zona a lo largo del eje de todo el tendido
        var allE = L.S.SelectMany(s => s.DrawnEdges).Distinct().ToList();
        var gsp = BandSpine(g, allE, out _, L.Z.Where(z => !z.Line).Select(z => z.Name).ToList());
        L.GV = new double[L.N];
        if (gsp != null)
        {
            L.gsp = gsp;
            var (cum, grid) = PolyIndex(gsp);
            L.gcum = cum;
            for (int i = 0; i < L.N; i++) L.GV[i] = PolyNearest(gsp, cum, grid, L.S[i]._cx, L.S[i]._cy, true, true).s;
        }
        else for (int i = 0; i < L.N; i++) L.GV[i] = L.S[i]._cx;
        // la línea principal: desde la zona de partida, hacia la más alejada por el eje a la que se llega, de
        // cada zona a la siguiente empalmada más cercana en ese sentido
        int i0 = L.S.FindIndex(L.IsStart);
        if (i0 < 0) i0 = Enumerable.Range(0, L.N).OrderBy(i => L.GV[i]).First();
        var seen = new HashSet<int> { i0 };
        var q = new Queue<int>(seen);
        while (q.Count > 0) foreach (int b in L.adjL[q.Dequeue()]) if (seen.Add(b)) q.Enqueue(b);
        int sgn = Math.Sign(L.GV[seen.OrderByDescending(k => Math.Abs(L.GV[k] - L.GV[i0])).First()] - L.GV[i0]);
        var chain = new List<int> { i0 };
        for (int a = i0, b; (b = L.adjL[a].Where(j => !chain.Contains(j) && sgn * (L.GV[j] - L.GV[a]) > -1).OrderBy(j => sgn * (L.GV[j] - L.GV[a])).FirstOrDefault(-1)) >= 0; a = b)
            chain.Add(b);
        L.isChain = new HashSet<int>(chain);
        L.order.AddRange(chain);
        for (int k = 1; k < chain.Count; k++) L.parent[chain[k]] = chain[k - 1];
        for (int k = 0; k < L.order.Count; k++)
            foreach (int j in L.adjL[L.order[k]].Where(L.Unordered).OrderBy(L.ChainWeight).ToList()) { L.order.Add(j); L.parent[j] = L.order[k]; }
        L.order.AddRange(Enumerable.Range(0, L.N).Where(L.Unordered).ToList());
        if (log != null) log("línea principal: " + string.Join(" → ", chain.Select(L.ZoneName)) + " · ramales: " + string.Join(", ", L.order.Skip(chain.Count).Select(L.BranchLabel)));
        // colocación: la primera con su centro en y 0; las demás junto a la que cuelgan, del lado de su
        // empalme, apartándose hasta no pisar ninguna ya puesta
        L.axisX = new List<(double q, float X, float Y)>();
        foreach (int i in L.order)
        {
            var s = L.S[i]; var b = s.Bounds;
            float dx, dy;
            if (L.placed.Count == 0) (dx, dy) = (-b.Left, -b.Top - b.Height / 2);
            else if (L.parent.TryGetValue(i, out int host))
            {
                var hp = PortsMidpoint(L.LinkPorts(host, i));
                int dir = L.LinkPorts(host, i).Count > 0 ? L.SideOf(hp, host) : L.GV[i] >= L.GV[host] ? 1 : -1;
                (dx, dy) = L.AlignOffset(host, i, dir);
                for (int k = 1; k <= 80 && L.Collides(i, new RectangleF(b.X + dx, b.Y + dy, b.Width, b.Height), 40, 40); k++)
                    if (L.isChain.Contains(i)) dx += dir * 60;
                    else dy += (k % 2 == 1 ? 1 : -1) * k * 2 * Row;
            }
            else
            {
                var (x, y) = L.axisX.Count > 0 ? L.AxisPoint(L.GV[i]) : (0f, 0f);
                (dx, dy) = (x - b.Left, L.placed.Max(o => L.S[o].Bounds.Bottom) + 100 - b.Top);
            }
            s.Translate(dx, dy);
            L.placed.Add(i); L.placedSet.Add(i);
            if (L.isChain.Contains(i)) { var c = s.Bounds; L.axisX.Add((L.GV[i], c.Left + c.Width / 2, c.Top + c.Height / 2)); L.axisX.Sort((m, n) => m.q.CompareTo(n.q)); }
            log?.Invoke($"{s.Station}: en x {s.Bounds.Left:0}..{s.Bounds.Right:0}, y {s.Bounds.Top:0}..{s.Bounds.Bottom:0}");
        }
        var lm = new PartSelectors();
        var rl = new Schematic { _g = g, Station = label, _parts = L.placed.Select(L.SchematicAt).ToList(), _partOf = new(), _partsOf = new(), _bandSt = new(StringComparer.Ordinal) };
        L.r = rl;
        L.bars.AddRange(rl._parts.SelectMany(lm.PlatformsOf).Select(lm.PlatformBounds));
        foreach (var s in rl._parts) foreach (var t in s.Tracks) for (int k = 1; k < t.Pts.Length; k++) L.AddToGrid(t.Pts[k - 1], t.Pts[k]);
        // hilos: entre los puertos más próximos de cada empalme, recto o rodeando por arriba o por abajo, el que
        // menos vías cruza
        foreach (var (i, ka, j, kb) in L.conn)
        {
            var pairs = L.S[i].Ports().Where(p => p.Key == ka).SelectMany(p => L.S[j].Ports().Where(o => o.Key == kb).Select(o => (p, o))).ToList();
            if (pairs.Count == 0) continue;
            var (pa, pb) = pairs.OrderBy(lm.PortDistance).First();
            if (lm.PortDistance((pa, pb)) < 0.5f) continue;
            PointF lo = pa.At.X <= pb.At.X ? pa.At : pb.At, hi = pa.At.X <= pb.At.X ? pb.At : pa.At;
            var ri = RectangleF.Union(L.S[i].Bounds, L.S[j].Bounds);
            PointF[] Round(float y) => new[] { lo, new(lo.X + 14, lo.Y), new(lo.X + 14, y), new(hi.X - 14, y), new(hi.X - 14, hi.Y), hi };
            var best = new[] { LinkPts(lo, hi), Round(ri.Top - 20), Round(ri.Bottom + 20) }.Select(L.Score)
                .OrderBy(t => t.Crossings).ThenBy(t => Length(t.Waypoints)).First().Waypoints;
            for (int k = 1; k < best.Length; k++) { L.AddToGrid(best[k - 1], best[k]); L.segs.Add((best[k - 1], best[k])); }
            // donde el hilo pasa por encima de una vía, ésta se corta (puente)
            foreach (var t in rl._parts.SelectMany(s => s.Tracks))
                for (int k = 1; k < best.Length; k++)
                    for (int m = 1; m < t.Pts.Length; m++)
                        if (Cut(best[k - 1], best[k], t.Pts[m - 1], t.Pts[m], out var x))
                        {
                            float d = Math.Max(1e-3f, Dist(t.Pts[m - 1], t.Pts[m]));
                            rl.Bridges.Add((x, new PointF((t.Pts[m].X - t.Pts[m - 1].X) / d, (t.Pts[m].Y - t.Pts[m - 1].Y) / d), -1 - rl.Links.Count));
                        }
            rl.Links.Add(best);
        }
        L.linkEnds.AddRange(rl.Links.SelectMany(lm.EndPoints));
        foreach (int i in L.placed)
        {
            var s = L.S[i];
            s.ZoneNames = new HashSet<string>(L.MembersOf(i), StringComparer.Ordinal);
            rl._bandSt.UnionWith(s.ZoneNames);
            foreach (int e in s.DrawnEdges) { rl._partOf.TryAdd(e, s); (rl._partsOf.TryGetValue(e, out var l) ? l : rl._partsOf[e] = new()).Add(s); }
            rl.Tracks.AddRange(s.Tracks); rl.Switches.AddRange(s.Switches); rl.Slips.AddRange(s.Slips); rl.Crossings.AddRange(s.Crossings);
            rl.Bridges.AddRange(s.Bridges); rl.SlipNodes.AddRange(s.SlipNodes); rl.SlipGroups.AddRange(s.SlipGroups); rl.ScissorGroups.AddRange(s.ScissorGroups);
            rl.HiddenEdges.UnionWith(s.HiddenEdges); rl.Missing.AddRange(s.Missing); rl.Buffers.AddRange(s.Buffers); rl.Signals.AddRange(s.Signals);
            rl.LevelXs.AddRange(s.LevelXs); rl.Platforms.AddRange(s.Platforms); rl.SidingLabels.AddRange(s.SidingLabels); rl.KmPosts.AddRange(s.KmPosts);
            rl.Rows = Math.Max(rl.Rows, s.Rows);
        }
        // salidas: las que no llegan a un hilo ni a otra salida ya puesta, hacia estaciones de fuera del esquema
        foreach (var x in rl._parts.SelectMany(s => s.Exits)) if (L.ExitFree(x)) { L.exitsAdd.Add(x); rl.Exits.Add(x); }
        rl.Bounds = rl._parts.Select(s => s.Bounds).Aggregate(RectangleF.Union);
        log?.Invoke($"empalmes: {L.conn.Count} · dibujados {rl.Links.Count}");
        return rl;
    }
}
