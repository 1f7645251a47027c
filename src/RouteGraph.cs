namespace SelectOR;

/// <summary>
/// Grafo de vías de la ruta, leído del .tdb: cada arista es un nodo vector (Vec = índice en
/// TrackNodes) y sus extremos A/B son los nodos de aguja o de tope. Coordenadas en un plano
/// métrico propio (x este, y sur) con origen en el centro de la ruta; Proj/Unproj pasan de
/// latitud/longitud a ese plano y vuelta. Los desplazamientos a lo largo de una arista son metros
/// desde A (0..Len).
/// </summary>
public sealed partial class RouteGraph
{
    public sealed class Edge
    {
        public int A = -1, B = -1;          // nodos de los extremos (<0: extremo abierto)
        public int Vec = -1;                // índice del nodo vector en TrackNodes
        public int[] Tv = new int[2];       // nodo del .tdb enlazado en cada extremo (0: ninguno)
        public float[] X = Array.Empty<float>(), Y = Array.Empty<float>();
        public double[] Cum = Array.Empty<double>();   // largo acumulado por vértice
        public double Len;
        public string[] Station = new string[2];       // estación junto a A / junto a B
        public List<(double Off, string Station)> Platforms = new();
        public List<(double Off, string Station)> Sidings = new();
        public List<(double Off, uint Id, string Label)> PlatformNames = new();
        public List<(double Off, uint Id, uint Link, bool ToEnd)> PlatformMarks = new();
        public List<(double Off, double Kmh, int Dir)> LimitDirs = new();   // Dir: 0 ambos, +1 A→B, -1 B→A
        public List<(double At, float Km)> MilePosts = new();
    }

    public sealed class SwitchGeo
    {
        public int Node, Order, Tx, Tz, Id;   // nodo, orden de aguja, clave del objeto del mundo
        public bool Hidden;
        public double Lat, Lon;
        public List<(double Lat, double Lon)>[] Branch = new List<(double Lat, double Lon)>[2];
    }

    sealed class Junc { public int Trail = -1; public int[] Exits = Array.Empty<int>(); public int Tx, Tz, Id; }

    public Edge[] Edges = Array.Empty<Edge>();
    public int Count => Edges.Length;
    public int[] JunctionOrder = Array.Empty<int>();   // índice = orden de la aguja
    readonly Dictionary<int, List<int>> _at = new();
    readonly Dictionary<int, Junc> _junc = new();
    readonly HashSet<int> _ends = new();
    double _lat0, _lon0, _kx = M, _ky = M;
    const double M = 6370997 * Math.PI / 180;           // metros por grado (la esfera de OrGeo)

    public List<int> EdgesAt(int node) => _at.TryGetValue(node, out var l) ? l : new List<int>();
    public bool IsDeadEnd(int node) => _ends.Contains(node);

    /// <summary>Clave de un extremo de arista: el nodo si lo hay, si no una propia y única.</summary>
    public long Pack(int e, bool atA)
    {
        int n = atA ? Edges[e].A : Edges[e].B;
        return n >= 0 ? n : -2 - 2L * e - (atA ? 0 : 1);
    }

    public (double X, double Y) Proj(double lat, double lon) => ((lon - _lon0) * _kx, (_lat0 - lat) * _ky);
    public (double Lat, double Lon) Unproj(double x, double y) => (_lat0 - y / _ky, _lon0 + x / _kx);

    void SetOrigin(double lat0, double lon0) { _lat0 = lat0; _lon0 = lon0; _kx = M * Math.Cos(lat0 * Math.PI / 180); }

    public (double X, double Y) PointAt(int e, double off)
    {
        var E = Edges[e];
        int n = E.X.Length;
        if (n == 0) return (double.NaN, double.NaN);
        if (n == 1 || off <= 0) return (E.X[0], E.Y[0]);
        if (off >= E.Len) return (E.X[n - 1], E.Y[n - 1]);
        int i = Array.BinarySearch(E.Cum, off);
        if (i >= 0) return (E.X[i], E.Y[i]);
        i = ~i;   // primer vértice más allá de off
        double f = (off - E.Cum[i - 1]) / Math.Max(1e-9, E.Cum[i] - E.Cum[i - 1]);
        return (E.X[i - 1] + (E.X[i] - E.X[i - 1]) * f, E.Y[i - 1] + (E.Y[i] - E.Y[i - 1]) * f);
    }

    /// <summary>Ajusta (lat, lon) a la arista más cercana, si queda a menos de maxM metros.</summary>
    public bool Nearest(double lat, double lon, double maxM, out int e, out double off, out double dist)
        => Snap(Enumerable.Range(0, Edges.Length), lat, lon, maxM, out e, out off, out dist);

    public bool NearestOn(IEnumerable<int> edges, double lat, double lon, double maxM, out int e, out double off)
        => Snap(edges, lat, lon, maxM, out e, out off, out _);

    bool Snap(IEnumerable<int> edges, double lat, double lon, double maxM, out int e, out double off, out double dist)
    {
        var (px, py) = Proj(lat, lon);
        e = -1; off = 0; dist = double.MaxValue;
        foreach (int k in edges)
        {
            if (k < 0 || k >= Edges.Length) continue;
            var E = Edges[k];
            for (int i = 1; i < E.X.Length; i++)
            {
                double ax = E.X[i - 1], ay = E.Y[i - 1], dx = E.X[i] - ax, dy = E.Y[i] - ay, l2 = dx * dx + dy * dy;
                double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / l2));
                double qx = ax + dx * t - px, qy = ay + dy * t - py, d = Math.Sqrt(qx * qx + qy * qy);
                if (d < dist) { dist = d; e = k; off = E.Cum[i - 1] + t * (E.Cum[i] - E.Cum[i - 1]); }
            }
        }
        if (e >= 0 && dist <= maxM) return true;
        e = -1; off = 0;
        return false;
    }

    /// <summary>Rumbo en grados (plano, atan2 de y sobre x) con que la arista sale de su nodo A o B.</summary>
    public double LegAngle(int e, bool atA)
    {
        double len = Edges[e].Len, d = Math.Min(10, len);
        var (x0, y0) = PointAt(e, atA ? 0 : len);
        var (x1, y1) = PointAt(e, atA ? d : len - d);
        return Math.Atan2(y1 - y0, x1 - x0) * 180 / Math.PI;
    }

    /// <summary>Aristas de entrada (talón) y de salida de un nodo; una aguja da 1 + 2.</summary>
    public bool NodeLegs(int n, out int[] ins, out int[] outs)
    {
        if (_junc.TryGetValue(n, out var j)) { ins = j.Trail >= 0 ? new[] { j.Trail } : Array.Empty<int>(); outs = j.Exits; return true; }
        ins = EdgesAt(n).ToArray(); outs = Array.Empty<int>();
        return ins.Length > 0;
    }

    /// <summary>Aguja del nodo n: su orden, la arista de talón, la clave del objeto del mundo y las
    /// salidas (exits[i] = ramal de la posición i).</summary>
    public bool JunctionOf(int n, out int order, out int trail, out (int Tx, int Tz, int Id) key, out int[] exits)
    {
        order = Array.IndexOf(JunctionOrder, n);
        if (!_junc.TryGetValue(n, out var j)) { trail = -1; key = default; exits = null; return false; }
        trail = j.Trail; key = (j.Tx, j.Tz, j.Id); exits = j.Exits;
        return true;
    }

    /// <summary>Una aguja por nodo de aguja, en el orden de JunctionOrder, con sus ramales de legM metros.</summary>
    public List<SwitchGeo> SwitchGeometry(double legM)
    {
        var list = new List<SwitchGeo>();
        for (int o = 0; o < JunctionOrder.Length; o++)
        {
            int n = JunctionOrder[o];
            var j = _junc[n];
            var s = new SwitchGeo { Node = n, Order = o, Tx = j.Tx, Tz = j.Tz, Id = j.Id, Hidden = j.Trail < 0 || j.Exits.Length < 2 };
            s.Branch = new List<(double Lat, double Lon)>[Math.Max(2, j.Exits.Length)];
            int any = j.Trail >= 0 ? j.Trail : j.Exits.FirstOrDefault(x => x >= 0);
            if (any >= 0 && any < Edges.Length)
            {
                var (x, y) = PointAt(any, Edges[any].A == n ? 0 : Edges[any].Len);
                (s.Lat, s.Lon) = Unproj(x, y);
            }
            for (int k = 0; k < j.Exits.Length; k++)
            {
                int e = j.Exits[k];
                if (e < 0) continue;
                var E = Edges[e]; bool fromA = E.A == n; double l = Math.Min(legM, E.Len);
                s.Branch[k] = new List<(double Lat, double Lon)>();
                for (double d = 0; ; d = Math.Min(l, d + 5))
                {
                    var (x, y) = PointAt(e, fromA ? d : E.Len - d);
                    s.Branch[k].Add(Unproj(x, y));
                    if (d >= l) break;
                }
                if (s.Branch[k].Count < 2) s.Branch[k].Add(s.Branch[k][0]);
            }
            list.Add(s);
        }
        return list;
    }

    /// <summary>Arista que sigue a e al pasar por el nodo n, con las agujas donde switchPos diga.</summary>
    int Next(int e, int n, Func<int, int> switchPos)
    {
        if (n < 0) return -1;
        if (_junc.TryGetValue(n, out var j))
        {
            if (e != j.Trail) return j.Trail;
            if (j.Exits.Length == 0) return -1;
            return j.Exits[Math.Max(0, Math.Min(j.Exits.Length - 1, switchPos?.Invoke(n) ?? 0))];
        }
        foreach (int x in EdgesAt(n)) if (x != e) return x;
        return -1;
    }

    /// <summary>
    /// Tramos recorridos desde el punto (lat, lon) del nodo vector tn: se salta from metros y se
    /// recorren len metros más, hacia B si dir es 1 y hacia A si no, pasando las agujas por la
    /// posición que dé switchPos. A &gt; B en un tramo: recorrido hacia atrás. null si el punto no
    /// cae sobre la vía. count (el dato de vagones del simulador) no cambia el recorrido.
    /// </summary>
    public IEnumerable<(int E, double A, double B)> PathPieces(int tn, double lat, double lon, int dir, int count,
        double from, double len, Func<int, int> switchPos)
    {
        var on = Enumerable.Range(0, Edges.Length).Where(x => Edges[x].Vec == tn).ToList();
        if (!NearestOn(on.Count > 0 ? on : Enumerable.Range(0, Edges.Length), lat, lon, 60, out int e, out double off)) return null;
        var res = new List<(int E, double A, double B)>();
        bool fwd = dir == 1;
        double skip = Math.Max(0, from), left = len;
        for (int guard = 0; e >= 0 && left > 1e-6 && guard < 10000; guard++)
        {
            var E = Edges[e];
            double room = fwd ? E.Len - off : off, step = Math.Min(room, skip + left);
            double a = off + (fwd ? 1 : -1) * Math.Min(skip, room), b = off + (fwd ? step : -step);
            if (skip < room) { res.Add((e, a, b)); left -= Math.Abs(b - a); }
            skip = Math.Max(0, skip - room);
            if (left <= 1e-6) break;
            int n = fwd ? E.B : E.A, nx = Next(e, n, switchPos);
            if (nx < 0 || nx == e) break;
            fwd = Edges[nx].A == n;
            off = fwd ? 0 : Edges[nx].Len;
            e = nx;
        }
        return res;
    }

    /// <summary>Lo mismo que PathPieces, como puntos del plano; walked = metros recorridos.</summary>
    public IList<(double, double)> PathAhead(int tn, double lat, double lon, int dir, int count,
        double from, double len, Func<int, int> switchPos, out double walked)
    {
        walked = 0;
        var ps = PathPieces(tn, lat, lon, dir, count, from, len, switchPos);
        if (ps == null) return null;
        var pts = new List<(double, double)>();
        foreach (var (e, a, b) in ps)
        {
            walked += Math.Abs(b - a);
            var E = Edges[e];
            pts.Add(PointAt(e, a));
            var inner = Enumerable.Range(0, E.Cum.Length).Where(i => E.Cum[i] > Math.Min(a, b) && E.Cum[i] < Math.Max(a, b));
            foreach (int i in a < b ? inner : inner.Reverse()) pts.Add((E.X[i], E.Y[i]));
            pts.Add(PointAt(e, b));
        }
        return pts;
    }
}
