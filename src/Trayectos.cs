using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SelectOR {
    /// Cada línea que recorre el tren, con sentido, sacada de las zonas de línea de la esquemática.
    public static class Trayectos {
        /// <summary>
        /// Group 3, the optional number in brackets, is not used; zones that differ only by it fall
        /// into the same line.
        /// </summary>
        private static readonly Regex Linea = new Regex(@"^Línea (.+?) – (.+?)(?: \((\d+)\))?$");

        public sealed class Via { public string Id; public int K; public double Len => Items.Sum(i => i.To - i.From); public List<Item> Items = new(); }
        public sealed class Item { public int Edge, Vec; public double From, To; public bool ToB; }
        public sealed class Trayecto { public string Name, A, B; public List<string> Zones = new(); public List<Via> Vias = new(); }

        /// <summary>
        /// Agrupa las zonas de línea por sus dos estaciones y, con los tramos que dibuja cada una,
        /// arma las vías de cada trayecto, cada una orientada desde la estación A.
        /// </summary>
        public static List<Trayecto> Build(RouteGraph g, IList<Schematic.Zone> zones, Action<string>? log = null) {
            var out_ = new List<Trayecto>();
            // Una posición por nombre de estación; si el nombre se repite, vale la primera.
            var grafo = Schematic.Stations(g).GroupBy(s => s.Name)
                .ToDictionary(q => q.Key, q => (q.First().X, q.First().Y), StringComparer.Ordinal);
            var porTren = zones.Where(z => z.Line && Linea.IsMatch(z.Name))
                .GroupBy(z => { var m = Linea.Match(z.Name); return m.Groups[1].Value + " – " + m.Groups[2].Value; })
                .OrderBy(q => q.Key, StringComparer.Ordinal).ToList();

            // De cada línea, los tramos y el rango de metros que dibuja en ellos su esquemática.
            var all = new Dictionary<string, Dictionary<int, (double A, double B)>>(StringComparer.Ordinal);
            foreach (var zg in porTren) {
                var parts = new Dictionary<int, (double A, double B)>();
                foreach (var z in zg) {
                    Schematic sc = null;
                    // A zone whose schematic fails to build or comes back null adds no edges to
                    // the line.
                    try { sc = Schematic.Build(g, null, z); } catch { }
                    if (sc == null) continue;
                    foreach (var e in sc.DrawnEdges)
                        if (sc.DrawnRange(e, out var a, out var b) && b - a > 1) {
                            // Several zones of one line can draw the same edge; the ranges merge
                            // into their span, including any gap between them.
                            parts[e] = parts.TryGetValue(e, out var p)
                                ? (Math.Min(p.A, a), Math.Max(p.B, b)) : (a, b);
                        }
                }
                all[zg.Key] = parts;
            }
            // Lo que dibujan dos líneas a la vez no se queda en ninguna.
            Unshare(all, log);

            foreach (var zg in porTren) {
                var parts = all[zg.Key];
                var name = "Línea " + zg.Key;
                var m = Linea.Match(zg.First().Name);
                var tr = new Trayecto { Name = name, A = m.Groups[1].Value, B = m.Groups[2].Value,
                    Zones = zg.Select(z => z.Name).ToList() };
                // Without both station positions no track can be oriented, so the line is left out
                // of the output.
                if (!grafo.TryGetValue(tr.A, out var ca) || !grafo.TryGetValue(tr.B, out var cb)) {
                    if (log != null) log(name + ": sin las dos estaciones");
                    continue;
                }
                var edges = parts.Keys.OrderBy(e => e).ToList();
                // Dos tramos de la línea que llegan a un mismo nodo se juntan cuando siguen recto a
                // través de él, es decir, cuando salen del nodo en sentidos casi opuestos. Se mira
                // solo su primer tramo desde el nodo: la recta entera no sirve, que en un tramo en
                // bucle acaba apuntando al lado opuesto.
                var grpOf = edges.ToDictionary(e => e, e => e);
                // Union-find with path halving; each step points the edge to its grandparent, so
                // later lookups take fewer hops.
                int Find(int e) { while (grpOf[e] != e) e = grpOf[e] = grpOf[grpOf[e]]; return e; }
                // Dirección de un tramo al salir del nodo n, tomada en sus primeros 60 m.
                (double, double) Dir(int e, int n) {
                    // Short edges use their full length; on an edge under 60 m the direction comes
                    // from end to end.
                    double len = g.Edges[e].Len, d = Math.Min(60, len);
                    bool ida = g.Edges[e].A == n;
                    var p0 = g.PointAt(e, ida ? 0 : len);
                    var p1 = g.PointAt(e, ida ? d : len - d);
                    double dx = p1.X - p0.X, dy = p1.Y - p0.Y, l = Math.Sqrt(dx * dx + dy * dy);
                    // A zero-length direction gives a dot product of 0 with any other, which never
                    // passes the -0.7 limit.
                    return l < 1e-6 ? (0, 0) : (dx / l, dy / l);
                }
                bool Empieza(int e) => parts[e].A <= 1;
                bool Acaba(int e) => parts[e].B >= g.Edges[e].Len - 1;
                var nodos = new SortedSet<int>();
                foreach (var e in edges) {
                    // A partial range that stops short of an end must not join at that end's node;
                    // only ranges reaching within 1 m of the edge end count as touching it.
                    if (Empieza(e) && g.Edges[e].A >= 0) nodos.Add(g.Edges[e].A);
                    if (Acaba(e) && g.Edges[e].B >= 0) nodos.Add(g.Edges[e].B);
                }
                foreach (var n in nodos) {
                    var cand = g.EdgesAt(n).Distinct()
                        .Where(f => parts.ContainsKey(f) && g.Edges[f].A != g.Edges[f].B
                            && (g.Edges[f].A == n ? Empieza(f) : Acaba(f)))
                        .OrderBy(f => f).ToList();
                    var pares = new List<(int, int, double, double)>();
                    for (int a = 0; a < cand.Count; a++) for (int b = a + 1; b < cand.Count; b++) {
                        var da = Dir(cand[a], n); var db = Dir(cand[b], n);
                        pares.Add((cand[a], cand[b], da.Item1 * db.Item1 + da.Item2 * db.Item2,
                            parts[cand[a]].B - parts[cand[a]].A + parts[cand[b]].B - parts[cand[b]].A));
                    }
                    // Primero los pares más opuestos y, a igualdad, los más largos; cada tramo entra
                    // en un solo par.
                    var hechos = new HashSet<int>();
                    foreach (var p in pares.OrderBy(p => p.Item3).ThenByDescending(p => p.Item4)) {
                        // A dot product above -0.7 means the two edges leave the node less than
                        // about 134 degrees apart, so they are not treated as running straight
                        // through.
                        if (p.Item3 > -0.7 || hechos.Contains(p.Item1) || hechos.Contains(p.Item2)) continue;
                        hechos.Add(p.Item1); hechos.Add(p.Item2);
                        grpOf[Find(p.Item1)] = Find(p.Item2);
                    }
                }
                int k = 0;
                foreach (var grp in edges.GroupBy(Find).Select(q => q.ToList()).OrderBy(q => q.Min())) {
                    // cada tramo tiene dos puntas; se parte de la más cercana a la estación A
                    var caras = grp.SelectMany(e => new[] { (e, true), (e, false) }).ToList();
                    // si la punta más cercana a A y la más cercana a B son la misma, la vía no tiene
                    // sentido claro
                    var d0 = caras.OrderBy(q => Dist2(g.PointAt(q.Item1, q.Item2 ? parts[q.Item1].A : parts[q.Item1].B), ca)).First();
                    var d1 = caras.OrderBy(q => Dist2(g.PointAt(q.Item1, q.Item2 ? parts[q.Item1].A : parts[q.Item1].B), cb)).First();
                    // When the same end is nearest to both stations, no direction can be chosen
                    // and the group is dropped with no number used.
                    if (d0.Item1 == d1.Item1 && d0.Item2 == d1.Item2) { if (log != null) log($"{name}: vía {k} sin sentido claro"); continue; }
                    var v = new Via { K = k, Id = name + "#" + k };
                    var seen = new HashSet<int>();
                    var q = new Queue<(int, bool)>();
                    q.Enqueue((d0.Item1, d0.Item2));
                    while (q.Count > 0) {
                        var (e, bStart) = q.Dequeue();
                        if (!seen.Add(e)) continue;
                        v.Items.Add(new Item { Edge = e, Vec = g.Edges[e].Vec, From = parts[e].A, To = parts[e].B, ToB = bStart });
                        int node = bStart ? g.Edges[e].B : g.Edges[e].A;
                        // The walk only crosses a node when the drawn range actually reaches that
                        // end of the edge, so a trimmed edge does not pull in its neighbours.
                        if (!(bStart ? Acaba(e) : Empieza(e)) || node < 0) continue;
                        foreach (var f in g.EdgesAt(node)) {
                            if (f == e || !grp.Contains(f) || seen.Contains(f)) continue;
                            // ToB is true when the next edge is entered at its A end, so it is
                            // then travelled from A towards B.
                            q.Enqueue((f, g.Edges[f].A == node));
                        }
                    }
                    // los tramos del grupo que el recorrido no alcanzó se añaden hacia B si su
                    // principio queda más cerca de la estación A que su final
                    foreach (var e in grp.Where(q => !seen.Contains(q))) {
                        // Edges the walk did not reach get a direction from which end of their
                        // drawn range lies nearer to station A.
                        var toB = Dist2(g.PointAt(e, parts[e].A), ca) < Dist2(g.PointAt(e, parts[e].B), ca);
                        v.Items.Add(new Item { Edge = e, Vec = g.Edges[e].Vec, From = parts[e].A, To = parts[e].B, ToB = toB });
                    }
                    // Groups shorter than 50 m of drawn track are discarded without using up a
                    // number.
                    if (v.Len < 50) continue;
                    tr.Vias.Add(v); k++;
                }
                if (tr.Vias.Count == 0) continue;
                // Se quedan las vías de al menos la mitad de largo que la más larga.
                var max0 = tr.Vias.Max(v => v.Len);
                // Example: with tracks of 800, 500 and 300 m, the limit is 400 m and the 300 m
                // track goes.
                tr.Vias = tr.Vias.Where(v => v.Len >= max0 * 0.5).ToList();
                // Numbers are reassigned after filtering so they stay consecutive from zero in
                // ascending order of lowest edge.
                for (int i = 0; i < tr.Vias.Count; i++) { tr.Vias[i].K = i; tr.Vias[i].Id = tr.Name + "#" + i; }
                out_.Add(tr);
            }
            return out_;
        }

        /// Donde dos líneas dibujan a la vez más de un metro del mismo tramo, ese solapamiento se
        /// quita de las dos. Si cubre todo lo suyo, el tramo se va; si no, se recorta.
        static void Unshare(Dictionary<string, Dictionary<int, (double A, double B)>> all, Action<string>? log) {
            var keys = all.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
            // Overlaps are found on an untouched copy, so trimming one pair does not change which
            // overlaps later pairs see.
            var res = keys.ToDictionary(k => k, k => new Dictionary<int, (double A, double B)>(all[k]), StringComparer.Ordinal);
            for (int i = 0; i < keys.Count; i++) {
                for (int j = i + 1; j < keys.Count; j++) {
                    foreach (var e in res[keys[i]].Keys.Where(res[keys[j]].ContainsKey).ToList()) {
                        var (a1, b1) = res[keys[i]][e]; var (a2, b2) = res[keys[j]][e];
                        var a = Math.Max(a1, a2); var b = Math.Min(b1, b2);
                        if (b - a <= 1) continue;
                        log?.Invoke($"tramo {e}: {a:0}..{b:0} m en «{keys[i]}» y «{keys[j]}»: de ninguno");
                        foreach (var zn in new[] { keys[i], keys[j] }) {
                            // The edge may already have been removed from this line by an earlier
                            // pair.
                            if (!all[zn].TryGetValue(e, out var p)) continue;
                            (double, double) re;
                            // Within 1 m on both sides counts as covering the whole range, so the
                            // edge is removed.
                            if (a <= p.A + 1 && b >= p.B - 1) all[zn].Remove(e);
                            else {
                                // se quita el solapamiento; si cae en medio, se queda el lado más largo
                                if (a <= p.A + 1) re = (b, p.B); else if (b >= p.B - 1) re = (p.A, a);
                                else re = a - p.A >= p.B - b ? (p.A, a) : (b, p.B);
                                // A remainder of 1 m or less is not kept.
                                if (re.Item2 - re.Item1 > 1) all[zn][e] = re; else all[zn].Remove(e);
                            }
                        }
                    }
                }
            }
        }

        internal static double Dist2((double X, double Y) p, (double X, double Y) c) =>
            (p.X - c.X) * (p.X - c.X) + (p.Y - c.Y) * (p.Y - c.Y);

        /// FNV-1a del texto de los trayectos.
        public static string Hash(List<Trayecto> l) {
            // FNV-1a 32-bit offset basis and prime, applied to each UTF-16 char, not to bytes.
            uint h = 2166136261;
            foreach (var c in Txt(l)) { h ^= c; h *= 16777619; }
            return h.ToString("x8");
        }

        public static string Txt(List<Trayecto> l) {
            var I = CultureInfo.InvariantCulture;
            var b = new StringBuilder();
            foreach (var tr in l) {
                b.Append("T\t").Append(tr.Name).Append('\t').Append(tr.A).Append('\t').Append(tr.B)
                    .Append('\t').Append(string.Join("|", tr.Zones)).Append('\n');
                foreach (var v in tr.Vias)
                    b.Append("V\t").Append(v.Id).Append('\t').Append(string.Join(";", v.Items
                        .Select(it => $"{it.Vec},{it.From.ToString("0.0", I)},{it.To.ToString("0.0", I)},{(it.ToB ? 1 : 0)}"))).Append('\n');
            }
            return b.ToString();
        }
    }
}
