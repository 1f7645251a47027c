/*
 * Shows the routes of the content folder in a side list and, in the main panel, either a welcome
 * card or the chosen route's map, with one button per job stacked under the list. The chosen
 * route's graph and basemap are built once in the background by Loaded() and cached for that
 * route. The map, the timetable window and the objects window all await that same task. Messages
 * from Drive.Status are passed to the map on the UI thread. The static helpers match place names,
 * encode and decode polylines, name freight sites and label room service codes.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SelectOR
{
    /// <summary>The main window: the routes of the content folder, the welcome card while none is
    /// chosen, the chosen route's map, and one entry for each job.</summary>
    public sealed partial class MainMenuForm : Form
    {
        readonly AppPrefs _prefs;
        readonly ListBox _routes;
        readonly FlowLayoutPanel _entries;
        readonly Panel _main;
        readonly RouteWelcome _welcome;
        readonly RouteLiveMap _map;
        RoundButton _drive;
        // the chosen route's graph and map, built once per route in the background
        Task<(RouteGraph G, RouteMapData Data)> _loaded;
        /// <summary>
        /// The route folder that _loaded was started for; Loaded() compares it with RouteDir to
        /// decide whether the cached task can be reused.
        /// </summary>
        string _loadedFor;

        /// <summary>Folder of the chosen route, or null.</summary>
        public string RouteDir => _routes.SelectedItem is string r ? Path.Combine(RoutesDir, r) : null;
        /// <summary>
        /// With no content folder set this is the relative path "ROUTES".
        /// </summary>
        string RoutesDir => Path.Combine(_prefs.ContentDir ?? "", "ROUTES");

        public MainMenuForm(AppPrefs prefs)
        {
            _prefs = prefs;
            Text = "SelectOR";
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            ClientSize = new Size(Theme.Px(1180), Theme.Px(740));
            StartPosition = FormStartPosition.CenterScreen;

            var side = new Panel { Dock = DockStyle.Left, Width = Theme.Px(280), BackColor = Theme.BgSidebar, Padding = new Padding(Theme.Px(12)) };
            _routes = new ListBox
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.BgSidebar, ForeColor = Theme.Text,
                Font = Theme.Font(10.5f), IntegralHeight = false, ItemHeight = Theme.Px(26),
            };
            _entries = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, Theme.Px(8), 0, 0) };
            var title = new Label { Dock = DockStyle.Top, Height = Theme.Px(36), Text = I18n.T("Rutas"), Font = Theme.Font(13, FontStyle.Bold), ForeColor = Theme.Text };
            // Docking runs from the last added control back to the first, so the title takes the
            // top, then the entries take the bottom, and the list fills what is left.
            side.Controls.Add(_routes);
            side.Controls.Add(_entries);
            side.Controls.Add(title);

            _main = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            _welcome = new RouteWelcome { Dock = DockStyle.Fill };
            _welcome.LinkClicked += OpenLink;
            // The welcome card and the map share one panel, and RouteChosen shows exactly one of
            // them.
            _main.Controls.Add(_welcome);
            _map = new RouteLiveMap { Dock = DockStyle.Fill, Visible = false, EmptyText = I18n.T("Leyendo la ruta…") };
            _main.Controls.Add(_map);
            Controls.Add(_main);
            // The side panel is added last so it docks left first and _main fills the rest.
            Controls.Add(side);

            _routes.SelectedIndexChanged += (s, e) => RouteChosen();
            // The flow panel runs top-down, so buttons appear in the order they are added here.
            _drive = AddEntry("Conducir", DriveRoute);
            InitPlan();
            AddEntry("Teleindicadores", OpenSigns);
            AddEntry("Sala de despacho", OpenRoom);
            SalaStart();   // Mi tren en la sala (MainMenuForm.Sala.cs)
            AddEntry("Horario de la sala", async () =>
            {
                if (RouteDir == null) return;
                // The folder is captured before the await, so the window opens for the route
                // chosen at click time, matching the graph that Loaded() was started for.
                string dir = RouteDir; var (g, data) = await Loaded();
                if (g != null) new HorarioSalaForm(dir, RouteIds.IdOf(dir), g, data).Show(this);
            });
            AddEntry("Salidas programadas", OpenSalidas);
            AddEntry("Objetos de la sala", () =>
            {
                if (RouteDir == null) return;
                new ObjetosSalaForm(RouteDir, RouteIds.IdOf(RouteDir), async () => (await Loaded()).Data).Show(this);
            });
            AddEntry("Ajustes", () => { using var d = new SelectorSettingsDialog(_prefs, "general"); d.ShowDialog(this); });
            // The climate entry exists only if the user is superadmin when the window is built.
            if (Supa.IsSuperadmin) AddEntry("Gestionar el clima", () => _ = SelectorSettingsDialog.OpenClimaAdmin(this, _prefs));
            // the controllers page reads the combined control of the train that Conducir drives
            SelectorSettingsDialog.CabNow = () =>
            {
                // Uses the first consist in Trains() (alphabetical by .con file) and the first
                // .eng file found in its vehicle folders; null when there is none.
                var eng = Trains().Select(t => t.Folders).FirstOrDefault()?.SelectMany(f => Directory.GetFiles(f, "*.eng")).FirstOrDefault();
                return eng == null ? null : JoyCab.Parse(eng);
            };
            // Status can arrive off the UI thread, so it is marshalled with BeginInvoke and
            // dropped before the window has a handle; the Disposed handler unsubscribes it.
            Action<string> said = t => { if (IsHandleCreated) BeginInvoke(new Action(() => _map.Status = t)); };
            Drive.Status += said;
            Disposed += (s, e) => Drive.Status -= said;
            LoadRoutes();
            StartLive();
        }

        /// <summary>The route folders (those holding a .trk) of the content folder.</summary>
        public IReadOnlyList<string> Routes => _routes.Items.Cast<string>().ToList();

        void LoadRoutes()
        {
            _routes.Items.Clear();
            try
            {
                // Only direct subfolders holding a .trk at their own level count, sorted
                // case-insensitively; an IO error keeps whatever was listed before it.
                if (Directory.Exists(RoutesDir))
                    foreach (var d in Directory.GetDirectories(RoutesDir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                        if (Directory.GetFiles(d, "*.trk").Length > 0) _routes.Items.Add(Path.GetFileName(d));
            }
            catch { }
            _welcome.Sub = _routes.Items.Count == 0
                ? string.Format(I18n.T("No hay rutas en {0}."), RoutesDir)
                : string.Format(I18n.T("{0} rutas instaladas."), _routes.Items.Count);
            _welcome.Invalidate();
        }

        async void RouteChosen()
        {
            var dir = RouteDir;
            _welcome.Visible = dir == null;
            _map.Visible = dir != null;
            if (dir == null) return;
            // Clears the previous route's map while the new one loads.
            _map.SetData(null);
            try
            {
                var (_, data) = await Loaded();
                // If another route was picked during the await, this result belongs to the old one
                // and is dropped.
                if (RouteDir == dir) { _map.SetData(data); _map.EmptyText = data == null ? I18n.T("No se ha podido leer la ruta") : ""; }
            }
            catch (Exception ex) { _map.EmptyText = I18n.T("No se ha podido leer la ruta") + ": " + ex.Message; }
        }

        /// <summary>The chosen route's graph and map data.</summary>
        Task<(RouteGraph G, RouteMapData Data)> Loaded()
        {
            var dir = RouteDir;
            // The same route returns the same task, so concurrent callers share one load; a load
            // that failed stays cached until a different route is chosen.
            if (_loaded == null || _loadedFor != dir)
            {
                _loadedFor = dir;
                _loaded = Task.Run(() => { var g = RouteGraph.Load(dir); return (g, g == null ? null : MapOf(g)); });
            }
            return _loaded;
        }

        /// <summary>The route's basemap: every track edge and the stations, in latitude/longitude.</summary>
        public static RouteMapData MapOf(RouteGraph g)
        {
            // Each edge's projected points are unprojected one by one into parallel latitude and
            // longitude arrays, one array pair per edge.
            var lat = new List<double[]>(); var lon = new List<double[]>();
            foreach (var e in g.Edges)
            {
                var a = new double[e.X.Length]; var b = new double[e.X.Length];
                for (int k = 0; k < a.Length; k++) (a[k], b[k]) = g.Unproj(e.X[k], e.Y[k]);
                lat.Add(a); lon.Add(b);
            }
            var st = Schematic.Stations(g).Select(s => { var (la, lo) = g.Unproj(s.X, s.Y); return (s.Name, la, lo, s.N); }).ToList();
            return RouteMapData.Build(lat, lon, st);
        }

        /// <summary>The dispatch room of the chosen route, on the room server of the settings.</summary>
        void OpenRoom()
        {
            if (RouteDir == null) return;
            string dir = RouteDir, route = RouteIds.IdOf(dir);
            // The user name falls back to the system user name, with spaces turned into
            // underscores; the room loads graphs itself through RouteGraph.Load.
            var f = new DispatchForm(dir, _prefs.RoomHost, _prefs.RoomPort, (_prefs.User ?? Environment.UserName).Replace(' ', '_'), RouteGraph.Load)
            {
                ChiefMe = DispatchForm.SupaChiefMe, IssueTicket = DispatchForm.SupaTicket,
                ChiefsList = DispatchForm.SupaChiefs, ChiefSet = DispatchForm.SupaChiefSet,
                MineOnlyGet = () => _prefs.MineOnly, MineOnlySet = v => { _prefs.MineOnly = v; _prefs.Save(); },
                FoldGet = () => _prefs.Fold, FoldSet = v => { _prefs.Fold = v; _prefs.Save(); },
                ObjectsRoute = route,
            };
            // The objects window is owned by the dispatch window and reuses the cached route data.
            f.OpenObjects = () => new ObjetosSalaForm(dir, route, async () => (await Loaded()).Data).Show(f);
            f.Show(this);
        }

        /// <summary>The trains (consists) of the content folder with the folders of their vehicles.</summary>
        public List<(string Name, List<string> Folders)> Trains()
        {
            var list = new List<(string, List<string>)>();
            var trains = Path.Combine(_prefs.ContentDir ?? "", "TRAINS");
            var dir = Path.Combine(trains, "CONSISTS");
            if (!Directory.Exists(dir)) return list;
            foreach (var con in Directory.GetFiles(dir, "*.con").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                // Captures the second argument of each EngineData or WagonData entry, quoted or
                // bare, as a folder under TRAINSET; e.g. WagonData ( car1 "Coche A" ) gives
                // TRAINSET\Coche A. Missing folders are dropped and duplicates are removed
                // case-insensitively.
                var folders = Regex.Matches(ConsistDoc.ReadText(con), @"(?:Engine|Wagon)Data\s*\(\s*(?:""[^""]*""|\S+)\s+(?:""([^""]*)""|(\S+))\s*\)", RegexOptions.IgnoreCase)
                    .Cast<Match>().Select(m => Path.Combine(trains, "TRAINSET", m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value))
                    .Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Consists whose vehicles name no existing folder are left out.
                if (folders.Count > 0) list.Add((Path.GetFileNameWithoutExtension(con), folders));
            }
            return list;
        }

        void OpenSigns()
        {
            var trains = Trains();
            if (trains.Count == 0) { ThemedBox.Show(this, I18n.T("No hay trenes en TRAINS\\CONSISTS."), I18n.T("Teleindicadores")); return; }
            using var pick = new FormDialog(I18n.T("Teleindicadores"), I18n.T("Abrir"), 420, "🚆", I18n.T("Elige el tren"));
            pick.AddCombo("tren", I18n.T("Tren"), trains.Select(t => t.Name), 0);
            // Cancelling, or a combo with nothing selected, opens nothing.
            if (pick.ShowDialog(this) != DialogResult.OK || pick.Index("tren") < 0) return;
            var t = trains[pick.Index("tren")];
            using var f = new TeleEditorForm(t.Folders, t.Name);
            f.ShowDialog(this);
        }

        /// <summary>Adds a job's entry under the route list.</summary>
        RoundButton AddEntry(string text, Action click)
        {
            var b = DialogKit.Secondary(I18n.T(text), 250);
            b.Margin = new Padding(0, 0, 0, Theme.Px(6));
            b.Click += (s, e) => click();
            _entries.Controls.Add(b);
            return b;
        }

        void OpenLink(string url)
        {
            // The shell opens the link with its default handler; if that throws, xdg-open is
            // tried, and any further failure is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch
            {
                try { Process.Start("xdg-open", url); } catch { }
            }
        }

        // ---------- statics the other windows use ----------

        // without regard to accents and case (as the timetable check compares), spacing folded
        static string Norm(string s) =>
            string.Join(" ", HorarioCheck.Norm(s).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

        /// <summary>Whether two place names name the same place: without regard to case, accents
        /// and spacing; not exact, one may also be the start of the other at a word boundary
        /// ("Madrid" and "Madrid-Atocha").</summary>
        public static bool SamePlace(string a, string b, bool exact = true)
        {
            string x = Norm(a), y = Norm(b);
            // Names that normalise to empty never match, not even each other.
            if (x.Length == 0 || y.Length == 0) return false;
            if (x == y) return true;
            if (exact) return false;
            if (x.Length > y.Length) (x, y) = (y, x);
            // x is the shorter name and x != y here, so StartsWith only succeeds when y is longer,
            // and y[x.Length] stays in range. "Madrid" against "Madrid-Atocha" matches at "-",
            // while against "Madridejos" it fails at "e".
            return y.StartsWith(x, StringComparison.Ordinal) && !char.IsLetterOrDigit(y[x.Length]);
        }

        /// <summary>Decodes an encoded polyline (precision 1e-5 degrees) into its points.</summary>
        public static List<(double Lat, double Lon)> DecodePolyline(string s)
        {
            var pts = new List<(double Lat, double Lon)>();
            if (string.IsNullOrEmpty(s)) return pts;
            int i = 0, lat = 0, lon = 0;
            int Next()
            {
                int r = 0, sh = 0, b;
                do
                {
                    if (i >= s.Length) throw new FormatException();
                    // Each character minus 63 carries 5 bits, low chunk first; a chunk with 0x20
                    // set means another chunk follows.
                    b = s[i++] - 63; r |= (b & 0x1f) << sh; sh += 5;
                } while (b >= 0x20);
                // The lowest bit holds the sign: "A" gives 2, i.e. +1, and "@" gives 1, i.e. -1.
                return (r & 1) != 0 ? ~(r >> 1) : r >> 1;
            }
            try
            {
                // Values are deltas from the previous point, so "A@" decodes to (0.00001,
                // -0.00001). Truncated input stops at the last complete point, and a latitude
                // without its longitude is discarded.
                while (i < s.Length) { lat += Next(); lon += Next(); pts.Add((lat * 1e-5, lon * 1e-5)); }
            }
            catch (FormatException) { }
            return pts;
        }

        /// <summary>Encodes points as a polyline (precision 1e-5 degrees): the inverse of DecodePolyline.</summary>
        public static string EncodePolyline(IEnumerable<(double Lat, double Lon)> pts)
        {
            var sb = new System.Text.StringBuilder();
            int lat = 0, lon = 0;
            void Put(int v)
            {
                // The sign is folded into bit 0, the mirror of Next(): -1 becomes 1 and 1 becomes
                // 2.
                v = v < 0 ? ~(v << 1) : v << 1;
                for (; v >= 0x20; v >>= 5) sb.Append((char)((0x20 | (v & 0x1f)) + 63));
                sb.Append((char)(v + 63));
            }
            foreach (var (la, lo) in pts)
            {
                // Rounded to whole 1e-5 degrees before the delta, so rounding error does not build
                // up along the line.
                int a = (int)Math.Round(la * 1e5), o = (int)Math.Round(lo * 1e5);
                Put(a - lat); Put(o - lon); lat = a; lon = o;
            }
            return sb.ToString();
        }

        /// <summary>The freight site a named siding belongs to (its name without the track
        /// number), or null when it is unnamed or belongs to a station already shown.</summary>
        public static string FreightName(string siding, HashSet<string> stationNames)
        {
            var n = (siding ?? "").Trim();
            int k = n.Length;
            while (k > 0 && (char.IsDigit(n[k - 1]) || n[k - 1] == ' ' || n[k - 1] == '-' || n[k - 1] == '.')) k--;
            n = n.Substring(0, k).Trim();
            foreach (var w in new[] { "vía", "via", "vias", "vías" })
                if (n.EndsWith(" " + w, StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - w.Length - 1).Trim();
            if (n.Length < 2 || Norm(n) == "via" || Norm(n) == "vias") return null;
            // Loose matching, so "Puerto" is also hidden when a station is called "Puerto-Norte".
            if (stationNames != null && stationNames.Any(st => SamePlace(st, n, false))) return null;
            return n;
        }

        /// <summary>Spanish label of a room service code.</summary>
        public static string SalaServiceName(string code) => code switch
        {
            "larga" => "Larga distancia",
            "media" => "Media distancia",
            "mercancias" => "Mercancías",
            "cercanias" => "Cercanías",
            _ => code,
        };
    }
}
