using Orts.Formats.Msts;

namespace SelectOR;

/// <summary>
/// Pasos a nivel de la ruta: los LevelCrItem del .tdb puestos sobre las aristas del grafo. Los de
/// un mismo cruce (varias vías a menos de 30 m) comparten Cluster. Aparte, en segundo plano, lee
/// los postes de señal de WORLD y los entrega por la devolución de llamada.
/// </summary>
public static class PasosNivel
{
    public sealed class Cr
    {
        public int Edge = -1;
        public double Off;
        public int Cluster;
        public uint Item;
        string _pk;

        /// <summary>Punto kilométrico del paso, contado desde el hito más cercano de su vía; "" sin hitos.</summary>
        public string PkText(RouteGraph g)
        {
            if (_pk != null) return _pk;
            var mp = g.Edges[Edge].MilePosts.OrderBy(m => Math.Abs(m.At - Off)).Take(2).ToList();
            if (mp.Count == 0) return _pk = "";
            // Con dos hitos se sabe hacia dónde crece la cuenta; con uno, hacia B.
            double sign = mp.Count == 2 && mp[0].At != mp[1].At ? Math.Sign((mp[1].Km - mp[0].Km) * (mp[1].At - mp[0].At)) : 1;
            double km = mp[0].Km + sign * (Off - mp[0].At) / 1000;
            return _pk = "PK " + km.ToString("0.000", I18n.Culture);
        }
    }

    /// <summary>Los pasos a nivel; posts recibe luego (en otro hilo) los postes de señal: id de TrItem → (x, z) del mundo.</summary>
    public static List<Cr> Load(RouteGraph g, string routeDir, TrackDatabaseFile tdb, Action<Dictionary<int, (double Lat, double Lon)>> posts)
    {
        var list = new List<Cr>();
        var nodes = tdb.TrackDB.TrackNodes; var items = tdb.TrackDB.TrItemTable;
        for (int e = 0; e < g.Edges.Length; e++)
        {
            int v = g.Edges[e].Vec;
            if (v <= 0 || v >= nodes.Length || nodes[v]?.TrVectorNode == null) continue;
            foreach (int r in nodes[v].TrVectorNode.TrItemRefs)
                if (r >= 0 && r < items.Length && items[r] is LevelCrItem lc)
                    list.Add(new Cr { Edge = e, Off = Math.Max(0, Math.Min(g.Edges[e].Len, lc.SData1)), Item = lc.TrItemId, Cluster = list.Count });
        }
        // Un cruce: los que quedan a menos de 30 m de otro toman el menor Cluster.
        for (bool again = true; again;)
        {
            again = false;
            foreach (var a in list)
                foreach (var b in list)
                    if (b.Cluster > a.Cluster && Dist(g, a, b) < 30) { b.Cluster = a.Cluster; again = true; }
        }
        if (posts != null)
            Task.Run(() =>
            {
                var d = new Dictionary<int, (double, double)>();
                var wd = Path.Combine(routeDir, "WORLD");
                if (Directory.Exists(wd))
                    foreach (var f in Directory.GetFiles(wd, "*.w"))
                    {
                        var m = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(f), @"^w([+-]\d+)([+-]\d+)\.w$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (!m.Success) continue;
                        int tx = int.Parse(m.Groups[1].Value), tz = int.Parse(m.Groups[2].Value);
                        try
                        {
                            foreach (var o in new WorldFile(f).Tr_Worldfile)
                                if (o is SignalObj s && s.Position is TWorldPosition p)
                                    foreach (var u in s.SignalUnits) d[(int)u.TrItem] = (tx * 2048.0 + p.X, tz * 2048.0 + p.Z);
                        }
                        catch { }
                    }
                posts(d);
            });
        return list;
    }

    static double Dist(RouteGraph g, Cr a, Cr b)
    {
        var (ax, ay) = g.PointAt(a.Edge, a.Off); var (bx, by) = g.PointAt(b.Edge, b.Off);
        return Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
    }
}
