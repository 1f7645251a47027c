namespace SelectOR;

/// <summary>
/// Hoja de ruta: puntos pegados a las vías del RouteGraph y, entre cada dos, el camino más corto
/// por las vías (Dijkstra sobre las aristas, sin pasar de un ramal de una aguja al otro), con los
/// límites de velocidad que se van encontrando en el sentido de la marcha.
/// </summary>
public sealed class RoadBook
{
    public sealed class Pt { public double Lat, Lon; public bool Guide; internal int E; internal double Off; }

    public RouteGraph Graph;
    public readonly List<Pt> Points = new();
    public int ReachedPoints;                                             // puntos ya alcanzados en la marcha
    public bool HasPlan { get; private set; }
    public double TotalLen { get; private set; }
    public readonly List<(double d, double kmh)> LimitsAhead = new();     // m desde el inicio, por orden
    readonly List<List<(int E, double A, double B)>> _legs = new();        // A > B: hacia el extremo A
    string _dir;

    /// <summary>Hoja vacía para la ruta dir; el grafo solo se conserva si la ruta es la misma.</summary>
    public void Reset(string dir)
    {
        if (dir != _dir) Graph = null;
        _dir = dir; Points.Clear(); ReachedPoints = 0; Replan();
    }

    public bool AddPoint(double lat, double lon, double maxM)
    {
        if (!Snap(lat, lon, maxM, out var p)) return false;
        Points.Add(p); return true;
    }

    public bool RemovePoint(int i)
    {
        if (i < ReachedPoints || i >= Points.Count) return false;
        Points.RemoveAt(i); Replan(); return true;
    }

    public bool MovePoint(int i, double lat, double lon, double maxM)
    {
        if (!Snap(lat, lon, maxM, out var p)) return false;
        Points[i] = p; Replan(); return true;
    }

    /// <summary>Intercala un punto de paso en el tramo leg (entre los puntos leg y leg + 1).</summary>
    public bool InsertVia(int leg, double lat, double lon, double maxM)
    {
        if (!Snap(lat, lon, maxM, out var p)) return false;
        Points.Insert(leg + 1, p); Replan(); return true;
    }

    /// <summary>Rehace el camino por todos los puntos; sin camino entre dos de ellos no hay plan.</summary>
    public void Replan()
    {
        _legs.Clear(); LimitsAhead.Clear(); TotalLen = 0; HasPlan = false;
        if (Graph == null || Points.Count < 2) return;
        for (int k = 0; k + 1 < Points.Count; k++)
        {
            var l = Leg(Points[k], Points[k + 1]);
            if (l == null) { _legs.Clear(); return; }
            _legs.Add(l);
        }
        foreach (var (e, a, b) in _legs.SelectMany(l => l))
        {
            int dir = b > a ? 1 : -1;
            foreach (var (off, kmh, ld) in Graph.Edges[e].LimitDirs)
                if (a != b && (ld == 0 || ld == dir) && off >= Math.Min(a, b) && off <= Math.Max(a, b))
                    LimitsAhead.Add((TotalLen + Math.Abs(off - a), kmh));
            TotalLen += Math.Abs(b - a);
        }
        LimitsAhead.Sort();
        HasPlan = true;
    }

    /// <summary>Punto del plan a d metros del inicio (se clava en sus puntas).</summary>
    public (double Lat, double Lon) LatLonAt(double d)
    {
        var ps = _legs.SelectMany(l => l).ToList();
        for (int i = 0; i < ps.Count; i++)
        {
            var (e, a, b) = ps[i]; double l = Math.Abs(b - a);
            if (d <= l || i == ps.Count - 1) { var (x, y) = Graph.PointAt(e, a + Math.Sign(b - a) * Math.Max(0, Math.Min(d, l))); return Graph.Unproj(x, y); }
            d -= l;
        }
        return (double.NaN, double.NaN);
    }

    /// <summary>Los tramos del plan en lat/lon, para dibujarlo.</summary>
    public List<(double Lat, double Lon)[]> Lines() => _legs.Select(l => Trace(l).Select(q => Graph.Unproj(q.X, q.Y)).ToArray()).ToList();

    /// <summary>Límite vigente a d metros del inicio; NaN antes del primer poste (o con d NaN).</summary>
    public double LimitAt(double d)
    {
        double kmh = double.NaN;
        foreach (var (ld, v) in LimitsAhead) { if (!(ld <= d)) break; kmh = v; }
        return kmh;
    }

    /// <summary>Sigue la marcha: metros desde el inicio hasta el sitio del plan más cercano a (lat, lon),
    /// a menos de m y sin volver a tramos ya pasados; los puntos a menos de m por delante de él quedan
    /// alcanzados, el último solo al llegar a él. NaN si no está en el plan (ni una vez hecho).</summary>
    public double Follow(double lat, double lon, double m)
    {
        var (px, py) = Graph.Proj(lat, lon);
        double at = double.NaN, start = 0, near = m;
        var starts = new List<double>();
        for (int k = 0; k < _legs.Count; k++)
        {
            starts.Add(start);
            var t = Trace(_legs[k]); double run = start;
            for (int i = 1; i < t.Count; i++)
            {
                double ax = t[i - 1].X, ay = t[i - 1].Y, dx = t[i].X - ax, dy = t[i].Y - ay, l2 = dx * dx + dy * dy;
                double f = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / l2));
                double d = Math.Sqrt(Math.Pow(ax + dx * f - px, 2) + Math.Pow(ay + dy * f - py, 2));
                if (k >= ReachedPoints - 1 && d <= near) { near = d; at = run + f * Math.Sqrt(l2); }
                run += Math.Sqrt(l2);
            }
            start += _legs[k].Sum(p => Math.Abs(p.B - p.A));
        }
        starts.Add(start);
        if (!double.IsNaN(at)) ReachedPoints = Math.Max(ReachedPoints, starts.Count(s => s <= at + (s < start ? m : 1e-6)));
        return ReachedPoints < starts.Count ? at : double.NaN;
    }

    /// <summary>Tramo (desde un punto no alcanzado) que pasa a menos de m metros de (lat, lon); -1 si ninguno.</summary>
    public int LegAt(double lat, double lon, double m)
    {
        var (px, py) = Graph.Proj(lat, lon); int best = -1;
        for (int k = Math.Max(0, ReachedPoints - 1); k < _legs.Count; k++)
        {
            var t = Trace(_legs[k]);
            for (int i = 1; i < t.Count; i++)
            {
                double ax = t[i - 1].X, ay = t[i - 1].Y, dx = t[i].X - ax, dy = t[i].Y - ay, l2 = dx * dx + dy * dy;
                double f = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / l2));
                double d = Math.Sqrt(Math.Pow(ax + dx * f - px, 2) + Math.Pow(ay + dy * f - py, 2));
                if (d <= m) { m = d; best = k; }
            }
        }
        return best;
    }

    /// <summary>Los tramos que saldrían al mover el punto move o intercalar uno en el tramo insert
    /// en (lat, lon); snap = dónde queda pegado a la vía. null si no cae a menos de m de una vía.</summary>
    public List<(double Lat, double Lon)[]> PreviewEdit(int move, int insert, double lat, double lon, double m, out (double Lat, double Lon)? snap)
    {
        snap = null;
        if (!Snap(lat, lon, m, out var p)) return null;
        snap = (p.Lat, p.Lon);
        var pts = new List<Pt>(Points);
        int at = move >= 0 ? move : insert + 1;
        if (move >= 0) pts[move] = p; else pts.Insert(at, p);
        var res = new List<(double Lat, double Lon)[]>();
        for (int k = Math.Max(0, at - 1); k <= at && k + 1 < pts.Count; k++)
            if (Leg(pts[k], pts[k + 1]) is { } l) res.Add(Trace(l).Select(q => Graph.Unproj(q.X, q.Y)).ToArray());
        return res;
    }

    bool Snap(double lat, double lon, double maxM, out Pt p)
    {
        p = null;
        if (!Graph.Nearest(lat, lon, maxM, out int e, out double off, out _)) return false;
        var (x, y) = Graph.PointAt(e, off); var (la, lo) = Graph.Unproj(x, y);
        p = new Pt { Lat = la, Lon = lo, E = e, Off = off };
        return true;
    }

    // Aristas por las que se sigue al llegar al nodo n por e: en una aguja, del talón a los
    // ramales y de un ramal al talón; en otro nodo, las demás.
    IEnumerable<int> Onward(int e, int n)
    {
        if (!Graph.NodeLegs(n, out var ins, out var outs)) return Array.Empty<int>();
        return (outs.Length == 0 ? ins.Where(x => x != e) : ins.Contains(e) ? outs : ins).Where(x => x >= 0);
    }

    // Camino más corto de a a b. Estado 2e+1: arista e recorrida hacia B; 2e: hacia A; dist = metros
    // hasta su nodo de salida. null si no hay camino.
    List<(int E, double A, double B)> Leg(Pt a, Pt b)
    {
        var E = Graph.Edges; int n = E.Length;
        var dist = Enumerable.Repeat(double.MaxValue, 2 * n).ToArray(); var prev = new int[2 * n];
        var q = new PriorityQueue<int, double>();
        double best = a.E == b.E ? Math.Abs(b.Off - a.Off) : double.MaxValue; int last = -1; bool endFwd = false;
        void Push(int s, double d, int from) { if (d < dist[s]) { dist[s] = d; prev[s] = from; q.Enqueue(s, d); } }
        Push(2 * a.E + 1, E[a.E].Len - a.Off, -1); Push(2 * a.E, a.Off, -1);
        while (q.TryDequeue(out int s, out double d) && d < best)
        {
            if (d > dist[s]) continue;
            int e = s >> 1, nd = (s & 1) == 1 ? E[e].B : E[e].A;
            foreach (int x in Onward(e, nd))
            {
                bool fwd = E[x].A == nd;
                if (x == b.E) { double t = d + (fwd ? b.Off : E[x].Len - b.Off); if (t < best) (best, last, endFwd) = (t, s, fwd); }
                else Push(2 * x + (fwd ? 1 : 0), d + E[x].Len, s);
            }
        }
        if (best == double.MaxValue) return null;
        if (last < 0) return new() { (a.E, a.Off, b.Off) };
        var res = new List<(int E, double A, double B)> { (b.E, endFwd ? 0 : E[b.E].Len, b.Off) };
        for (int s = last; s >= 0; s = prev[s])
        {
            int e = s >> 1; double to = (s & 1) == 1 ? E[e].Len : 0;
            res.Insert(0, (e, prev[s] < 0 ? a.Off : E[e].Len - to, to));
        }
        return res;
    }

    // Los puntos del plano de un tramo, en el sentido de la marcha.
    List<(double X, double Y)> Trace(List<(int E, double A, double B)> leg)
    {
        var pts = new List<(double X, double Y)>();
        foreach (var (e, a, b) in leg)
        {
            var E = Graph.Edges[e];
            pts.Add(Graph.PointAt(e, a));
            var inner = Enumerable.Range(0, E.Cum.Length).Where(i => E.Cum[i] > Math.Min(a, b) && E.Cum[i] < Math.Max(a, b));
            foreach (int i in a < b ? inner : inner.Reverse()) pts.Add((E.X[i], E.Y[i]));
            pts.Add(Graph.PointAt(e, b));
        }
        return pts;
    }
}
