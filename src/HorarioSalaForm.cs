using System.Globalization;
using System.Text.Json;

namespace SelectOR;

/// <summary>
/// El horario de los trenes IA de la sala para una ruta: la lista de servicios (del servidor),
/// nuevo / editar (HorarioServicioForm), su recorrido (HorarioRecorridoForm) y «Comprobar horario»
/// (HorarioCheck y HorarioCheckForm). Sus estáticos planifican el camino de un servicio por el grafo.
/// </summary>
public sealed class HorarioSalaForm : Form
{
    static string Tr(string s) => I18n.T(s);

    /// <summary>Tipos de servicio; el primero es el que vale si no se reconoce.</summary>
    public static readonly string[] Kinds = { "cercanias", "media", "larga", "mercancias" };
    /// <summary>Recorridos, en el orden del combo «Solo ida», «Ida y vuelta», «Circular».</summary>
    public static readonly string[] Trips = { "ida", "vuelta", "circular" };

    public sealed class Service
    {
        public long Id;
        public string Name = "", Kind = "", Origin = "", Destination = "", Consist = "", First = "", Last = "",
            Stops = "todas", Hint = "", Trip = "";
        public int Every;          // minutos entre salidas; 0: una sola
        public bool Active = true;
    }

    /// <summary>El camino de un servicio: tramos de arista (From &gt; To: hacia A), la vuelta y su largo.</summary>
    public sealed class RoutePlan
    {
        public List<(int Edge, double From, double To)> Parts = new();
        public int TurnAt = -1;    // primer tramo de la vuelta; -1 sin vuelta
        public double Length;      // metros
        public IEnumerable<int> MissingVias = Enumerable.Empty<int>();   // vías marcadas que ya no están en la ruta
    }

    /// <summary>Llamadas al servidor (cambiable en pruebas).</summary>
    public Func<string, object, Task<(string Json, string Error)>> Rpc = Supa.RpcAsync;

    readonly string _routeDir, _route, _root;
    readonly RouteGraph _g;
    readonly RouteMapData _data;
    List<Service> _svcs = new(), _checked = new();
    readonly Dictionary<string, double> _vmax = new();
    readonly ListView _list;
    readonly NumericUpDown _max;
    readonly Label _err;

    public HorarioSalaForm(string routeDir, string route, RouteGraph g, RouteMapData data)
    {
        _routeDir = routeDir; _route = route; _g = g; _data = data;
        _root = Path.GetDirectoryName(Path.GetDirectoryName((routeDir ?? "").TrimEnd('\\', '/'))) ?? "";
        Text = Tr("Horario de la sala");
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(Theme.Px(1060), Theme.Px(640));
        DialogKit.Dress(this, true);
        Font = Theme.Font(9.5f);
        var hd = new DialogKit.Header(Tr("Horario de la sala"), string.Format(Tr("Trenes IA de la sala compartida en {0}"), route), "🚆") { Dock = DockStyle.Top };
        _list = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            BorderStyle = BorderStyle.None, BackColor = Theme.Surface2, ForeColor = Theme.Text
        };
        foreach (var (t, w) in new[] { (Tr("Servicio"), 110), (Tr("Tipo"), 130), (Tr("Itinerario"), 300), (Tr("Salidas"), 200), (Tr("Composición"), 180), (Tr("Vías"), 80) })
            _list.Columns.Add(t, Theme.Px(w));
        _list.DoubleClick += (s, e) => Edit(Sel);
        var card = new Card { Dock = DockStyle.Fill, Fill = Theme.Surface2, BorderColor = Theme.Border, Radius = 9, Padding = new Padding(Theme.Px(6)) };
        card.Controls.Add(_list);
        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(Theme.Px(14), Theme.Px(10), Theme.Px(14), Theme.Px(6)) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Theme.Px(44), BackColor = Theme.Bg, WrapContents = false };
        var add = DialogKit.Primary(Tr("Nuevo servicio"), 150);
        var edit = DialogKit.Secondary(Tr("Editar"), 100);
        var rec = DialogKit.Secondary(Tr("Recorrido"), 110);
        var check = DialogKit.Secondary(Tr("Comprobar horario"), 170);
        _max = new NumericUpDown { Minimum = 0, Maximum = 99, Value = 8, Width = Theme.Px(60), BackColor = Theme.Surface2, ForeColor = Theme.Text, Margin = new Padding(0, Theme.Px(8), 0, 0) };
        add.Click += (s, e) => Edit(null);
        edit.Click += (s, e) => Edit(Sel);
        rec.Click += (s, e) => Route(Sel);
        check.Click += async (s, e) => await CheckAll();
        foreach (Control c in new Control[] { add, edit, rec, check }) { c.Margin = new Padding(0, 0, Theme.Px(8), 0); bar.Controls.Add(c); }
        bar.Controls.Add(new Label { Text = Tr("Como mucho a la vez:"), AutoSize = true, ForeColor = Theme.Subtle, Margin = new Padding(Theme.Px(12), Theme.Px(10), Theme.Px(4), 0) });
        bar.Controls.Add(_max);
        body.Controls.Add(card);
        body.Controls.Add(bar);
        var ft = new DialogKit.Footer();
        _err = new Label { AutoSize = false, Width = Theme.Px(640), ForeColor = Color.FromArgb(255, 138, 128), BackColor = ft.BackColor, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(Theme.Px(16), 0, 0, 0) };
        var close = DialogKit.Secondary(Tr("Cerrar"), 110);
        close.Click += (s, e) => Close();
        ft.AddLeft(_err);
        ft.AddRight(close);
        Controls.Add(body);
        Controls.Add(hd);
        Controls.Add(ft);
        Shown += async (s, e) => await Reload();
    }

    Service Sel => _list.SelectedIndices.Count > 0 ? _svcs[_list.SelectedIndices[0]] : null;

    /// <summary>Los servicios de la lista del servidor (room_ai_services_list).</summary>
    public static List<Service> Parse(string json)
    {
        var list = new List<Service>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                string S(string k, string def = "") => e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : def;
                list.Add(new Service
                {
                    Id = e.GetProperty("id").GetInt64(), Name = S("name"), Kind = S("kind"), Origin = S("origin"), Destination = S("destination"),
                    Consist = S("consist"), First = S("first"), Last = S("last"), Stops = S("stops", "todas"), Hint = S("hint"), Trip = S("trip"),
                    Every = e.TryGetProperty("every", out var ev) && ev.ValueKind == JsonValueKind.Number ? ev.GetInt32() : 0,
                    Active = !(e.TryGetProperty("active", out var ac) && ac.ValueKind == JsonValueKind.False)
                });
            }
        }
        catch { }
        return list;
    }

    async Task Reload()
    {
        var (json, err) = await Rpc("room_ai_services_list", new { p_route = _route });
        if (IsDisposed) return;
        _err.Text = err ?? "";
        if (err != null) return;
        _svcs = Parse(json);
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var s in _svcs)
            _list.Items.Add(new ListViewItem(new[]
            {
                s.Name, Tr(MainMenuForm.SalaServiceName(s.Kind)),
                s.Origin + (s.Trip == "vuelta" ? "  ⇄  " : "  →  ") + s.Destination + (s.Trip == "circular" ? "  ↻" : ""),
                s.Every > 0 ? string.Format(Tr("{0}–{1}, cada {2} min"), s.First, s.Last, s.Every) : string.Format(Tr("a las {0}"), s.First),
                s.Consist, s.Hint.Length > 0 ? Tr("marcadas") : Tr("libres")
            }) { ForeColor = s.Active ? Theme.Text : Theme.Subtle });
        _list.EndUpdate();
    }

    void Fail(string m) { if (!IsDisposed) _err.Text = m; }

    // ───── sitios y composiciones para el editor ─────

    List<HorarioServicioForm.Place> Places()
    {
        var res = new List<HorarioServicioForm.Place>();
        if (_g == null) return res;
        var st = new HashSet<string>(_g.Edges.SelectMany(e => e.Platforms).Select(p => (p.Station ?? "").Trim()).Where(n => n.Length > 0), StringComparer.CurrentCultureIgnoreCase);
        var at = new Dictionary<string, (int Kind, double X, double Y, int N)>(StringComparer.CurrentCultureIgnoreCase);
        for (int i = 0; i < _g.Edges.Length; i++)
            foreach (var (off, name, side) in _g.Edges[i].Platforms.Select(p => (p.Off, p.Station, false)).Concat(_g.Edges[i].Sidings.Select(p => (p.Off, p.Station, true))))
            {
                var n = (name ?? "").Trim();
                // un apartadero de una estación es parte de ella
                if (n.Length == 0 || (side && st.Contains(n))) continue;
                var (x, y) = _g.PointAt(i, off);
                at.TryGetValue(n, out var a);
                at[n] = (!side ? 0 : MainMenuForm.FreightName(n, st) != null ? 1 : 2, a.X + x, a.Y + y, a.N + 1);
            }
        foreach (var kv in at.OrderBy(kv => kv.Value.Kind).ThenBy(kv => kv.Key, StringComparer.CurrentCulture))
        {
            var (lat, lon) = _g.Unproj(kv.Value.X / kv.Value.N, kv.Value.Y / kv.Value.N);
            res.Add(new HorarioServicioForm.Place { Name = kv.Key, Kind = kv.Value.Kind, Lat = lat, Lon = lon, HasPos = true });
        }
        return res;
    }

    List<string> Consists()
    {
        try { return Directory.GetFiles(Path.Combine(_root, "TRAINS", "CONSISTS"), "*.con").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList(); }
        catch { return new List<string>(); }
    }

    /// <summary>Velocidad máxima de la composición (m/s); 0 si no se sabe.</summary>
    double Vmax(string consist)
    {
        lock (_vmax)
        {
            if (_vmax.TryGetValue(consist ?? "", out var v)) return v;
            try { using var d = JsonDocument.Parse(AiConsistSpec.Build(_root, consist) ?? "{}"); v = d.RootElement.TryGetProperty("vmax", out var p) ? p.GetDouble() : 0; }
            catch { v = 0; }
            return _vmax[consist ?? ""] = v;
        }
    }

    HorarioCheck.Result Check(List<Service> list) =>
        HorarioCheck.Run(new HorarioCheck.Input { G = _g, Services = list, Max = (int)_max.Value, ConsistVmax = Vmax });

    // ───── acciones ─────

    async void Edit(Service sv)
    {
        using var f = new HorarioServicioForm(sv, Places(), Consists(), _g, _data, Rpc, _route, _routeDir);
        int max = (int)_max.Value;
        f.Precheck = async probe =>
        {
            // el horario con el servicio tal como quedaría; solo los avisos que lo tocan
            var list = _svcs.Where(x => probe.Id == 0 || x.Id != probe.Id).Append(probe).ToList();
            int i = list.Count - 1;
            var r = await Task.Run(() => HorarioCheck.Run(new HorarioCheck.Input { G = _g, Services = list, Max = max, ConsistVmax = Vmax }));
            return r.Issues.Where(x => x.Sev > 0 && (x.Svc == i || x.ShiftSvc == i || x.EverySvc == i
                || (" · " + x.Service + " · ").Contains(" · " + probe.Name + " · "))).ToList();
        };
        if (f.ShowDialog(this) == DialogResult.OK) await Reload();
    }

    async void Route(Service sv)
    {
        if (sv == null) return;
        if (_g == null) { Fail(Tr("No se ha podido leer la ruta.")); return; }
        using var f = new HorarioRecorridoForm(sv.Name, sv.Origin, sv.Destination, sv.Hint, _g, _data);
        if (f.ShowDialog(this) != DialogResult.OK || f.Hint == sv.Hint) return;
        var (_, err) = await Rpc("room_ai_service_route", new { p_id = sv.Id, p_hint = f.Hint });
        if (err != null) Fail(err); else await Reload();
    }

    async Task CheckAll()
    {
        _checked = _svcs.ToList();
        var r = await Task.Run(() => Check(_checked));
        if (IsDisposed) return;
        using var f = new HorarioCheckForm(r, _g, _data)
        {
            Apply = ApplyIssue,
            Recheck = async () => { await Reload(); _checked = _svcs.ToList(); return await Task.Run(() => Check(_checked)); }
        };
        f.ShowDialog(this);
    }

    /// <summary>La sugerencia de un aviso, guardada en el servidor: retrasar las salidas o espaciarlas.</summary>
    async Task<bool> ApplyIssue(HorarioCheck.Issue i)
    {
        bool shift = i.ShiftSvc >= 0 && i.ShiftMin != 0;
        var s = _checked[shift ? i.ShiftSvc : i.EverySvc];
        string Later(string hm) => TimeSpan.TryParse(hm, CultureInfo.InvariantCulture, out var t) ? HorarioCheck.T((int)t.TotalSeconds + i.ShiftMin * 60) : hm;
        if (shift) { s.First = Later(s.First); s.Last = Later(s.Last); }
        else s.Every = i.NewEvery;
        var err = await Save(s);
        if (err != null) ThemedBox.Show(this, err, Tr("Aplicar sugerencia"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return err == null;
    }

    async Task<string> Save(Service s)
    {
        var spec = AiConsistSpec.Build(_root, s.Consist);
        if (spec == null) return string.Format(Tr("No se puede leer la composición «{0}» en tu Open Rails."), s.Consist);
        return (await Rpc("room_ai_service_save_trip", new
        {
            p_id = (long?)s.Id, p_name = s.Name, p_kind = s.Kind, p_origin = s.Origin, p_destination = s.Destination, p_consist = s.Consist,
            p_first = s.First, p_every = s.Every, p_last = s.Last, p_stops = s.Stops, p_active = s.Active, p_route = _route, p_spec = spec, p_trip = s.Trip
        })).Error;
    }

    // ───── el camino de un servicio ─────

    /// <summary>Andenes y apartaderos de un sitio: (arista, metros desde A).</summary>
    public static List<(int Edge, double Pos)> PlaceSpots(RouteGraph g, string place)
    {
        var l = new List<(int Edge, double Pos)>();
        if (g == null || string.IsNullOrWhiteSpace(place)) return l;
        for (int i = 0; i < g.Edges.Length; i++)
            foreach (var (off, name) in g.Edges[i].Platforms.Concat(g.Edges[i].Sidings))
                if (name != null && MainMenuForm.SamePlace(name, place)) l.Add((i, off));
        return l;
    }

    /// <summary>
    /// El camino más corto por la vía de origen a destino, pasando en orden por las vías de paso del
    /// hint («o=vec;d=vec;v=vec,vec») y saliendo y llegando por sus vías o=/d= si son de esos sitios.
    /// «vuelta»: vuelve al origen cambiando de cabina; «circular»: vuelve sin cambiar de sentido.
    /// null si no hay camino.
    /// </summary>
    public static RoutePlan PlanRoute(RouteGraph g, string origin, string dest, string hint, string trip)
    {
        if (g == null) return null;
        int o = -1, d = -1;
        var vias = new List<int>();
        foreach (var kv in (hint ?? "").Split(';').Select(t => t.Split('=')).Where(kv => kv.Length == 2))
            foreach (var x in kv[1].Split(','))
                if (int.TryParse(x, out int v)) { if (kv[0] == "o") o = v; else if (kv[0] == "d") d = v; else if (kv[0] == "v" && !vias.Contains(v)) vias.Add(v); }
        var vecs = new HashSet<int>(g.Edges.Select(e => e.Vec));
        var missing = new[] { o, d }.Where(x => x >= 0).Concat(vias).Where(x => !vecs.Contains(x)).ToList();
        vias.RemoveAll(missing.Contains);
        List<(int Edge, double Pos)> Pick(string place, int vec)
        {
            var all = PlaceSpots(g, place);
            var on = all.Where(s => g.Edges[s.Edge].Vec == vec).ToList();
            return on.Count > 0 ? on : all;
        }
        var from = Pick(origin, o);
        var go = Walk(g, from.Select(s => (s.Edge, s.Pos, 0)), Pick(dest, d), vias);
        if (go == null) return null;
        var plan = new RoutePlan { Parts = go, MissingVias = missing };
        if (trip == "vuelta" || trip == "circular")
        {
            var (le, la, lb) = go[^1];
            var back = Walk(g, new[] { (le, lb, trip == "circular" ? (lb >= la ? 1 : -1) : 0) }, from, new List<int>());
            if (back != null) { plan.TurnAt = go.Count; plan.Parts.AddRange(back); }
        }
        plan.Length = plan.Parts.Sum(p => Math.Abs(p.To - p.From));
        return plan;
    }

    /// <summary>
    /// Dijkstra por aristas recorridas en un sentido y cuántas vías de paso se llevan: de uno de los
    /// puntos de salida (Dir 0: en cualquier sentido) a uno de llegada. Las agujas solo se toman del
    /// talón a un ramal o de un ramal al talón.
    /// </summary>
    static List<(int Edge, double From, double To)> Walk(RouteGraph g, IEnumerable<(int Edge, double Pos, int Dir)> from,
        List<(int Edge, double Pos)> to, List<int> vias)
    {
        int nv = vias.Count;
        int Stage(int e, int s) => s < nv && g.Edges[e].Vec == vias[s] ? s + 1 : s;
        long Key(int e, bool fwd, int s) => ((long)e * 2 + (fwd ? 1 : 0)) * (nv + 1) + s;
        const long Start = -1;
        var dist = new Dictionary<long, double>();
        var back = new Dictionary<long, (long Prev, (int, double, double) Part)>();
        var q = new SortedSet<(double D, long K)>();
        double best = double.MaxValue;
        long bestPrev = Start;
        (int, double, double) bestPart = default;
        // entrando en e por a con coste c: ¿está ahí la llegada, por delante?
        void Arrive(int e, double a, bool fwd, int s, double c, long prev)
        {
            if (s < nv) return;
            foreach (var (te, tp) in to)
                if (te == e && (fwd ? tp >= a : tp <= a) && c + Math.Abs(tp - a) < best)
                { best = c + Math.Abs(tp - a); bestPrev = prev; bestPart = (e, a, tp); }
        }
        void Push(long k, double c, long prev, (int, double, double) part)
        {
            if (dist.TryGetValue(k, out var old)) { if (old <= c) return; q.Remove((old, k)); }
            dist[k] = c; back[k] = (prev, part); q.Add((c, k));
        }
        foreach (var (e, p, dir) in from)
            foreach (bool fwd in new[] { true, false })
            {
                if (dir != 0 && fwd != dir > 0) continue;
                int s = Stage(e, 0);
                Arrive(e, p, fwd, s, 0, Start);
                Push(Key(e, fwd, s), fwd ? g.Edges[e].Len - p : p, Start, (e, p, fwd ? g.Edges[e].Len : 0));
            }
        while (q.Count > 0 && q.Min.D < best)
        {
            var (c, k) = q.Min;
            q.Remove(q.Min);
            int s = (int)(k % (nv + 1)), e = (int)(k / (nv + 1) / 2);
            bool fwd = k / (nv + 1) % 2 == 1;
            int n = fwd ? g.Edges[e].B : g.Edges[e].A;
            if (n < 0 || !g.NodeLegs(n, out var ins, out var outs)) continue;
            foreach (int nx in outs.Length == 0 ? ins.Where(x => x != e) : ins.Contains(e) ? outs : ins)
            {
                if (nx < 0 || nx >= g.Edges.Length) continue;
                bool nf = g.Edges[nx].A == n;
                int ns = Stage(nx, s);
                double len = g.Edges[nx].Len;
                Arrive(nx, nf ? 0 : len, nf, ns, c, k);
                Push(Key(nx, nf, ns), c + len, k, (nx, nf ? 0 : len, nf ? len : 0));
            }
        }
        if (best == double.MaxValue) return null;
        var path = new List<(int Edge, double From, double To)> { bestPart };
        for (long k = bestPrev; k != Start; k = back[k].Prev) path.Add(back[k].Part);
        path.Reverse();
        return path;
    }

    /// <summary>El camino del servicio como puntos (lat, lon); null si no hay.</summary>
    public static List<(double Lat, double Lon)> PathPoints(RouteGraph g, string origin, string dest, string hint = null, string trip = null)
    {
        var plan = PlanRoute(g, origin, dest, hint, trip);
        if (plan == null) return null;
        var pts = new List<(double Lat, double Lon)>();
        foreach (var (e, a, b) in plan.Parts)
        {
            var E = g.Edges[e];
            var inner = Enumerable.Range(0, E.Cum.Length).Where(i => E.Cum[i] > Math.Min(a, b) && E.Cum[i] < Math.Max(a, b)).Select(i => ((double)E.X[i], (double)E.Y[i]));
            foreach (var (x, y) in new[] { g.PointAt(e, a) }.Concat(a < b ? inner : inner.Reverse()).Append(g.PointAt(e, b)))
                pts.Add(g.Unproj(x, y));
        }
        return pts;
    }

    /// <summary>Kilómetros del camino más corto de origen a destino; -1 si no hay.</summary>
    public static double PathKm(RouteGraph g, string origin, string dest) => PlanRoute(g, origin, dest, null, null)?.Length / 1000 ?? -1;
}
