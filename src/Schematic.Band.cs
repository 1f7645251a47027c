using System.Drawing;

namespace SelectOR;

// bandas (eje y ramales) y pequeñas funciones de grafo y geometría
public sealed partial class Schematic
{
    /// <summary>Eje de la banda y, colgando de él, los ramales de más de 400 m que salen de sus nudos.</summary>
    static (List<(double, double)> poly, List<List<(double, double)>> spurs) BandSpines(RouteGraph g, List<int> edges, List<string> st,
        int entry = -1, string entrySt = null, int exit = -1)
    {
        var spurs = new List<List<(double, double)>>();
        var poly = BandSpine(g, edges, out var on, st, entry, entrySt, exit, st);
        if (poly == null) return (null, spurs);
        var onNodes = new HashSet<int>(on.SelectMany(e => new[] { g.Edges[e].A, g.Edges[e].B }).Where(n => n >= 0));
        var rest = new HashSet<int>(edges.Where(e => e >= 0 && e < g.Count && !on.Contains(e)));
        while (rest.Count > 0)
        {
            // cada pieza conexa del resto, recorrida desde el nudo por el que cuelga del eje
            var comp = new HashSet<int> { rest.First() };
            var q = new Queue<int>(comp);
            while (q.Count > 0)
            {
                var ed = g.Edges[q.Dequeue()];
                foreach (int n in new[] { ed.A, ed.B })
                    if (n >= 0) foreach (int f in g.EdgesAt(n)) if (rest.Contains(f) && comp.Add(f)) q.Enqueue(f);
            }
            rest.ExceptWith(comp);
            int root = comp.SelectMany(e => new[] { g.Edges[e].A, g.Edges[e].B }).FirstOrDefault(onNodes.Contains, -1);
            if (root < 0 || comp.Sum(e => g.Edges[e].Len) < 400) continue;
            var sp = BandSpine(g, comp, out _, null, root);
            if (sp != null) spurs.Add(sp);
        }
        return (poly, spurs);
    }

    /// <summary>Esquema de una banda: sus estaciones y aristas sobre el eje dado, con sus ramales.</summary>
    static Schematic BuildBand(RouteGraph g, RoomMapGeo geo, string label, List<string> st, List<(double, double)> spine, int flip,
        List<int> edges, List<List<(double, double)>> spurs)
    {
        var m = new Schematic
        {
            _g = g, Station = label, _flip = flip, _bandSt = new HashSet<string>(st, StringComparer.Ordinal),
            _bandEdges = new HashSet<int>(edges), _sp = spine.Select(p => (p.Item1, p.Item2)).ToList(),
        };
        m.PrepareSpine();
        var br = new List<SpineBranch>();
        foreach (var s in spurs.Where(s => s.Count >= 2))
        {
            var (cum, grid) = PolyIndex(s.Select(p => (p.Item1, p.Item2)).ToList());
            var (u0, v0) = m.SpineUV(s[0].Item1, s[0].Item2);
            double u1 = m.SpineUV(s[^1].Item1, s[^1].Item2).u;
            br.Add(new SpineBranch { P = s.Select(p => (p.Item1, p.Item2)).ToList(), Cum = cum, Grid = grid, U0 = u0, V0 = v0, Sign = u1 >= u0 ? 1 : -1 });
        }
        m._branches = br;
        m._spLast = (double.NaN, double.NaN, double.NaN, double.NaN);
        return m.Make(geo) ? m : null;
    }

    /// <summary>Punto 50 m antes del comienzo del eje, en la dirección de sus primeros 60 m.</summary>
    static (double S, double T) SpineEnd(List<(double S, double T)> p)
    {
        var a = p[0];
        int k = 1;
        while (k < p.Count - 1 && Math.Sqrt((p[k].S - a.S) * (p[k].S - a.S) + (p[k].T - a.T) * (p[k].T - a.T)) < 60) k++;
        double dx = a.S - p[k].S, dy = a.T - p[k].T, l = Math.Sqrt(dx * dx + dy * dy);
        return l < 1e-9 ? a : (a.S + dx / l * 50, a.T + dy / l * 50);
    }

    static void Relax(int node, double d, Dictionary<int, double> dist, PriorityQueue<int, double> pq)
    {
        if (node < 0 || dist.TryGetValue(node, out double old) && old <= d) return;
        dist[node] = d; pq.Enqueue(node, d);
    }

    /// <summary>Vecinos de n por tramos cortos (hasta 80 m) que llevan a otra aguja: (arista, nudo).</summary>
    static List<(int, int)> Neighbours(RouteGraph g, int n)
    {
        var r = new List<(int, int)>();
        foreach (int e in g.EdgesAt(n))
        {
            var ed = g.Edges[e];
            int o = ed.A == n ? ed.B : ed.A;
            if (o >= 0 && o != n && ed.Len <= 80 && g.EdgesAt(o).Count >= 3) r.Add((e, o));
        }
        return r;
    }

    static (double, double) NodeXY(RouteGraph g, int n)
    {
        foreach (int e in g.EdgesAt(n))
        {
            var ed = g.Edges[e];
            return ed.A == n ? (ed.X[0], ed.Y[0]) : (ed.X[^1], ed.Y[^1]);
        }
        return (double.NaN, double.NaN);
    }

    /// <summary>¿Se cortan los segmentos a-b y c-d en un punto interior de ambos?</summary>
    static bool SegmentsCross((double, double) a, (double, double) b, (double, double) c, (double, double) d)
    {
        double Side((double, double) p, (double, double) q, (double, double) r) =>
            (q.Item1 - p.Item1) * (r.Item2 - p.Item2) - (q.Item2 - p.Item2) * (r.Item1 - p.Item1);
        double d1 = Side(c, d, a), d2 = Side(c, d, b), d3 = Side(a, b, c), d4 = Side(a, b, d);
        return d1 * d2 < 0 && d3 * d4 < 0;
    }

    /// <summary>Los puntos ordenados a lo largo de su eje principal, con su posición; spread: anchura transversal.</summary>
    static List<((double, double), double)> AlongAxis(List<(double, double)> ps, out double spread)
    {
        double mx = ps.Average(p => p.Item1), my = ps.Average(p => p.Item2), sxx = 0, sxy = 0, syy = 0;
        foreach (var p in ps) { sxx += (p.Item1 - mx) * (p.Item1 - mx); sxy += (p.Item1 - mx) * (p.Item2 - my); syy += (p.Item2 - my) * (p.Item2 - my); }
        double an = 0.5 * Math.Atan2(2 * sxy, sxx - syy), ax = Math.Cos(an), ay = Math.Sin(an);
        var vs = ps.Select(p => -(p.Item1 - mx) * ay + (p.Item2 - my) * ax).ToList();
        spread = vs.Count > 0 ? vs.Max() - vs.Min() : 0;
        return ps.Select(p => (p, (p.Item1 - mx) * ax + (p.Item2 - my) * ay)).OrderBy(t => t.Item2).ToList();
    }

    /// <summary>Ángulo en grados llevado a (-180, 180].</summary>
    static double NormAngle(double a) { a %= 360; return a > 180 ? a - 360 : a <= -180 ? a + 360 : a; }

    /// <summary>Diferencia entre dos rumbos en radianes, de 0 a π.</summary>
    static double HeadingDiff(double a, double b) => Math.Abs(Math.IEEERemainder(a - b, 2 * Math.PI));

    /// <summary>¿Cae el cruce p a menos de 2 m de un extremo de una de las dos aristas? (empalme, no cruce)</summary>
    static bool NearEdgeEnd(PointF p, ref EdgePair k)
    {
        foreach (var ed in new[] { k.EA, k.EB })
            if (Dist(p, new PointF(ed.X[0], ed.Y[0])) < 2f || Dist(p, new PointF(ed.X[^1], ed.Y[^1])) < 2f) return true;
        return false;
    }

    /// <summary>Punto medio de unos puertos.</summary>
    static PointF PortsMidpoint(List<Port> ps) =>
        ps.Count == 0 ? PointF.Empty : new PointF(ps.Average(p => p.At.X), ps.Average(p => p.At.Y));

    /// <summary>¿Corren a-b y c-d superpuestos más de un píxel?</summary>
    static bool SegOverlap(PointF a, PointF b, PointF c, PointF d) => Collinear(a, b, c, d) > 1f;

    static bool SegCut(PointF a, PointF b, PointF c, PointF d) => Cut(a, b, c, d, out _);

    private sealed partial class LayoutContext
    {
        /// <summary>¿Sale la cadena u de la cadena c por el desvío del nudo n?</summary>
        internal bool divergeFrom(int n, int u, int c) =>
            divergeOf.TryGetValue(n, out int d) && chainOf.TryGetValue(d, out var cd) && ReferenceEquals(cd, chains[u])
            && g.EdgesAt(n).Any(e => e != d && chainOf.TryGetValue(e, out var ce) && ReferenceEquals(ce, chains[c]));
    }
}
