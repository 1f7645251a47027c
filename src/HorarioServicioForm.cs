
/*
 * Runs a modal editor for one AI service of the shared room: its name, kind, consist, timetable
 * and the itinerary between an origin and a destination. The left side holds the fields and an
 * owner-drawn itinerary list. The right side is a route map that acts as the click tool, and the
 * footer holds Save, Cancel and a path test. Every edit, from a combo or from a map click, goes
 * through SetEndpoint, ToggleStop or the track pins and then into Changed. Changed rebuilds the
 * rows at once and recomputes the path on a worker thread, using a generation counter so only the
 * latest result is kept. The map overlay paints from the same fields (_path, _rows, _vias, _o,
 * _d), and Save validates, optionally prechecks, sends the service, and then sends the pinned
 * tracks in a second call when they changed.
 */
using System;

using System.Collections.Generic;

using System.Drawing;

using System.Drawing.Drawing2D;

using System.Globalization;

using System.Linq;

using System.Text.RegularExpressions;

using System.Threading.Tasks;

using System.Windows.Forms;



namespace SelectOR

{

    /// <summary>

    /// Editor de un servicio de la sala de IA: nombre, tipo, composición, cuándo sale y por dónde va. El mapa de la

    /// ruta es aquí la herramienta de trabajo: se escoge origen y destino haciendo clic en las estaciones, se añaden

    /// paradas y se marcan las vías de salida, de llegada y de paso.

    /// </summary>

    public sealed class HorarioServicioForm : Form

    {

        /// <summary>
        /// Most user-visible strings in this form go through this helper, which hands them to
        /// I18n.T; server error texts are shown as they arrive.
        /// </summary>
        static string Tr(string s) => I18n.T(s);



        /// <summary>
        /// These colours are shared by the toolbar labels, the itinerary dots and the map drawing,
        /// so a given role (departure, arrival, pass-through track) looks the same everywhere; the
        /// toolbar stores each colour in its label's Tag and Tools reads it back.
        /// </summary>
        static readonly Color COrigin = Color.FromArgb(102, 187, 106);   // salida: verde

        static readonly Color CDest = Color.FromArgb(239, 83, 80);       // llegada: rojo

        static readonly Color CVia = Color.FromArgb(66, 165, 245);      // vía de paso marcada: azul

        static readonly Color CStop = Color.FromArgb(120, 200, 230);     // estación parada: azul claro

        static readonly Color CPath = Color.FromArgb(255, 213, 79);      // camino calculado: amarillo

        static readonly Color CWarn = Color.FromArgb(255, 183, 77);      // algo fuera del camino: naranja



        /// <summary>
        /// Accepts only two-digit 24-hour times: "07:30" and "23:59" match, while "7:30", "24:00"
        /// and "12:60" do not; Save checks the first and last departure with it.
        /// </summary>
        static readonly Regex Hm = new Regex(@"^([01]\d|2[0-3]):[0-5]\d$");

        /// <summary>
        /// Distance in metres under which a point counts as lying on the computed path; OnPath,
        /// OnPathPlace and the off-path warning in Rebuild all use this one threshold.
        /// </summary>
        const double NearM = 250;



        /// <summary>Al cerrar con Guardar: el id del servicio, si acaba de crearse.</summary>
        public long SavedId { get; private set; }

        /// <summary>
        /// A place the user can pick. When HasPos is false, Lat and Lon mean nothing, so the place
        /// still appears in the combos but is skipped by map hit-testing and drawing.
        /// </summary>
        public sealed class Place

        {

            public string Name;

            public int Kind;       // 0 estación, 1 mercancías, 2 apartadero, 3 otro

            public double Lat;

            public double Lon;

            public bool HasPos;

            /// <summary>
            /// Kind 0, or any value outside 1 to 3, gets an empty tag, so ToString and Tagged show
            /// only the name for ordinary stations.
            /// </summary>
            public string Tag => Kind == 1 ? Tr("mercancías") : Kind == 2 ? Tr("apartadero") : Kind == 3 ? Tr("otro") : "";

            public override string ToString() => Tag.Length > 0 ? Name + "  ·  " + Tag : Name;

        }



        /// <summary>
        /// One line of the itinerary list. Stop is set only on stop rows and Via only on
        /// pass-through track rows; RemoveSelected, StopsText and the numbered stop markers on the
        /// map tell rows apart by these two fields.
        /// </summary>
        sealed class Row

        {

            public int Kind;       // 0 salida, 1 parada, 2 vía de paso, 3 llegada, 4 vuelta, 5 aviso

            public string Text;

            public string Sub;

            public Color Col;

            public string Stop;

            /// <summary>
            /// Set when a stop lies farther than NearM from the computed path; both DrawRow and
            /// DrawMap then switch to the orange warning colour.
            /// </summary>
            public bool Warn;

            /// <summary>
            /// -1 marks a row that is not a pass-through track; otherwise it holds the track number
            /// that RemoveSelected takes out of _vias.
            /// </summary>
            public int Via = -1;

        }



        // ───── datos del servicio ─────

        readonly HorarioSalaForm.Service _s;
        /// <summary>
        /// True when the constructor got no service. It chooses the title, seeds the first two
        /// places as endpoints, and makes Save send a null id and read the new id from the reply.
        /// </summary>
        readonly bool _isNew;
        readonly RouteGraph _g;                         // el grafo de vías de la ruta
        readonly List<Place> _places;                   // los sitios con nombre que se pueden elegir
        readonly List<string> _cons;                    // composiciones disponibles
        readonly List<string> _stops = new List<string>();
        /// <summary>
        /// Takes a procedure name and an argument object and resolves to the reply body or an error
        /// text. Save treats a non-null error as failure.
        /// </summary>
        readonly Func<string, object, System.Threading.Tasks.Task<(string body, string error)>> _rpc;   // llamadas al servidor de la sala
        readonly string _route, _routeDir;
        /// <summary>
        /// Endpoints are kept as names, not combo indexes. SetEndpoint keeps the two combos in step
        /// with them.
        /// </summary>
        string _origin, _dest;
        int _o = -1, _d = -1;               // vía de salida / de llegada fijadas con el mapa; -1: la que esté libre
        readonly List<int> _vias = new List<int>();     // vías de paso marcadas con el mapa
        public Func<HorarioSalaForm.Service, System.Threading.Tasks.Task<List<HorarioCheck.Issue>>> Precheck;   // la comprobación del horario antes de guardar
        List<(double Lat, double Lon)> _path;           // el camino entre origen y destino
        int _pathGen;        // cada cambio vale uno más; al calcular en otro hilo se entrega el resultado solo si sigue siendo el último

        // ───── controles ─────

        readonly RoundedInput _name, _first, _every, _last;



        readonly ComboBox _kind, _con, _trip, _cbOrigin, _cbDest, _mode, _cbAdd;

        readonly System.Windows.Forms.Label[] _tool = new System.Windows.Forms.Label[6];   // conmutador: origen, destino, parada, vía salida/llegada/paso

        int _tm = 2;         // qué se pone con un clic en el mapa (0 origen · 1 destino · 2 parada · 3 vía de salida · 4 de llegada · 5 de paso)

        readonly ThemeCheck _active;

        readonly ListBox _list;

        readonly Label _help, _err, _km;

        readonly RouteLiveMap _map;                                 // el mapa de la ruta en la ventana: aquí se monta el itinerario
        /// <summary>
        /// Stays null until the map has painted once, so PlaceAt and EdgeAt find nothing before the
        /// first paint.
        /// </summary>
        Func<double, double, PointF> _scr;          // la misma proyección, para acertar con el clic

        /// <summary>
        /// Built once in the constructor. Each entry pairs an index into _g.Edges (not the track
        /// number) with that edge's points in latitude and longitude. EdgeAt returns that index,
        /// and Track looks lines up by it.
        /// </summary>
        readonly List<(int Edge, List<(double Lat, double Lon)> Pts)> _lines = new List<(int, List<(double, double)>)>();

        /// <summary>
        /// The place or edge under the cursor. Hover compares the new hit with these and repaints
        /// only when it differs, not on every mouse move.
        /// </summary>
        Place _hoverPlace;
        int _hoverEdge = -1;
        readonly List<Row> _rows = new List<Row>();         // la lista del itinerario, en el orden en que se recorre
        /// <summary>
        /// Per-name cache of the points where a place lies, filled lazily by OnPathPlace and reused
        /// on every Rebuild. Names are matched case-insensitively under the current culture.
        /// </summary>
        readonly Dictionary<string, List<(double Lat, double Lon)>> _spots = new Dictionary<string, List<(double Lat, double Lon)>>(System.StringComparer.CurrentCultureIgnoreCase);
        Point _down;                                        // un arrastre mueve el mapa: no cuenta como clic

        public HorarioServicioForm(HorarioSalaForm.Service sv, List<Place> places, List<string> consists, RouteGraph g,
            RouteMapData data, Func<string, object, System.Threading.Tasks.Task<(string body, string error)>> rpc, string route, string routeDir)
        {
            // A null service means a new one; a fresh Service supplies the initial field values so
            // later code can read _s without null checks.
            _isNew = sv == null;
            _s = sv ?? new HorarioSalaForm.Service();
            _g = g;
            _rpc = rpc;
            _route = route;
            _routeDir = routeDir;
            // Copies the caller's list so the places added below do not alter it.
            _places = new List<Place>(places ?? new List<Place>());
            // Names used by the service (origin, destination and listed stops) that the
            // two-argument SamePlace cannot find in the list get added. The call with false only
            // picks a similar place whose kind and position are borrowed.
            foreach (var name in new[] { _s.Origin, _s.Destination }.Concat(StopsOf(_s.Stops)))
            {
                if (string.IsNullOrWhiteSpace(name) || _places.Any(p => MainMenuForm.SamePlace(p.Name, name))) continue;
                // un sitio del servicio que la lista no tiene: se añade, con la posición de uno parecido si lo hay
                var sim = _places.FirstOrDefault(p => MainMenuForm.SamePlace(p.Name, name, false));
                // Without a similar place, the name is added as kind 3 with no position: it can be
                // chosen in the combos but is not drawn or clickable on the map.
                _places.Add(sim == null ? new Place { Name = name.Trim(), Kind = 3 }
                    : new Place { Name = name.Trim(), Kind = sim.Kind, Lat = sim.Lat, Lon = sim.Lon, HasPos = sim.HasPos });
            }
            _cons = new List<string>(consists ?? new List<string>());
            // The service's current consist goes to the front when it is no longer offered, so the
            // combo can still select it and saving unchanged keeps it.
            if (_s.Consist != "" && !_cons.Contains(_s.Consist)) _cons.Insert(0, _s.Consist);
            _origin = _s.Origin;
            _dest = _s.Destination;
            // Stops are rewritten to the place list's spelling through Canon, so row texts, the
            // saved stop list and name comparisons all use one form.
            _stops.AddRange(StopsOf(_s.Stops).Select(Canon));

            // Pinned tracks are read before any control exists, so _o, _d and _vias are ready for
            // the first Rebuild.
            ParseHint(_s.Hint);

            Text = _isNew ? Tr("Nuevo servicio") : Tr("Editar servicio");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(Theme.Px(1440), Theme.Px(860));
            MinimumSize = new Size(Theme.Px(1100), Theme.Px(640));
            DialogKit.Dress(this);
            Font = Theme.Font(9.5f);

            var hd = new DialogKit.Header(_isNew ? Tr("Nuevo servicio") : string.Format(Tr("Itinerario de {0}"), _s.Name), Tr("Trenes IA de la sala compartida de MIREREX"), "🚆") { Dock = DockStyle.Top };

            // ───── izquierda: los datos, el itinerario y lo demás ─────
            var left = new Panel { Dock = DockStyle.Left, Width = Theme.Px(470), BackColor = Theme.Surface, Padding = new Padding(Theme.Px(16), Theme.Px(10), Theme.Px(16), Theme.Px(10)) };

            Control Sec(string t) => new Label
            {
                Text = t, Height = Theme.Px(24), Font = Theme.Font(8.5f, FontStyle.Bold), ForeColor = Theme.Subtle,
                BackColor = left.BackColor, TextAlign = ContentAlignment.BottomLeft
            };
            Label Caption(string t) => new Label
            {
                Text = t, AutoSize = false, Height = Theme.Px(20), ForeColor = Theme.Subtle, BackColor = left.BackColor,
                TextAlign = ContentAlignment.BottomLeft, Dock = DockStyle.Top
            };
            // Lays out captioned controls side by side in one row, each cell taking its Pct share
            // of the width; the calls below give shares that add up to 100. Inside a cell the
            // caption is added after the control, and because the last control added docks first,
            // the caption ends up above the control.
            Control Pair(params (string Caption, Control Ctl, int Pct)[] cs)
            {
                var t = new TableLayoutPanel
                {
                    ColumnCount = cs.Length, RowCount = 1, Height = Theme.Px(58), BackColor = left.BackColor,
                    Margin = Padding.Empty, Padding = Padding.Empty
                };
                foreach (var c in cs) t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, c.Pct));
                for (int i = 0; i < cs.Length; i++)
                {
                    // Every cell except the last gets a right margin, which spaces the columns
                    // without a gap at the far edge.
                    var cell = new Panel { Dock = DockStyle.Fill, BackColor = left.BackColor, Margin = new Padding(0, 0, i < cs.Length - 1 ? Theme.Px(8) : 0, 0) };
                    cs[i].Ctl.Dock = DockStyle.Top;
                    cell.Controls.Add(cs[i].Ctl);
                    cell.Controls.Add(Caption(cs[i].Caption));
                    t.Controls.Add(cell, i, 0);
                }
                return t;
            }

            // lo que se rellena arriba, encima de la lista
            var fields = new List<Control>();

            _name = new RoundedInput(null) { Height = Theme.Px(34) };
            _name.Box.Text = _s.Name;
            // An unknown stored kind gives IndexOf -1, and Math.Max turns that into the first
            // kind.
            _kind = FilledCombo(HorarioSalaForm.Kinds.Select(k => (object)KindName(k)), Math.Max(0, Array.IndexOf(HorarioSalaForm.Kinds, _s.Kind)));
            _con = FilledCombo(_cons.Cast<object>(), Math.Max(0, _cons.IndexOf(_s.Consist)));
            _first = new RoundedInput(null) { Height = Theme.Px(34) };
            _first.Box.Text = _s.First;
            _every = new RoundedInput(null) { Height = Theme.Px(34) };
            _every.Box.Text = _s.Every.ToString(CultureInfo.InvariantCulture);
            _last = new RoundedInput(null) { Height = Theme.Px(34) };
            _last.Box.Text = _s.Last;
            _active = new ThemeCheck
            {
                Text = Tr("Activo (sale según el horario)"), Checked = _s.Active, ForeColor = Theme.Text,
                BackColor = left.BackColor, AutoSize = false, Height = Theme.Px(28)
            };
            // The three texts are mapped to codes by position in HorarioSalaForm.Trips (see
            // TripCode), so their order has to match that array; an unknown or null trip selects
            // the first item.
            _trip = FilledCombo(new[] { Tr("Solo ida"), Tr("Ida y vuelta"), Tr("Circular") },
                Math.Max(0, Array.IndexOf(HorarioSalaForm.Trips, _s.Trip ?? "")));

            _cbOrigin = FilledCombo(_places.Cast<object>(), Math.Max(0, IndexOfPlace(_origin)));
            _cbDest = FilledCombo(_places.Cast<object>(), Math.Max(0, IndexOfPlace(_dest)));
            // "todas" selects index 0 and "ninguna" index 1. Anything else, including an explicit
            // list or an empty string, selects index 2, "only those in the itinerary".
            _mode = FilledCombo(new[] { Tr("En todas las estaciones"), Tr("Sin paradas intermedias"), Tr("Solo en las del itinerario") }, _s.Stops == "todas" ? 0 : _s.Stops == "ninguna" ? 1 : 2);

            // un servicio nuevo empieza con el primer sitio como origen y el segundo como destino
            if (_isNew)
            {
                // Runs before the SelectedIndexChanged handlers are attached, so setting _cbDest
                // here does not go through SetEndpoint. With a single place, origin and
                // destination come out equal, which Save later rejects.
                _origin = _places.Count > 0 ? _places[_cbOrigin.SelectedIndex].Name : "";
                _dest = _places.Count > 1 ? _places[Math.Min(1, _places.Count - 1)].Name : _origin;
                _cbDest.SelectedIndex = Math.Min(1, _places.Count - 1);
            }
            fields.Add(Sec(Tr("DATOS DEL SERVICIO")));
            fields.Add(Pair((Tr("Nombre (p. ej. C1)"), _name, 55), (Tr("Tipo"), _kind, 45)));
            fields.Add(Pair((Tr("Composición"), _con, 100)));
            fields.Add(Pair((Tr("Primera salida"), _first, 34), (Tr("Cada (min)"), _every, 30), (Tr("Última salida"), _last, 36)));
            fields.Add(_active);
            fields.Add(Sec(Tr("ITINERARIO")));
            fields.Add(Pair((Tr("Recorrido"), _trip, 50), (Tr("Paradas"), _mode, 50)));
            fields.Add(Pair((Tr("Origen"), _cbOrigin, 50), (Tr("Destino"), _cbDest, 50)));

            _list = new ListBox
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.Surface2, ForeColor = Theme.Text,
                Font = Theme.Font(9f), DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = Theme.Px(40), IntegralHeight = false
            };
            _list.DrawItem += DrawRow;
            // The Delete key works like the Remove button on the selected row.
            _list.KeyDown += (s, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Delete) RemoveSelected(); };
            try { Native.UseDarkScrollBars(_list); } catch { }   // solo Windows

            // debajo de la lista: añadir una parada de la lista de sitios, o quitar lo elegido
            var addBar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = Theme.Px(42), ColumnCount = 3, BackColor = left.BackColor, Padding = new Padding(0, Theme.Px(6), 0, 0) };
            addBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            addBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            addBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _cbAdd = FilledCombo(_places.Cast<object>(), 0);
            _cbAdd.Dock = DockStyle.Fill;
            var add = DialogKit.Secondary(Tr("Añadir parada"), 130);
            add.Margin = new Padding(Theme.Px(6), 0, 0, 0);
            var remove = DialogKit.Secondary(Tr("Quitar"), 90);
            remove.Margin = new Padding(Theme.Px(6), 0, 0, 0);
            // onlyAdd keeps an already listed stop in place instead of toggling it off, so the Add
            // button never removes anything.
            add.Click += (s, e) => { if (_cbAdd.SelectedItem is Place p) ToggleStop(p.Name, true); };
            remove.Click += (s, e) => RemoveSelected();
            addBar.Controls.Add(_cbAdd, 0, 0);
            addBar.Controls.Add(add, 1, 0);
            addBar.Controls.Add(remove, 2, 0);

            _km = new Label { Dock = DockStyle.Bottom, Height = Theme.Px(24), ForeColor = Theme.Subtle, BackColor = left.BackColor, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.Font(8.75f) };
            _help = new Label { Dock = DockStyle.Bottom, Height = Theme.Px(40), ForeColor = Theme.Subtle, BackColor = left.BackColor, Font = Theme.Font(8.5f) };

            var card = new Card { Dock = DockStyle.Fill, Fill = Theme.Surface2, BorderColor = Theme.Border, Radius = 9, Padding = new Padding(Theme.Px(6)) };
            card.Controls.Add(_list);
            left.Controls.Add(card);
            left.Controls.Add(addBar);
            left.Controls.Add(_km);
            left.Controls.Add(_help);
            // Fields are added in reverse because the last control added docks first; adding from
            // the end leaves fields[0] at the very top.
            for (int z = fields.Count - 1; z >= 0; z--)
            {
                fields[z].Dock = DockStyle.Top;
                left.Controls.Add(fields[z]);
            }

            // ───── derecha: el mapa de la ruta, que aquí es la herramienta de clic; encima, qué pone el clic ─────
            var rightPanel = new System.Windows.Forms.Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Padding = new Padding(Theme.Px(12), Theme.Px(10), Theme.Px(14), Theme.Px(10)) };
            var toolBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Theme.Px(44), BackColor = Theme.Bg, WrapContents = false, Padding = new Padding(0, 0, 0, Theme.Px(6)) };
            toolBar.Controls.Add(new Label { Text = Tr("Clic en el mapa:"), AutoSize = true, ForeColor = Theme.Subtle, BackColor = Theme.Bg, Margin = new Padding(0, Theme.Px(10), Theme.Px(8), 0) });
            var toolNames = new[] { Tr("Origen"), Tr("Destino"), Tr("Parada"), Tr("Vía de salida"), Tr("Vía de llegada"), Tr("Vía de paso") };
            // Parallel to toolNames. Departure and arrival tracks reuse the origin and destination
            // colours, and each label's Tag keeps its colour for Tools.
            var toolCols = new[] { COrigin, CDest, CStop, COrigin, CDest, CVia };
            for (int i = 0; i < toolNames.Length; i++)
            {
                // Copies the loop index so that each label's click handler sets its own tool and
                // not the final value of i.
                var k = i;
                var lb = new Label
                {
                    Text = toolNames[i], AutoSize = false, Size = new Size(Theme.Px(i >= 3 ? 112 : 84), Theme.Px(32)),
                    TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, Font = Theme.Font(8.75f, FontStyle.Bold),
                    Tag = toolCols[i], Margin = new Padding(0, 0, Theme.Px(6), 0)
                };
                lb.Click += (s, e) => { _tm = k; Tools(); };
                _tool[i] = lb;
                toolBar.Controls.Add(lb);
            }
            _map = new RouteLiveMap { Dock = DockStyle.Fill };
            _map.EmptyText = data == null ? Tr("El mapa de la ruta aún no está listo.") : "";
            if (data != null) _map.SetData(data);
            // On each paint the map hands over its projection; keeping it lets PlaceAt and EdgeAt
            // hit-test clicks with exactly the mapping used for drawing.
            _map.Overlay = (g2, scr) => { _scr = scr; DrawMap(g2, scr); };
            _map.MouseDown += (s, e) => _down = e.Location;
            // A press and release that moved at most 5 pixels in total counts as a click, and
            // anything more counts as a drag of the map. For example, a press at (100,100) and a
            // release at (103,102) add up to 5, a click; a release at (104,102) adds up to 6, a
            // drag.
            _map.MouseUp += (s, e) => { if (System.Math.Abs(e.X - _down.X) + System.Math.Abs(e.Y - _down.Y) <= 5) MapClick(e.Location, e.Button); };
            _map.MouseMove += (s, e) => Hover(e.Location);
            rightPanel.Controls.Add(_map);
            rightPanel.Controls.Add(toolBar);

            // ───── pie ─────
            var ft = new DialogKit.Footer();
            _err = new Label
            {
                AutoSize = false, Width = Theme.Px(640), ForeColor = System.Drawing.Color.FromArgb(255, 138, 128),
                BackColor = ft.BackColor, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(Theme.Px(16), 0, 0, 0)
            };
            var ok = DialogKit.Primary(Tr("Guardar"), 150);
            var cancel = DialogKit.Secondary(Tr("Cancelar"), 120);
            var test = DialogKit.Secondary(Tr("Probar camino"), 140);
            ft.AddLeft(_err);
            ft.AddRight(new Control[] { cancel, ok, test });
            // Save is disabled while it runs so it cannot be sent twice. It is re-enabled only if
            // the form still exists, since a successful save closes it.
            ok.Click += async (s, e) => { ok.Enabled = false; try { await Save(); } finally { if (!IsDisposed) ok.Enabled = true; } };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            test.Click += (s, e) => TestPath();

            Controls.Add(rightPanel);
            Controls.Add(left);
            Controls.Add(hd);
            Controls.Add(ft);

            // las aristas de la ruta, proyectadas: para acertar con el clic, sin releer el mapa
            if (_g != null)
                for (int i = 0; i < _g.Edges.Length; i++)
                {
                    var e = _g.Edges[i];
                    if (e.Vec < 0 || e.X == null || e.X.Length < 2) continue;
                    var pts = new List<(double, double)>();
                    for (int k = 0; k < e.X.Length; k++) pts.Add(_g.Unproj(e.X[k], e.Y[k]));
                    _lines.Add((i, pts));
                }

            // Attached only after the initial selections, so filling the combos does not trigger
            // SetEndpoint or a path calculation during construction.
            _cbOrigin.SelectedIndexChanged += (s, e) => { if (_cbOrigin.SelectedItem is Place p) SetEndpoint(true, p.Name); };
            _cbDest.SelectedIndexChanged += (s, e) => { if (_cbDest.SelectedItem is Place p) SetEndpoint(false, p.Name); };
            // The trip code is passed to the path calculation, so changing it recomputes the path;
            // mode and kind only change the list, so they pass false.
            _trip.SelectedIndexChanged += (s, e) => Changed();
            _mode.SelectedIndexChanged += (s, e) => Changed(false);
            _kind.SelectedIndexChanged += (s, e) => Changed(false);

            // The first list build and path calculation wait until the form is shown, when the map
            // exists and the toolbar can be highlighted.
            Shown += (s, e) => { Tools(); Changed(); };
        }



        /// <summary>
        /// Any code other than the three named ones, including an unknown one, is shown as commuter
        /// service.
        /// </summary>
        static string KindName(string k) =>
            k == "larga" ? Tr("Larga distancia") : k == "media" ? Tr("Media distancia") : k == "mercancias" ? Tr("Mercancías") : Tr("Cercanías");

        /// <summary>
        /// "todas", "ninguna" and null carry no names, so the result is empty. Otherwise the text
        /// is split on commas, trimmed, and empty pieces are dropped: " A, ,B " gives "A" and "B".
        /// </summary>
        public static IEnumerable<string> StopsOf(string stops) =>
            stops == null || stops == "todas" || stops == "ninguna" ? Enumerable.Empty<string>()
                : stops.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0);



        // ───── sitios ─────



        string Canon(string n) => _places.FirstOrDefault(p => MainMenuForm.SamePlace(p.Name, n))?.Name ?? n.Trim();

        /// <summary>
        /// Both lookups use the two-argument SamePlace and return -1 or null when no place matches.
        /// </summary>
        int IndexOfPlace(string n) => _places.FindIndex(p => MainMenuForm.SamePlace(p.Name, n));
        Place PlaceOf(string n) => _places.FirstOrDefault(p => MainMenuForm.SamePlace(p.Name, n));

        // ───── el servicio ─────

        string TripCode => HorarioSalaForm.Trips[Math.Max(0, Math.Min(HorarioSalaForm.Trips.Length - 1, _trip.SelectedIndex))];
        /// <summary>
        /// A kind index of -1 (nothing selected) is clamped to the first kind, which only counts as
        /// freight if that kind is freight.
        /// </summary>
        bool Freight => HorarioSalaForm.Kinds[Math.Max(0, _kind.SelectedIndex)] == "mercancias";

        /// <summary>
        /// Lee `o=`, `d=` y `v=` del campo `Hint` del servicio.
        /// </summary>
        void ParseHint(string h)
        {
            // Reads tokens separated by semicolons, for example "o=12;d=40;v=7,9". Tokens without
            // exactly one '=' and numbers that do not parse are skipped, and repeated pass-through
            // tracks are kept once: "o=12;v=7,7,x" leaves _o at 12 and _vias holding 7.
            foreach (var tok in (h ?? "").Split(';'))
            {
                var kv = tok.Split('=');
                if (kv.Length != 2) continue;
                if (kv[0] == "o" && int.TryParse(kv[1], out var o)) _o = o;
                else if (kv[0] == "d" && int.TryParse(kv[1], out var d)) _d = d;
                else if (kv[0] == "v")
                    foreach (var x in kv[1].Split(','))
                        if (int.TryParse(x, out var v) && !_vias.Contains(v)) _vias.Add(v);
            }
        }

        /// <summary>
        /// The inverse of ParseHint. _o=12, _d=-1 and _vias 7 and 9 give "o=12;v=7,9", and with
        /// nothing pinned the result is "". Save compares this with the stored hint to decide
        /// whether the second server call is needed.
        /// </summary>
        string Hint => _o < 0 && _d < 0 && _vias.Count == 0 ? "" : string.Join(";", new[] {
            _o >= 0 ? "o=" + _o : null, _d >= 0 ? "d=" + _d : null,
            _vias.Count > 0 ? "v=" + string.Join(",", _vias) : null }.Where(x => x != null));

        // ───── origen, destino y paradas ─────

        void SetEndpoint(bool origin, string n)
        {
            // Choosing the current endpoint again does nothing. This also ends the round trip in
            // which setting the combo below fires SelectedIndexChanged, which calls back here with
            // the same name.
            if (origin ? MainMenuForm.SamePlace(n, _origin) : MainMenuForm.SamePlace(n, _dest)) return;
            // A pinned departure or arrival track that is not a track of the new place is dropped,
            // so the pin never points at another station.
            if (origin) { _origin = n; if (_o >= 0 && !VecOf(_o, n)) _o = -1; }
            else { _dest = n; if (_d >= 0 && !VecOf(_d, n)) _d = -1; }
            // A place cannot be both an endpoint and a stop, so making it an endpoint removes it
            // from the stops.
            _stops.RemoveAll(x => MainMenuForm.SamePlace(x, n));
            var i = IndexOfPlace(n);
            if (i >= 0)
            {
                var cb = origin ? _cbOrigin : _cbDest;
                if (cb.SelectedIndex != i) cb.SelectedIndex = i;
            }
            Changed();
        }

        /// <summary>
        /// Flips a place in or out of the stops; origin and destination are ignored. A new stop is
        /// stored under its canonical name.
        /// </summary>
        void ToggleStop(string n, bool onlyAdd = false)
        {
            if (MainMenuForm.SamePlace(n, _origin) || MainMenuForm.SamePlace(n, _dest)) return;
            var i = _stops.FindIndex(x => MainMenuForm.SamePlace(x, n));
            if (i >= 0)
            {
                if (!onlyAdd) _stops.RemoveAt(i);
            }
            else
            {
                _stops.Add(Canon(n));
            }
            // Any stop switches the mode to "only those in the itinerary". That change fires the
            // mode handler, which rebuilds the list as well.
            if (_stops.Count > 0 && _mode.SelectedIndex != 2) _mode.SelectedIndex = 2;
            // Stops are not passed to the path calculation, so only the list is rebuilt.
            Changed(false);
        }

        /// <summary>
        /// Maps the selected row back to the state it shows: a stop row removes the stop, a track
        /// row unpins that pass-through track, and the departure or arrival row unpins its track.
        /// Notice and return rows are left alone. The path is recomputed only when a pinned track
        /// changed.
        /// </summary>
        void RemoveSelected()
        {
            var i = _list.SelectedIndex;
            if (i < 0 || i >= _rows.Count) return;
            var r = _rows[i];
            if (r.Stop != null) _stops.RemoveAll(x => MainMenuForm.SamePlace(x, r.Stop));
            else if (r.Via >= 0) _vias.Remove(r.Via);
            else if (r.Kind == 0) _o = -1;
            else if (r.Kind == 3) _d = -1;
            else return;
            Changed(r.Via >= 0 || r.Kind == 0 || r.Kind == 3);
        }

        /// <summary>Si la vía `vec` tiene un andén o un apartadero de ese sitio.</summary>
        bool VecOf(int vec, string place)
        {
            if (_g == null) return true;        // sin el grafo no se puede comprobar y no se estorba
            // True when any edge with that track number lists the place among its platforms or
            // sidings, compared by the second tuple item with the looser SamePlace match.
            foreach (var e in _g.Edges)
                if (e.Vec == vec && e.Platforms.Concat(e.Sidings).Any(p => MainMenuForm.SamePlace(p.Item2, place, false)))
                    return true;
            return false;
        }



        // ───── el camino ─────

        async void Changed(bool path = true)
        {
            // Clears any previous error because every edit starts from a fresh state.
            _err.Text = "";
            // Rebuilds at once so the list shows the edit even while the path is still being
            // computed.
            Rebuild();
            if (!path || _g == null) return;                       // cambios que no mueven el camino: no se vuelve a calcular
            // Each recompute takes a new number. A slower earlier calculation that finishes after
            // a newer one then fails the check below and is dropped.
            var gen = ++_pathGen;
            // The inputs are copied on the UI thread because the worker must not read controls;
            // TripCode reads the trip combo.
            var origin = _origin; var dest = _dest; var hint = Hint;
            var trip = TripCode;
            _km.Text = Tr("Calculando el camino…");
            // en otro hilo, para no colgar el formulario mientras se calcula
            var p = await Task.Run(() => { try { return HorarioSalaForm.PathPoints(_g, origin, dest, hint, trip); } catch { return null; } });
            if (IsDisposed || gen != _pathGen) return;   // ya no era el último, o se ha cerrado: que se ignore este resultado
            _path = p;
            Rebuild();
            // The map zooms to the new path only when there is a real line and the map has data.
            if (p != null && p.Count > 1 && _map.Data != null) _map.FitLL(p);
            _map.Invalidate();
        }

        /// <summary>
        /// A cuánto está el punto más cercano del camino y el índice del primer punto del camino a no más de NearM metros.
        /// </summary>
        (double Dist, int Hit) OnPath(double lat, double lon)
        {
            // Uses a flat approximation: 111320 metres per degree of longitude times the cosine of
            // the latitude, and 110540 metres per degree of latitude. At latitude 40 the cosine is
            // about 0.766, so 0.001 degree of longitude is about 85 m. Hit is the first path index
            // within NearM and int.MaxValue when there is none, so such entries sort last.
            if (_path == null || _path.Count == 0) return (double.MaxValue, int.MaxValue);
            double best = double.MaxValue; int hit = -1;
            double cos = 111320 * Math.Cos(lat * Math.PI / 180), dm = 110540;
            for (int i = 0; i < _path.Count; i++)
            {
                double dx = (_path[i].Lon - lon) * cos, dy = (_path[i].Lat - lat) * dm;
                var d = Math.Sqrt(dx * dx + dy * dy);
                if (d < best) best = d;
                if (hit < 0 && d <= NearM) hit = i;
            }
            return (best, hit >= 0 ? hit : int.MaxValue);
        }

        /// <summary>OnPath sobre cada punto donde el grafo sitúa un sitio con ese nombre; a falta de ellos, sobre su posición.</summary>
        (double Dist, int Hit) OnPathPlace(string name, Place p)
        {
            if (!_spots.TryGetValue(name, out var spots))
            {
                spots = new List<(double Lat, double Lon)>();
                // Each spot from PlaceSpots is turned into a point with PointAt and Unproj, the
                // same way VecMid does for an edge index and an offset. Only when the graph gives
                // no spot does the place's own position count.
                if (_g != null) foreach (var s in HorarioSalaForm.PlaceSpots(_g, name)) { var (x, y) = _g.PointAt(s.Item1, s.Item2); spots.Add(_g.Unproj(x, y)); }
                if (spots.Count == 0 && p != null && p.HasPos) spots.Add((p.Lat, p.Lon));
                _spots[name] = spots;
            }
            var best = double.MaxValue; var hit = int.MaxValue;
            // The distance is the smallest over all spots, and the hit is the earliest path index
            // among spots within NearM, so a station with several platforms sorts by the first one
            // the path reaches.
            foreach (var s in spots) { var (d, h) = OnPath(s.Lat, s.Lon); best = Math.Min(best, d); if (d <= NearM) hit = Math.Min(hit, h); }
            return (best, best <= NearM ? hit : int.MaxValue);
        }

        /// <summary>Un punto de la mitad de la vía, para saber a qué altura del camino queda.</summary>
        (double Lat, double Lon)? VecMid(int vec)
        {
            if (_g == null) return null;
            // Uses the first edge with that track number. When there is none, FirstOrDefault gives
            // null, IndexOf gives -1, and the result is null, which Rebuild sorts to the end.
            var i = System.Array.IndexOf(_g.Edges, _g.Edges.FirstOrDefault(x => x.Vec == vec));
            if (i < 0) return null;
            var (mx, my) = _g.PointAt(i, _g.Edges[i].Len / 2);
            return _g.Unproj(mx, my);
        }

        /// <summary>El nombre de la vía: el de su andén, o a falta de él el de su apartadero, con el número; o solo el número.</summary>
        string Describe(int vec)
        {
            var e = _g?.Edges.FirstOrDefault(x => x.Vec == vec);
            if (e == null) return string.Format(Tr("vía (nodo {0})"), vec);
            // Prefers the first non-blank platform display name, then the first platform place,
            // then the first siding place; with none of these, only the track number is shown.
            var n = e.PlatformNames.Select(x => x.Item3).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))
                ?? e.Platforms.Select(x => x.Item2).FirstOrDefault() ?? e.Sidings.Select(x => x.Item2).FirstOrDefault();
            return n == null ? string.Format(Tr("vía (nodo {0})"), vec) : $"{n} ({vec})";
        }

        // ───── lo que se ve: la lista, la barra y el mapa ─────

        void Rebuild()
        {
            // Rows follow the order of travel: departure, an optional notice, stops and
            // pass-through tracks ordered by position, arrival, and an optional return row.
            _rows.Clear();
            _rows.Add(new Row { Kind = 0, Col = COrigin, Text = Tr("Sale de") + " " + _origin + Tagged(PlaceOf(_origin)), Sub = Tr("Vía de salida") + ": " + (_o >= 0 ? Describe(_o) : Tr("la que esté libre")) });

            // paradas y vías de paso, ordenadas por dónde caen en el camino
            var stops = new List<(int at, Row r)>();
            var mode = _mode.SelectedIndex;
            // Stop rows appear only in itinerary mode and not for freight. In other modes _stops
            // keeps its names but they are not listed, drawn or saved.
            if (mode == 2 && !Freight)
                foreach (var s in _stops)
                {
                    var pl = PlaceOf(s);
                    var on = OnPathPlace(s, pl);
                    // The off-path warning needs a known path; while none is computed, stops are
                    // shown without it.
                    bool off = _path != null && on.Dist > NearM;
                    stops.Add((on.Hit, new Row { Kind = 1, Col = CStop, Stop = s, Warn = off,
                        Text = s + Tagged(pl),
                        Sub = off ? Tr("No está en el camino: el tren no pasa por ahí (márcala como vía de paso en el mapa)")
                                  : Tr("Para aquí") }));
                }
            foreach (var v in _vias)
            {
                var anchor = VecMid(v);
                // A pass-through track is placed in the order by where its midpoint meets the
                // path; a track with no midpoint, or one off the path, sorts last.
                var at = anchor == null ? int.MaxValue : OnPath(anchor.Value.Lat, anchor.Value.Lon).Hit;
                stops.Add((at, new Row { Kind = 2, Col = CVia, Via = v, Text = Tr("Pasa por") + " " + Describe(v), Sub = Tr("Vía de paso marcada") }));
            }
            var ord = 0;
            // OrderBy is stable, so rows at the same position, for example several off the path at
            // int.MaxValue, keep their insertion order: stops in the order the user added them,
            // then tracks in pin order.
            foreach (var x in stops.OrderBy(x => x.at))
            {
                var r = x.r;
                // Only stop rows are numbered, so with a pass-through track between them the stops
                // still read 1 and 2.
                if (r.Kind == 1) r.Text = (++ord) + ".  " + r.Text;
                _rows.Add(r);
            }

            // The notice goes to index 1, right after the departure row, ahead of any track rows.
            if (mode == 0 && !Freight)
                _rows.Insert(1, new Row { Kind = 5, Col = CStop, Text = Tr("Para en todas las estaciones del camino"), Sub = Tr("Para elegir solo algunas: «Solo en las del itinerario»") });
            if (mode == 1 || Freight)
                _rows.Insert(1, new Row { Kind = 5, Col = Theme.Subtle, Text = Tr("Sin paradas intermedias"), Sub = Freight ? Tr("Los trenes de mercancías van de origen a destino sin parar") : "" });

            // A circular trip shows the destination as a pass-through point, and a there-and-back
            // trip notes the cab change there.
            _rows.Add(new Row { Kind = 3, Col = CDest, Text = (TripCode == "circular" ? Tr("Pasa por") : Tr("Llega a")) + " " + _dest + Tagged(PlaceOf(_dest)) + (TripCode == "vuelta" ? "  ·  " + Tr("cambia de cabina") : ""), Sub = Tr("Vía de llegada") + ": " + (_d >= 0 ? Describe(_d) : Tr("la que esté libre")) });
            if (TripCode == "vuelta")
                _rows.Add(new Row { Kind = 4, Col = COrigin, Text = Tr("Vuelve a") + " " + _origin, Sub = Tr("Con las mismas paradas, al revés") });
            else if (TripCode == "circular")
                _rows.Add(new Row { Kind = 4, Col = COrigin, Text = Tr("Acaba en") + " " + _origin, Sub = Tr("Sin cambiar de cabina") });

            // The selected index is restored after refilling, so Delete still points at a row in
            // the same position.
            var keep = _list.SelectedIndex;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var r in _rows) _list.Items.Add(r.Text);
            _list.EndUpdate();
            if (keep >= 0 && keep < _list.Items.Count) _list.SelectedIndex = keep;
            _help.Text = Freight
                ? Tr("Mercancías: el origen y el destino pueden ser terminales de mercancías o apartaderos.")
                : Tr("Clic derecho en un sitio del mapa: añadir o quitar una parada. Supr: quitar lo elegido de la lista.");
            if (_g == null)
                _km.Text = Tr("No se ha podido leer la ruta.");
            else if (_path == null)
                _km.Text = _pathGen > 0 ? string.Format(Tr("No hay vía entre {0} y {1}."), _origin, _dest) : "";
            else
                _km.Text = string.Format(Tr("Camino: unos {0} km (el despachador busca el camino exacto al crear el tren)"),
                    (Length(_path) / 1000).ToString("0.0", CultureInfo.CurrentCulture));
            _map?.Invalidate();
        }

        static string Tagged(Place p) => p != null && p.Tag.Length != 0 ? "  ·  " + p.Tag : "";

        /// <summary>Longitud del camino en metros.</summary>
        static double Length(List<(double Lat, double Lon)> p)
        {
            // Adds the straight segments using the same approximation as OnPath, taking the cosine
            // at the later point of each segment; fewer than two points give 0.
            double m = 0;
            for (int i = 1; i < p.Count; i++)
            {
                double cos = 111320 * Math.Cos(p[i].Lat * Math.PI / 180);
                double dx = (p[i].Lon - p[i - 1].Lon) * cos, dy = (p[i].Lat - p[i - 1].Lat) * 110540;
                m += Math.Sqrt(dx * dx + dy * dy);
            }
            return m;
        }

        void DrawRow(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _rows.Count) return;
            var r = _rows[e.Index];
            var g = e.Graphics;
            var b = e.Bounds;
            // Each row paints its own background because the list is owner-drawn; selected rows
            // get a lighter fill.
            using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(48, 62, 74) : Theme.Surface2))
                g.FillRectangle(bg, b);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int cx = b.X + Theme.Px(16), cy = b.Y + b.Height / 2;
            // la línea que une los puntos del itinerario
            using (var line = new Pen(Color.FromArgb(90, 160, 170, 180), 2f))
            {
                // The connecting line is drawn above the dot except on the first row and below it
                // except on the last, so the itinerary reads as one line from departure to
                // arrival.
                if (e.Index > 0) g.DrawLine(line, cx, b.Top, cx, cy);
                if (e.Index < _rows.Count - 1) g.DrawLine(line, cx, cy, cx, b.Bottom);
            }
            // Departure and arrival get larger dots. The arrival dot is filled with the background
            // colour and drawn with a thicker ring, and track rows get a short bar across the dot.
            float rad = r.Kind == 0 || r.Kind == 3 ? Theme.Px(7) : Theme.Px(5);
            var col = r.Warn ? CWarn : r.Col;
            using (var dot = new SolidBrush(r.Kind == 3 ? Theme.Surface2 : col))
                g.FillEllipse(dot, cx - rad, cy - rad, 2 * rad, 2 * rad);
            using (var ring = new Pen(col, r.Kind == 3 ? 2.5f : 1.2f))
                g.DrawEllipse(ring, cx - rad, cy - rad, 2 * rad, 2 * rad);
            if (r.Kind == 2)
                using (var bar = new Pen(Theme.Surface2, 2f))
                    g.DrawLine(bar, cx - rad + 2, (float)cy, cx + rad - 2, (float)cy);
            g.SmoothingMode = SmoothingMode.None;
            int tx = b.X + Theme.Px(32), tw = b.Width - Theme.Px(36);
            using (var f1 = Theme.Font(9.25f, FontStyle.Bold))
            using (var f2 = Theme.Font(8.25f))
            {
                // Title and subtitle sit in fixed bands inside the row height; long text ends in
                // an ellipsis, and a leading warning sign marks off-path stops.
                TextRenderer.DrawText(g, (r.Warn ? "⚠ " : "") + r.Text, f1, new Rectangle(tx, b.Y + Theme.Px(3), tw, Theme.Px(18)),
                    r.Kind == 5 ? Theme.Subtle : Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, r.Sub ?? "", f2, new Rectangle(tx, b.Y + Theme.Px(21), tw, Theme.Px(16)),
                    r.Warn ? CWarn : Theme.Subtle, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }

        /// <summary>Pinta el conmutador de herramientas con la elegida resaltada.</summary>
        void Tools()
        {
            // The selected tool gets a translucent fill of its own colour and white text; the rest
            // return to the plain surface.
            for (int i = 0; i < _tool.Length; i++)
            {
                Control c = _tool[i];
                var col = (Color)c.Tag;
                c.BackColor = _tm == i ? Color.FromArgb(80, col) : Theme.Surface2;
                c.ForeColor = _tm == i ? Color.White : Theme.Text;
            }
            _map.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Returns the closest positioned place whose projected point lies within the Theme.Px(12)
        /// radius of the click, or null. The radius shrinks to each better hit, so the nearest one
        /// wins.
        /// </summary>
        Place PlaceAt(Point p)
        {
            if (_scr == null) return null;
            Place hit = null;
            double best = Theme.Px(12);
            foreach (var pl in _places)
            {
                if (!pl.HasPos) continue;
                var q = _scr(pl.Lat, pl.Lon);
                var d = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
                if (d < best) { best = d; hit = pl; }
            }
            return hit;
        }

        /// <summary>
        /// Measures the click against each projected segment: the projection factor t is clamped to
        /// 0..1, so the nearest point stays on the segment. For the segment (0,0)-(10,0), a click
        /// at (5,3) gives t 0.5 and distance 3; a click at (15,0) gives t 1 and distance 5. The
        /// result is an index into _g.Edges, or -1.
        /// </summary>
        int EdgeAt(Point p)
        {
            if (_scr == null) return -1;
            double best = Theme.Px(9);
            int hit = -1;
            foreach (var (edge, pts) in _lines)
            {
                var prev = default(PointF);
                bool first = true;
                foreach (var (lat, lon) in pts)
                {
                    var q = _scr(lat, lon);
                    if (!first)
                    {
                        double dx = q.X - prev.X, dy = q.Y - prev.Y;
                        double len2 = dx * dx + dy * dy;
                        double t = len2 < 1e-6 ? 0 : Math.Max(0, Math.Min(1, ((p.X - prev.X) * dx + (p.Y - prev.Y) * dy) / len2));
                        double ex = prev.X + t * dx - p.X, ey = prev.Y + t * dy - p.Y;
                        double d = Math.Sqrt(ex * ex + ey * ey);
                        if (d < best) { best = d; hit = edge; }
                    }
                    prev = q;
                    first = false;
                }
            }
            return hit;
        }

        void Hover(Point p)
        {
            // Place tools (0 to 2) test only places and track tools (3 to 5) test only edges, so
            // the hover highlight matches what a click would set.
            var pl = _tm <= 2 ? PlaceAt(p) : null;
            var edge = _tm >= 3 ? EdgeAt(p) : -1;
            if (pl == _hoverPlace && edge == _hoverEdge) return;
            _hoverPlace = pl;
            _hoverEdge = edge;
            _map.Cursor = pl != null || edge >= 0 ? Cursors.Hand : Cursors.Default;
            _map.Invalidate();
        }

        void MapClick(Point p, MouseButtons b)
        {
            // A right click toggles a stop whatever tool is selected.
            if (b == MouseButtons.Right)
            {
                var pl = PlaceAt(p);
                if (pl != null) ToggleStop(pl.Name);
                return;
            }
            if (b != MouseButtons.Left) return;
            if (_tm <= 2)
            {
                var pl = PlaceAt(p);
                if (pl == null) return;
                if (_tm == 0) SetEndpoint(true, pl.Name);
                else if (_tm == 1) SetEndpoint(false, pl.Name);
                else ToggleStop(pl.Name);
                return;
            }
            var i = EdgeAt(p);
            if (i < 0 || _g == null) return;
            var e = _g.Edges[i];
            if (e.Vec < 0) return;
            if (_tm == 3)
            {
                // A departure track has to belong to the origin; otherwise an error is shown and
                // nothing changes. The same rule applies to the arrival track and the destination
                // below.
                if (!VecOf(e.Vec, _origin))
                {
                    _err.Text = string.Format(Tr("Esa vía no es de {0}: la de salida tiene que ser una vía del origen."), _origin);
                    return;
                }
                // Clicking the pinned track again unpins it, and clicking another track replaces
                // it.
                _o = _o == e.Vec ? -1 : e.Vec;
            }
            else if (_tm == 4)
            {
                if (!VecOf(e.Vec, _dest))
                {
                    _err.Text = string.Format(Tr("Esa vía no es de {0}: la de llegada tiene que ser una vía del destino."), _dest);
                    return;
                }
                _d = _d == e.Vec ? -1 : e.Vec;
            }
            else if (_vias.Contains(e.Vec)) _vias.Remove(e.Vec);
            else _vias.Add(e.Vec);
            // Pins are part of the hint passed to the path calculation, so the path is recomputed.
            Changed();
        }

        /// <summary>
        /// Drawing order sets what lies on top: path, hovered edge, pass-through tracks, departure
        /// and arrival pins, places, numbered stops, and finally the two endpoints.
        /// </summary>
        void DrawMap(Graphics g, Func<double, double, PointF> scr)
        {
            // una vía del grafo, por su número, con una etiqueta opcional en su mitad
            void Track(int vec, Color c, float w, string tag)
            {
                var edge = _g?.Edges.FirstOrDefault(x => x.Vec == vec);
                if (edge == null) return;
                var idx = Array.IndexOf(_g.Edges, edge);
                // An edge that was not projected gives the default tuple, whose Pts is null, so
                // nothing is drawn for it.
                var line = _lines.FirstOrDefault(x => x.Edge == idx);
                if (line.Pts == null) return;
                var pts = line.Pts.Select(x => scr(x.Lat, x.Lon)).ToArray();
                using (var pen = new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    if (pts.Length > 1) g.DrawLines(pen, pts);
                    if (tag != null && pts.Length != 0) Chip(g, tag, pts[pts.Length / 2], c);
                }
            }
            // el origen y el destino, con su nombre
            void Endpoint(string n, Color c, bool ring)
            {
                var pl = PlaceOf(n);
                if (pl == null || !pl.HasPos) return;
                var q = scr(pl.Lat, pl.Lon);
                using (var br = new SolidBrush(ring ? Color.FromArgb(20, 22, 26) : c))
                    g.FillEllipse(br, q.X - 8, q.Y - 8, 16, 16);
                using (var pen = new Pen(ring ? c : Color.White, ring ? 3f : 2f))
                    g.DrawEllipse(pen, q.X - 8, q.Y - 8, 16, 16);
                Tag(g, pl.Name, q, c);
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (_path != null && _path.Count > 1)
            {
                var pts = _path.Select(x => scr(x.Lat, x.Lon)).ToArray();
                // A wide dark stroke under the yellow line keeps the path visible over the base
                // map.
                using (var shadow = new Pen(Color.FromArgb(130, 0, 0, 0), 9f) { LineJoin = LineJoin.Round })
                    g.DrawLines(shadow, pts);
                using (var pen = new Pen(Color.FromArgb(235, CPath), 4.5f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(pen, pts);
            }
            if (_hoverEdge >= 0 && _hoverEdge < (_g?.Edges.Length ?? 0))
                Track(_g.Edges[_hoverEdge].Vec, Color.FromArgb(200, 255, 255, 255), 5f, null);
            for (int i = 0; i < _vias.Count; i++)
                Track(_vias[i], CVia, 6f, (i + 1).ToString(CultureInfo.InvariantCulture));
            if (_o >= 0) Track(_o, COrigin, 7f, Tr("salida"));
            if (_d >= 0) Track(_d, CDest, 7f, Tr("llegada"));

            foreach (var pl in _places)
            {
                if (!pl.HasPos) continue;
                var q = scr(pl.Lat, pl.Lon);
                bool hot = pl == _hoverPlace;
                float rad = hot ? 5.5f : pl.Kind == 2 ? 3f : 3.4f;
                var col = pl.Kind == 1 ? RouteLiveMap.FreightCol : pl.Kind == 2 ? Color.FromArgb(150, 156, 164) : Color.FromArgb(215, 220, 226);
                using (var br = new SolidBrush(hot ? Color.White : col))
                {
                    if (pl.Kind == 2)
                        g.FillPolygon(br, new[] { new PointF(q.X, q.Y - rad - 1), new PointF(q.X + rad + 1, q.Y), new PointF(q.X, q.Y + rad + 1), new PointF(q.X - rad - 1, q.Y) });
                    else if (pl.Kind == 1)
                        g.FillRectangle(br, q.X - rad, q.Y - rad, 2 * rad, 2 * rad);
                    else
                        g.FillEllipse(br, q.X - rad, q.Y - rad, 2 * rad, 2 * rad);
                    if (hot) Tag(g, pl.ToString(), q, Color.White);
                }
            }

            // las paradas, numeradas en el orden de la lista
            var n = 0;
            // The counter advances for every stop row, including those without a position, so the
            // map numbers match the list numbering.
            foreach (var r in _rows.Where(x => x.Stop != null))
            {
                n++;
                var pl = PlaceOf(r.Stop);
                if (pl == null || !pl.HasPos) continue;
                var q = scr(pl.Lat, pl.Lon);
                var col = r.Warn ? CWarn : CStop;
                using (var br = new SolidBrush(col))
                    g.FillEllipse(br, q.X - 7, q.Y - 7, 14, 14);
                using (var f = Theme.Font(7.5f, FontStyle.Bold))
                {
                    TextRenderer.DrawText(g, n.ToString(CultureInfo.InvariantCulture), f, new Rectangle((int)q.X - 8, (int)q.Y - 8, 16, 16),
                        Color.FromArgb(20, 24, 28), TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    Tag(g, pl.Name, q, col);
                }
            }
            // The destination is drawn before the origin, so the origin ends up on top when both
            // share a point; the destination is the hollow marker.
            Endpoint(_dest, CDest, true);
            Endpoint(_origin, COrigin, false);
            g.SmoothingMode = SmoothingMode.None;
        }

        /// <summary>Un nombre a la derecha de un punto, sobre fondo oscuro.</summary>
        static void Tag(Graphics g, string text, PointF at, Color c)
        {
            using var f = Theme.Font(8.25f, FontStyle.Bold);
            var sz = TextRenderer.MeasureText(g, text, f, Size.Empty, TextFormatFlags.NoPadding);
            // The label starts 11 pixels right of the point and is centred vertically on it, over
            // a dark box padded by 4 and 2 pixels.
            var pt = new Point((int)(at.X + 11), (int)(at.Y - sz.Height / 2f));
            using (var br = new SolidBrush(Color.FromArgb(215, 16, 18, 22)))
                g.FillRectangle(br, pt.X - 4, pt.Y - 2, sz.Width + 8, sz.Height + 4);
            TextRenderer.DrawText(g, text, f, pt, c, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }

        /// <summary>Una etiqueta centrada encima de un punto.</summary>
        static void Chip(Graphics g, string text, PointF at, Color c)
        {
            using var f = Theme.Font(8.25f, FontStyle.Bold);
            var sz = TextRenderer.MeasureText(g, text, f, Size.Empty, TextFormatFlags.NoPadding);
            // The box is centred horizontally on the point and sits above it, so track labels stay
            // clear of the line they name.
            var rc = new Rectangle((int)at.X - sz.Width / 2 - 4, (int)at.Y - sz.Height - 9, sz.Width + 8, sz.Height + 4);
            using (var br = new SolidBrush(Color.FromArgb(230, 24, 28, 34)))
                g.FillRectangle(br, rc);
            TextRenderer.DrawText(g, text, f, new Point(rc.X + 4, rc.Y + 2), c, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }

        void TestPath()
        {
            // Runs on the UI thread and passes only origin and destination, so pinned tracks and
            // the trip do not affect this figure; a negative result means no track.
            var km = _g == null ? -1.0 : HorarioSalaForm.PathKm(_g, _origin, _dest);
            var msg = _g == null ? Tr("No se ha podido leer la ruta.")
                : km < 0 ? string.Format(Tr("No hay vía entre {0} y {1}."), _origin, _dest)
                : string.Format(Tr("Hay camino de {0} a {1}: unos {2} km. (El despachador busca el camino exacto al crear el tren.)"),
                    _origin, _dest, km.ToString("0.0", CultureInfo.CurrentCulture));
            ThemedBox.Show(this, msg, Tr("Probar camino"), MessageBoxButtons.OK, km < 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information, 0);
        }

        /// <summary>Las paradas como se guardan: «todas», «ninguna» o la lista en el orden del itinerario.</summary>
        public string StopsText =>
            _mode.SelectedIndex == 0 ? "todas"
            : _mode.SelectedIndex == 1 ? "ninguna"
            : string.Join(", ", _rows.Where(r => r.Stop != null).Select(r => r.Stop));

        async Task Save()
        {
            // Checks run in order and stop at the first failure, which Fail shows in the footer.
            _err.Text = "";
            var name = _name.Box.Text.Trim();
            var first = _first.Box.Text.Trim();
            var last = _last.Box.Text.Trim();
            var every = _every.Box.Text.Trim();
            // The name must be 1 to 24 characters after trimming and contain no '|'.
            if (name.Length == 0 || name.Length > 24 || name.Contains('|')) { Fail(Tr("El nombre: de 1 a 24 letras, sin «|».")); return; }
            if (!Hm.IsMatch(first) || !Hm.IsMatch(last)) { Fail(Tr("Las horas, como 07:30.")); return; }
            // Parsed with the invariant culture; 0 to 1440 minutes is accepted, and text such as
            // "15.5" or "-1" fails.
            if (!int.TryParse(every, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ev) || ev < 0 || ev > 1440)
            { Fail(Tr("Cada cuántos minutos: de 0 a 1440.")); return; }
            if (string.IsNullOrWhiteSpace(_origin) || string.IsNullOrWhiteSpace(_dest)) { Fail(Tr("Elige el origen y el destino.")); return; }
            if (MainMenuForm.SamePlace(_origin, _dest)) { Fail(Tr("El origen y el destino son la misma estación.")); return; }
            // Overlong names or names containing '|' share the generic
            // choose-origin-and-destination message.
            if (_origin.Length > 80 || _dest.Length > 80 || _origin.Contains('|') || _dest.Contains('|')) { Fail(Tr("Elige el origen y el destino.")); return; }
            var ci = _con.SelectedIndex;
            if (ci < 0 || ci >= _cons.Count) { Fail(Tr("Elige la composición.")); return; }
            var stops = StopsText;
            if (_mode.SelectedIndex == 2 && stops.Length == 0)
            { Fail(Tr("Añade alguna parada al itinerario, o elige «En todas las estaciones» o «Sin paradas intermedias».")); return; }
            // The limit applies to the joined text, commas and spaces included.
            if (stops.Length > 600) { Fail(Tr("Demasiadas paradas: quita alguna.")); return; }

            var kind = HorarioSalaForm.Kinds[Math.Max(0, _kind.SelectedIndex)];
            if (Precheck != null)
            {
                // The probe carries exactly the values the save call sends below, so the check
                // sees the unsaved edits; a new service gets id 0.
                var probe = new HorarioSalaForm.Service
                {
                    Id = _isNew ? 0 : _s.Id, Name = name, Kind = kind, Origin = _origin.Trim(), Destination = _dest.Trim(),
                    Consist = _cons[ci], First = first, Every = ev, Last = last, Stops = stops, Active = _active.Checked,
                    Hint = Hint, Trip = TripCode
                };
                _err.Text = Tr("Comprobando el horario…");
                List<HorarioCheck.Issue> issues;
                // A failed check counts as no issues, so saving goes on.
                try { issues = await Precheck(probe); } catch { issues = null; }
                if (IsDisposed) return;
                _err.Text = "";
                if (issues != null && issues.Count > 0)
                {
                    // At most six issues are listed, with a count of the rest. Severity 2 is shown
                    // as blocking and anything else as a warning, and the user can still choose to
                    // save.
                    var text = string.Join("\n", issues.Take(6).Select(w =>
                            "• " + (w.Sev == 2 ? Tr("BLOQUEA") : Tr("AVISO")) + (w.When.Length > 0 ? " (" + w.When + ")" : "") + ": "
                            + (w.Where.Length > 0 ? w.Where + ": " : "") + w.What))
                        + (issues.Count > 6 ? "\n" + string.Format(Tr("…y {0} más (botón «Comprobar horario»)."), issues.Count - 6) : "");
                    if (ThemedBox.Show(this, Tr("La comprobación del horario (una estimación) avisa de esto con este servicio:") + "\n\n" + text + "\n\n" + Tr("¿Guardar igualmente?"),
                            Tr("Comprobar horario"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, 0) != DialogResult.Yes)
                        return;
                }
            }

            // Goes two directory levels above the route directory after trimming trailing
            // separators; without the trim, GetDirectoryName would only remove the separator. For
            // example, "C:\A\ROUTES\R1\" becomes "C:\A\ROUTES\R1", then "C:\A\ROUTES", then
            // "C:\A". A null result becomes "".
            var spec = AiConsistSpec.Build(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName((_routeDir ?? "").TrimEnd('\\', '/'))) ?? "", _cons[ci]);
            if (spec == null) { Fail(string.Format(Tr("No se puede leer la composición «{0}» en tu Open Rails."), _cons[ci])); return; }

            // A null p_id creates the service, and an id updates it; the trip code travels with
            // the rest.
            var (body, error) = await _rpc("room_ai_service_save_trip", new
            {
                p_id = _isNew ? (long?)null : _s.Id,
                p_name = name,
                p_kind = kind,
                p_origin = _origin.Trim(),
                p_destination = _dest.Trim(),
                p_consist = _cons[ci],
                p_first = first,
                p_every = ev,
                p_last = last,
                p_stops = stops,
                p_active = _active.Checked,
                p_route = _route,
                p_spec = spec,
                p_trip = TripCode
            });
            if (IsDisposed) return;
            if (error != null)
            {
                // An error text containing either of these two substrings is replaced by a
                // localized message; any other error is shown as it came.
                Fail(error.IndexOf("PGRST202", StringComparison.OrdinalIgnoreCase) >= 0 || error.IndexOf("room_ai_service_save_trip", StringComparison.OrdinalIgnoreCase) >= 0
                    ? Tr("El servidor aún no guarda el recorrido de ida y vuelta (falta horario-gestores-vueltas.sql).")
                    : error);
                return;
            }

            var id = _s.Id;
            // The reply body is trimmed of spaces and quotes, so "\"42\"" gives 42. If it does not
            // parse, the id stays _s.Id.
            if (_isNew && long.TryParse((body ?? "").Trim().Trim('"'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var newId)) id = newId;
            SavedId = id;

            // las vías fijadas van aparte
            if (Hint != (_s.Hint ?? "") && id > 0)
            {
                // The pinned tracks are sent only when the hint changed and an id is known. If
                // this call fails, the user is warned but the form still closes with OK, because
                // the service itself was saved.
                var routeError = (await _rpc("room_ai_service_route", new { p_id = id, p_hint = Hint })).error;
                if (IsDisposed) return;
                if (routeError != null)
                    ThemedBox.Show(this, (routeError.IndexOf("PGRST202", StringComparison.OrdinalIgnoreCase) >= 0
                            ? Tr("El servidor aún no guarda el recorrido de los servicios (falta horario-recorrido.sql).")
                            : routeError) + "\n\n" + Tr("El resto del servicio sí se ha guardado."),
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, 0);
            }
            // OK lets the caller read SavedId.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Clamps the wanted index into range, so -1 becomes 0 and too large an index becomes the
        /// last item; with no items, nothing is selected.
        /// </summary>
        internal static ComboBox FilledCombo(IEnumerable<object> items, int sel)
        {
            var cb = DialogKit.Combo();
            foreach (var it in items) cb.Items.Add(it);
            if (cb.Items.Count > 0) cb.SelectedIndex = Math.Max(0, Math.Min(sel, cb.Items.Count - 1));
            return cb;
        }

        /// <summary>
        /// Shows the message in the footer's error label and returns it.
        /// </summary>
        string Fail(string m)
        {
            _err.Text = m;
            return m;
        }
    }
}
