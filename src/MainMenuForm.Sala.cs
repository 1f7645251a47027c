/*
 * Keeps the own train present in a dispatch room while driving. A one-second timer creates a
 * SwitchPilot once Conducir runs in a room and a route is chosen. It disposes the pilot and closes
 * the window when that stops. On each tick it also reports a disconnect and, once the route graph
 * has loaded, sends the switches ahead. Pilot callbacks are marshalled onto the UI thread with
 * BeginInvoke into _salaSaid and the map status. The open window subscribes to SalaShow, stores
 * its edits in the _sala fields and resends them through SalaAnnounce.
 */
namespace SelectOR
{
    // Mi tren en la sala: while Conducir drives in the room (Drive.InRoom), the driver's SwitchPilot on the
    // settings' room server with the user's name, as the dispatch room connects. Its window hosts SalaTrainMap
    // (destination and stops of the own train, announced with SetTrainNo), asks the chief for the signal ahead
    // (Pass) and drops the request (Release); the switches ahead of the own train go out every second (Tick);
    // what the room says back (the chief's answer, a kick, being made a helper) shows there and on the map.
    public sealed partial class MainMenuForm
    {
        /// <summary>
        /// Null means no room session; only SalaTick creates and disposes it.
        /// </summary>
        SwitchPilot _sala;
        /// <summary>
        /// Route load started together with the pilot; SalaSwitches runs only after it has
        /// finished, and OpenMyTrain awaits it.
        /// </summary>
        Task<(RouteGraph G, RouteMapData Data)> _salaLoaded;
        readonly Timer _salaTimer = new Timer { Interval = 1000 };
        Form _salaForm;
        /// <summary>
        /// Kept across windows and sessions, so a reopened window or a new pilot announces the same
        /// train. An empty _salaSaid means no message, and Show then falls back to the room's
        /// state.
        /// </summary>
        string _salaNo = "", _salaType = HorarioSalaForm.Kinds[0], _salaDest = "", _salaSaid = "";
        readonly List<string> _salaStops = new List<string>();
        /// <summary>
        /// Switches ahead from the last SalaSwitches, in walk order; the window's list rows index
        /// into it by position.
        /// </summary>
        List<(int Order, int Node, int Pos, double At, (int Tx, int Tz, int Id) Key)> _salaAhead = new();

        /// <summary>The entry and the driver's side of the room, checked every second.</summary>
        void SalaStart()
        {
            AddEntry("Mi tren en la sala", OpenMyTrain);
            _salaTimer.Tick += (s, e) => SalaTick();
            _salaTimer.Start();
            Disposed += (s, e) => { _salaTimer.Dispose(); _sala?.Dispose(); };
        }

        /// <summary>
        /// The user's room name, used to create the pilot, to find the own train among the room's
        /// trains and to filter TabAsked.
        /// </summary>
        string SalaMe => Drive.RoomUser(_prefs);

        void SalaTick()
        {
            // Leaving the room or stopping the drive ends the session; a later tick in the room
            // creates a fresh pilot.
            if (!(Drive.Running && Drive.InRoom(_prefs)))
            {
                if (_sala == null) return;
                _sala.Dispose(); _sala = null;
                _salaForm?.Close();
                return;
            }
            if (_sala == null)
            {
                // Without a chosen route nothing starts; the next tick tries again.
                if (RouteDir == null) return;
                _salaLoaded = Loaded();
                _salaSaid = "";
                _sala = new SwitchPilot(_prefs.RoomHost, _prefs.RoomPort, SalaMe, 1);
                var pilot = _sala;
                // The room sends every user's answers; only those for SalaMe are shown.
                pilot.TabAsked += (user, sig, state, text) => { if (user == SalaMe && IsHandleCreated) BeginInvoke(new Action(() => SalaTab(sig, state, text))); };
                // When MapErrorText yields null, the generic refusal text with the raw error is
                // shown instead.
                pilot.MapError += e => { if (IsHandleCreated) BeginInvoke(new Action(() => { _salaSaid = DispatchForm.MapErrorText(e) ?? string.Format(I18n.T("La sala no lo deja: {0}"), e); SalaShow?.Invoke(); })); };
                // The train is announced as soon as the pilot exists, using the number, type,
                // destination and stops already stored.
                SalaAnnounce();
            }
            _sala.EnsureStarted();
            // While Blocked is set, the unescaped reason overwrites the message and the map status
            // on every tick.
            if (_sala.Blocked != null)
            {
                _salaSaid = string.Format(I18n.T("Te han desconectado de la sala: {0}"), Uri.UnescapeDataString(_sala.Blocked));
                _map.Status = _salaSaid;
            }
            // Checking Status instead of awaiting keeps the tick from waiting on the load; until
            // it has completed, no switches are sent.
            if (_salaLoaded.Status == TaskStatus.RanToCompletion && _salaLoaded.Result.G != null) SalaSwitches(_salaLoaded.Result.G);
            SalaShow?.Invoke();
        }

        /// <summary>The chief's answer (or the room's refusal) to our request for the signal ahead.</summary>
        void SalaTab(int sig, int state, string text)
        {
            // State 2 means waiting for the chief, and a negative signal carries a room message
            // passed through Lang. State 1 means granted and anything else refused. For example,
            // sig 12, state 1, text "Ana" reads "Ana te da paso en la señal 12".
            _salaSaid = state == 2 ? string.Format(I18n.T("Pides paso en la señal {0}: espera al jefe de circulación"), sig)
                : sig < 0 ? SwitchPilot.Lang(text)
                : state == 1 ? string.Format(I18n.T("{0} te da paso en la señal {1}"), text, sig)
                : string.Format(I18n.T("{0} no te da paso en la señal {1}"), text, sig);
            _map.Status = _salaSaid;
            SalaShow?.Invoke();
        }

        /// <summary>Train number, type, destination, consist and stops to the room (TRAINNO).</summary>
        void SalaAnnounce()
        {
            var link = Drive.Link;
            // The consist is the name of the link's first train, or null when there is none.
            string con = link != null && link.Trains.Count > 0 ? link.Trains[0].name : null;
            _sala?.SetTrainNo(_salaNo, _salaType, _salaDest, con, _salaStops);
        }

        /// <summary>The switches ahead of the own train (where the room last placed it) up to 1500 m, with the way the
        /// train takes them, asked for with Tick; those under or just behind the train count as passed.</summary>
        void SalaSwitches(RouteGraph g)
        {
            var ahead = new List<(int Order, int Node, int Pos, double At, (int Tx, int Tz, int Id) Key)>();
            var passed = new List<(int, int, int)>();
            double held = 0;
            // A missing train leaves No null. Unless all three lookups succeed, ahead and passed
            // stay empty and held stays 0, and Tick still goes out with empty lists.
            var tr = _sala.Trains.FirstOrDefault(t => t.No == SalaMe);
            if (tr.No != null && _sala.TrainTrack.TryGetValue(SalaMe, out var tt) && OrGeo.TryLatLon(tr.TX * 2048.0 + tr.X, tr.TZ * 2048.0 + tr.Z, out var lat, out var lon))
            {
                var st = _sala.States;
                // The room's state for a node, found through its index in JunctionOrder. It is 0
                // when the node is not a junction or the states are missing or too short.
                Func<int, int> lies = n => Array.IndexOf(g.JunctionOrder, n) is int o && o >= 0 && st != null && o < st.Length ? st[o] : 0;
                // the nodes a walk reaches: the switch there, the way it is taken (trailing: toward the edge we come from) and how far
                IEnumerable<(int Order, int Node, int Pos, double At, (int Tx, int Tz, int Id) Key)> Walk(int dir, double len)
                {
                    double d = 0;
                    foreach (var (e, a, b) in g.PathPieces(tt.Id, lat, lon, dir, tt.Count, 0, len, lies) ?? Enumerable.Empty<(int, double, double)>())
                    {
                        // d is the distance walked so far, so At is measured from the train.
                        d += Math.Abs(b - a);
                        // n is the end of the edge reached in the direction of travel.
                        int n = b > a ? g.Edges[e].B : g.Edges[e].A;
                        // A node counts only when the piece reaches its edge's end within 1 cm. On
                        // a 120 m edge walked forwards, b = 120 yields B, while a last piece
                        // ending at b = 80 yields nothing.
                        if (Math.Abs(b - (b > a ? g.Edges[e].Len : 0)) < 0.01 && g.JunctionOf(n, out int order, out int trail, out var key, out var exits))
                            yield return (order, n, e == trail ? lies(n) : Array.IndexOf(exits, e), d, key);
                    }
                }
                // The walk ahead goes opposite to tt.Pos, up to 1500 m. The walk behind goes along
                // tt.Pos over the train's length plus 100 m, so switches under the train count as
                // passed.
                ahead.AddRange(Walk(1 - tt.Pos, 1500));
                passed.AddRange(Walk(tt.Pos, tt.Len + 100).Select(w => (w.Key.Tx, w.Key.Tz, w.Key.Id)));
                held = tt.Len;
            }
            // The list is replaced whole, so the window never reads it half built.
            _salaAhead = ahead;
            // each one held by the train over its length once it gets there
            _sala.Tick(ahead.Select(w => (w.Key.Tx, w.Key.Tz, w.Key.Id, w.Pos, w.At, held)), passed);
        }

        /// <summary>
        /// Raised on each tick and on each room reply; the open window's Show is its subscriber.
        /// </summary>
        event Action SalaShow;

        /// <summary>Mi tren en la sala: the window of the own train while driving in the room.</summary>
        async void OpenMyTrain()
        {
            // Only one window at a time; a second call brings it to the front.
            if (_salaForm != null) { _salaForm.Activate(); return; }
            if (_sala == null || _salaLoaded == null)
            {
                ThemedBox.Show(this, I18n.T("Para tener tren en la sala, conduce la ruta (Conducir) con un servidor de sala en los ajustes."), I18n.T("Mi tren en la sala"));
                return;
            }
            var g = (await _salaLoaded).G;
            // The pilot may have been disposed during the await.
            if (g == null || _sala == null) return;
            var stations = Schematic.Stations(g).Select(s => (s.Name, s.X, s.Y)).ToList();
            var map = new SalaTrainMap(g, stations) { Dock = DockStyle.Fill, Dest = _salaDest };
            map.Stops.UnionWith(_salaStops);
            // where the train starts: the station nearest its first fix
            var first = _trail.Points.Count > 0 ? _trail.Points[0] : _own is { } o ? (o.Lat, o.Lon) : (double.NaN, double.NaN);
            if (!double.IsNaN(first.Item1) && stations.Count > 0)
            {
                var (x, y) = g.Proj(first.Item1, first.Item2);
                // The nearest station is chosen by squared distance in the graph's projected
                // coordinates.
                map.Origin = stations.OrderBy(s => (s.X - x) * (s.X - x) + (s.Y - y) * (s.Y - y)).First().Name;
            }
            var f = new Form { Text = I18n.T("Mi tren en la sala"), StartPosition = FormStartPosition.CenterParent, Size = new Size(Theme.Px(860), Theme.Px(600)) };
            DialogKit.Dress(f, true);
            var hd = new DialogKit.Header(I18n.T("Mi tren en la sala"), string.Format(I18n.T("{0} en la sala de {1}:{2}"), SalaMe, _prefs.RoomHost, _prefs.RoomPort), "🚆") { Dock = DockStyle.Top };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Theme.Px(44), BackColor = Theme.Bg, WrapContents = false, Padding = new Padding(Theme.Px(12), Theme.Px(8), 0, 0) };
            var no = new TextBox { Width = Theme.Px(110), Text = _salaNo, BackColor = Theme.Surface2, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            var kind = DialogKit.Combo();
            kind.Width = Theme.Px(170);
            kind.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var k in HorarioSalaForm.Kinds) kind.Items.Add(I18n.T(SalaServiceName(k)));
            // An unknown stored type falls back to the first kind.
            kind.SelectedIndex = Math.Max(0, Array.IndexOf(HorarioSalaForm.Kinds, _salaType));
            Label Cap(string t) => new Label { Text = I18n.T(t), AutoSize = true, ForeColor = Theme.Subtle, Margin = new Padding(0, Theme.Px(4), Theme.Px(4), 0) };
            bar.Controls.AddRange(new Control[] { Cap("Número"), no, Cap("Tipo"), kind });
            var ahead = new ListBox { Dock = DockStyle.Right, Width = Theme.Px(230), BackColor = Theme.BgSidebar, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, IntegralHeight = false };
            new ToolTip().SetToolTip(ahead, I18n.T("Agujas por delante de tu tren · doble clic: cambiarla"));
            var said = new Label { AutoSize = false, Dock = DockStyle.Bottom, Height = Theme.Px(40), ForeColor = Theme.Text, BackColor = Theme.Bg, Padding = new Padding(Theme.Px(12), Theme.Px(4), Theme.Px(12), 0) };
            var ft = new DialogKit.Footer();
            var pass = DialogKit.Primary(I18n.T("Pedir vía"), 130);
            var release = DialogKit.Secondary(I18n.T("Soltar"), 100);
            var close = DialogKit.Secondary(I18n.T("Cerrar"), 100);
            ft.AddRight(pass, release, close);
            f.Controls.Add(map);
            f.Controls.Add(ahead);
            f.Controls.Add(said);
            f.Controls.Add(bar);
            f.Controls.Add(hd);
            f.Controls.Add(ft);

            void Changed()
            {
                // Changed stores every edit of the window and announces the train again.
                _salaNo = no.Text.Trim().Replace(' ', '_');
                _salaType = HorarioSalaForm.Kinds[Math.Max(0, kind.SelectedIndex)];
                _salaDest = map.Dest ?? "";
                _salaStops.Clear();
                // Stops keep station order, not click order: with stations A, B, C and clicks on C
                // then A, the stops are A, C.
                _salaStops.AddRange(stations.Select(s => s.Name).Where(map.Stops.Contains));
                SalaAnnounce();
                Show();
            }
            void Show()
            {
                var p = _sala;
                // A room message wins, then "no answer" while the pilot is not Ready. The helper
                // note is appended to either.
                string state = _salaSaid.Length > 0 ? _salaSaid : p?.Ready != true ? I18n.T("La sala no contesta.") : "";
                if (p?.Helper == true) state += (state.Length > 0 ? " · " : "") + I18n.T("Eres ayudante del jefe de circulación.");
                said.Text = (_salaNo.Length == 0 ? I18n.T("Escribe el número del tren; clic en una estación: destino, clic derecho: parada.") + "\n"
                    : _salaNo + (_salaDest.Length > 0 ? " → " + _salaDest : "") + (_salaStops.Count > 0 ? " · " + I18n.T("Paradas") + ": " + string.Join(" · ", _salaStops) : "") + "\n")
                    + state;
                var rows = _salaAhead.Select(w =>
                {
                    var s = p?.StatusOf(w.Key.Tx, w.Key.Tz, w.Key.Id);
                    string how = s == null ? I18n.T("pedida") : s.State == SwitchPilot.State.Granted ? I18n.T("concedida")
                        : s.State == SwitchPilot.State.Waiting ? string.Format(I18n.T("espera a {0}"), s.Holder) : I18n.T("denegada");
                    return string.Format(I18n.T("Aguja {0} · {1:0} m · {2}"), w.Order, w.At, how);
                }).ToList();
                // The list is refilled only when its text changes, so the selection survives the
                // one-second refresh.
                if (!rows.SequenceEqual(ahead.Items.Cast<string>())) { ahead.Items.Clear(); ahead.Items.AddRange(rows.ToArray()); }
                pass.Enabled = release.Enabled = p?.Ready == true;
            }
            // A station picked as destination stops being a stop.
            map.Picked += n => { map.Dest = n; map.Stops.Remove(n); map.Invalidate(); Changed(); };
            // Remove returns false when the station was not a stop, so the click adds it instead.
            map.StopToggled += n => { if (!map.Stops.Remove(n)) map.Stops.Add(n); map.Invalidate(); Changed(); };
            no.TextChanged += (s, e) => Changed();
            kind.SelectedIndexChanged += (s, e) => Changed();
            pass.Click += (s, e) => _sala?.Pass();
            release.Click += (s, e) => { _sala?.Release(); _salaSaid = I18n.T("Has soltado la petición de paso."); Show(); };
            close.Click += (s, e) => f.Close();
            ahead.DoubleClick += (s, e) =>
            {
                // Guards against a row index beyond the current _salaAhead.
                if (ahead.SelectedIndex < 0 || ahead.SelectedIndex >= _salaAhead.Count) return;
                var w = _salaAhead[ahead.SelectedIndex];
                // Asks for the other way: position 0 becomes 1, and any other position becomes 0.
                _sala?.ThrowNode(w.Node, w.Pos == 0 ? 1 : 0);
            };
            // The same delegate instance is kept so that closing the window unsubscribes it.
            Action shown = Show;
            SalaShow += shown;
            f.FormClosed += (s, e) => { SalaShow -= shown; _salaForm = null; };
            _salaForm = f;
            Show();
            f.Show(this);
        }
    }
}
