using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SelectOR {
public sealed partial class DispatchForm : Form {
    readonly List<Notice> _notices = new List<Notice>();          // chivatazos entrantes
    readonly Dictionary<int, DateTime> _flash = new Dictionary<int, DateTime>(); // chivatazo visible por señal
    readonly HashSet<string> _unread   = new HashSet<string>(StringComparer.Ordinal);
    readonly HashSet<string> _listable = new HashSet<string>(StringComparer.Ordinal);
    readonly List<(RectangleF Rect, int I)> _bHits = new List<(RectangleF, int)>(); // botonera del mapa combinado
    public string ObjectsRoute = "MIREREX_V22N_RE";      // ruta de los conjuntos de la sala
    List<(int Band, double Limit)> _zoneLimits = new List<(int, double)>(); // jefes declarados (de cada banda)
    readonly List<(string Z, PointF[] Poly, float Limit)> _zoneHits = new List<(string, PointF[], float)>();
    List<ObjetosSalaForm.RoomObj> _roomObjs = new List<ObjetosSalaForm.RoomObj>();
    DateTime _objNext = DateTime.MinValue;
    readonly Dictionary<string, Schematic> _cache = new Dictionary<string, Schematic>(StringComparer.Ordinal);
    List<SchematicHeader> _heads = new List<SchematicHeader>();
    readonly Dictionary<int, (int Pos, DateTime At)> _swSet = new Dictionary<int, (int, DateTime)>();
    readonly ToolTip _whyTip = new ToolTip { InitialDelay = 0, ReshowDelay = 0 };
    float _zoom = 1.4f;
    float _ovZoom = 0.05f;
    float _bZoom = 0.05f;
    readonly HashSet<string> _noSchema = new HashSet<string>(); // rutas que rehusaron el esquema del PC
    readonly List<(string No, RectangleF R)> _stLabels = new List<(string, RectangleF)>(); // número de estación
    readonly List<(string Unit, bool LocoOnly, PointF[] Poly)> _trainSeen =
        new List<(string, bool, PointF[])>(); // el otro convoy en pantalla (de la botonera)
    List<ObjetosSalaForm.RoomAlert> _alerts = new List<ObjetosSalaForm.RoomAlert>();
    DateTime _alertNext = DateTime.MinValue;
    bool _alertFirst = true;           // ¿ya hemos leído el tablón alguna vez?
    // avisos archivados: id → cuándo se leyó por última vez (sin descarte: el Jefe lo sigue viendo).
    readonly Dictionary<long, long> _alertHidden = new Dictionary<long, long>();
    readonly Dictionary<long, DateTime> _alertNew = new Dictionary<long, DateTime>(); // borde verde al llegar
    readonly List<(RectangleF Box, RectangleF Chk, RectangleF Arc, ObjetosSalaForm.RoomAlert A)> _alertHit =
        new List<(RectangleF, RectangleF, RectangleF, ObjetosSalaForm.RoomAlert)>();
    readonly List<(RoomMapGeo.Sig orig, SchematicCircuits.ItinOption opt)> _recent =
        new List<(RoomMapGeo.Sig, SchematicCircuits.ItinOption)>(); // rutas recién abiertas (6 últimas)
    readonly List<(Rectangle R, RoomMapGeo.Sig S, SchematicCircuits.ItinOption O)> _recentHit =
        new List<(Rectangle, RoomMapGeo.Sig, SchematicCircuits.ItinOption)>();
    readonly List<(string U, bool Loco)> _toAdd = new List<(string, bool)>();
    string _mineShown = "";
    List<Note> _notes = new List<Note>();           // botonera DEL JEFE (sala compartida)
    DateTime _notesNext = DateTime.MinValue;
    readonly List<(RectangleF R, ObjetosSalaForm.RoomObj O, PointF M)> _btHits =
        new List<(RectangleF, ObjetosSalaForm.RoomObj, PointF)>();
    readonly Dictionary<string, (double X, double Y, double Bp, double Bm, DateTime Stamp, double Vel)> _smooth =
        new Dictionary<string, (double, double, double, double, DateTime, double)>(StringComparer.Ordinal);
    double _paintMs = 20;
    readonly Dictionary<string, Bitmap> _strips = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _stripBusy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, (string Next, string Opp, string Diverging)> _lastNos =
        new Dictionary<string, (string, string, string)>(StringComparer.Ordinal);
    readonly Dictionary<string, (DateTime Since, string Val)> _noChanged =
        new Dictionary<string, (DateTime, string)>(StringComparer.Ordinal);

    public DispatchForm(string routeDir, string host, int port, string me, Func<string, RouteGraph> buildGraph) {
      _routeDir = routeDir; _host = host; _port = port;
      _me = string.IsNullOrWhiteSpace(me) ? "SelectOR" : me.Trim();
      _buildGraph = buildGraph;
      Text = Tr("Puesto de mando · Sala compartida de MIREREX");
      StartPosition = FormStartPosition.CenterParent;
      Size = new Size(Theme.Px(1280), Theme.Px(760));
      MinimumSize = new Size(Theme.Px(760), Theme.Px(460));
      DialogKit.Dress(this, resizable: true);
      KeyPreview = true;        // para el tecnil C, que vuelve a la vista general

      var top = new Panel { Dock = DockStyle.Top, Height = Theme.Px(40), BackColor = Color.FromArgb(0x15, 0x1A, 0x20) };
      _title = new Label { Text = Tr("PUESTO DE MANDO"), AutoSize = true, Font = Theme.Font(10f, FontStyle.Bold), ForeColor = Theme.Text,
        BackColor = top.BackColor, Location = new Point(Theme.Px(14), Theme.Px(11)) };
      _status = new Label { Text = Tr("Preparando el esquema de la ruta…"), AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
        Font = Theme.Font(9f), ForeColor = Theme.Subtle, BackColor = top.BackColor, Dock = DockStyle.Right, Width = Theme.Px(420),
        Padding = new Padding(0, 0, Theme.Px(14), 0) };
      top.Controls.Add(_title); top.Controls.Add(_status);

      // Panel izquierdo: una sola lista (General + estaciones + line·zones) y la botonera del Jefe encima.
      var left = new Panel { Dock = DockStyle.Left, Width = Theme.Px(286), BackColor = Theme.BgSidebar,
        Padding = new Padding(Theme.Px(8)) };
      var dep = new Label { Text = Tr("DEPENDENCIAS"), Dock = DockStyle.Top, Height = Theme.Px(24),
        Font = Theme.Font(8.5f, FontStyle.Bold), ForeColor = Theme.Subtle, BackColor = left.BackColor };
      var list = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.BgSidebar,
        ForeColor = Theme.Text, Font = Theme.Font(9.5f), DrawMode = DrawMode.OwnerDrawFixed,
        ItemHeight = Theme.Px(26), IntegralHeight = false };
      _list = list;
      _list.DrawItem += (s, e) => {
        if (e.Index < 0) return;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        // botonera DEL JEFE: sus avisos dentro de Dependencias (enmarcado ámbar + título en ámbar)
        string bText = _list.Items[e.Index].ToString();
        if (IsBandItem(bText, out var bBand)) { DrawBandRow(e, bBand, selected); return; }
        int indent = BandOfZone(bText) > 0 ? Theme.Px(14) : 0;
        using (var bg = new SolidBrush(selected ? Theme.Surface2 : Theme.BgSidebar)) e.Graphics.FillRectangle(bg, e.Bounds);
        if (selected) using (var bar = new SolidBrush(SchematicDraw.StationCol))
          e.Graphics.FillRectangle(bar, e.Bounds.X, e.Bounds.Y + 4, 3, e.Bounds.Height - 8);
        bool lineZone = bText != General && IsLineZone(bText);
        if (bText == General) using (var sep = new Pen(Color.FromArgb(60, 70, 82)))
          e.Graphics.DrawLine(sep, e.Bounds.X + 6, e.Bounds.Bottom - 1, e.Bounds.Right - 6, e.Bounds.Bottom - 1);
        bool unread = bText != General && DepUnread(bText);     // aviso nuevo de esta zona → campanita a la derecha
        string owner = bText == General ? null : DepOwner(bText);
        int tagW = owner != null ? Theme.Px(70) : 0;            // reserva para la etiqueta «obra»/«tú» de la derecha
        using (var f = lineZone ? Theme.Font(8.6f) : bText == General ? Theme.Font(9.5f, FontStyle.Bold) : null)
          ColorText.Text(e.Graphics, bText, f ?? _list.Font,
            new Rectangle(e.Bounds.X + 10 + indent, e.Bounds.Y, e.Bounds.Width - (unread ? 34 : 12) - tagW - indent, e.Bounds.Height),
            selected || bText == General ? Theme.Text : lineZone ? Color.FromArgb(0x82, 0x8C, 0x96) : Theme.Subtle,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (owner != null) DrawOwnerTag(e.Graphics, e.Bounds, owner, DepMine(bText), unread ? 26 : 4);
        if (unread) ColorText.Text(e.Graphics, "🔔", _list.Font, new Rectangle(e.Bounds.Right - 26, e.Bounds.Y,
          24, e.Bounds.Height), Color.FromArgb(0xFF, 0xD5, 0x4F), TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
      };
      _list.SelectedIndexChanged += (s, e) => {
        if (_filling) return;
        var it = _list.SelectedItem as string;
        if (it == null) return;
        if (it == General) ShowOverview();
        else if (IsBandItem(it, out var b)) ShowBand(b);
        else ShowZone(it);
      };
      try { Native.UseDarkScrollBars(_list); } catch { }
      left.Controls.Add(_list);
      BuildMineBtn(left);               // «📡 Notas del jefe»
      left.Controls.Add(dep);
      BuildFold(left, dep);

      BuildJefeBar(top);
      BuildItinBar(top);
      BuildObjectsBtn(top);
      BuildLayersBtn(top);
      _canvas = new Canvas { Dock = DockStyle.Fill, BackColor = SchematicDraw.Bg, Cursor = Cursors.Hand };
      _canvas.Paint += (s, e) => PaintTimed(e.Graphics);
      _canvas.MouseWheel += (s, e) => {
        if (Board) {   // zoom hacia el cursor, sobre el puesto de mando de toda la ruta
          float f = e.Delta > 0 ? 1.18f : 1f / 1.18f;
          // Board zoom is clamped to 0.004–9; f is recomputed from the clamped value so the origin
          // moves by the zoom actually applied, keeping the point under the cursor fixed even at
          // the limits.
          float nz = Math.Max(0.004f, Math.Min(9f, _bZoom * f));
          f = nz / _bZoom;
          // Zoom about the cursor: the screen point under the mouse keeps its place. With origin
          // 100, cursor 300 and f 1.18, the new origin is 300 − 200·1.18 = 64.
          _bOrigin = new PointF(e.X - (e.X - _bOrigin.X) * f, e.Y - (e.Y - _bOrigin.Y) * f);
          _bZoom = nz;
        } else if (Overview) { // zoom hacia el cursor, sobre el plano general
          float f = e.Delta > 0 ? 1.15f : 1f / 1.15f;
          float nz = Math.Max(0.004f, Math.Min(3f, _ovZoom * f));
          f = nz / _ovZoom;
          _ovOrigin = new PointF(e.X - (e.X - _ovOrigin.X) * f, e.Y - (e.Y - _ovOrigin.Y) * f);
          _ovZoom = nz;
        } else {            // zoom hacia el cursor
          float f = e.Delta > 0 ? 1.15f : 1f / 1.15f;
          // The lower limit is 0.06 when the current schematic has Parts and 0.3 otherwise, so a
          // schematic with parts can be zoomed out further; the upper limit is always 6.
          float nz = Math.Max(_cur?.Parts != null ? 0.06f : 0.3f, Math.Min(6f, _zoom * f));
          f = nz / _zoom;
          _origin = new PointF(e.X - (e.X - _origin.X) * f, e.Y - (e.Y - _origin.Y) * f);
          _zoom = nz;
        }
        _canvas.Invalidate();
      };
      _canvas.MouseDown += (s, e) => {
        if (e.Button == MouseButtons.Left) {
          _dragFrom = e.Location;
          _dragOrigin = Board ? _bOrigin : Overview ? _ovOrigin : _origin;
          _dragging = false;
          _canvas.Focus();     // el foco al panel para que la rueda del mouse lo llegue
        }
      };
      _canvas.MouseMove += (s, e) => {
        // la goma sigue al mouse mientras se hace la línea
        if (_arrowFrom != null) _canvas.Invalidate();
        if (e.Button == MouseButtons.Left) {
          // A press only turns into a drag after moving more than 6 scaled pixels on either axis,
          // so small jitter during a click is not taken as a pan and the click still counts.
          if (!_dragging && (Math.Abs(e.X - _dragFrom.X) > Theme.Px(6) || Math.Abs(e.Y - _dragFrom.Y) > Theme.Px(6))) _dragging = true;
          if (_dragging) {
            // Panning is measured from the origin saved at MouseDown plus the total mouse offset,
            // not step by step, so rounding errors do not pile up over a long drag.
            var nu = new PointF(_dragOrigin.X + e.X - _dragFrom.X, _dragOrigin.Y + e.Y - _dragFrom.Y);
            if (Board) _bOrigin = nu;
            else if (Overview) _ovOrigin = nu; else _origin = nu;
            _canvas.Invalidate();
          }
        } else if (Board) { // el puesto de mando completo: cursor sobre su señal/desvío, o arrastrar
          // The hand cursor over a signal or switch appears only when there is a user and the
          // object passes MySig or MyNode; other board objects show the move cursor unless a
          // station, zone band or pick is under the pointer.
          bool overId = Me != null && ((RouteBoardDraw.SignalAt(_board, e.Location, Theme.Px(4)) is { } gs && MySig(gs.S.Obj))
            || RouteBoardDraw.SwitchAt(_board, e.Location, 6f) is { } gd && MyNode(gd.Node));
          _canvas.Cursor = overId || _pick != null || StationAt(e.Location) != null || ZoneBandAt(e.Location) != null
            ? Cursors.Hand : Cursors.SizeAll;
          if (_pick != null) _canvas.Invalidate();         // el resaltado sigue al puntero
          var g2 = RouteBoardDraw.SignalAt(_board, e.Location, Theme.Px(4));
          string why = g2 != null && _pilot != null && _pilot.SigWhy.TryGetValue(g2.S.Obj, out var wv)
            ? string.Format(Tr("Señal {0} en parada para «{1}»: {2}"), g2.S.Obj, wv.Item1, SwitchPilot.Lang(wv.Item2))
            : null;
          // The tooltip is only shown or hidden when the explanation text changes, so moving
          // within the same signal does not restart it on every mouse move.
          if (why != _whyShown) {
            _whyShown = why;
            if (why == null) _whyTip.Hide(_canvas);
            else _whyTip.Show(why, _canvas, e.X + 16, e.Y + 18, 8000);
          }
        } else if (Overview) { // plano general: resaltar la zona bajo el ratón y su etiqueta
          string zh = ZoneAt(e.Location);
          if (zh != _hover) { _hover = zh; _canvas.Invalidate(); }
          _canvas.Cursor = zh != null ? Cursors.Hand : Cursors.SizeAll;
        } else using (var g = _canvas.CreateGraphics())    // una de las 4 vinculadas ⇒ manita (clicable)
          _canvas.Cursor = SchematicDraw.ExitAt(_cur, _origin, _zoom, e.Location, g) != null || _backBox.Contains(e.Location)
            || (Me != null && SchematicDraw.SignalAt(_cur, e.Location, Theme.Px(4)) is { } gs && gs.Sig != null && MySig(gs.Sig.Obj))
              ? Cursors.Hand : Cursors.SizeAll;
      };
      _canvas.MouseLeave += (s, e) => { if (_hover != null) { _hover = null; _canvas.Invalidate(); } };
      _canvas.MouseUp += (s, e) => {
        // Right-click handlers are tried in order and the first that returns true consumes the
        // click; none run on the plain overview or after a drag.
        if (e.Button == MouseButtons.Right && !_dragging && (Board || !Overview)
            && (BtRightClick(e.Location) || SignalRightClick(e.Location) || TrainClick(e.Location) || NotesRightClick(e.Location))) return;
      if (e.Button == MouseButtons.Left && !_dragging && (Board || !Overview) && (ArrowClick(e.Location) || BlockClick(e.Location))) return;
      // Any button other than left, or the end of a drag, only clears the drag flag; everything
      // below handles a real left click.
      if (e.Button != MouseButtons.Left || _dragging) { _dragging = false; return; }   // no fue un clic
        if (NoticeClick(e.Location)) return;                 // hizo clic en un chivatazo entrante
      if (e.Button == MouseButtons.Left && !_dragging && (Board || !Overview) && RecentClick(e.Location)) return;
        if (Board) {
          if (PickClick(e.Location)) return;               // eligiendo el destino de una alerta
          if (JefeClick(e.Location)) return;               // una de las 2 señales de papel → otro «ojo» del Jefe
          if (TrainClick(e.Location)) return;              // un convoy (propio o otro) ⇒ su marcador
          var sname = StationAt(e.Location);
          // A station or zone band is only selected when Listed returns true for it; otherwise the
          // board click does nothing.
          if (sname != null && Listed(sname)) { Select(sname); return; }
          var bz = ZoneBandAt(e.Location);
          if (bz != null && Listed(bz)) Select(bz);
          return;
        }
        if (Overview) {
          var z = ZoneAt(e.Location);          // clic en una zona del plano → esquema detallado
          if (z != null) Select(z);
          return;
        }
        // The back box is checked before pick and train hits and cancels any pending pick, so
        // leaving the zone never keeps a half-chosen alert destination.
        if (_backBox.Contains(e.Location)) { PickCancel(); Select(General); return; }    // caja → vuelve al plano general
        if (PickClick(e.Location)) return;                 // eligiendo el destino de una alerta
      if (JefeClick(e.Location)) return;                   // una de las 2 señales de papel → otro «ojo» del Jefe
      if (TrainClick(e.Location)) return;                  // un convoy (propio o otro) ⇒ su marcador
        using (var g = _canvas.CreateGraphics()) {
          var ex = SchematicDraw.ExitAt(_cur, _origin, _zoom, e.Location, g);
          if (ex != null && Listed(ex.Station)) Select(ex.Station);   // vinculada ⇒ esa zona
        }
      };
      _canvas.DoubleClick += (s, e) => {             // doble clic sobre la tarjeta ⇒ se queda como estaba
        var mc = _canvas.PointToClient(Cursor.Position);
        // A double click on one of the user's signals or a recent-route card is ignored, so
        // clicking those twice does not also refit the view.
        if ((Board || !Overview) && (MySignalAt(mc) != null || _recentHit.Any(h => h.R.Contains(mc)))) return;
        if (Board) { FitBoard(); return; }        // el mapa combinado entero
        if (Overview) { FitOverview(); return; }  // el plano general entero
        Fit();
      };
      new ToolTip().SetToolTip(_canvas, Tr("rueda: zoom · arrastrar: mover · doble clic: ajustar"));
      _canvas.Resize += (s, e) => {
        // On resize a view is fitted only until it has been fitted once; after that a resize keeps
        // the user's zoom and pan.
        if (Board) { if (!_bFitted) FitBoard(); }
        else if (Overview ? !_ovFitted : !_fitted) { if (Overview) FitOverview(); else Fit(); }
      };

      // Docked controls are laid out in reverse order of adding, so the top bar and left panel
      // claim their space first and the canvas fills what is left.
      Controls.Add(_canvas); Controls.Add(BuildRightColumn()); Controls.Add(left); Controls.Add(top);
      _blink = new System.Windows.Forms.Timer { Interval = 250 };
      // The 250 ms timer repaints only while something blinks and a board or zone view is showing;
      // the overview never blinks.
      _blink.Tick += (s, e) => { if (_blinking && (Board || !Overview)) _canvas.Invalidate(); };   // el parpadeo rojo/negro de señales en parada
      _blink.Start();
      _timer = new System.Windows.Forms.Timer { Interval = 1000 };
      // Every second the status, Jefe bar, headers, layers, notes and trains are refreshed, and
      // the canvas is repainted so schematic signals update at the same rate.
      _timer.Tick += (s, e) => { UpdateStatus(); if (JefeBarStale()) UpdateJefe(); JefeKeepAlive(); RefreshHeaders(); LayersTick(); MineRefresh();
        TrainsTick(); _canvas.Invalidate(); };          // señales del esquema: el mismo 1 s
      Shown += async (s, e) => await Prepare();
      FormClosing += (s, e) => LeaveOnClose();
      // Timers stop before the pilot is disposed so no tick reaches a disposed pilot; errors while
      // disposing are ignored during close.
      FormClosed += (s, e) => { _timer.Stop(); _blink.Stop(); try { _pilot?.Dispose(); } catch { } };
    }

    // Zona de una sola vía (NS a NS) ⇒ va con la letra algo menor.
    bool IsLineZone(string z) { var zn = _zones?.FirstOrDefault(q => q.Name == z); return zn != null && zn.Line; }

    void Select(string item) {                 // selecciona una fila de la lista (General/estación/zona)
      // Any station or zone other than General or a band row is mapped to its group with DepOf
      // before the list is searched.
      if (item != null && item != General && !IsBandItem(item, out _)) item = DepOf(item);   // al grupo de su banda
      int i = _list.Items.IndexOf(item);
      // If the row is missing because its band is collapsed but the item is listable, the band is
      // opened and the list refilled before searching again.
      if (i < 0 && BandOfZone(item) > 0 && _listable.Contains(item)) {   // el grupo de esa banda están recogido
        _openBand = BandOfZone(item);
        Refill();
        i = _list.Items.IndexOf(item);
      }
      if (i >= 0) {                                    // mismo elemento ⇒ se fuerza el refresco del esquema que lleva encima
        // Selecting the row that is already selected raises no change event, so the view is
        // rebuilt directly to force a refresh.
        if (_list.SelectedIndex == i) { if (item == General) ShowOverview(); else ShowZone(item); }
        else _list.SelectedIndex = i;
      }
    }

    async System.Threading.Tasks.Task Prepare() {
      try {
        // Reading the graph, geometry and zones runs off the UI thread; the results are assigned
        // back on the UI thread after the await.
        var (g, geo, zones) = await System.Threading.Tasks.Task.Run(() => {
          var gg = _buildGraph(_routeDir);
          // A null graph gives three nulls, which the check after the try reports as an unreadable
          // route.
          return gg == null ? ((RouteGraph, RoomMapGeo, List<Schematic.Zone>))(null, null, null)
                            : (gg, RoomMapGeo.Build(gg, _routeDir), Schematic.Zones(gg));
        });
        _g = g; _geo = geo; _zones = zones; }                  // las zonas, con sus tramos de vía reales
      catch (Exception ex) { _status.Text = Tr("No se ha podido leer la ruta: ") + ex.Message; return; }
      if (_g == null) { _status.Text = Tr("No se ha podido leer la ruta."); return; }
      _sbe = SchematicCircuits.SignalsByEdge(_g, _geo); _stations = Schematic.Stations(_g);
      BuildDeps();                                             // cada zona de línea, con la estación que la lleva
      // The route bounding box starts from inverted extremes so the first edge point sets it; with
      // no edge points it stays inverted.
      float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
      foreach (var e in _g.Edges) for (int k = 0; k < e.X.Length; k++) {
        minX = Math.Min(minX, e.X[k]); maxX = Math.Max(maxX, e.X[k]);
        minY = Math.Min(minY, e.Y[k]); maxY = Math.Max(maxY, e.Y[k]);
      }
      _routeBox = RectangleF.FromLTRB(minX, minY, maxX, maxY);
      FillList(false, new List<string>());
      if (BandsOn && _schema) BuildRouteSchema();                 // solapado de las vistas de banda
      // Pilot setup errors are swallowed, so the schematic still works without the remote link;
      // the timer and list selection still follow.
      try {
        _pilot = new SwitchPilot(_host, _port, _me, 1);
        _pilot.SwitchSet += (tx, tz, id, pos) => {   // las posiciones reales: cruces y trenes al sitio
          if (_geo != null && _geo.ById.TryGetValue((tx, tz, id), out var sw))
            lock (_swSet) _swSet[sw.Order] = (pos, DateTime.UtcNow);
        };
        _pilot.TabAsked += OnTab;                     // alguien pide el tablón de notas
        _pilot.SpadSeen += OnSpad;                    // un conductor toca el SPAD (O29)
        _pilot.AiRetired += sv => { try { if (!IsDisposed) BeginInvoke(new Action(() => ItinSay(sv == "*" ? Tr("La sala ha retirado los trenes de la IA.") : string.Format(Tr("La sala ha retirado el servicio {0}."), Uri.UnescapeDataString(sv).Replace('_', ' ')), true))); } catch { } };
        PrepareChat();                                // el <Chat> que pide el esquema
        _pilot.EnsureStarted();
        PrepareJefe();                                // el derrotero de máscaras del Consejo
        PrepareItins();                               // las rutas con máscara ya aprendidas
      } catch { }   // el telemando puede no estar; el esquema se ve igual
      _timer.Start();
      IndexSignals();                          // para situar un convoy dentro del esquema (historial .92)
      // Setting index 0 raises SelectedIndexChanged, which opens General through ShowOverview.
      _list.SelectedIndex = 0;                 // empieza en General
      UpdateStatus();
    }

    void ShowOverview() {                      // «General»: los mapas de cada banda, disponibles solapados
      // Leaving a zone clears the current schematic, selection, headers and band, so zone-only hit
      // tests find nothing on the overview.
      _curZone = null; _cur = null; _sel = null; _heads = new List<SchematicHeader>(); _curBand = 0;
      _depParts = null; _depWaiting = false;
      _title.Text = Tr("PUESTO DE MANDO") + "  ·  " + Tr("Plano general");
      UpdateJefe();                           // el puesto de mando (a la izquierda) pasa a «General»
      // The board view is always refit; the plain overview is only fitted the first time and
      // otherwise keeps the user's zoom and pan.
      if (Board) FitBoard(); else if (!_ovFitted) FitOverview(); else _canvas.Invalidate();
    }
  }
}
