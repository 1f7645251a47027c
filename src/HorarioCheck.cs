/*
 * Checks a timetable of services against a route graph and produces a sorted list of issues plus
 * per-minute counts of running trains. Run first groups single-track trayectos into sections,
 * joining them where a shared end has fewer than two platform tracks, and turns every track of
 * every trayecto into a line. Build then simulates each active service once into a Template of
 * stays and occupancy windows, timed in seconds from departure. Run expands each template into
 * Trips from First to Last every Every minutes and drops trips beyond the AI maximum. It then
 * cross-checks the remaining trips for crowding, head-on meetings, following trains and clustered
 * arrivals, using ShiftFor and EveryFor to propose fixes. Two static caches are shared: the
 * trayecto list, kept for the last graph object, and place capacities, cleared at the start of
 * each Run.
 */
using System.Globalization;
using System.Text;

namespace SelectOR;

/// <summary>
/// Comprueba un horario/repertorio:
/// • simula cada servicio con los datos reales de la ruta (vía, paradas, señales y velocidades
///   del macro, composición) y avisa si no cabe, si su itinerario no existe, si no lo soporta
///   la composición o si cruza vías con uno de mercancías;
/// • cruza todos los servicios y avisa de los choques: vía única, adelantamientos, coincidencia
///   en una estación sin vías suficientes, varios por el mismo sitio a la vez;
/// • calcula, minuto a minuto, cuántos trenes circularán a la vez y avisa si superará el máximo
///   de la sesión (los sobrantes no saldrán).
/// </summary>
public static class HorarioCheck
{
    /// <summary>
    /// Cache key for TrayectosOf. It is compared by reference, so an equal but different graph
    /// object still rebuilds the list.
    /// </summary>
    static RouteGraph _trG;
    static List<Trayectos.Trayecto> _tr;
    static string Tr(string s) => I18n.T(s);

    // Trayectos de la ruta, guardados para el último grafo leído
    public static List<Trayectos.Trayecto> TrayectosOf(RouteGraph g)
    {
        // The lock covers only the trayecto cache check and fill; the capacity cache is not taken
        // under it.
        lock (typeof(HorarioCheck))
        {
            if (ReferenceEquals(_trG, g) && _tr != null) return _tr;
            List<Trayectos.Trayecto> list;
            try
            {
                // Any exception while building yields an empty list, so Run then finds no
                // single-track sections and no lines for this graph.
                list = Trayectos.Build(g, Schematic.Zones(g), null);
            }
            catch { list = new List<Trayectos.Trayecto>(); }
            // The result is cached even when empty, so a graph that failed is not rebuilt until a
            // different graph object is passed.
            _trG = g; _tr = list;
            return list;
        }
    }

    public sealed class Issue
    {
        public int Sev;            // 0 aviso de funcionamiento, 1 aviso, 2 error
        public string Service = "";  // nombre para mostrar: «A · B» si son dos
        public int Svc = -1;       // índice del servicio en la lista (-1 si no es de uno solo)
        public int ShiftSvc = -1;  // servicio que conviene retrasar…
        public int ShiftMin;
        public int EverySvc = -1;  // …o servicio cuya frecuencia conviene ampliar
        public int NewEvery;
        /// <summary>
        /// A suggestion counts only with a real target: for example ShiftSvc = 3 with ShiftMin = 0
        /// and no EverySvc gives false.
        /// </summary>
        public bool CanApply => (ShiftSvc >= 0 && ShiftMin != 0) || (EverySvc >= 0 && NewEvery > 0);
        public string When = "";   // hora(s) de referencia
        public string Where = "";  // sección
        public string What = "";   // descripción del problema
        public string Fix = "";    // cómo arreglarlo
        public readonly List<(double Lat, double Lon)> Spots = new();  // dónde verlo en el mapa
        public readonly List<int> Edges = new();                       // vías implicadas
        public readonly List<int> Minutes = new();                     // minutos para señalar la línea de tiempo
    }

    /// <summary>
    /// In a Template the times are seconds from departure; in a Trip they are absolute seconds of
    /// the day. A pass-through point has Stop false and T0 equal to T1.
    /// </summary>
    public sealed class Stay
    {
        public int T0, T1;          // llega … se va (segundos)
        public string Place;
        public bool Stop;
    }

    public sealed class Trip
    {
        public int Svc;             // índice del servicio
        public int Dep;             // hora de salida
        public int Appear;          // aparece en el mapa (2 min antes)
        public int End;             // desaparece
        public bool Dropped;
        public readonly List<Stay> Stays = new();
        /// <summary>
        /// Occupancy windows on single-track sections (Sec indexes Result.Sections). Exit is the
        /// section end the train is heading to, so two windows with different Exit values are
        /// opposite directions.
        /// </summary>
        public readonly List<(int Sec, int T0, int T1, string Exit)> Single = new();
        /// <summary>
        /// Occupancy windows on lines, indexed into Result.Lines. Exit works the same way but uses
        /// the trayecto's own ends.
        /// </summary>
        public readonly List<(int Line, int T0, int T1, string Exit)> Line = new();
    }

    public sealed class Section
    {
        public string Name;
        public readonly List<int> Edges = new();                       // vías que la forman, en orden
        public readonly List<(int Edge, double From, double To)> Items = new();
    }

    public sealed class Result
    {
        public int Max;             // máximo de trenes IA de los ajustes
        public bool Enabled;
        public List<HorarioSalaForm.Service> Services;
        public readonly List<Issue> Issues = new();
        public readonly List<Trip> Trips = new();       // todos (también los que no caben)
        /// <summary>
        /// Index is minute of the day, 0 to 1439. Each admitted trip counts from 4 minutes before
        /// departure to 1 minute after it disappears, clipped to that range.
        /// </summary>
        public readonly int[] Active = new int[24 * 60];  // trenes circulando a cada hora:minuto
        public readonly List<Section> Sections = new(); // vías únicas
        public readonly List<Section> Lines = new();    // trayectos (su progreso en el mapa)
        public int Bad => Issues.Count(i => i.Sev == 2);
        public int Warn => Issues.Count(i => i.Sev == 1);
    }

    public sealed class Input
    {
        public bool Enabled = true;
        public RouteGraph G;
        public List<HorarioSalaForm.Service> Services;
        public int Max;
        /// <summary>
        /// Returns the top speed for a consist name; a null delegate or a result of zero or less
        /// makes Run use a fallback by service kind.
        /// </summary>
        public Func<string, double> ConsistVmax;
    }

    // ── recorrido ────────────────────────────────────────────────────────────

    sealed class Template
    {
        public HorarioSalaForm.RoutePlan Plan;
        public int End;             // segundos desde su salida hasta desaparecer
        public double Km;
        public readonly List<Stay> Stays = new();       // por orden de recorrido
        public readonly List<(int Sec, int T0, int T1, string Exit)> Single = new();
        public readonly List<(int Line, int T0, int T1, string Exit)> Line = new();
        /// <summary>
        /// Names of every platform or siding the route crosses, whether or not the train stops
        /// there; Run uses it to report requested stops that are off the route.
        /// </summary>
        public readonly HashSet<string> Passed = new(StringComparer.CurrentCultureIgnoreCase);
    }

    // Capacidad de un punto de ruta: las vías accesibles con andén
    static readonly Dictionary<string, int> _cap = new(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Counts distinct Vec values among the edges returned by PlaceSpots, with a floor of 1, so a
    /// place with no spots still gets capacity 1. The cache is keyed only by place name, which is
    /// why Run clears it.
    /// </summary>
    static int Capacity(RouteGraph g, string place)
    {
        if (_cap.TryGetValue(place, out int c)) return c;
        c = Math.Max(1, HorarioSalaForm.PlaceSpots(g, place).Select(x => g.Edges[x.Edge].Vec).Distinct().Count());
        _cap[place] = c;
        return c;
    }

    public static Result Run(Input inp)
    {
        var g = inp.G;
        var res = new Result { Max = inp.Max, Enabled = inp.Enabled, Services = inp.Services };
        // Capacities from a previous graph would otherwise be reused, because the cache does not
        // record which graph they came from.
        _cap.Clear();
        if (g == null) { res.Issues.Add(new Issue { Sev = 2, What = Tr("No se ha podido leer la ruta.") }); return res; }

        if (!inp.Enabled)
            res.Issues.Add(new Issue { Sev = 0, What = Tr("Los trenes IA están desactivados en los ajustes: no saldrá ninguno hasta activarlos.") });

        // Only trayectos with exactly one track can form single-track sections.
        var trs2 = TrayectosOf(g).Where(t => t.Vias.Count == 1).ToList();
        var groupOf = Enumerable.Range(0, trs2.Count).ToArray();
        // Union-find root lookup with path halving: each step points a node at its grandparent,
        // which keeps the later lookups short.
        int RootOf(int i) { while (groupOf[i] != i) groupOf[i] = i = groupOf[groupOf[i]]; return i; }

        // Los trayectos de vía única que comparten un extremo sin sitio para cruzarse (menos de
        // dos vías con andén) forman una sola sección.
        for (int a = 0; a < trs2.Count; a++)
            for (int b = a + 1; b < trs2.Count; b++)
                foreach (string cn in new[] { trs2[a].A, trs2[a].B }.Intersect(new[] { trs2[b].A, trs2[b].B }))
                {
                    // Example: trayectos X–Y and Y–Z where Y has one platform track are merged
                    // into one section, so trains cannot wait at Y to pass each other.
                    if (Capacity(g, cn) < 2)
                        groupOf[RootOf(a)] = RootOf(b);
                }

        // Cada sección de vía única: si va de un extremo a otro, cada trayecto sale hacia el
        // extremo de la sección al que se dirige; si no, hacia su propio extremo.
        var edgeSec = new Dictionary<int, List<(int Sec, double From, double To, bool ToB, string Exit, string Enter)>>();
        var res2 = new Dictionary<int, string>();      // índice del trayecto → extremo de la sección hacia el que va
        foreach (var grp in Enumerable.Range(0, trs2.Count).GroupBy(RootOf))
        {
            var sec = new Section();
            var ep = new List<string>();
            foreach (int ti in grp) { ep.Add(trs2[ti].A); ep.Add(trs2[ti].B); }
            // Ends are the places that appear exactly once among the group's trayecto endpoints.
            // For X–Y plus Y–Z the list is X, Y, Y, Z, giving ends X and Z and the name "X – Z".
            // Loops and branches do not give two ends and are named by joining every distinct
            // endpoint.
            var end = ep.GroupBy(n => n).Where(q => q.Count() == 1).Select(q => q.Key).ToList();
            sec.Name = end.Count == 2 ? end[0] + " – " + end[1]
                : string.Join(" – ", ep.Distinct());
            if (end.Count == 2)
            {
                // Se recorre de un extremo al otro, cogiendo cada vez el trayecto que empieza
                // donde se está.
                string cur = end[0];
                var todo = grp.ToList();
                // Walks the chain from end[0]. For each trayecto, res2 records the section end
                // reached by travelling it from A to B. If no remaining trayecto touches the
                // current place, the walk stops and the rest keep their own ends.
                while (todo.Count > 0)
                {
                    int at = todo.FindIndex(i => trs2[i].A == cur || trs2[i].B == cur);
                    if (at < 0) break;
                    int ti = todo[at]; todo.RemoveAt(at);
                    bool atA = trs2[ti].A == cur;
                    res2[ti] = atA ? end[1] : end[0];
                    cur = atA ? trs2[ti].B : trs2[ti].A;
                }
            }
            foreach (int ti in grp)
            {
                var t = trs2[ti];
                foreach (var it in t.Vias[0].Items)
                {
                    sec.Edges.Add(it.Edge);
                    sec.Items.Add((it.Edge, it.From, it.To));
                    if (!edgeSec.TryGetValue(it.Edge, out var es))
                        edgeSec[it.Edge] = es = new List<(int, double, double, bool, string, string)>();
                    // ToB marks that increasing edge position leads to B, so ex is the place
                    // reached moving up the edge and en the place reached moving down.
                    string ex = it.ToB ? t.B : t.A;
                    string en = it.ToB ? t.A : t.B;
                    if (res2.TryGetValue(ti, out var name2))
                    {
                        // salida y entrada son los extremos de la sección entera
                        string o = name2 == end[1] ? end[0] : end[1];
                        ex = it.ToB ? name2 : o;
                        en = it.ToB ? o : name2;
                    }
                    // res.Sections.Count is this section's index, because the section is only
                    // added after its items.
                    es.Add((res.Sections.Count, it.From, it.To, it.ToB, ex, en));
                }
            }
            res.Sections.Add(sec);
        }

        // Cada vía de cada trayecto, como línea propia (su progreso en el mapa).
        var edgeLine = new Dictionary<int, List<(int Sec, double From, double To, bool ToB, string Exit, string Enter)>>();
        // A second call returns the cached list, so line indexes match the same trayectos used
        // above.
        foreach (var t in TrayectosOf(g))
            for (int v = 0; v < t.Vias.Count; v++)
            {
                var sec = new Section();
                // Trayectos with several tracks get one line per track, suffixed with the track
                // number counted from 1.
                sec.Name = t.Name.Replace("Línea ", "") + (t.Vias.Count > 1 ? ", " + Tr("vía") + " " + (v + 1) : "");
                foreach (var it in t.Vias[v].Items)
                {
                    sec.Edges.Add(it.Edge);
                    sec.Items.Add((it.Edge, it.From, it.To));
                    if (!edgeLine.TryGetValue(it.Edge, out var es))
                        edgeLine[it.Edge] = es = new List<(int, double, double, bool, string, string)>();
                    es.Add((res.Lines.Count, it.From, it.To, it.ToB, it.ToB ? t.B : t.A, it.ToB ? t.A : t.B));
                }
                res.Lines.Add(sec);
            }

        // Stays null for inactive services and for services rejected below; later loops skip null
        // entries.
        var tpl = new Template[inp.Services.Count];
        for (int si = 0; si < inp.Services.Count; si++)
        {
            var s = inp.Services[si];
            if (!s.Active) continue;
            if (HorarioSalaForm.PlaceSpots(g, s.Origin).Count == 0)
            { res.Issues.Add(new Issue { Sev = 2, Svc = si, Service = s.Name, What = string.Format(CultureInfo.CurrentCulture, Tr("El origen «{0}» no está en la ruta."), s.Origin), Fix = Tr("Elige otro origen en su itinerario.") }); continue; }
            if (HorarioSalaForm.PlaceSpots(g, s.Destination).Count == 0)
            { res.Issues.Add(new Issue { Sev = 2, Svc = si, Service = s.Name, What = string.Format(CultureInfo.CurrentCulture, Tr("El destino «{0}» no está en la ruta."), s.Destination), Fix = Tr("Elige otro destino en su itinerario.") }); continue; }
            var plan = HorarioSalaForm.PlanRoute(g, s.Origin, s.Destination, s.Hint, s.Trip);
            if (plan == null)
            { res.Issues.Add(new Issue { Sev = 2, Svc = si, Service = s.Name, What = string.Format(CultureInfo.CurrentCulture, Tr("No hay vía de {0} a {1}: el tren no puede salir."), s.Origin, s.Destination), Fix = Tr("Revisa el origen, el destino y las vías marcadas.") }); continue; }
            foreach (int m in plan.MissingVias)
                res.Issues.Add(new Issue { Sev = 1, Svc = si, Service = s.Name, What = string.Format(CultureInfo.CurrentCulture, Tr("La vía marcada {0} ya no existe en la ruta: el despachador no la tiene en cuenta."), m), Fix = Tr("Quítala del itinerario.") });
            // Round or circular trips need a turn point; without one the plan only covers the
            // outward leg, which this warns about.
            if ((s.Trip == "vuelta" || s.Trip == "circular") && plan.TurnAt < 0)
                res.Issues.Add(new Issue { Sev = 1, Svc = si, Service = s.Name, What = string.Format(CultureInfo.CurrentCulture, Tr("No hay vía para volver de {0} a {1}: hace solo la ida."), s.Destination, s.Origin) });

            double vmax = inp.ConsistVmax?.Invoke(s.Consist) ?? 0;
            if (vmax <= 0)
            {
                res.Issues.Add(new Issue { Sev = 1, Svc = si, Service = s.Name, What = string.Format(CultureInfo.CurrentCulture, Tr("No se puede leer la composición «{0}»: se calcula con la velocidad típica de su tipo."), s.Consist) });
                // Fallback top speed chosen by Kind, with the last value used for any kind not
                // listed.
                vmax = s.Kind == "larga" ? 55.6
                     : s.Kind == "media" ? 44.4
                     : s.Kind == "mercancias" ? 25.0 : 33.3;
            }

            var tp = Build(g, s, plan, vmax, edgeSec, edgeLine);
            tpl[si] = tp;

            // paradas pedidas que no están en su camino
            if (s.Stops != "todas" && s.Stops != "ninguna" && s.Kind != "mercancias")
            {
                // A requested stop counts as on the route if a passed name equals it or starts
                // with it after Norm, or if SamePlace matches the two names.
                foreach (var wanted in s.Stops.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
                    if (!tp.Passed.Any(p => Norm(p) == Norm(wanted) || Norm(p).StartsWith(Norm(wanted)) ||
                                           MainMenuForm.SamePlace(p, wanted, false)))
                    {
                        var isz = new Issue { Sev = 1, Svc = si, Service = s.Name, What = string.Format(CultureInfo.CurrentCulture, Tr("La parada «{0}» no está en su camino: no parará ahí."), wanted),
                            Fix = Tr("Márcala como vía de paso en el itinerario o quítala.") };
                        isz.Spots.AddRange(SpotsLL(g, wanted));
                        res.Issues.Add(isz);
                    }
            }
        }

        // todas las salidas de cada servicio
        for (int si = 0; si < inp.Services.Count; si++)
        {
            var s = inp.Services[si];
            var tp = tpl[si];
            if (tp == null) continue;
            // An unreadable First makes no trips. A Last before First gives a single departure at
            // First. Example: 06:00 to 08:00 every 30 minutes gives 06:00, 06:30, 07:00, 07:30 and
            // 08:00.
            int f = Hms(s.First), l = Hms(s.Last);
            if (f < 0) continue;
            if (l < f) l = f;
            int step = Math.Max(0, s.Every) * 60;
            for (int d = f; d <= l; d += step)
            {
                // Appear matches the origin stay of the template, which begins 120 s before
                // departure.
                var tr = new Trip { Svc = si, Dep = d, Appear = d - 120, End = d + tp.End };
                foreach (var st in tp.Stays)
                    tr.Stays.Add(new Stay { T0 = d + st.T0, T1 = d + st.T1, Place = st.Place, Stop = st.Stop });
                foreach (var v in tp.Single) tr.Single.Add((v.Sec, d + v.T0, d + v.T1, v.Exit));
                foreach (var v in tp.Line)   tr.Line.Add((v.Line, d + v.T0, d + v.T1, v.Exit));
                res.Trips.Add(tr);
                // With Every at zero or below, step is 0 and only the first departure is made.
                if (step <= 0) break;
            }

            // Time on the map includes the 2 minutes before departure. Example: End 3480 s and
            // every 30 min give dur 3600 and step 1800, so (3600 + 1799) / 1800 = 2 trains of this
            // service at once.
            int dur = tp.End + 120;
            string km = tp.Km.ToString("0", CultureInfo.CurrentCulture);
            if (step > 0 && dur > step)
                res.Issues.Add(new Issue
                {
                    Sev = 0, Svc = si, Service = s.Name,
                    What = string.Format(CultureInfo.CurrentCulture, Tr("Tarda {0} ({1} km) y sale cada {2} min: habrá {3} trenes de este servicio a la vez."), Dur(tp.End), km, s.Every, (dur + step - 1) / step)
                });
        }

        {
            // máximo de trenes IA a la vez: cada tren ocupa un sitio desde 4 min antes de salir
            // hasta 1 min después de desaparecer; si ya están todos ocupados, esa salida no se hace.
            var byAppear = res.Trips.OrderBy(t => t.Dep - 240).ToList();
            var running = new List<Trip>();
            var dropped = new Dictionary<int, List<int>>();
            foreach (var tr in byAppear)
            {
                int now = tr.Dep - 240;
                running.RemoveAll(x => x.End + 60 <= now);
                if (inp.Max <= 0 || running.Count >= inp.Max)
                {
                    tr.Dropped = true;
                    if (!dropped.TryGetValue(tr.Svc, out var ds)) dropped[tr.Svc] = ds = new List<int>();
                    ds.Add(tr.Dep);
                }
                else running.Add(tr);
            }
            // Only admitted trips are counted, and the minute range is clipped, so times past
            // midnight are not counted.
            foreach (var tr in res.Trips.Where(x => !x.Dropped))
                for (int m = Math.Max(0, (tr.Dep - 240) / 60); m <= Math.Min(1439, (tr.End + 60) / 60); m++)
                    res.Active[m]++;
            foreach (var kv in dropped)
            {
                var s = inp.Services[kv.Key];
                var isz = new Issue
                {
                    Sev = 1, Svc = kv.Key, Service = s.Name,
                    When = string.Join(", ", kv.Value.Take(6).Select(T)) + (kv.Value.Count > 6 ? " …" : ""),
                    What = string.Format(CultureInfo.CurrentCulture, Tr("{0} salidas no se harán: ya habrá {1} trenes IA (el máximo de los ajustes)."), kv.Value.Count, inp.Max),
                    Fix = Tr("Sube «Como mucho a la vez», alarga la frecuencia o escalona los servicios.")
                };
                isz.Minutes.AddRange(kv.Value.Select(d => d / 60));
                res.Issues.Add(isz);
            }

            var live = res.Trips.Where(t => !t.Dropped).ToList();

            // muchas salidas en 5 minutos
            var deps = live.OrderBy(t => t.Dep).ToList();
            var warnedBucket = new HashSet<int>();
            for (int i = 0; i < deps.Count; i++)
            {
                // Counts departures in the 5 minutes starting at this one. Each half-hour bucket,
                // taken from this departure's time divided by 1800, warns at most once, and 8 or
                // more departures raise it to an error.
                var grp = deps.Where(t => t.Dep >= deps[i].Dep && t.Dep < deps[i].Dep + 300).ToList();
                if (grp.Count < 5 || !warnedBucket.Add(deps[i].Dep / 1800)) continue;
                var isz = new Issue
                {
                    Sev = grp.Count >= 8 ? 2 : 1, When = T(deps[i].Dep) + "–" + T(deps[i].Dep + 300),
                    Where = Tr("toda la ruta"),
                    What = string.Format(CultureInfo.CurrentCulture, Tr("Salen {0} trenes en 5 minutos ({1}): las estaciones y los accesos se llenan a la vez."), grp.Count, string.Join(", ", grp.Select(t => res.Services[t.Svc].Name).Distinct())),
                    Fix = Tr("Escalona las primeras salidas unos minutos (p. ej. 2–3 min entre servicios).")
                };
                // Suggests delaying the shortest-running service in the burst other than the first
                // departure, by a fixed 3 minutes.
                var shift = grp.Skip(1).OrderBy(t => tpl[t.Svc].End).FirstOrDefault();
                if (shift != null) { isz.ShiftSvc = shift.Svc; isz.ShiftMin = 3;
                    isz.Fix += " " + string.Format(CultureInfo.CurrentCulture, Tr("Por ejemplo: retrasar 3 min «{0}»."), res.Services[shift.Svc].Name); }
                isz.Minutes.Add(deps[i].Dep / 60);
                res.Issues.Add(isz);
            }

            // ¿más trenes parados a la vez en una estación que vías con andén?
            var places = live.SelectMany(t => t.Stays.Where(s => s.Stop).Select(s => (t, s))).GroupBy(x => x.s.Place, StringComparer.CurrentCultureIgnoreCase);
            var allPlaces = live.SelectMany(t => t.Stays.Select(s => (t, s))).GroupBy(x => x.s.Place, StringComparer.CurrentCultureIgnoreCase);
            foreach (var grp in places)
            {
                int cap = Capacity(g, grp.Key);
                var ev = new List<(int t, int d, int sv)>();
                // Sweep over arrivals (+1 at T0) and departures (-1 one second after T1). Sorting
                // ties by d puts a departure before an arrival at the same second. Minutes over
                // capacity are recorded without repeating the previous minute.
                foreach (var (tr, s) in grp) { ev.Add((s.T0, 1, tr.Svc)); ev.Add((s.T1 + 1, -1, tr.Svc)); }
                int b = 0, worst = 0, worstAt = -1;
                var mins = new List<int>();
                foreach (var e in ev.OrderBy(e => e.t).ThenBy(e => e.d))
                {
                    b += e.d;
                    if (b > cap)
                    {
                        if (mins.Count == 0 || mins[^1] != e.t / 60) mins.Add(e.t / 60);
                        if (b > worst) { worst = b; worstAt = e.t; }
                    }
                }
                if (mins.Count == 0) continue;
                var names = grp.Where(x => x.s.T0 <= worstAt && x.s.T1 >= worstAt).Select(q => res.Services[q.t.Svc].Name)
                              .Distinct().ToList();
                var isz = new Issue
                {
                    Sev = worst > cap + 1 ? 2 : 1, Where = grp.Key,
                    When = string.Join(", ", mins.Take(6).Select(m => T(m * 60))) + (mins.Count > 6 ? " …" : ""),
                    What = string.Format(CultureInfo.CurrentCulture, Tr("Coinciden {0} trenes parados en {1} y tiene {2} vías con andén ({3}): el que llega espera fuera."), worst, grp.Key, cap, string.Join(", ", names)),
                    Fix = Tr("Separa sus horas en esa estación o quita alguna parada ahí.")
                };
                // el que llega el último es el que espera
                var lastIn = grp.Where(x => x.s.T0 <= worstAt && x.s.T1 >= worstAt)
                               .OrderByDescending(x => x.s.T0).FirstOrDefault();
                if (lastIn.t != null)
                {
                    // se retrasa hasta que se va el primero de los otros que están a la vez
                    int blocker = grp.Where(x => x.s.T0 <= worstAt && x.s.T1 >= worstAt && !ReferenceEquals(x.t, lastIn.t)).Min(x => (int?)x.s.T1) ?? worstAt;
                    // Delay lasts until the earliest other present train leaves, rounded up by a
                    // minute and kept between 1 and 20. Example: arrival at 10:00:00 and blocker
                    // leaving at 10:02:30 give 150 / 60 + 1 = 3 minutes.
                    int shift = Math.Max(1, Math.Min(20, (blocker - lastIn.s.T0) / 60 + 1));
                    if (lastIn.t.Svc >= 0) { isz.ShiftSvc = lastIn.t.Svc; isz.ShiftMin = shift;
                        isz.Fix += " " + string.Format(CultureInfo.CurrentCulture, Tr("Por ejemplo: retrasar {0} min «{1}»."), shift, res.Services[lastIn.t.Svc].Name); }
                }
                isz.Spots.AddRange(SpotsLL(g, grp.Key));
                isz.Minutes.AddRange(mins);
                res.Issues.Add(isz);
            }

            // ¿demasiados movimientos por el acceso de una estación en 5 minutos?
            foreach (var grp in allPlaces)
            {
                // Movements allowed at a place in 5 minutes: its platform capacity plus 2, and
                // never fewer than 6.
                int gates = Math.Max(6, Capacity(g, grp.Key) + 2);
                var ts = grp.SelectMany(x => x.s.Stop ? new[] { x.s.T0, x.s.T1 } : new[] { x.s.T0 }).OrderBy(x => x).ToList();
                int worst = 0, worstAt = -1;
                for (int i = 0, k = 0; i < ts.Count; i++)
                {
                    while (ts[i] - ts[k] > 300) k++;
                    if (i - k + 1 > worst) { worst = i - k + 1; worstAt = ts[k]; }
                }
                if (worst <= gates) continue;
                var isz = new Issue { Sev = 1, Where = grp.Key, When = T(worstAt) + "–" + T(worstAt + 300),
                    What = string.Format(CultureInfo.CurrentCulture, Tr("{0} movimientos (llegadas, salidas y pasos) por el acceso de {1} en 5 minutos: acceso saturado."), worst, grp.Key),
                    Fix = Tr("Escalona los servicios que pasan por ahí a esa hora.") };
                isz.Spots.AddRange(SpotsLL(g, grp.Key));
                isz.Minutes.Add(worstAt / 60);
                res.Issues.Add(isz);
            }

            // vía única: dos trenes en sentido contrario por la misma sección a la vez se cruzan de frente
            var freightWait = new Dictionary<Trip, (int Total, int N, int At)>();
            bool isFreight(Trip t) => res.Services[t.Svc].Kind == "mercancias";
            for (int sec = 0; sec < res.Sections.Count; sec++)
            {
                // Windows in this section sorted by entry. The inner loop only visits later
                // windows that enter before window p leaves, so every pair it sees overlaps in
                // time.
                var ws = live.SelectMany(t => t.Single.Where(v => v.Sec == sec).Select(v => (t, v.T0, v.T1, v.Exit)))
                             .OrderBy(x => x.T0).ToList();
                var pairs = new Dictionary<(int, int), List<(int At, int Wait, int Svc)>>();
                for (int p = 0; p < ws.Count; p++)
                    for (int q = p + 1; q < ws.Count && ws[q].T0 < ws[p].T1; q++)
                    {
                        if (ws[p].Exit == ws[q].Exit) continue;
                        if (ReferenceEquals(ws[p].t, ws[q].t)) continue;
                        // The key is the unordered pair of services, so both orders of two
                        // services collect into one list.
                        var key = (Math.Min(ws[p].t.Svc, ws[q].t.Svc), Math.Max(ws[p].t.Svc, ws[q].t.Svc));
                        if (!pairs.TryGetValue(key, out var ps)) pairs[key] = ps = new();
                        // espera el de mercancías si el otro lleva viajeros; si no, el que entra después
                        bool firstWaits = isFreight(ws[p].t) && !isFreight(ws[q].t);
                        var waiter = firstWaits ? ws[p].t : ws[q].t;
                        // Wait is the time the waiting train spends before the other clears.
                        // Example: p occupies 10:00–10:08 and q enters 10:05, so q waits 180 s and
                        // at is 10:05.
                        int wait = firstWaits ? ws[q].T1 - ws[p].T0 : ws[p].T1 - ws[q].T0;
                        int at = firstWaits ? ws[p].T0 : ws[q].T0;
                        ps.Add((at, wait, waiter.Svc));
                        if (isFreight(waiter))
                        {
                            freightWait.TryGetValue(waiter, out var fw);
                            // Adds up waits per freight trip; At keeps the entry time of its first
                            // wait.
                            freightWait[waiter] = (fw.Total + wait, fw.N + 1, fw.N == 0 ? at : fw.At);
                        }
                    }
                foreach (var kv in pairs)
                {
                    var (a, b) = kv.Key;
                    var list = kv.Value;
                    int worst = list.Max(x => x.Wait);
                    bool fa = res.Services[a].Kind == "mercancias", fb = res.Services[b].Kind == "mercancias";
                    // Mixed means two different services, exactly one of them freight. In that
                    // case the freight train is the one named as waiting and delayed, and the
                    // issue never becomes an error.
                    bool mixed = a != b && fa != fb;
                    int freight = mixed ? (fa ? a : b) : -1;
                    string who = a == b ? "«" + res.Services[a].Name + "»"
                        : "«" + res.Services[a].Name + "» " + Tr("y") + " «" + res.Services[b].Name + "»";
                    var isz = new Issue
                    {
                        Sev = worst > 600 && !mixed ? 2 : 1,
                        Where = Tr("Vía única") + " " + res.Sections[sec].Name,
                        When = string.Join(", ", list.Take(6).Select(x => T(x.At))) + (list.Count > 6 ? " …" : ""),
                        Service = a == b ? res.Services[a].Name : res.Services[a].Name + " · " + res.Services[b].Name,
                        What = mixed
                            ? string.Format(CultureInfo.CurrentCulture, Tr("{0} se cruzan de frente {1} en la vía única {2}, sin sitio para cruzarse: los viajeros tienen prioridad, así que espera «{3}» (hasta {4})."), who, Veces(list.Count), res.Sections[sec].Name, res.Services[freight].Name, Dur(worst))
                            : string.Format(CultureInfo.CurrentCulture, Tr("{0} se cruzan de frente {1} en la vía única {2}, sin sitio para cruzarse: uno espera hasta {3}."), who, Veces(list.Count), res.Sections[sec].Name, Dur(worst))
                              + (worst > 600 ? " " + Tr("Más de 10 min: el despachador lo retiraría.") : "")
                    };
                    isz.Edges.AddRange(res.Sections[sec].Edges);
                    isz.Minutes.AddRange(list.Select(x => x.At / 60));
                    if (a != b)
                    {
                        // Between two passenger or two freight services, the one with the higher
                        // index is delayed.
                        int late = mixed ? freight : b;
                        int other = late == a ? b : a;
                        int shift = ShiftFor(live, sec, late, other);
                        if (shift > 0)
                        {
                            isz.ShiftSvc = late; isz.ShiftMin = shift;
                            isz.Fix = string.Format(CultureInfo.CurrentCulture, Tr("Retrasa {0} min todas las salidas de «{1}»."), shift, res.Services[late].Name);
                        }
                        else
                            isz.Fix = mixed ? string.Format(CultureInfo.CurrentCulture, Tr("Cambia la hora de «{0}» (el de mercancías) o haz que pase por otra vía."), res.Services[late].Name)
                                            : Tr("Cambia la hora de uno de los dos o haz que pase por otra vía.");
                    }
                    else
                    {
                        // A service meeting itself cannot be fixed by a shift, so a longer
                        // interval between departures is proposed instead.
                        int every = EveryFor(tpl[a], sec, res.Services[a].Every);
                        if (every > 0)
                        {
                            isz.EverySvc = a; isz.NewEvery = every;
                            isz.Fix = string.Format(CultureInfo.CurrentCulture, Tr("El tren de vuelta se cruza con el siguiente: cada {0} min en vez de {1}."), every, res.Services[a].Every);
                        }
                        else
                            isz.Fix = Tr("El tren de vuelta se cruza con el siguiente: espacia más las salidas.");
                    }
                    res.Issues.Add(isz);
                }
            }

            // mercancías que esperan mucho en las vías únicas
            foreach (var grp in freightWait.GroupBy(kv => kv.Key.Svc))
            {
                // For each freight service, reports only its worst departure, and only when that
                // departure waits at least 300 s in total. More than 1200 s makes it an error. The
                // count given is how many of its departures wait at all.
                var top = grp.OrderByDescending(kv => kv.Value.Total).First();
                int total = top.Value.Total;
                if (total < 300) continue;
                var s = res.Services[grp.Key];
                var isz = new Issue
                {
                    Sev = total > 1200 ? 2 : 1, Svc = grp.Key, Service = s.Name,
                    When = T(top.Key.Dep), Where = Tr("Vía única"),
                    What = string.Format(CultureInfo.CurrentCulture, Tr("«{0}» (mercancías) cede el paso a los viajeros en las vías únicas: la salida de las {1} espera unos {2} en total ({3}); {4} salidas esperan."), s.Name, T(top.Key.Dep), Dur(total), Veces(top.Value.N), grp.Count())
                         + (total > 1200 ? " " + Tr("Tanta espera puede hacer que el despachador lo retire o que llegue muy tarde.") : ""),
                    Fix = Tr("Muévelo a horas con menos viajeros, espacia sus salidas o hazlo pasar por vías dobles.")
                };
                isz.Minutes.AddRange(grp.Select(kv => kv.Key.Dep / 60));
                res.Issues.Add(isz);
            }

            // misma vía y mismo sentido: el de detrás sale pegado al de delante o lo alcanza
            var follow = new Dictionary<(int, int), List<(int Begin, int Line, int Wait)>>();
            for (int li = 0; li < res.Lines.Count; li++)
            {
                var ws = live.SelectMany(t => t.Line.Where(v => v.Line == li).Select(v => (t, v.T0, v.T1, v.Exit)))
                             .OrderBy(x => x.T0).ToList();
                for (int p = 0; p < ws.Count; p++)
                    for (int q = p + 1; q < ws.Count && ws[q].T0 < ws[p].T1; q++)
                    {
                        if (ws[p].Exit != ws[q].Exit) continue;
                        if (ReferenceEquals(ws[p].t, ws[q].t)) continue;
                        // Same direction on the same line: q entered within 150 s of p, or q
                        // leaves less than 60 s after p leaves, which means it caught up.
                        bool belowFirst = ws[q].T0 - ws[p].T0 < 150;          // entra menos de 2,5 min después
                        bool aboveFirst = ws[q].T1 < ws[p].T1 + 60;           // lo alcanza antes de salir de la línea
                        if (!belowFirst && !aboveFirst) continue;
                        // The wait needed is the larger of the missing entry gap and keeping q 120
                        // s behind p at the exit. Example: p 0–360 s and q 60–390 s give max(90,
                        // 90) = 90 s.
                        int wait = Math.Max(150 - (ws[q].T0 - ws[p].T0), ws[p].T1 + 120 - ws[q].T1);
                        // The key is ordered as leader, follower, so the suggested delay always
                        // applies to the follower.
                        var key = (ws[p].t.Svc, ws[q].t.Svc);
                        if (!follow.TryGetValue(key, out var ps)) follow[key] = ps = new();
                        ps.Add((ws[q].T0, li, wait));
                    }
            }
            foreach (var kv in follow)
            {
                var (a, b) = kv.Key;
                var ws = kv.Value.OrderBy(x => x.Begin).ToList();
                // Conflicts are reduced to one per 10-minute bucket of entry time; the location
                // shown is the line of the first bucket.
                var bursts = ws.GroupBy(x => x.Begin / 600)
                               .Select(grp => grp.First()).ToList();
                // The follower's delay is the largest wait rounded up to whole minutes, kept
                // between 1 and 20.
                int shift = Math.Max(1, Math.Min(20, (ws.Max(x => x.Wait) + 59) / 60));
                var sa = res.Services[a].Name; var sb = res.Services[b].Name;
                var isz = new Issue
                {
                    Sev = 1, Service = a == b ? sa : sa + " · " + sb, Where = res.Lines[bursts[0].Line].Name,
                    When = string.Join(", ", bursts.Take(6).Select(x => T(x.Begin))) + (bursts.Count > 6 ? " …" : ""),
                    What = a == b ? string.Format(CultureInfo.CurrentCulture, Tr("Dos trenes de «{0}» van pegados por la misma vía ({1}): el segundo espera ante las señales."), sa, Veces(bursts.Count))
                                  : string.Format(CultureInfo.CurrentCulture, Tr("«{1}» va pegado a «{0}» o lo alcanza por la misma vía y hacia el mismo lado ({2}, la primera por {3}): espera detrás ante las señales."), sa, sb, Veces(bursts.Count), res.Lines[bursts[0].Line].Name),
                    Fix = a == b ? Tr("Espacia más sus salidas.")
                                 : string.Format(CultureInfo.CurrentCulture, Tr("Retrasa {0} min todas las salidas de «{1}»."), shift, sb)
                };
                if (a != b) { isz.ShiftSvc = b; isz.ShiftMin = shift; }
                foreach (var x in bursts) isz.Minutes.Add(x.Begin / 60);
                isz.Edges.AddRange(res.Lines[bursts[0].Line].Edges);
                res.Issues.Add(isz);
            }

            // varios llegando a la vez a la misma estación: se cruzan en las agujas y
            // alguno espera (sin vía única de por medio)
            foreach (var grp in allPlaces)
            {
                var ts = grp.OrderBy(x => x.s.T0).Select(x => (t: x.s.T0, x.t.Svc)).ToList();
                var clus = new List<(int At, List<int> Svcs)>();
                for (int i = 0, k = 0; i < ts.Count; i++)
                {
                    while (ts[i].t - ts[k].t > 120) k++;
                    // A cluster is 3 or more passes or arrivals within 120 s. A new cluster is
                    // only started more than 600 s after the start of the previous one.
                    if (i - k + 1 >= 3 && (clus.Count == 0 || ts[k].t - clus[^1].At > 600))
                        clus.Add((ts[k].t, ts.Skip(k).Take(i - k + 1).Select(x => x.Svc).Distinct().ToList()));
                }
                if (clus.Count == 0) continue;
                var first = clus[0];
                var isz = new Issue { Sev = 1, Where = grp.Key,
                    When = string.Join(", ", clus.Take(6).Select(x => T(x.At))) + (clus.Count > 6 ? " …" : ""),
                    Service = string.Join(" · ", first.Svcs.Select(s => res.Services[s].Name)),
                    What = string.Format(CultureInfo.CurrentCulture, Tr("Varios trenes pasan por {0} en 2 minutos ({1}): se cruzan en sus agujas y alguno espera."), grp.Key, string.Join(", ", first.Svcs.Select(s => res.Services[s].Name))),
                    Fix = Tr("Escalona unos minutos uno de ellos.") };
                // The fix targets the last service in the first cluster's distinct list, with a
                // fixed 3-minute delay.
                if (first.Svcs.Count > 0) { int s = first.Svcs[^1]; isz.ShiftSvc = s; isz.ShiftMin = 3;
                    isz.Fix = string.Format(CultureInfo.CurrentCulture, Tr("Por ejemplo: retrasar 3 min «{0}»."), res.Services[s].Name); }
                isz.Spots.AddRange(SpotsLL(g, grp.Key));
                isz.Minutes.AddRange(clus.Select(x => x.At / 60));
                res.Issues.Add(isz);
            }
            // servicios sin avisos
            for (int si = 0; si < inp.Services.Count; si++)
            {
                var s = inp.Services[si];
                if (!s.Active) { res.Issues.Add(new Issue { Sev = 0, Svc = si, Service = s.Name, What = Tr("Desactivado: no sale.") }); continue; }
                if (tpl[si] == null) continue;
                // A service is reported as fine only if no warning or error names it in Svc or in
                // ShiftSvc.
                if (res.Issues.Any(x => x.Sev > 0 && (x.Svc == si || x.ShiftSvc == si))) continue;
                int n = res.Trips.Count(t => t.Svc == si && !t.Dropped);
                res.Issues.Add(new Issue { Sev = 0, Svc = si, Service = s.Name,
                    What = string.Format(CultureInfo.CurrentCulture, Tr("Bien: {0} salidas, {1} km, tarda {2}."), n, tpl[si].Km.ToString("0", CultureInfo.CurrentCulture), Dur(tpl[si].End)) });
            }
        }

        // Errors come first, then warnings, then notes; within a severity, issues are ordered by
        // service name.
        res.Issues.Sort((x, y) => y.Sev != x.Sev ? y.Sev.CompareTo(x.Sev)
            : string.Compare(x.Service, y.Service, StringComparison.CurrentCulture));
        return res;
    }

    // retraso (minutos) que evita el choque entre dos trenes por la misma vía
    static int ShiftFor(List<Trip> live, int sec, int svc, int other)
    {
        // Every live departure of each service is included, so the shift must clear all meetings
        // of the two services in this section.
        var a = live.Where(t => t.Svc == svc).SelectMany(t => t.Single.Where(x => x.Sec == sec)).ToList();
        var b = live.Where(t => t.Svc == other).SelectMany(t => t.Single.Where(x => x.Sec == sec)).ToList();
        // Tries delays of 1 to 30 minutes on svc only and returns the first with no
        // opposite-direction overlap; 0 means none of them works.
        for (int m = 1; m <= 30; m++)
        {
            int dt = m * 60;
            bool hit = false;
            foreach (var x in a)
                foreach (var y in b)
                    if (x.Exit != y.Exit && x.T0 + dt < y.T1 && y.T0 < x.T1 + dt)
                    { hit = true; break; }
            if (!hit) return m;
        }
        return 0;
    }

    // nueva frecuencia (minutos) para que un servicio no se cruce consigo mismo en una vía única
    static int EveryFor(Template tp, int sec, int every)
    {
        if (tp == null) return 0;
        var a = tp.Single.Where(x => x.Sec == sec).ToList();
        // Tries intervals from 5 minutes above the current one, at least 5, in steps of 5 up to
        // 180. Example: every 30 tries 35, 40 and so on.
        for (int e = Math.Max(5, every + 5); e <= 180; e += 5)
        {
            bool hit = false;
            // Compares the template with copies of itself 1 to 12 departures later. x overlaps y
            // shifted by k·e minutes when each starts before the other ends.
            for (int k = 1; k <= 12 && !hit; k++)
                foreach (var x in a)
                    foreach (var y in a)
                        if (x.Exit != y.Exit && x.T0 < y.T1 + k * e * 60 && y.T0 + k * e * 60 < x.T1)
                        { hit = true; break; }
            if (!hit) return e;
        }
        return 0;
    }

    static IEnumerable<(double, double)> SpotsLL(RouteGraph g, string place)
    {
        // At most 12 map points per place. Each point along an edge is projected back to latitude
        // and longitude.
        foreach (var (e, f) in HorarioSalaForm.PlaceSpots(g, place).Take(12))
        {
            var (x, y) = g.PointAt(e, f);
            yield return g.Unproj(x, y);
        }
    }

    // recorre la ruta: tiempos de paso por cada punto de parada y tramos por vía
    static Template Build(RouteGraph g, HorarioSalaForm.Service s, HorarioSalaForm.RoutePlan plan, double vmax,
        Dictionary<int, List<(int Sec, double From, double To, bool ToB, string Exit, string Enter)>> edgeSec,
        Dictionary<int, List<(int Sec, double From, double To, bool ToB, string Exit, string Enter)>> edgeLine)
    {
        var tp = new Template { Plan = plan };
        bool freight = s.Kind == "mercancias";
        // Stop names are normalized once. A single "todas" stops everywhere; freight or a single
        // "ninguna" never stops.
        var wanted = (s.Stops ?? "").Split(',').Select(Norm).Where(x => x.Length > 0).ToList();
        bool all = wanted.Count == 1 && wanted[0] == "todas";
        bool none = freight || (wanted.Count == 1 && wanted[0] == "ninguna");
        // Dwell in seconds at each wanted stop, chosen by Kind.
        int stopMin = s.Kind == "larga" ? 60 : s.Kind == "media" ? 45 : 30;

        double t = 0, dist = 0, lim = vmax;
        var is_ = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        // The origin stay covers the 2 minutes before departure, so a Trip appears at Dep - 120.
        tp.Stays.Add(new Stay { T0 = -120, T1 = 0, Place = s.Origin, Stop = true });
        is_.Add(Norm(s.Origin));
        // Timeline of (distance, time) points that TimeAt interpolates. A stop adds a second point
        // at the same distance with a later time.
        var tl = new List<(double D, double T)> { (0, 0) };

        // A place is wanted if its normalized name equals or starts with a requested one.
        bool Wanted(string cb) => !none && (all || wanted.Any(cc => Norm(cb) == cc || Norm(cb).StartsWith(cc)));

        void StopAt(string cd, int extra)
        {
            // frenada hasta el andén + parada + arrancada
            double v = Math.Min(vmax, lim);
            // Braking and starting time: 20 s plus speed / 0.6, capped at 60 s. Example: speed 30
            // gives 20 + 50 = 70 s before the dwell.
            t += 20 + Math.Min(60, v / 0.6);
            int t0 = (int)t;
            t += extra;
            tp.Stays.Add(new Stay { T0 = t0, T1 = (int)t, Place = cd, Stop = true });
            tl.Add((dist, t));
        }

        for (int k = 0; k < plan.Parts.Count; k++)
        {
            // At the turn part, a return trip dwells at the destination for at least 240 s (60 s
            // for freight). A circular trip stops for the normal dwell, and freight not at all.
            // The visited set is reset so places on the way back can be stopped at again.
            if (k == plan.TurnAt)
            {
                if (s.Trip == "vuelta") StopAt(s.Destination, freight ? 60 : Math.Max(stopMin, 240));
                else if (!freight) StopAt(s.Destination, stopMin);
                is_.Clear(); is_.Add(Norm(s.Destination));
            }
            var (e, a, b) = plan.Parts[k];
            // Parts can run against the edge direction. Event offsets are measured from a in the
            // direction of travel, so they sort in the order the train meets them.
            bool fwd = b >= a;
            double lo = Math.Min(a, b), hi = Math.Max(a, b);
            var evs = new List<(double At, int Kind, double V, string Name)>();
            // A limit counts if it lies within the part and applies both ways (d == 0) or in the
            // travel direction.
            foreach (var (pos, v, d) in g.Edges[e].LimitDirs)
                if (pos >= lo && pos <= hi && (d == 0 || d == (fwd ? 1 : -1)))
                    evs.Add((fwd ? pos - a : a - pos, 0, v, null));
            foreach (var (pos, name) in g.Edges[e].Platforms.Concat(g.Edges[e].Sidings))
                if (pos >= lo && pos <= hi && !string.IsNullOrWhiteSpace(name))
                    evs.Add((fwd ? pos - a : a - pos, 1, 0, name.Trim()));
            double off = 0;
            foreach (var ev in evs.OrderBy(x => x.At))
            {
                double seg = ev.At - off;
                if (seg > 0)
                {
                    // Running time uses 90% of the lower of top speed and current limit. A limit
                    // takes effect after its position and carries on into later parts until
                    // another limit.
                    t += seg / (0.9 * Math.Min(vmax, lim));
                    dist += seg;
                    off = ev.At;
                    tl.Add((dist, t));
                }
                if (ev.Kind == 0) lim = Math.Max(2, ev.V / 3.6);
                else
                {
                    var name = ev.Name;
                    tp.Passed.Add(name);
                    // The terminal place of the current leg (destination before the turn, origin
                    // after it) is skipped here because the turn or final stop handles it.
                    if (MainMenuForm.SamePlace(name, (plan.TurnAt >= 0 && k >= plan.TurnAt) ? s.Origin : s.Destination, false))
                        continue;
                    // Each place is considered at most once per leg, so several platforms with the
                    // same name give a single stop.
                    if (!is_.Add(Norm(name))) continue;
                    if (Wanted(name)) StopAt(name, stopMin);
                    else tp.Stays.Add(new Stay { T0 = (int)t, T1 = (int)t, Place = name, Stop = false });
                }
            }
            double rest = (hi - lo) - off;
            if (rest > 0)
            {
                t += rest / (0.9 * Math.Min(vmax, lim));
                dist += rest;
                tl.Add((dist, t));
            }

            // ventanas de ocupación: secciones de vía única y líneas
            foreach (var (map, list) in new[] { (edgeSec, tp.Single), (edgeLine, tp.Line) })
                if (map.TryGetValue(e, out var secs))
                    foreach (var v in secs)
                    {
                        // Overlap between this part and the section item. Overlaps under 20 m are
                        // ignored so that merely touching a section does not count.
                        double p = Math.Max(lo, v.From), q = Math.Min(hi, v.To);
                        if (q - p < 20) continue;
                        // dist - (hi - lo) is the distance at the start of this part. d0 and d1
                        // are where the overlap begins and ends in travel order.
                        double d0 = dist - (hi - lo) + (fwd ? p - a : a - q);
                        double d1 = dist - (hi - lo) + (fwd ? q - a : a - p);
                        string exit = fwd == v.ToB ? v.Exit : v.Enter;
                        // Entry takes the time before any stop at that point and exit the time
                        // after it, so a stop inside the window counts as occupancy.
                        AddWin(list, v.Sec, (int)TimeAt(tl, d0, firstHere: true), (int)TimeAt(tl, d1, firstHere: false), exit);
                    }
        }

        // parada final
        if (plan.TurnAt < 0)
        {
            t += 20 + Math.Min(60, Math.Min(vmax, lim) / 0.6);
            tp.Stays.Add(new Stay { T0 = (int)t, T1 = (int)t + 120, Place = s.Destination, Stop = true });
        }
        else
        {
            t += 20 + Math.Min(60, Math.Min(vmax, lim) / 0.6);
            tp.Stays.Add(new Stay { T0 = (int)t, T1 = (int)t + 120, Place = s.Origin, Stop = true });
        }
        tp.End = (int)t + 120;
        tp.Km = plan.Length / 1000.0;
        return tp;
    }

    static void AddWin(List<(int, int, int, string)> l, int sec, int t0, int t1, string exit)
    {
        if (l.Count > 0)
        {
            var (s2, a, b, ex) = l[^1];
            // Joins with the previous window on the same section when it has the same exit, or
            // when the new one starts less than 120 s after the last one ended. Example: a window
            // ending at 600 and the next starting at 650 become one. The merged window takes the
            // newer exit.
            if (s2 == sec && (ex == exit || (t0 - b) < 120))
            {
                l[^1] = (sec, Math.Min(a, t0), Math.Max(b, t1), exit);
                return;
            }
        }
        l.Add((sec, t0, t1, exit));
    }

    // hora en la que el recorrido lleva recorridos d metros
    static double TimeAt(List<(double D, double T)> tl, double d, bool firstHere)
    {
        for (int i = 1; i < tl.Count; i++)
        {
            // Finds the first point at or beyond d and interpolates linearly from the previous
            // point. Past the end of the timeline it returns the last time.
            if (tl[i].D < d - 1e-6) continue;
            var (d0, t0) = tl[i - 1];
            var (d1, t1) = tl[i];
            // a la salida, si hay una parada justo en ese punto, cuenta la hora de después de la parada
            if (!firstHere) while (i + 1 < tl.Count && tl[i + 1].D <= d + 1e-6) { i++; (d1, t1) = tl[i]; }
            return d1 - d0 < 1e-6 ? t1 : t0 + (t1 - t0) * (d - d0) / (d1 - d0);
        }
        return tl[^1].T;
    }

    public static string T(int sec)
    {
        // Wraps into one day so times past midnight and negative times still format: -60 gives
        // 23:59 and 90000 gives 01:00.
        sec = ((sec % 86400) + 86400) % 86400;
        return $"{sec / 3600:00}:{sec / 60 % 60:00}";
    }

    static string Veces(int n) => n == 1 ? Tr("una vez") : string.Format(CultureInfo.CurrentCulture, Tr("{0} veces"), n);

    public static int Hms(string s)
    {
        var p = (s ?? "").Split(':');
        // Needs at least hours and minutes; anything after the second part is ignored. Example:
        // "7:05" gives 25500, while null or "7" gives -1.
        return p.Length >= 2 && int.TryParse(p[0], out int h) && int.TryParse(p[1], out int m) ? h * 3600 + m * 60 : -1;
    }

    static string Dur(int sec)
    {
        // Under an hour, rounds to the nearest minute with a floor of 1: 89 s gives 1 min and 90 s
        // gives 2 min. From an hour up, minutes are truncated: 3725 s gives "1 h 02 min".
        if (sec < 3600) return $"{Math.Max(1, (sec + 30) / 60)} min";
        return $"{sec / 3600} h {sec / 60 % 60:00} min";
    }

    internal static string Norm(string s)
    {
        // Canonical decomposition splits accents off as non-spacing marks, which are dropped. The
        // rest is lowercased and trimmed, so "Estación " becomes "estacion".
        var f = (s ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char c in f)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString().Trim();
    }
}
