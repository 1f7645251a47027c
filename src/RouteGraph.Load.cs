using Orts.Formats.Msts;

namespace SelectOR;

public sealed partial class RouteGraph
{
    /// <summary>
    /// El grafo de la ruta de la carpeta routeDir: una arista por nodo vector del .tdb, con su
    /// trazado (tsection.dat), andenes, apartaderos, límites de velocidad e hitos. null si la ruta
    /// no tiene .tdb. Es lo que recibe DispatchForm como buildGraph.
    /// </summary>
    public static RouteGraph Load(string routeDir)
    {
        var tdbPath = Directory.GetFiles(routeDir, "*.tdb").FirstOrDefault();
        if (tdbPath == null) return null;
        var db = new TrackDatabaseFile(tdbPath).TrackDB;
        var ts = TrackGeometry.Sections(routeDir) as TrackSectionsFile;
        var nodes = db.TrackNodes;
        var g = new RouteGraph();
        var edges = new List<Edge>();
        var edgeOf = new Dictionary<int, int>();          // nodo vector → arista
        var ll = new List<List<(double Lat, double Lon)>>();
        var world = new List<List<(double X, double Z)>>();
        for (int n = 1; n < nodes.Length; n++)
        {
            var v = nodes[n]?.TrVectorNode;
            if (v == null || v.TrVectorSections.Length == 0) continue;
            var wp = TrackGeometry.Points(v, ts);
            var pl = new List<(double Lat, double Lon)>();
            foreach (var (x, z) in wp) if (OrGeo.TryLatLon(x, z, out var la, out var lo)) pl.Add((la, lo));
            if (pl.Count == 0) continue;
            var pins = nodes[n].TrPins;
            int Pin(int k) => k < pins.Length && pins[k].Link > 0 && pins[k].Link < nodes.Length && nodes[pins[k].Link] != null ? pins[k].Link : 0;
            var e = new Edge { Vec = n, Tv = new[] { Pin(0), Pin(1) } };
            e.A = e.Tv[0] > 0 ? e.Tv[0] : -1; e.B = e.Tv[1] > 0 ? e.Tv[1] : -1;
            edgeOf[n] = edges.Count;
            edges.Add(e); ll.Add(pl); world.Add(wp);
        }
        g.Edges = edges.ToArray();
        if (ll.Count > 0)
            g.SetOrigin((ll.SelectMany(p => p).Min(p => p.Lat) + ll.SelectMany(p => p).Max(p => p.Lat)) / 2,
                        (ll.SelectMany(p => p).Min(p => p.Lon) + ll.SelectMany(p => p).Max(p => p.Lon)) / 2);
        for (int i = 0; i < g.Edges.Length; i++)
        {
            var e = g.Edges[i];
            var xy = ll[i].Select(p => g.Proj(p.Lat, p.Lon)).ToList();
            if (xy.Count == 1) xy.Add(xy[0]);
            e.X = xy.Select(p => (float)p.X).ToArray(); e.Y = xy.Select(p => (float)p.Y).ToArray();
            e.Cum = new double[xy.Count];
            for (int k = 1; k < xy.Count; k++) e.Cum[k] = e.Cum[k - 1] + Math.Sqrt(Math.Pow(xy[k].X - xy[k - 1].X, 2) + Math.Pow(xy[k].Y - xy[k - 1].Y, 2));
            e.Len = e.Cum[xy.Count - 1];
            foreach (int nd in new[] { e.A, e.B })
                if (nd >= 0) { if (!g._at.TryGetValue(nd, out var l)) g._at[nd] = l = new List<int>(); if (!l.Contains(i)) l.Add(i); }
        }
        // Agujas y topes.
        var order = new List<int>();
        for (int n = 1; n < nodes.Length; n++)
        {
            var t = nodes[n];
            if (t == null) continue;
            if (t.TrEndNode) g._ends.Add(n);
            if (t.TrJunctionNode == null) continue;
            int E(int k) => k < t.TrPins.Length && edgeOf.TryGetValue(t.TrPins[k].Link, out int x) ? x : -1;
            g._junc[n] = new Junc
            {
                Trail = E(0), Exits = Enumerable.Range((int)Math.Max(1, t.Inpins), (int)t.Outpins).Select(E).ToArray(),
                Tx = t.UiD?.WorldTileX ?? 0, Tz = t.UiD?.WorldTileZ ?? 0, Id = t.UiD?.WorldId ?? 0,
            };
            order.Add(n);
        }
        g.JunctionOrder = order.ToArray();
        // Elementos de vía: andenes, apartaderos, límites e hitos.
        var items = db.TrItemTable;
        foreach (var kv in edgeOf)
        {
            var e = g.Edges[kv.Value];
            var w = world[kv.Value];
            var refs = nodes[kv.Key].TrVectorNode.TrItemRefs;
            // Las distancias del .tdb son metros del mundo; el plano (tierra de verdad) las estira o encoge un poco.
            double k = e.Len / Math.Max(1e-6, Enumerable.Range(1, w.Count - 1).Sum(i => Math.Sqrt(Math.Pow(w[i].X - w[i - 1].X, 2) + Math.Pow(w[i].Z - w[i - 1].Z, 2))));
            foreach (int r in refs)
            {
                if (r < 0 || r >= items.Length || items[r] == null) continue;
                var it = items[r];
                double off = Math.Max(0, Math.Min(e.Len, it.SData1 * k));
                switch (it)
                {
                    case PlatformItem p:
                        e.Platforms.Add((off, p.Station));
                        e.PlatformNames.Add((off, p.TrItemId, p.ItemName));
                        e.PlatformMarks.Add((off, p.TrItemId, p.LinkedPlatformItemId, ToEnd(p, items, refs, w)));
                        break;
                    case SidingItem s: e.Sidings.Add((off, s.ItemName)); break;
                    case SpeedPostItem sp when sp.IsMilePost: e.MilePosts.Add((off, sp.SpeedInd)); break;
                    case SpeedPostItem sp when sp.IsLimit:
                        // La señal mira a los trenes a los que manda: de cara contra el sentido A→B, vale para A→B.
                        var (x0, y0) = g.PointAt(kv.Value, Math.Max(0, off - 2));
                        var (x1, y1) = g.PointAt(kv.Value, Math.Min(e.Len, off + 2));
                        double face = Math.Sin(sp.Angle) * (x1 - x0) - Math.Cos(sp.Angle) * (y1 - y0);   // y del plano = sur
                        e.LimitDirs.Add((off, sp.IsMPH ? sp.SpeedInd * 1.609344 : sp.SpeedInd, face < 0 ? 1 : -1));
                        break;
                }
            }
            e.Platforms.Sort(); e.Sidings.Sort(); e.MilePosts.Sort(); e.LimitDirs.Sort();
            if (e.Platforms.Count > 0) { e.Station[0] = e.Platforms[0].Station; e.Station[1] = e.Platforms[e.Platforms.Count - 1].Station; }
        }
        return g;
    }

    /// <summary>Si el andén sigue desde su marca hacia B: su pareja está más adelante en la vía o, en otra
    /// vía, más cerca del extremo B que del A.</summary>
    static bool ToEnd(PlatformItem p, TrItem[] items, int[] refs, List<(double X, double Z)> w)
    {
        uint link = p.LinkedPlatformItemId;
        if (link >= items.Length || items[link] == null) return false;
        var o = items[link];
        if (refs.Contains((int)link)) return o.SData1 > p.SData1;
        double x = o.TileX * 2048.0 + o.X, z = o.TileZ * 2048.0 + o.Z;
        double D((double X, double Z) p) => (p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z);
        return D(w[w.Count - 1]) < D(w[0]);
    }
}
