/*
 * Manages the decorative objects placed on a shared route. It fetches them by RPC, draws them over
 * a RouteLiveMap and lists them in an owner-drawn sidebar. The user can place, turn and remove
 * them, and each successful change is followed by a full reload and the Changed callback, with a
 * busy flag keeping those writes one at a time. A separate dialog edits route alerts through its
 * own RPCs, and superadmins manage who else may edit objects. Under the map it can paint an aerial
 * view of the route's 2048-unit tiles, loading images lazily by distance from the view centre and
 * keeping the large ones in a bounded recent-use cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelectOR
{
    public sealed class ObjetosSalaForm : Form
    {
        /// <summary>
        /// Order matters: the kind combo is filled from this array, so its SelectedIndex indexes
        /// straight back into it, and Kinds[0] is the default kind when the form opens. Keys are
        /// what the server stores; labels go through Tr before display.
        /// </summary>
        public static readonly (string Key, string Label)[] Kinds =
        {
            ("obra_trabaja", "Operario trabajando"),
            ("obra_agachado", "Operario agachado"),
            ("obra_saluda", "Operario que saluda al tren"),
            ("obra_espera", "Operario de pie"),
            ("derrumbe", "Derrumbe de tierras"),
            ("derrumbe_grande", "Derrumbe grande"),
            ("roca", "Roca caída"),
            ("piedras", "Piedras en la vía"),
            ("fuego", "Fuego"),
            ("incendio", "Incendio"),
            ("cartel_parada", "Cartel de parada absoluta"),
            ("responsable", "Responsable de circulación (indicaciones)"),
            ("bomb_trabaja", "Bombero trabajando"),
            ("bomb_agachado", "Bombero agachado"),
            ("bomb_espera", "Bombero de pie"),
            ("bomb_saluda", "Bombero que saluda al tren"),
            ("poli_espera", "Policía de pie"),
            ("poli_indica", "Policía dando indicaciones"),
            ("poli_telefono", "Policía hablando por teléfono"),
            ("poli_saluda", "Policía que saluda al tren"),
            ("sani_agachado", "Sanitario atendiendo (agachado)"),
            ("sani_espera", "Sanitario de pie"),
            ("sani_habla", "Sanitario hablando"),
            ("vigi_espera", "Vigilante de seguridad de pie"),
            ("vigi_telefono", "Vigilante hablando por teléfono"),
            ("vigi_saluda", "Vigilante que saluda al tren"),
        };

        /// <summary>
        /// Five-character prefixes that mark a kind as a person. IsWorker compares exactly the
        /// first five characters of a kind against these, so every person kind must start with one
        /// of them.
        /// </summary>
        private static readonly string[] PersonGroups = { "obra_", "bomb_", "poli_", "sani_", "vigi_" };

        /// <summary>
        /// The "*" entry is always offered first and is what gets saved for non-person kinds. Other
        /// keys are shown only for kinds whose five-character group prefix they share; for example,
        /// "poli_espera" offers "*", "poli_h04" and "poli_h06".
        /// </summary>
        public static readonly (string Key, string Label)[] Figures =
        {
            ("*", "Cualquiera"),
            ("obra_h07", "Hombre · chaleco naranja"),
            ("obra_h08", "Hombre · chaleco amarillo"),
            ("obra_m01", "Mujer · chaleco amarillo"),
            ("obra_h02", "Hombre · buzo azul"),
            ("obra_h05", "Hombre · buzo azul (2)"),
            ("obra_h03", "Hombre · buzo y herramientas"),
            ("obra_h06", "Hombre · buzo y herramientas (2)"),
            ("obra_h04", "Hombre · peto y camisa blanca"),
            ("obra_h01", "Hombre · careta de soldar"),
            ("bomb_h05", "Bombero · uniforme azul marino"),
            ("bomb_h06", "Bombero · traje beige"),
            ("poli_h04", "Policía · uniforme negro y boina"),
            ("poli_h06", "Policía · chaleco antibalas"),
            ("sani_h01", "Sanitario · bata blanca"),
            ("sani_h02", "Sanitario · uniforme azul de emergencias"),
            ("vigi_h01", "Vigilante · uniforme gris"),
        };

        /// <summary>
        /// Invoked after a place, turn, remove or remove-all succeeds and the list has been
        /// reloaded, but not after alert edits.
        /// </summary>
        public Action Changed;
        /// <summary>
        /// Every server call goes through this delegate, including alerts and editor management, so
        /// replacing it redirects them all; it returns the raw JSON text or an error string.
        /// </summary>
        public Func<string, object, Task<(string Json, string Error)>> Rpc = Supa.RpcAsync;

        private readonly string _routeDir;
        private readonly string _route;
        private readonly Func<Task<RouteMapData>> _mapData;
        private readonly RouteLiveMap _map;
        private readonly ThemeCombo _kind;
        private readonly ThemeCombo _fig;
        /// <summary>
        /// Figure keys in the same order as the items of _fig, so _fig.SelectedIndex maps to a key;
        /// FillFigures rebuilds both together.
        /// </summary>
        private readonly List<string> _figKeys = new List<string>();
        private readonly ListBox _list;
        private readonly Label _count;
        private List<RoomObj> _objs = new List<RoomObj>();
        /// <summary>
        /// Id of the selected object, or -1 for none; the list, the map overlay and the alert
        /// dialog all read it.
        /// </summary>
        private long _sel = -1;
        /// <summary>
        /// Set while a save or delete RPC is in flight, so Place, Turn, Remove and RemoveAll return
        /// immediately instead of overlapping.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Static, so the satellite-view choice carries over to later instances of this form within
        /// the same process.
        /// </summary>
        private static bool _photo = true;

        /// <summary>
        /// Tiles of the route that have terrain imagery, loaded once on a worker thread by
        /// ApplyPhoto; null until then, and DrawTerrain draws nothing while it is null.
        /// </summary>
        private List<(int Tx, int Tz)> _tiles;
        /// <summary>
        /// Loaded tile images keyed by (tile x, tile z, pixel size, satellite). 128-pixel images
        /// are never evicted; 512 and 2048 ones are trimmed through _bigOrder.
        /// </summary>
        private readonly Dictionary<(int, int, int, bool), Image> _tileImg
            = new Dictionary<(int, int, int, bool), Image>();
        /// <summary>
        /// Recent-use order of the 512 and 2048 pixel keys, most recent first; Have moves a key to
        /// the front and Work drops the oldest past the caps.
        /// </summary>
        private readonly LinkedList<(int, int, int, bool)> _bigOrder = new LinkedList<(int, int, int, bool)>();
        /// <summary>
        /// Tile images waiting to load, with a priority where a lower value loads first;
        /// DrawTerrain refreshes the value each paint and drops keys no longer visible.
        /// </summary>
        private readonly Dictionary<(int, int, int, bool), double> _pending
            = new Dictionary<(int, int, int, bool), double>();
        /// <summary>
        /// Keys already queued or loaded, so a tile is not queued twice. A key whose load produced
        /// no image stays here and is not asked for again; evicted keys and keys pruned from
        /// _pending are removed so they can be requested later.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<(int, int, int, bool)> _tileAsked
            = new System.Collections.Generic.HashSet<(int, int, int, bool)>();
        /// <summary>
        /// Tiles whose satellite rendering is known to exist on disk; seeded by ApplyPhoto and
        /// extended by Work after each successful SatSave.
        /// </summary>
        private System.Collections.Generic.HashSet<(int Tx, int Tz)> _satDone;
        /// <summary>
        /// True while the single Work loop runs; Img starts a new loop only when this is false.
        /// </summary>
        private bool _tileWorking;

        public ObjetosSalaForm(string routeDir, string route, Func<Task<RouteMapData>> mapData)
        {
            _routeDir = routeDir;
            _route = route;
            _mapData = mapData;
            Text = Tr("Objetos de la sala");
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(Theme.Px(1180), Theme.Px(740));
            MinimumSize = new Size(Theme.Px(820), Theme.Px(480));
            // The docking order below relies on WinForms docking later-added controls first: side
            // is added after the map so it takes the right edge and the map fills the rest.
            DialogKit.Dress(this, true);
            KeyPreview = true;
            // KeyPreview lets the form see Delete before the focused child control does, so Delete
            // removes the selected object wherever focus is.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Delete && _sel >= 0) { e.Handled = true; Remove(_sel); }
            };

            var side = new Panel
            {
                Dock = DockStyle.Right,
                Width = Theme.Px(320),
                BackColor = Theme.BgSidebar,
                Padding = new Padding(Theme.Px(12)),
            };

            _kind = DialogKit.Combo();
            _kind.Dock = DockStyle.Top;
            _kind.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var k in Kinds) _kind.Items.Add(Tr(k.Label));
            _kind.SelectedIndex = 0;
            // Math.Max guards the -1 index a cleared combo reports; changing the kind rebuilds the
            // figure choices and resets them to "*".
            _kind.SelectedIndexChanged += (s, e) =>
            {
                UpdateStatus();
                FillFigures(Kinds[Math.Max(0, _kind.SelectedIndex)].Key);
            };

            _fig = DialogKit.Combo();
            _fig.Dock = DockStyle.Top;
            _fig.DropDownStyle = ComboBoxStyle.DropDownList;
            FillFigures(Kinds[0].Key);

            var help = new Label
            {
                Dock = DockStyle.Top,
                Height = Theme.Px(92),
                Font = Theme.Font(8.75f),
                ForeColor = Theme.Subtle,
                BackColor = side.BackColor,
                Text = Tr("Clic en el mapa: se pone ahí, mirando a la vía (acércate con la rueda para afinar). Clic en uno: se elige. Botón derecho en uno: girarlo o quitarlo.")
                    + "\n" + Tr("Lo ven en el 3D todos los que conducen en la sala. Solo decoran: no paran trenes."),
            };
            // Caption and Spacer take the panel by ref only to copy its background colour.
            _count = Caption(Tr("EN LA RUTA"), ref side);

            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.BgSidebar,
                ForeColor = Theme.Text,
                Font = Theme.Font(9.25f),
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = Theme.Px(40),
                IntegralHeight = false,
            };
            _list.DrawItem += DrawRow;
            // Clicking a row selects its object and fits the map to it. The early return when the
            // id already equals _sel is what keeps Select and Reload, which set _sel before
            // changing SelectedIndex, from refitting the map.
            _list.SelectedIndexChanged += (s, e) =>
            {
                if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _objs.Count) return;
                var o = _objs[_list.SelectedIndex];
                if (o.Id == _sel) return;
                _sel = o.Id;
                _map.FitLL(new[] { (o.Lat, o.Lon) });
                _map.Invalidate();
            };
            try { Native.UseDarkScrollBars(_list); } catch { }

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = Theme.Px(96),
                BackColor = side.BackColor,
                Padding = new Padding(0, Theme.Px(6), 0, 0),
            };
            var turn = DialogKit.Secondary(Tr("Girar 45°"), 140);
            turn.Click += (s, e) => { if (_sel >= 0) _ = Turn(_sel, 45); };
            var removeOne = DialogKit.Secondary(Tr("Quitar"), 140);
            removeOne.Click += (s, e) => { if (_sel >= 0) _ = Remove(_sel); };
            var removeAll = DialogKit.Danger(Tr("Quitar todos"), 140);
            removeAll.Click += async (s, e) => await RemoveAll();
            buttons.Controls.AddRange(new Control[] { turn, removeOne });
            if (Supa.IsSuperadmin)
            {
                var auth = DialogKit.Secondary(Tr("Autorizados…"), 140);
                auth.Click += async (s, e) => await EditEditors(auth);
                buttons.Controls.AddRange(new Control[] { removeAll, auth });
            }
            BuildAlertsBtn(buttons);

            // Fill is added first so the Top-docked controls added afterwards claim their space
            // before it.
            side.Controls.Add(_list);
            side.Controls.Add(buttons);
            // Docked Top in reverse order: the last item added ends up highest, so on screen this
            // list reads from the bottom up, with the "PONER EN EL MAPA" caption at the top and
            // the count caption just above the list.
            var inner = new Control[]
                {
                    _count,
                    Spacer(8, ref side),
                    help,
                    Spacer(4, ref side),
                    BuildPhotoCheck(),
                    Spacer(8, ref side),
                    _fig,
                    Caption(Tr("FIGURA"), ref side),
                    _kind,
                    Caption(Tr("PONER EN EL MAPA"), ref side),
                };
            foreach (var c in inner) side.Controls.Add(c);

            _map = new RouteLiveMap { Dock = DockStyle.Fill };
            _map.EmptyText = Tr("Cargando el mapa de la ruta…");
            _map.Overlay = DrawOverlay;
            _map.MapClick += OnMapClick;
            Controls.Add(_map);
            Controls.Add(side);
            // The map data must be loaded before the objects, so that Where and FaceTrack have
            // stations and tracks to work with when the rows are first drawn.
            Shown += async (s, e) => { await LoadMap(); await Reload(); };
        }

        private async Task LoadMap()
        {
            RouteMapData map = null;
            // A throwing loader is treated as no map; the IsDisposed check covers the form being
            // closed while the load was pending.
            try { map = await _mapData(); } catch { map = null; }
            if (IsDisposed) return;
            if (map == null) { _map.EmptyText = Tr("No se ha podido leer el mapa de la ruta."); return; }
            _map.SetData(map);
            ApplyPhoto();
        }

        // ----------------------------------------------------------------- RPC

        private async Task Reload()
        {
            // Fetches every object of the route and rebuilds the list; the version that Parse
            // reports is ignored here.
            var (json, err) = await Rpc("room_objects_get", new { p_route = _route });
            if (IsDisposed) return;
            if (err != null) { _map.Status = Tr("No se ha podido leer la lista: ") + err; return; }
            // Parse never throws, so a malformed reply shows up as an empty or shorter list rather
            // than an error message.
            _objs = Parse(json, out long _);
            _list.BeginUpdate();
            _list.Items.Clear();
            // List items hold only ids; DrawRow and the selection handler index _objs with the
            // same position, so the two lists must stay in step.
            foreach (var o in _objs) _list.Items.Add(o.Id);
            _list.EndUpdate();
            // Keeps the selection across the reload if the object still exists (for example the
            // one Place just created); otherwise clears it.
            var i = _objs.FindIndex(o => o.Id == _sel);
            if (i >= 0) _list.SelectedIndex = i; else _sel = -1;
            _count.Text = Tr("EN LA RUTA") + $" ({_objs.Count})";
            UpdateStatus();
            _map.Invalidate();
        }

        private void UpdateStatus()
        {
            // Shows the object count and the kind that a map click would place, for example "3
            // objetos · clic en el mapa para poner un «Fuego»".
            _map.Status = string.Format(Tr("{0} objetos · clic en el mapa para poner un «{1}»"),
                _objs.Count, KindLabel(Kinds[Math.Max(0, _kind.SelectedIndex)].Key));
        }

        // ------------------------------------------------------------ lectura

        public static List<RoomObj> Parse(string json, out long version)
        {
            // Reads { "version": n, "objects": [...] }; a missing or non-numeric version leaves 0
            // and a missing objects array yields an empty list.
            var list = new List<RoomObj>();
            version = 0;
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    var root = doc.RootElement;
                    if (root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number)
                        version = v.GetInt64();
                    if (root.TryGetProperty("objects", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var e in arr.EnumerateArray())
                            list.Add(new RoomObj
                            {
                                Id = e.GetProperty("id").GetInt64(),
                                Kind = e.GetProperty("kind").GetString(),
                                Figure = e.GetProperty("figure").GetString(),
                                TileX = e.GetProperty("tile_x").GetInt32(),
                                TileZ = e.GetProperty("tile_z").GetInt32(),
                                X = e.GetProperty("x").GetDouble(),
                                Z = e.GetProperty("z").GetDouble(),
                                Bearing = e.GetProperty("bearing").GetDouble(),
                                Lat = e.GetProperty("lat").GetDouble(),
                                Lon = e.GetProperty("lon").GetDouble(),
                                Note = e.TryGetProperty("note", out var nt) ? nt.GetString() ?? "" : "",
                            });
                }
            }
            catch { }
            // Any parse failure, such as a missing required property in one entry, stops reading
            // and returns the objects collected before it.
            return list;
        }

        // ------------------------------------------------------ tipos y figuras

        private static string Tr(string s) => I18n.T(s);

        /// <summary>
        /// For an unknown key, FirstOrDefault yields a tuple with a null label, so the key itself
        /// is passed to Tr.
        /// </summary>
        private static string KindLabel(string k)
            => Tr(Kinds.FirstOrDefault(x => x.Key == k).Label ?? k);

        private static bool OnTrack(string kind) => kind == "cartel_parada";

        /// <summary>
        /// Needs more than five characters and a known prefix: "obra_trabaja" counts, "obra_" alone
        /// and "derrumbe" do not; null is rejected before Substring.
        /// </summary>
        internal static bool IsWorker(string kind)
            => kind != null && kind.Length > 5 && Array.IndexOf(PersonGroups, kind.Substring(0, 5)) >= 0;

        /// <summary>
        /// Returns the five-character person prefix, or "" for every other kind; PersonIcon,
        /// PersonColor and FillFigures switch on it.
        /// </summary>
        private static string Group(string kind) => IsWorker(kind) ? kind.Substring(0, 5) : "";

        internal static string PersonIcon(string kind)
        {
            switch (Group(kind))
            {
                case "bomb_": return "🚒 ";
                case "poli_": return "👮 ";
                case "sani_": return "🚑 ";
                case "vigi_": return "🛡 ";
                default: return "🚧 ";
            }
        }

        internal static bool IsBt(string kind) => kind == "responsable";

        /// <summary>
        /// The responsable kind is checked first because it has no group prefix. Non-person kinds
        /// also fall to the default branch and get orange, while construction workers who greet the
        /// train get yellow.
        /// </summary>
        internal static Color PersonColor(string kind)
        {
            if (IsBt(kind)) return Color.FromArgb(225, 45, 40);
            switch (Group(kind))
            {
                case "bomb_": return Color.FromArgb(230, 50, 40);
                case "poli_": return Color.FromArgb(40, 110, 230);
                case "sani_": return Color.FromArgb(240, 240, 240);
                case "vigi_": return Color.FromArgb(140, 150, 160);
                default:
                    return kind.EndsWith("_saluda") ? Color.FromArgb(255, 200, 40) : Color.FromArgb(255, 130, 20);
            }
        }

        public sealed class RoomObj
        {
            public long Id;
            public string Kind, Figure, Note;
            public int TileX, TileZ;
            public double X, Z, Bearing, Lat, Lon;
        }

        /// <summary>
        /// Keys are sent to and read from the server; the order sets the order of the level combo
        /// in EditAlert.
        /// </summary>
        public static readonly (string Key, string Label)[] AlertLevels = new (string Key, string Label)[]
        {
            ("info", "Información"),
            ("precaucion", "Precaución"),
            ("grave", "Grave")};

        public static string AlertLevelLabel(string level)
            => Tr(AlertLevels.FirstOrDefault(x => x.Key == level).Label ?? level);
        /// <summary>
        /// Anything other than "grave" or "info", including an unknown level, gets the amber
        /// precaution colour.
        /// </summary>
        public static Color AlertColor(string level)
            => level == "grave" ? Color.FromArgb(239, 68, 68)
             : level == "info" ? Color.FromArgb(79, 195, 247)
             : Color.FromArgb(255, 176, 32);

        public sealed class RoomAlert
        {
            public long Id;
            /// <summary>
            /// Place is free text; Lat and Lon are null when the alert has no map position.
            /// </summary>
            public string Level, Text, Place;           // Place: lugar escrito a mano
            public double? Lat, Lon;                    // sitio en el mapa (opcional)
            public long At;
        }

        /// <summary>
        /// Expects a JSON array of alerts; anything else gives an empty list, and a malformed entry
        /// ends parsing with the entries read so far.
        /// </summary>
        public static List<RoomAlert> ParseAlerts(string json)
        {
            var list = new List<RoomAlert>();
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
                    foreach (var e in doc.RootElement.EnumerateArray())
                    {
                        // Local helper that yields null unless the property exists and is a
                        // number, so non-numeric lat, lon or at values read as absent.
                        double? D(string k) => e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.Number ? (double?)p.GetDouble() : null;
                        list.Add(new RoomAlert
                        {
                            Id = e.GetProperty("id").GetInt64(),
                            Level = e.GetProperty("level").GetString() ?? "precaucion",
                            Text = e.GetProperty("text").GetString() ?? "",
                            Place = e.TryGetProperty("place", out var pl) ? pl.GetString() ?? "" : "",
                            Lat = D("lat"), Lon = D("lon"),
                            At = e.TryGetProperty("at", out var at) && at.ValueKind == JsonValueKind.Number ? at.GetInt64() : 0,
                        });
                    }
                }
            }
            catch { }
            return list;
        }

        private void BuildAlertsBtn(FlowLayoutPanel buttons)
        {
            var alert = DialogKit.Secondary("⚠ " + Tr("Avisos…"), 140);
            alert.Click += async (s, e) => await OpenAlerts();

            new ToolTip().SetToolTip(alert, Tr("Avisos de incidencias en la vía: les sale un cuadro a los Puestos de Mando para que informen a sus maquinistas"));

            buttons.Controls.Add(alert);
            // Two buttons fit per row. A non-superadmin has Turn, Quitar and this one, so (3 + 1)
            // / 2 = 2 rows; a superadmin has five, giving 3 rows. Height becomes Px(10) plus
            // Px(42) per row, never lower than the initial height.
            int rows = (buttons.Controls.Count + 1) / 2;
            buttons.Height = Math.Max(buttons.Height, Theme.Px(10) + rows * Theme.Px(42));
        }

        private async Task OpenAlerts()
        {
            // Modal list of route alerts. Add, edit and delete each reload it from the server, and
            // the items list is replaced wholesale on every reload.
            using var f = new Form { Text = Tr("Avisos de incidencias"), StartPosition = FormStartPosition.CenterParent,
                Size = new Size(Theme.Px(640), Theme.Px(480)), MinimumSize = new Size(Theme.Px(520), Theme.Px(360)) };
            DialogKit.Dress(f, true);
            var head = new DialogKit.Header(Tr("Avisos de incidencias"), Tr("Les sale a los Puestos de Mando de la sala, para que informen a sus maquinistas"), "⚠");
            var list = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.Bg, ForeColor = Theme.Text,
                Font = Theme.Font(9.25f), DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = Theme.Px(52), IntegralHeight = false };
            var msg = new Label { Dock = DockStyle.Bottom, Height = Theme.Px(24), ForeColor = Theme.Subtle, BackColor = Theme.Bg,
                Padding = new Padding(Theme.Px(16), 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft };
            var items = new List<RoomAlert>();
            list.DrawItem += (s, e) =>
            {
                if (e.Index < 0 || e.Index >= items.Count) return;
                var a = items[e.Index];
                using (var back = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Surface2 : Theme.Bg))
                    e.Graphics.FillRectangle(back, e.Bounds);
                using (var dot = new SolidBrush(AlertColor(a.Level)))
                    e.Graphics.FillRectangle(dot, e.Bounds.X + Theme.Px(10), e.Bounds.Y + Theme.Px(8), Theme.Px(4), e.Bounds.Height - Theme.Px(16));
                using (var f1 = Theme.Font(9.25f, FontStyle.Bold))
                using (var f2 = Theme.Font(8.4f))
                {
                    var left = e.Bounds.X + Theme.Px(22);
                    var wd = e.Bounds.Width - Theme.Px(30);
                    TextRenderer.DrawText(e.Graphics, a.Text, f1, new Rectangle(left, e.Bounds.Y + Theme.Px(7), wd, Theme.Px(20)), Theme.Text,
                        TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    var sub = AlertLevelLabel(a.Level) + (a.Place.Length > 0 ? " · " + a.Place : "") + (a.Lat.HasValue ? " · " + Tr("con sitio en el mapa") : "");
                    TextRenderer.DrawText(e.Graphics, sub, f2, new Rectangle(left, e.Bounds.Y + Theme.Px(28), wd, Theme.Px(18)), AlertColor(a.Level),
                        TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                }
            };
            try { Native.UseDarkScrollBars(list); } catch { }
            var footOne = new DialogKit.Footer();
            var footAdd = DialogKit.Primary(Tr("Nuevo"), 170);
            DialogKit.Fit(footAdd, 120);
            var footEdit = DialogKit.Secondary(Tr("Cambiar"), 130);
            var footDel = DialogKit.Danger(Tr("Quitar"), 170);
            var footClose = DialogKit.Secondary(Tr("Cerrar"), 130);
            Func<Task> reload = async () =>
            {
                var (json, err) = await Rpc("room_alerts_get", new { p_route = _route });
                if (f.IsDisposed) return;
                // An error mentioning the RPC name or carrying the PostgREST code PGRST202 is
                // shown as the missing server script; any other error is shown as received.
                if (err != null) { msg.ForeColor = Color.FromArgb(229, 115, 115); msg.Text = err.Contains("room_alerts_get") || err.Contains("PGRST202") ? Tr("Falta avisos-sala.sql en el servidor.") : err; return; }
                items = ParseAlerts(json);
                list.BeginUpdate(); list.Items.Clear();
                foreach (var a in items) list.Items.Add(a.Id);
                list.EndUpdate();
                msg.ForeColor = Theme.Subtle;
                // items is reassigned, not mutated, so the DrawItem and button handlers must read
                // the captured variable at call time, which they do.
                msg.Text = items.Count == 0 ? Tr("Ningún aviso. «Nuevo» para crear uno.") : string.Format(Tr("{0} avisos en la sala"), items.Count);
            };
            Func<Task> editSelected = async () =>
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= items.Count) return;
                if (await EditAlert(f, items[list.SelectedIndex])) await reload();
            };
            footAdd.Click += async (s, e) => { if (await EditAlert(f, null)) await reload(); };
            footEdit.Click += async (s, e) => await editSelected();
            list.DoubleClick += async (s, e) => await editSelected();
            footDel.Click += async (s, e) =>
            {
                if (list.SelectedIndex < 0 || list.SelectedIndex >= items.Count) return;
                var a = items[list.SelectedIndex];
                // Deletion asks for confirmation first; on success the list is fetched again
                // rather than edited locally.
                if (ThemedBox.Show(f, string.Format(Tr("¿Quitar el aviso «{0}»?"), a.Text), Tr("Avisos de incidencias"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                var (_, err) = await Rpc("room_alert_delete", new { p_id = a.Id });
                if (err != null) { msg.ForeColor = Color.FromArgb(229, 115, 115); msg.Text = err; return; }
                await reload();
            };
            footClose.Click += (s, e) => f.Close();
            footOne.AddRight(new Control[] { footAdd, footEdit, footDel, footClose });
            var listHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(Theme.Px(12), Theme.Px(8), Theme.Px(12), 0) };
            listHost.Controls.Add(list);
            f.Controls.Add(listHost);
            f.Controls.Add(msg);
            f.Controls.Add(footOne);
            f.Controls.Add(head);
            f.Shown += async (s, e) => await reload();
            // ShowDialog blocks until the dialog closes; the initial load runs from its Shown
            // event.
            f.ShowDialog(this);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Creates an alert when a is null, otherwise edits it. Returns true only when the dialog
        /// closes with OK, which the callers treat as the signal to reload.
        /// </summary>
        private async Task<bool> EditAlert(Form owner, RoomAlert a)
        {
            // The map object selected in the main form, if any, offers its coordinates as the
            // alert's location.
            var selObj = _objs.FirstOrDefault(o => o.Id == _sel);
            using (var dlg = new FormDialog(a == null ? Tr("Nuevo aviso de incidencia") : Tr("Cambiar el aviso"),
                a == null ? Tr("Crear el aviso") : Tr("Guardar"), 560, "⚠", Tr("Les sale a los Puestos de Mando de la sala")))
            {
                dlg.AddCombo("level", Tr("Nivel"), AlertLevels.Select(x => Tr(x.Label)),
                    Math.Max(0, Array.FindIndex(AlertLevels, x => x.Key == (a?.Level ?? "precaucion"))));
                dlg.AddMultiline("text", Tr("Aviso"), a?.Text ?? "", Theme.Px(70));
                dlg.AddText("place", Tr("Lugar (opcional)"), a?.Place ?? "", Tr("Entre Bobadilla y Antequera, PK 143"), false);
                // Location choices are built in order: "Sin sitio" always, then "Donde estaba" if
                // the alert already had coordinates, then the selected object if there is one.
                var where = new List<string> { Tr("Sin sitio en el mapa") };
                bool hadPlace = a != null && a.Lat.HasValue;
                if (hadPlace) where.Add(Tr("Donde estaba"));
                if (selObj != null) where.Add(string.Format(Tr("En el objeto elegido ({0})"), KindLabel(selObj.Kind)));
                // Default choice: an edited alert with coordinates keeps them (index 1); a new
                // alert with an object selected takes the object (last entry); everything else
                // starts without a location. An edited alert without coordinates starts at index 0
                // even when an object is selected.
                dlg.AddCombo("where", Tr("Sitio en el mapa"), where,
                    hadPlace ? 1 : selObj != null && a == null ? where.Count - 1 : 0);
                dlg.AddInfo(Tr("Para ponerlo en un sitio, elige antes un objeto en el mapa (el aviso queda en su sitio)."));
                dlg.Validate = async d =>
                {
                    var text = d.Get("text");
                    if (text.Length == 0) return Tr("Escribe el aviso.");
                    if (text.Length > 200) return Tr("Como mucho 200 letras.");
                    // The chosen entry is recognised by comparing translated labels, so the labels
                    // here must match the ones added to where above.
                    var pick = where[Math.Max(0, d.Index("where"))];
                    double? lat = null, lon = null;
                    if (pick == Tr("Donde estaba")) { lat = a.Lat; lon = a.Lon; }
                    else if (selObj != null && pick != Tr("Sin sitio en el mapa")) { lat = selObj.Lat; lon = selObj.Lon; }
                    // The text must be 1 to 200 characters. A null p_id asks the server to create
                    // a new alert, and the RPC error, or null, is returned as the validation
                    // result.
                    var (_, err) = await Rpc("room_alert_save", new
                    {
                        p_id = a?.Id,
                        p_level = AlertLevels[Math.Max(0, d.Index("level"))].Key,
                        p_text = text,
                        p_place = d.Get("place"),
                        p_lat = lat,
                        p_lon = lon,
                        p_route = _route,
                    });
                    return err;
                };
                return dlg.ShowDialog(owner) == DialogResult.OK;
            }
        }

        // ------------------------------------------------------------- dibujo

        private string Where(RoomObj o)
        {
            // Names the nearest station to the object, or returns "" when the map has no stations.
            var map = _map.Data;
            if (map?.StName == null || map.StName.Length == 0) return "";
            double best = double.MaxValue;
            int bi = -1;
            for (int i = 0; i < map.StName.Length; i++)
            {
                // Flat-earth distance: about 111,320 m per degree of latitude, with longitude
                // scaled by the cosine of the latitude. Only squared distances are compared until
                // the best one is found.
                double dn = (map.StLat[i] - o.Lat) * 111320, de = (map.StLon[i] - o.Lon) * 111320 * Math.Cos(o.Lat * Math.PI / 180.0);
                double d = de * de + dn * dn;
                if (d < best) { best = d; bi = i; }
            }
            if (bi < 0) return "";
            double dist = Math.Sqrt(best);
            // Within 400 m it says "en Station"; a best distance of 1,234 m gives "a 1.2 km de
            // Station".
            return dist < 400
                ? string.Format(Tr("en {0}"), map.StName[bi])
                : string.Format(Tr("a {0:0.0} km de {1}"), dist / 1000, map.StName[bi]);
        }

        /// <summary>
        /// Two-line row: an icon and kind label on top; below, for persons, the figure label, then
        /// the nearest-station text. The selected row gets a lighter background and an orange left
        /// edge.
        /// </summary>
        private void DrawRow(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _objs.Count) return;
            var o = _objs[e.Index];
            var sel = o.Id == _sel;
            using (var back = new SolidBrush(sel ? Theme.Surface2 : Theme.BgSidebar))
                e.Graphics.FillRectangle(back, e.Bounds);
            if (sel) using (var edge = new SolidBrush(Color.FromArgb(255, 160, 40)))
                e.Graphics.FillRectangle(edge, e.Bounds.X, e.Bounds.Y + 5, 3, e.Bounds.Height - 10);

            int half = e.Bounds.Height / 2;
            // Icon precedence: person group icon, then the flag for responsable, then fire for
            // fuego and incendio, the stop sign for on-track kinds, and a rock for everything
            // else.
            ColorText.Text(e.Graphics, (IsWorker(o.Kind) ? PersonIcon(o.Kind)
                    : IsBt(o.Kind) ? "🚩 "
                    : (o.Kind == "fuego" || o.Kind == "incendio" ? "🔥 " : OnTrack(o.Kind) ? "🛑 " : "⛰ ")) + KindLabel(o.Kind),
                _list.Font, new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 2, e.Bounds.Width - 14, half), Theme.Text,
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            var fig = IsWorker(o.Kind)
                ? Tr(Figures.FirstOrDefault(x => x.Key == o.Figure).Label ?? o.Figure) + " · " : "";
            using (var keep = Theme.Font(8.25f))
                ColorText.Text(e.Graphics, fig + Where(o), keep,
                    new Rectangle(e.Bounds.X + 30, e.Bounds.Y + half - 2, e.Bounds.Width - 34, half), Theme.Subtle,
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Draws every object at its screen position in one of three styles: a rotated stop sign
        /// for on-track kinds, a rotated ellipse sized in metres for hazards, and a disc with a
        /// facing arrow for persons and responsable. Selected objects are drawn larger with a white
        /// edge.
        /// </summary>
        private void DrawOverlay(Graphics g, Func<double, double, PointF> scr)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (var o in _objs)
            {
                var p = scr(o.Lat, o.Lon);
                bool sel = o.Id == _sel;
                float s = sel ? 9 : 6;

                // The sign is drawn around the origin after translating to the object and rotating
                // by its bearing, then the saved graphics state is restored so later objects are
                // not affected.
                if (OnTrack(o.Kind))
                {
                    var st = g.Save();
                    g.TranslateTransform(p.X, p.Y);
                    g.RotateTransform((float)o.Bearing);
                    float w = Theme.Px(sel ? 18 : 14), h = Theme.Px(sel ? 7 : 5);
                    using (var fill = new SolidBrush(Color.FromArgb(230, 210, 30, 30))) g.FillRectangle(fill, -w / 2, -h / 2, w, h);
                    using (var edge = new Pen(sel ? Color.White : Color.FromArgb(250, 245, 245), sel ? 2.2f : 1.4f)) g.DrawRectangle(edge, -w / 2, -h / 2, w, h);
                    float ln = Theme.Px(sel ? 14 : 11), tnub = Theme.Px(4);
                    using (var pole = new Pen(Color.FromArgb(250, 245, 245), sel ? 2.2f : 1.8f)) g.DrawLine(pole, 0, h / 2 + ln, 0, h / 2 + tnub);
                    using (var may = new SolidBrush(Color.FromArgb(250, 245, 245)))
                        g.FillPolygon(may, new[] { new PointF(0, h / 2 + 1f), new PointF(-tnub, h / 2 + tnub + 2f), new PointF(tnub, h / 2 + tnub + 2f) });
                    g.Restore(st);
                }
                else if (!IsWorker(o.Kind) && !IsBt(o.Kind))
                {
                    // Real-world size in metres; mw spans the rotated vertical axis of the ellipse
                    // and ml the horizontal one.
                    double mw, ml;
                    switch (o.Kind)
                    {
                        case "derrumbe_grande": mw = 19.0; ml = 10.4; break;
                        case "derrumbe": mw = 13.0; ml = 7.2; break;
                        case "roca": mw = 4.4; ml = 3.6; break;
                        case "incendio": mw = 6.0; ml = 9.0; break;
                        case "fuego": mw = 2.2; ml = 2.2; break;
                        default: mw = 6.8; ml = 4.8; break; // montón de piedras
                    }
                    bool isFire = o.Kind == "fuego" || o.Kind == "incendio";
                    float pxm = (float)Math.Max(1.0, _map.PxPerM);
                    var st = g.Save();
                    g.TranslateTransform(p.X, p.Y);
                    g.RotateTransform((float)o.Bearing);
                    // Scaled by map pixels per metre (at least 1) but never smaller than the
                    // marker size. A derrumbe at 2 px/m unselected gives w = max(26, 16) = 26 and
                    // h = max(14.4, 12) = 14.4.
                    float w = (float)Math.Max(mw * pxm, 2 * s + 4);
                    float h = (float)Math.Max(ml * pxm, 2 * s);
                    using (var fill = new SolidBrush(isFire ? Color.FromArgb(220, 235, 70, 20) : Color.FromArgb(200, 150, 105, 60)))
                        g.FillEllipse(fill, -h / 2, -w / 2, h, w);
                    using (var edge = new Pen(sel ? Color.White : Color.FromArgb(70, 45, 20), sel ? 2.5f : 1.2f))
                        g.DrawEllipse(edge, -h / 2, -w / 2, h, w);
                    g.Restore(st);
                }
                else
                {
                    // The arrow points along the bearing: 0° straight up the screen, 90° to the
                    // right, with its tip s + 9 pixels from the centre.
                    double k = o.Bearing * Math.PI / 180.0;
                    var mira = new PointF(p.X + (float)Math.Sin(k) * (s + 9), p.Y - (float)Math.Cos(k) * (s + 9));
                    using (var arrow = new Pen(Color.FromArgb(255, 200, 120), 2.2f)) g.DrawLine(arrow, p, mira);
                    using (var body = new SolidBrush(PersonColor(o.Kind))) g.FillEllipse(body, p.X - s, p.Y - s, 2 * s, 2 * s);
                    using (var edge = new Pen(sel ? Color.White : Color.FromArgb(60, 30, 0), sel ? 2.5f : 1.2f)) g.DrawEllipse(edge, p.X - s, p.Y - s, 2 * s, 2 * s);
                }
            }
        }

        /// <summary>
        /// Returns the object whose screen position is nearest the point within a Px(12) radius, or
        /// null when none is that close.
        /// </summary>
        private RoomObj At(Point p)
        {
            RoomObj best = null;
            double bd = Theme.Px(12) * Theme.Px(12);
            foreach (var o in _objs)
            {
                var sp = _map.ScreenOf(o.Lat, o.Lon);
                double d = (sp.X - p.X) * (sp.X - p.X) + (sp.Y - p.Y) * (sp.Y - p.Y);
                if (d < bd) { bd = d; best = o; }
            }
            return best;
        }

        /// <summary>
        /// _sel is set before SelectedIndex changes, so the list handler sees an unchanged
        /// selection and does not refit the map.
        /// </summary>
        private void Select(long id)
        {
            _sel = id;
            var i = _objs.FindIndex(o => o.Id == id);
            if (i >= 0 && _list.SelectedIndex != i) _list.SelectedIndex = i;
            _list.Invalidate();
            _map.Invalidate();
        }

        // ------------------------------------------------------------ acciones

        private void OnMapClick(double lat, double lon, MouseButtons button, Point at)
        {
            // Right click on an object selects it and opens the turn/remove menu; right click on
            // empty map does nothing. Left click on an object only selects it; left click
            // elsewhere places a new object of the current kind.
            var hit = At(at);
            if (button == MouseButtons.Right)
            {
                if (hit == null) return;
                Select(hit.Id);
                var menu = MenuStyle.Apply(new ContextMenuStrip());
                menu.Items.Add(Tr("Girar 45°"), null, (s, e) => _ = Turn(hit.Id, 45));
                menu.Items.Add(Tr("Girar 90°"), null, (s, e) => _ = Turn(hit.Id, 90));
                menu.Items.Add(Tr("Girar 180°"), null, (s, e) => _ = Turn(hit.Id, 180));
                // NaN is Turn's marker for recomputing the facing from the track instead of adding
                // degrees.
                menu.Items.Add(Tr("Mirar a la vía"), null, (s, e) => _ = Turn(hit.Id, double.NaN));
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(Tr("Quitar"), null, (s, e) => _ = Remove(hit.Id));
                menu.Show(_map, at);
                return;
            }
            if (hit != null) { Select(hit.Id); return; }
            _ = Place(lat, lon);
        }

        /// <summary>
        /// Returns a compass bearing in degrees, 0 to 360, for a new or re-faced object, or 0 when
        /// there is no map data.
        /// </summary>
        private double FaceTrack(double lat, double lon, string kind = "obra_espera")
        {
            var map = _map.Data;
            if (map == null) return 0;
            // On-track kinds follow the track direction itself.
            if (OnTrack(kind))
            {
                if (map.TrackBearing(lat, lon, 60, out var b)) return (b + 360) % 360;
                return 0;
            }
            // A hazard lying within 3 m of the nearest track point turns across the track (track
            // bearing plus 90°), for example across a line running at 10° it faces 100°.
            if (!IsWorker(kind) && !IsBt(kind) && map.Snap(lat, lon, 60, out var sx, out var sz))
            {
                double dn = (sx - lat) * 111320, de = (sz - lon) * 111320 * Math.Cos(lat * Math.PI / 180.0);
                if (de * de + dn * dn <= 3 * 3 && map.TrackBearing(lat, lon, 60, out var tb))
                    return (tb + 90 + 360) % 360;
            }
            // Otherwise anything more than 0.8 m from the track faces the nearest track point;
            // Atan2(east, north) gives a compass bearing, so a point due east of the object yields
            // 90°.
            if (map.Snap(lat, lon, 60, out var rlat, out var rlon))
            {
                double dn = (rlat - lat) * 111320, de = (rlon - lon) * 111320 * Math.Cos(lat * Math.PI / 180.0);
                if (de * de + dn * dn > 0.8 * 0.8)
                    return (Math.Atan2(de, dn) * 180.0 / Math.PI + 360) % 360;
            }
            // Objects on or almost on the track that were not handled above fall back to the track
            // direction.
            if (map.TrackBearing(lat, lon, 60, out var tb2)) return (tb2 + 360) % 360;
            return 0;
        }

        /// <summary>
        /// Creates an object of the selected kind at the clicked point and selects it once the list
        /// reloads.
        /// </summary>
        private async Task Place(double lat, double lon)
        {
            if (_busy) return;
            // El cartel de parada absoluta se engancha solo a la vía más cercana
            if (OnTrack(Kinds[Math.Max(0, _kind.SelectedIndex)].Key))
            {
                // The stop sign must be snapped to a track within a search radius of 40; a click
                // farther away is refused with a message.
                if (_map.Data == null || !_map.Data.Snap(lat, lon, 40, out var slat, out var slon))
                {
                    ThemedBox.Show(this, Tr("El cartel de parada absoluta va en medio de una vía: haz clic encima de una."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                lat = slat; lon = slon;
            }
            // World coordinates are split into a tile index and an offset inside a 2048-unit tile
            // centred on that index: wx = 5000 gives tile 2 and x = 904, and wx = -3000 gives tile
            // -1 and x = -952, so offsets stay within ±1024.
            if (!OrGeo.TryWorld(_routeDir, lat, lon, out var wx, out var wz))
            { ThemedBox.Show(this, Tr("No se ha podido pasar ese punto a la posición de Open Rails."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            int tileX = (int)Math.Round(wx / 2048d);
            int tileZ = (int)Math.Round(wz / 2048d);

            var key = Kinds[Math.Max(0, _kind.SelectedIndex)].Key;
            // Only person kinds send a chosen figure; every other kind, or an out-of-range combo
            // index, sends "*".
            var figure = IsWorker(key) && _fig.SelectedIndex >= 0 && _fig.SelectedIndex < _figKeys.Count
                ? _figKeys[_fig.SelectedIndex] : "*";
            _busy = true;
            try
            {
                // A null p_id makes the server create the object.
                var (json, err) = await Rpc("room_object_save", new
                {
                    p_id = (long?)null,
                    p_kind = key,
                    p_figure = figure,
                    p_tile_x = tileX,
                    p_tile_z = tileZ,
                    p_x = (float)(wx - tileX * 2048d),
                    p_z = (float)(wz - tileZ * 2048d),
                    p_bearing = (float)FaceTrack(lat, lon, key),
                    p_lat = lat,
                    p_lon = lon,
                    p_note = "",
                    p_route = _route,
                });
                if (IsDisposed) return;
                if (err != null) { ThemedBox.Show(this, Tr("No se ha podido poner: ") + err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // The reply is read as the new id; setting _sel before Reload makes Reload select
                // the new row. A reply that is not an integer leaves the previous selection.
                if (long.TryParse((json ?? "").Trim(), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                    _sel = id;
                await Reload();
                Changed?.Invoke();
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Rewrites the object with all stored fields unchanged except the bearing, which is either
        /// recomputed from the track (deg NaN) or advanced: 300° turned 90° becomes 390 % 360 =
        /// 30°.
        /// </summary>
        private async Task Turn(long id, double deg)
        {
            var o = _objs.FirstOrDefault(x => x.Id == id);
            // Missing objects and an in-flight write are ignored silently.
            if (o == null || _busy) return;
            double b = double.IsNaN(deg) ? FaceTrack(o.Lat, o.Lon, o.Kind) : (o.Bearing + deg) % 360;
            _busy = true;
            try
            {
                var (_, err) = await Rpc("room_object_save", new
                {
                    p_id = o.Id,
                    p_kind = o.Kind,
                    p_figure = o.Figure,
                    p_tile_x = o.TileX,
                    p_tile_z = o.TileZ,
                    p_x = (float)o.X,
                    p_z = (float)o.Z,
                    p_bearing = (float)b,
                    p_lat = o.Lat,
                    p_lon = o.Lon,
                    p_note = o.Note ?? "",
                    p_route = _route,
                });
                if (IsDisposed) return;
                if (err != null) { ThemedBox.Show(this, Tr("No se ha podido girar: ") + err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                await Reload();
                Changed?.Invoke();
            }
            finally { _busy = false; }
        }

        private async Task Remove(long id)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                // Deletes one object; a successful delete clears the selection only if it was this
                // object.
                var (_, err) = await Rpc("room_object_delete", new { p_id = (long?)id, p_route = _route });
                if (IsDisposed) return;
                if (err != null) { ThemedBox.Show(this, Tr("No se ha podido quitar: ") + err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (_sel == id) _sel = -1;
                await Reload();
                Changed?.Invoke();
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Asks for confirmation, then deletes every object of the route by sending a null id; does
        /// nothing with an empty list.
        /// </summary>
        private async Task RemoveAll()
        {
            if (_busy || _objs.Count == 0) return;
            if (ThemedBox.Show(this, string.Format(Tr("¿Quitar los {0} objetos de la sala?"), _objs.Count), Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _busy = true;
            try
            {
                var (_, err) = await Rpc("room_object_delete", new { p_id = (long?)null, p_route = _route });
                if (IsDisposed) return;
                if (err != null) { ThemedBox.Show(this, Tr("No se han podido quitar: ") + err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                _sel = -1;
                await Reload();
                Changed?.Invoke();
            }
            finally { _busy = false; }
        }

        // ------------------------------------------------------------ figuras

        private void FillFigures(string kind)
        {
            // Rebuilds the figure combo for a kind: "*" always first, then figures with the kind's
            // person prefix. The combo is disabled for non-person kinds, and selection returns to
            // index 0 every time.
            var person = Group(kind);
            _fig.Items.Clear();
            _figKeys.Clear();
            foreach (var f in Figures)
                if (f.Key == "*" || (person.Length > 0 && f.Key.StartsWith(person)))
                {
                    _figKeys.Add(f.Key);
                    _fig.Items.Add(Tr(f.Label));
                }
            _fig.SelectedIndex = 0;
            _fig.Enabled = person.Length > 0;
        }

        // -------------------------------------------------------------- auxiliares

        private static Label Caption(string t, ref Panel side)
            => new Label { Text = t, Dock = DockStyle.Top, Height = Theme.Px(26),
                Font = Theme.Font(8.5f, FontStyle.Bold), ForeColor = Theme.Subtle, BackColor = side.BackColor, TextAlign = ContentAlignment.BottomLeft };

        /// <summary>
        /// h is in unscaled pixels and is converted with Theme.Px.
        /// </summary>
        private static Panel Spacer(int h, ref Panel side)
            => new Panel { Dock = DockStyle.Top, Height = Theme.Px(h), BackColor = side.BackColor };

        /// <summary>
        /// Superadmin-only popup that lists users allowed to edit objects, removes them on click
        /// and authorises new ones by user id; it is shown under the given control.
        /// </summary>
        private async Task EditEditors(Control under)
        {
            if (!Supa.IsSuperadmin) return;
            var title = Tr("Autorizados para los objetos");
            var (json, err) = await Rpc("room_object_editors_list", new { });
            if (IsDisposed) return;
            // PGRST202 means the server lacks the editors RPC, so the error text is replaced by
            // the name of the script to run.
            if (err != null && err.IndexOf("PGRST202", StringComparison.OrdinalIgnoreCase) >= 0)
                err = string.Format(Tr("Falta ejecutar {0} en el servidor."), EditorsSql);

            var rows = new List<(string Id, string Name)>();
            if (err == null)
            {
                try
                {
                    // Blank replies are read as an empty array; parse failures leave whatever rows
                    // were read, without an error.
                    using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "[]" : json);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                        foreach (var e in doc.RootElement.EnumerateArray())
                            rows.Add((e.TryGetProperty("user_id", out var i) ? i.GetString() : null,
                                      e.TryGetProperty("username", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null));
                }
                catch { }
            }

            var menu = MenuStyle.Apply(new ContextMenuStrip());
            if (err != null)
                menu.Items.Add(new ToolStripMenuItem(err) { Enabled = false });
            else
            {
                menu.Items.Add(new ToolStripMenuItem(rows.Count == 0
                    ? Tr("Nadie más autorizado") : Tr("Pueden poner y quitar objetos (clic para quitar):")) { Enabled = false });
                foreach (var (uid, nm) in rows)
                {
                    // Copied into locals so each menu item's handler keeps its own user id and
                    // name.
                    var id = uid;
                    var name = string.IsNullOrEmpty(nm) ? "?" : nm;
                    // Ids longer than 8 characters are shown only by their first 8; a missing id
                    // or name shows "?".
                    menu.Items.Add(new ToolStripMenuItem("   " + name + "   ·   ID " + (id != null && id.Length > 8 ? id.Substring(0, 8) : id ?? "?"), null, async (s, e) =>
                    {
                        if (ThemedBox.Show(this, string.Format(Tr("¿Quitar a {0} de los autorizados para los objetos?"), name),
                                           title, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                        var (_, dErr) = await EditorSet(id, false);
                        if (dErr != null) ThemedBox.Show(this, dErr, title);
                    }));
                }
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem(Tr("Autorizar a un usuario…"), null, async (s, e) =>
            {
                using var box = new TextPromptDialog(title,
                    Tr("ID de usuario (lo copia con «ID ⧉» en su barra de Empresas; también está en Usuarios):"),
                    "", "", Tr("Autorizar"), "🚧");
                if (box.ShowDialog(this) != DialogResult.OK || box.Value.Trim().Length == 0) return;
                var key = box.Value.Trim();
                // Ids are checked with DispatchForm.LooksLikeId before any RPC; the message tells
                // the user to paste a full id or its first 8 characters, not a name.
                if (!DispatchForm.LooksLikeId(key))
                { ThemedBox.Show(this, Tr("Eso no es un ID de usuario: pega el ID (entero o sus primeros 8 caracteres), no el nombre."), title); return; }
                var (name, set) = await EditorSet(key, true);
                // Shows the error if there was one, otherwise the confirmation, naming the user by
                // the returned username or else by the key typed.
                ThemedBox.Show(this, set ?? string.Format(Tr("{0} ya puede poner y quitar objetos en la sala compartida, desde el Puesto de Mando (al volver a entrar en SelectOR)."), name ?? key), title);
            }));
            menu.Show(under, new Point(0, under.Height));
        }

        private const string EditorsSql = "sql/objetos-sala-editores.sql";

        /// <summary>
        /// Turns editing rights on or off for a user id. Returns (username, null) on success; a
        /// missing RPC becomes the script message, and an unreadable reply counts as success with
        /// no name.
        /// </summary>
        private async Task<(string Name, string Error)> EditorSet(string id, bool on)
        {
            var (json, err) = await Rpc("room_object_editor_set_id", (object)new { p_id = id, p_on = on });
            if (err != null)
                return (null, err.Contains("PGRST202") ? string.Format(Tr("Falta ejecutar {0} en el servidor."), EditorsSql) : err);
            try { using var doc = JsonDocument.Parse(json); return (doc.RootElement.TryGetProperty("username", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null, (string)null); }
            catch { return (null, null); }
        }

        private ThemeCheck BuildPhotoCheck()
        {
            var chk = new ThemeCheck
            {
                Text = Tr("Vista satélite de la ruta"),
                Checked = _photo,
                Dock = DockStyle.Top,
                Height = Theme.Px(30),
                ForeColor = Theme.Text,
                BackColor = Theme.BgSidebar,
            };
            // Toggling updates the shared static flag and switches the map underlay at once.
            chk.CheckedChanged += (s, e) => { _photo = chk.Checked; ApplyPhoto(); };
            new ToolTip().SetToolTip(chk, Tr("La ruta vista desde arriba, como en el 3D: el terreno con su relieve, las vías, los edificios, los andenes y los árboles. La primera vez tarda un poco en prepararse."));
            return chk;
        }

        /// <summary>
        /// On first use with the photo on, loads the tile list and the set of saved satellite tiles
        /// on a worker thread and hands them to the UI thread. The underlay is switched on or off
        /// right away either way.
        /// </summary>
        private void ApplyPhoto()
        {
            if (_photo && _tiles == null)
            {
                string dir = _routeDir;
                Task.Run(() => (TerrainPhoto.Tiles(dir), TerrainPhoto.SatOnDisk(dir)))
                    .ContinueWith(t =>
                    {
                        try
                        {
                            // BeginInvoke marshals the result to the UI thread; the catch covers
                            // the form's handle being gone when the background work finishes.
                            BeginInvoke(new Action(() =>
                            {
                                _tiles = t.Result.Item1;
                                _satDone = t.Result.Item2;
                                _map.Invalidate();
                            }));
                        }
                        catch { }
                    });
            }
            _map.Underlay = _photo ? (Action<Graphics, Func<double, double, PointF>>)DrawTerrain : null;
            _map.RedrawLayer();
        }

        /// <summary>
        /// Paints each visible route tile as an image mapped onto the parallelogram that its world
        /// corners project to. Images not yet loaded are queued by distance from the view centre,
        /// and requests for tiles that left the view are dropped.
        /// </summary>
        private void DrawTerrain(Graphics g, Func<double, double, PointF> scr)
        {
            var tiles = _tiles;
            if (tiles == null) return;
            // The visible area is enlarged by 40 px on each side so tiles just off screen still
            // count as visible.
            var screen = RectangleF.Inflate(_map.ClientRectangle, 40, 40);
            var centre = new PointF(_map.ClientSize.Width / 2f, _map.ClientSize.Height / 2F);
            var seen = new HashSet<(int, int, int, bool)>();

            var state = g.Save();
            g.InterpolationMode = InterpolationMode.Bilinear;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            using var attr = new ImageAttributes();
            // TileFlipXY stops bilinear filtering from blending in transparent pixels along the
            // image edges.
            attr.SetWrapMode(WrapMode.TileFlipXY);

            foreach (var (tx, tz) in tiles)
            {
                // Three corners are projected from tile centre ±1024; a tile is skipped when any
                // corner cannot be converted. The fourth corner completes the parallelogram.
                if (!Corner(tx * 2048d - 1024d, tz * 2048d + 1024d, scr, out var wnw)) continue;
                if (!Corner(tx * 2048d + 1024d, tz * 2048d + 1024d, scr, out var wne)) continue;
                if (!Corner(tx * 2048d - 1024d, tz * 2048d - 1024d, scr, out var wsw)) continue;
                var wse = new PointF(wne.X + wsw.X - wnw.X, wne.Y + wsw.Y - wnw.Y);

                var bounds = RectangleF.FromLTRB(
                    Math.Min(Math.Min(wnw.X, wne.X), Math.Min(wsw.X, wse.X)),
                    Math.Min(Math.Min(wnw.Y, wne.Y), Math.Min(wsw.Y, wse.Y)),
                    Math.Max(Math.Max(wnw.X, wne.X), Math.Max(wsw.X, wse.X)),
                    Math.Max(Math.Max(wnw.Y, wne.Y), Math.Max(wsw.Y, wse.Y)));
                if (!screen.IntersectsWith(bounds)) continue;

                float width = (float)Math.Sqrt((wne.X - wnw.X) * (wne.X - wnw.X) + (wne.Y - wnw.Y) * (wne.Y - wnw.Y));
                double distance = Math.Sqrt(Math.Pow((bounds.Left + bounds.Right) / 2f - centre.X, 2) +
                                            Math.Pow((bounds.Top + bounds.Bottom) / 2f - centre.Y, 2));

                Image img;
                // Tiles shown wider than 180 px use satellite images of 512 pixels, or 2048 above
                // 700 px. While those load, the other large size, a cached 128 satellite image, or
                // a 128 plain image is shown, the last queued with its priority lowered by
                // 1,000,000 so it loads before anything else.
                if (width > 180)
                {
                    int px = width > 700 ? 2048 : 512;
                    var big = Img(tx, tz, px, true, distance, seen);
                    if (big == null) big = Have(tx, tz, px == 2048 ? 512 : 2048, true)
                                      ?? Have(tx, tz, 128, true) ?? Img(tx, tz, 128, false, distance - 1000000, seen);
                    img = big;
                }
                else if (_satDone != null && _satDone.Contains((tx, tz)))
                    img = Img(tx, tz, 128, true, distance, seen) ?? Have(tx, tz, 128, false);
                else
                    img = Img(tx, tz, 128, false, distance, seen);
                if (img == null) continue;

                // Each edge of the destination is pushed outward by 0.8 px along both tile axes so
                // neighbouring tiles overlap slightly and no gaps show between them.
                float across = Math.Max(1, width), along = (float)Math.Max(1, Math.Sqrt((wsw.X - wnw.X) * (wsw.X - wnw.X) + (wsw.Y - wnw.Y) * (wsw.Y - wnw.Y)));
                float ex = (wne.X - wnw.X) / across * 0.8f, ey = (wne.Y - wnw.Y) / across * 0.8f;
                float sx = (wsw.X - wnw.X) / along * 0.8f, sy = (wsw.Y - wnw.Y) / along * 0.8f;
                var destination = new[]
                {
                    new PointF(wnw.X - ex - sx, wnw.Y - ey - sy),
                    new PointF(wne.X + ex - sx, wne.Y + ey - sy),
                    new PointF(wsw.X - ex + sx, wsw.Y - ey + sy),
                };
                try
                {
                    // Drawing errors on a single tile are ignored so the rest of the tiles still
                    // paint.
                    g.DrawImage(img, destination, new RectangleF(0, 0, img.Width, img.Height), GraphicsUnit.Pixel, attr);
                }
                catch { }
            }
            g.Restore(state);

            // Lo que salió de la vista no cuenta.
            foreach (var k in _pending.Keys.Where(k => !seen.Contains(k)).ToList()) { _pending.Remove(k); _tileAsked.Remove(k); }
        }

        /// <summary>
        /// Projects a world position to the screen through latitude and longitude; false when OrGeo
        /// cannot convert it.
        /// </summary>
        private static bool Corner(double wx, double wz, Func<double, double, PointF> scr, out PointF p)
        {
            p = PointF.Empty;
            if (!OrGeo.TryLatLon(wx, wz, out var lat, out var lon)) return false;
            p = scr(lat, lon);
            return true;
        }

        /// <summary>
        /// Cache lookup only. A hit on a 512 or 2048 image moves it to the front of the recent-use
        /// order so eviction spares it.
        /// </summary>
        private Image Have(int tx, int tz, int px, bool sat)
        {
            var key = (tx, tz, px, sat);
            if (!_tileImg.TryGetValue(key, out var img)) return null;
            if (px != 128) { _bigOrder.Remove(key); _bigOrder.AddFirst(key); }
            return img;
        }

        /// <summary>
        /// Returns the cached image, or null after making sure the tile is queued. An already
        /// queued key takes the new priority; a key asked for before and still outstanding is not
        /// queued again. The Work loop starts if it is idle.
        /// </summary>
        private Image Img(int tx, int tz, int px, bool sat, double prio, HashSet<(int, int, int, bool)> seen)
        {
            var img = Have(tx, tz, px, sat);
            if (img != null) return img;
            var key = (tx, tz, px, sat);
            seen.Add(key);
            if (_pending.ContainsKey(key)) _pending[key] = prio;
            else if (_tileAsked.Add(key)) { _pending[key] = prio; if (!_tileWorking) _ = Work(); }
            return null;
        }

        /// <summary>
        /// Loads queued tiles one at a time, lowest priority value first, until the queue is empty.
        /// It is re-entered only through Img, and it stops as soon as the form is disposed.
        /// </summary>
        private async Task Work()
        {
            _tileWorking = true;
            try
            {
                string dir = _routeDir;
                while (_pending.Count > 0)
                {
                    if (IsDisposed) return;
                    // The lowest value wins, which is the tile nearest the view centre or a
                    // fallback given a large negative priority.
                    var (k, _) = _pending.OrderBy(kv => kv.Value).First();
                    _pending.Remove(k);
                    int tx = k.Item1, tz = k.Item2, px = k.Item3; bool sat = k.Item4;
                    string f;
                    if (!sat)
                    {
                        // Plain images come from TerrainPhoto.Get on a worker thread, which
                        // returns a file path or null.
                        string d = await Task.Run(() => TerrainPhoto.Get(dir, tx, tz, px));
                        f = d;
                    }
                    else
                    {
                        f = TerrainPhoto.SatFile(dir, tx, tz, px);
                        // The satellite file is trusted only if the tile is recorded as saved and
                        // the file still exists. Otherwise the scene is prepared on a worker
                        // thread, drawn at 2048 px, saved, and the path for the requested size is
                        // taken from the newly saved files.
                        if (_satDone == null || !_satDone.Contains((tx, tz)) || !File.Exists(f))
                        {
                            f = null;
                            var scene = await Task.Run(() =>
                            {
                                try { return ShapeRenderer.SatPrepare(dir, tx, tz); } catch { return null; }
                            });
                            if (IsDisposed) return;
                            var big = ShapeRenderer.SatDraw(scene, 2048);
                            if (big != null && await Task.Run(() => { using (big) return TerrainPhoto.SatSave(dir, tx, tz, big); }))
                            {
                                (_satDone ?? (_satDone = new System.Collections.Generic.HashSet<(int, int)>())).Add((tx, tz));
                                f = TerrainPhoto.SatFile(dir, tx, tz, px);
                            }
                        }
                    }
                    Image img = f == null ? null : await Task.Run(() =>
                    {
                        // The file is read into memory and copied into a new Bitmap so that
                        // neither the file nor the stream stays in use by the returned image.
                        try { using (var s = new MemoryStream(File.ReadAllBytes(f))) using (var im = Image.FromStream(s)) return new Bitmap(im); }
                        catch { return null; }
                    });
                    if (IsDisposed) { img?.Dispose(); return; }
                    if (img != null)
                    {
                        _tileImg[k] = img;
                        // After a large image is added, each size keeps only its most recent
                        // entries, 8 at 2048 and 40 at 512. Older ones are unlinked, disposed and
                        // removed from _tileAsked so they can be requested again later.
                        if (px != 128)
                        {
                            _bigOrder.AddFirst(k);
                            foreach (int limit in new[] { 2048, 512 })
                            {
                                int cap = limit == 2048 ? 8 : 40; int n = 0;
                                for (var node = _bigOrder.First; node != null;)
                                {
                                    var nx = node.Next;
                                    if (node.Value.Item3 == limit && ++n > cap)
                                    {
                                        var stale = node.Value; _bigOrder.Remove(node);
                                        if (_tileImg.TryGetValue(stale, out var z)) { _tileImg.Remove(stale); z.Dispose(); }
                                        _tileAsked.Remove(stale);
                                    }
                                    node = nx;
                                }
                            }
                        }
                        _map.Invalidate();
                    }
                }
            }
            finally { _tileWorking = false; }
        }

        /// <summary>
        /// Disposes every cached tile image when the form closes; an in-flight Work loop sees
        /// IsDisposed and disposes what it loaded itself.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (var img in _tileImg.Values) img.Dispose();
            _tileImg.Clear();
            base.OnFormClosed(e);
        }
    }
}
