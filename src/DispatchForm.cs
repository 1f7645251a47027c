/*
 * Part of the dispatcher window. A background task builds one schematic per zone and records which
 * zone owns each signal, switch or slip node and drawn edge, then hands the maps, the schematics
 * and a route board back to the UI thread. Notices (Tab requests, their answers and red signals
 * ridden past) arrive through BeginInvoke and are kept newest-first in `_notices`, capped at six.
 * Each notice plays a synthesized sound, flashes the taskbar and makes its signal blink for 25 s.
 * `DrawNotices` lays the notices out as fading cards and stores their rectangles, which
 * `NoticeClick` then hit-tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelectOR
{
    /// <summary>Route map, schematics and the dispatching notices of a multiplayer session.</summary>
    public sealed partial class DispatchForm : Form
    {
        // which zone each signal / touch-node / mapped edge belongs to (filled in the background at start)
        Dictionary<int, string> _sigZone = new Dictionary<int, string>(), _nodeZone = new Dictionary<int, string>(), _edgeZone = new Dictionary<int, string>();
        // dispatcher sounds, synthesized once (a call tone and an alarm)
        static byte[] _chime, _alarm;
        int _openBand, _curBand;     // dispatching band (0 = one zone)
        bool _filling;
        bool _routeBuilding;
        Schematic _route;
        Dictionary<int, string> _majorZone = new Dictionary<int, string>();   // routeNode → major (non-siding) zone, beats a shared-node accident
        List<(Trayectos.Trayecto, Trayectos.Via, Trayectos.Item)> _bvias;
        string _bhash;
        bool _bBuilding, _bHooked, _bFailed, _bMismatchSaid;
        Dictionary<string, List<(int, double, double)>> _zoneSpans;
        bool _zoneSpansBusy;
        bool _objBusy;
        Label _layersBtn;
        Panel _chatPanel, _chatBody;
        Label _chatHead, _chatToggle, _chatNote;
        RichTextBox _chatLog;
        ThinScrollBar _chatBar;
        TextBox _chatInput;
        bool _chatCollapsed;
        int _chatUnread;
        RadioPanel _radioPanel;
        RoomRadio _radio;
        /// <summary>
        /// Field values are copied into locals before `Task.Run`, so the background work uses one
        /// consistent graph, geometry and zone list. The continuation runs on the context captured
        /// by `FromCurrentSynchronizationContext`, so this method must be called from the UI
        /// thread.
        /// </summary>
        void IndexSignals()
        {
            var g = _g; var geo = _geo; var zones = _zones;
            // With no graph or no zone list there is nothing to index, and the earlier maps stay
            // as they are.
            if (g == null || zones == null) return;
            System.Threading.Tasks.Task.Run(() =>
            {
                var sig = new Dictionary<int, string>(); var nd = new Dictionary<int, string>(); var ed = new Dictionary<int, string>();
                // Zone names are keyed with ordinal comparison, so names differing only in case or
                // culture rules stay distinct.
                var schems = new Dictionary<string, Schematic>(StringComparer.Ordinal);
                // zones that are not lines first: they keep what they share with a line
                foreach (var z in zones.OrderBy(x => x.Line ? 1 : 0))
                {
                    // A zone whose build throws gets a null entry in `schems` and contributes
                    // nothing to the maps.
                    Schematic sch = null; try { sch = Schematic.Build(g, geo, z); } catch { }
                    schems[z.Name] = sch;
                    // Only signals with an object id of 0 or more are indexed. A null `Sig` makes
                    // the comparison false, so it is skipped too.
                    if (sch != null) foreach (var s in sch.Signals) if (s.Sig?.Obj >= 0 && !sig.ContainsKey(s.Sig.Obj)) sig[s.Sig.Obj] = z.Name;
                    // Switch nodes and slip nodes go into the same node map. Node ids of 0 or
                    // below are not recorded.
                    if (sch != null) foreach (var o in sch.Switches.Select(w => w.Node).Concat(sch.SlipNodes)) if (o > 0 && !nd.ContainsKey(o)) nd[o] = z.Name;
                    if (sch != null) foreach (var e in sch.DrawnEdges) if (!ed.ContainsKey(e)) ed[e] = z.Name;
                }
                RouteBoard board = null;
                // The board is built from the same schematics just made. If it fails, `board` is
                // null and the continuation keeps the current `_board`.
                try { board = MakeBoard(g, geo, zones, schems); } catch { board = null; }
                return (sig, nd, ed, schems, board);
            }).ContinueWith(t =>
            {
                // If the form was closed meanwhile, or the task faulted, nothing is applied.
                if (IsDisposed || t.IsFaulted) return;
                _sigZone = t.Result.sig; _nodeZone = t.Result.nd; _edgeZone = t.Result.ed;
                // Failed builds are stored as null entries too, but only under names not cached
                // yet.
                foreach (var kv in t.Result.schems) if (!_cache.ContainsKey(kv.Key)) _cache[kv.Key] = kv.Value;   // keep what is already cached
                // A fresh board re-shows the open zone so it uses the new layout, or fits the
                // whole board when no zone is open.
                if (t.Result.board != null) { _board = t.Result.board; if (_curZone != null) ShowZone(_curZone); else FitBoard(); }
                UpdateJefe();
                _canvas.Invalidate();
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }
        readonly Func<string, RouteGraph> _buildGraph;
        RouteGraph _g;
        RoomMapGeo _geo;
        List<Schematic.Zone> _zones;                               // sidings and the rest
        Dictionary<int, List<(double x, int node, int edge)>> _sbe;     // xTile → track boundaries
        List<(string Name, double X, double Y, int N)> _stations = new List<(string, double, double, int)>();   // board label anchors
        RectangleF _routeBox;                                      // screen rect of the open route schematic, for clicks
        SchematicHeader _sel;      // selected signal header
        Schematic _cur;            // the zone being shown
        string _curZone;
        SwitchPilot _pilot;

        readonly string _routeDir, _host, _me;
        readonly int _port;

        // ---- layout: zone list and the schematic canvas
        readonly ListBox _list;
        readonly Canvas _canvas;
        string _whyShown;   // why a held route is red now (showWhy)
        readonly Label _status, _title;
        readonly System.Windows.Forms.Timer _timer, _blink;
        bool _blinking;
        PointF _origin; bool _fitted;
        PointF _ovOrigin; bool _ovFitted;   // whole-board layout
        Point _dragFrom;
        PointF _dragOrigin;
        bool _dragging;
        string _hover;
        public Func<string> ClockText;
        RectangleF _backBox;
        RouteBoard _board;
        PointF _bOrigin; bool _bFitted;
        Dictionary<string, string> _depOf;      // part zone → the major zone it travels with
        HashSet<Schematic> _depParts;           // the dependence parts themselves
        // ---- dependence of main zones and their parts
        bool _depWaiting;                       // a part is waiting for its main zone
        bool _alertBusy;
        RectangleF _alertShowAll;
        static byte[] _incSound, _incSoundGrave;
        Label _manualBtn, _viewBtn;
        (RoomMapGeo.Sig orig, List<SchematicCircuits.ItinOption> opts)? _pick;
        string _itinMsg;
        bool _itinMsgOk;
        DateTime _itinMsgUntil;
        SchematicCircuits.ItinOption _pickVariant;
        (int Origin, SchematicCircuits.ItinOption Opt, DateTime Until)? _pending;
        Label _jefeLbl, _jefeBtn, _jefesBtn;
        bool _chiefAllowed, _chiefAdmin, _taking;
        string _ticket;
        public Func<Task<(bool, bool)>> ChiefMe;
        public Func<Task<(string, string)>> IssueTicket;
        public Func<Task<(List<(string, string)>, string)>> ChiefsList;
        public Func<string, bool, Task<(string, string)>> ChiefSet;
        DateTime _retakeAt;
        string _lastMe;
        public Func<bool> MineOnlyGet;
        public Action<bool> MineOnlySet;
        Label _mineBtn;
        bool _mineOnly, _mineLoaded;
        bool _notesBusy;
        PointF? _arrowFrom;
        string _arrowView;
        public Action OpenObjects;
        Label _objBtn;
        public Func<bool> FoldGet;
        public Action<bool> FoldSet;
        bool _btHooked;
        System.Windows.Forms.Timer _smoothTimer;
        public Func<string, Task<Bitmap>> ConsistStrip;
        Panel _rightCol, _trainsBox, _trainsSep;
        Label _trainsHead;
        TrainList _trainList;
        string _followTrain, _locateTrain;
        DateTime _locateUntil;
        List<Tuneles.Tunnel> _tunnels;
        bool _tunnelsAsked;
        Dictionary<int, int> _tunRuns;
        /// <summary>
        /// The tone is built on the first call and cached in a static field. Later calls only wrap
        /// the cached bytes in a new stream.
        /// </summary>
        static void Chime()
        {
            try
            {
                if (_chime == null)
                {
                    var s = new List<short>();
                    // There are two tones at 22050 samples/s: 880 Hz for 3528 samples, then 660 Hz
                    // for 7497 samples, 11025 samples in all (0.5 s). Each tone ramps up linearly
                    // over 200 samples and decays by e^(-5t), with t restarting at 0 for the
                    // second tone. The peak is 9000 of the 32767 that a 16-bit sample allows.
                    foreach (var (hz, secs) in new[] { (880.0, 0.16), (660.0, 0.34) })
                        for (int i = (int)(22050 * secs), j = 0; j < i; j++) { double t = j / 22050.0, env = Math.Min(1, j / 200.0) * Math.Exp(-t * 5); s.Add((short)(Math.Sin(2 * Math.PI * hz * t) * env * 9000)); }
                    // This writes a 44-byte PCM WAV header: RIFF size is 36 plus the data bytes,
                    // the fmt chunk is 16 bytes, with format 1, one channel, 22050 Hz, a byte rate
                    // of 44100 (22050 × 2 bytes), block align 2 and 16 bits. For the chime, data
                    // is 11025 × 2 = 22050 bytes, so RIFF size is 22086.
                    using (var wms = new MemoryStream())
                    using (var bw = new BinaryWriter(wms))
                    {
                        int data = s.Count * 2;
                        bw.Write("RIFF".ToCharArray()); bw.Write(36 + data); bw.Write("WAVE".ToCharArray());
                        bw.Write("fmt ".ToCharArray()); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
                        bw.Write(22050); bw.Write(44100); bw.Write((short)2); bw.Write((short)16);
                        bw.Write("data".ToCharArray()); bw.Write(data);
                        foreach (var v in s) bw.Write(v);
                        _chime = wms.ToArray();
                    }
                }
                // `SoundPlayer.Play` plays on its own thread and returns at once. Any failure to
                // build or play is swallowed, so a sound problem never interrupts the notice.
                new System.Media.SoundPlayer(new MemoryStream(_chime)).Play();
            }
            catch { }
        }
        /// <summary>Un SPAD: tres pitidos cortos y secos, dos veces.</summary>
        static void Alarm()
        {
            try
            {
                if (_alarm == null)
                {
                    // three 1320 Hz beeps with short gaps, a pause, then again
                    var s = new List<short>();
                    // Each beep is (int)(22050 × 0.11) = 2425 samples, with 120-sample linear
                    // ramps at both ends. Each beep is followed by 1323 silent samples (60 ms).
                    // After the third beep, the loop bound of 5512.5 adds 5513 silent samples. One
                    // round is 3 × (2425 + 1323) + 5513 = 16757 samples, and two rounds make 33514
                    // samples, about 1.52 s.
                    for (int rep = 0; rep < 2; rep++)
                    {
                        for (int beep = 0; beep < 3; beep++)
                        {
                            for (int n = (int)(22050 * 0.11), j = 0; j < n; j++) { double t = j / 22050.0, env = Math.Min(1, j / 120.0) * Math.Min(1, (n - j) / 120.0); s.Add((short)(Math.Sin(2 * Math.PI * 1320 * t) * env * 9000)); }
                            for (int j = 0; j < 1323; j++) s.Add(0);
                        }
                        for (int j = 0; j < 5512.5; j++) s.Add(0);
                    }
                    // This is the same WAV header layout as in `Chime`. Here data is 33514 × 2 =
                    // 67028 bytes.
                    using (var wms = new MemoryStream())
                    using (var bw = new BinaryWriter(wms))
                    {
                        int data = s.Count * 2;
                        bw.Write("RIFF".ToCharArray()); bw.Write(36 + data); bw.Write("WAVE".ToCharArray());
                        bw.Write("fmt ".ToCharArray()); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
                        bw.Write(22050); bw.Write(44100); bw.Write((short)2); bw.Write((short)16);
                        bw.Write("data".ToCharArray()); bw.Write(data);
                        foreach (var v in s) bw.Write(v);
                        _alarm = wms.ToArray();
                    }
                }
                new System.Media.SoundPlayer(new MemoryStream(_alarm)).Play();
            }
            catch { }
        }
        /// <summary>
        /// This is the Win32 taskbar-flash call. The `FLASHWINFO` layout must match what user32
        /// expects, because `cbSize` below is measured from it.
        /// </summary>
        [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
        /// <summary>Hace parpadear el botón de la barra de tareas si la ventana no está activa.</summary>
        void FlashTaskbar()
        {
            try
            {
                // When this form is already the active window, nothing flashes.
                if (ActiveForm == this) return;
                // Flags 0x0F combine flashing the caption and taskbar button (3) with flashing
                // until the window comes to the foreground (0x0C). A timeout of 0 uses the default
                // cursor blink rate.
                FLASHWINFO w = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(), hwnd = Handle, dwFlags = 0x0F, uCount = 3, dwTimeout = 0 };
                FlashWindowEx(ref w);
            }
            catch { }
        }

        /// <summary>A notice: a Tab request at a signal, its answer, or — state 3 — a red signal ridden past.</summary>
        void OnTab(string user, int sig, int state, string text)
        {
            // This can be called off the UI thread, so the work is queued onto it. If the handle
            // is destroyed between the `IsDisposed` check and `BeginInvoke`, the exception is
            // swallowed and the notice is dropped.
            try { if (!IsDisposed) BeginInvoke(new Action(() => AddNotice(user, sig, state, text))); } catch { }
        }

        /// <summary>A red signal ridden past: a loud notice for the signal's dispatcher or a superadmin.</summary>
        void OnSpad(string user, int sig, string no) { try { if (IsDisposed) return; BeginInvoke(new Action(() => { if (!(MySig(sig) || (Supa.IsLoggedIn && Supa.IsSuperadmin))) return; AddNotice(user, sig, 3, no == "-" ? "" : no); })); } catch { } }

        /// <summary>
        /// Must run on the UI thread, since it changes lists read by painting and calls
        /// `Invalidate`. The zone is null for a negative signal or one not indexed yet.
        /// </summary>
        void AddNotice(string user, int sig, int state, string text)
        {
            string zone = sig >= 0 && _sigZone != null && _sigZone.TryGetValue(sig, out var z) ? z : null;
            // A claim (state 2) from the same user is not removed when a new claim arrives, so
            // several open claims from one user can coexist.
            if (state != 2) _notices.RemoveAll(q => q.State == 2 && q.User == user);   // any other notice settles that user's pending claims
            _notices.Insert(0, new Notice { User = user, Sig = sig, State = state, Text = text, Zone = zone, At = DateTime.Now });
            // Claims are dropped last. The oldest non-claim goes first, and the oldest claim goes
            // only when all are claims. For example, with six open claims, a new refusal from
            // another user is itself the entry removed.
            while (_notices.Count > 6) { var q = _notices.LastOrDefault(z => z.State != 2) ?? _notices[_notices.Count - 1]; _notices.Remove(q); }
            // The time stored here drives the 25 s blink in `AddFlashes`.
            if (sig >= 0) _flash[sig] = DateTime.Now;
            // Zones other than the one shown are marked unread and the zone list repaints to show
            // it.
            if (zone != null && zone != _curZone) { _unread.Add(zone); _list.Invalidate(); }
            if (state == 3) Alarm(); else Chime();
            FlashTaskbar();
            _timer.Interval = 250;   // fast enough for the red blink, whatever the timer's resting speed
            _canvas.Invalidate();
        }

        /// <summary>The signals that blink now: each for 25 s after its notice.</summary>
        void AddFlashes(SchematicLive live)
        {
            // Expired keys are collected with `ToList` first, because removing from a dictionary
            // while enumerating it throws.
            foreach (var k in _flash.Where(kv => (DateTime.Now - kv.Value).TotalSeconds > 25).Select(kv => kv.Key).ToList()) _flash.Remove(k);
            // Every signal still inside its 25 s window goes into the live overlay's flash set for
            // this paint.
            foreach (var k in _flash.Keys) live.Flash.Add(k);
            if (_flash.Count == 0 && _timer.Interval != 1000) _timer.Interval = 1000;   // quiet: back to the cheap tick
        }

        /// <summary>One notice per line: the signal, who, the state; the claims (blue) hold 5 min or until answered, a SPAD 2 min, the rest run out in a minute.</summary>
        void DrawNotices(Graphics g, Rectangle area)
        {
            // Lifetimes are 300 s for an unanswered claim, 120 s for a ridden red signal and 60 s
            // for everything else, including a claim once answered.
            _notices.RemoveAll(n => (DateTime.Now - n.At).TotalSeconds > (n.State == 2 && n.Answer == null ? 300.0 : n.State == 3 ? 120.0 : 60.0));
            // With no notices, alerts start at the top margin instead of under the cards.
            if (_notices.Count == 0) { DrawAlerts(g, area, area.Top + Theme.Px(12)); return; }
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Cards stack downward from the top-right corner, 340 scaled pixels wide with a
            // 12-pixel margin.
            float w = Theme.Px(340), x = area.Right - w - Theme.Px(12), y = area.Top + Theme.Px(12);
            using (var f2 = Theme.Font(9.0f, FontStyle.Bold))
            using (var f1 = Theme.Font(8.3f))
            using (var sym = new Font("Segoe UI Symbol", 10.0f))
            {
                foreach (var n in _notices)
                {
                    // Answer buttons appear only on unanswered claims at signals this dispatcher
                    // holds.
                    bool claim = n.State == 2 && n.Answer == null && MySig(n.Sig);
                    // A recorded answer replaces the state text.
                    string head = n.Answer ?? (n.State == 1 ? Tr("concedido") : n.State == 2 ? Tr("espera al jefe de circulación") : Tr("no concedido"));
                    string body = n.State == 3
                        ? (n.Zone != null ? n.Zone + " · " : "") + (string.IsNullOrEmpty(n.Text) ? "" : string.Format(Tr("tren {0}"), n.Text) + " · ") + Tr("la señal estaba en parada") + $"  ({n.At:HH:mm:ss})"
                        : (n.Zone != null ? n.Zone + " · " : "") + head + (string.IsNullOrEmpty(n.Text) || n.Answer != null ? "" : ": " + n.Text) + $"  ({n.At:HH:mm:ss})";
                    // Body height is capped at 50 scaled pixels, so a long text is clipped rather
                    // than pushing later cards down.
                    float bodyH = Math.Min(Theme.Px(50), g.MeasureString(body, f1, (int)(w - 34)).Height + 2);
                    // Card height is 30 pixels of title, plus the body, plus 34 pixels for the
                    // button row or 4 pixels of padding.
                    float h = Theme.Px(30) + bodyH + (claim ? Theme.Px(34) : Theme.Px(4));
                    var box = new RectangleF(x, y, w, h);
                    // The rectangles from this paint are what `NoticeClick` tests. Buttons are
                    // reset first so a card that lost its buttons cannot be answered.
                    n.Box = box;
                    n.BtnOk = n.BtnNo = RectangleF.Empty;
                    // ageing away: the last fifteen seconds fade out before the notice leaves the list
                    double age = (DateTime.Now - n.At).TotalSeconds, life = n.State == 2 && n.Answer == null ? 300.0 : n.State == 3 ? 120.0 : 60.0;
                    // Opacity is 240 until the last 15 s, then falls linearly. For example, with a
                    // life of 60 s and an age of 50 s, 240 × 10 / 15 = 160, and it reaches 0 at 60
                    // s.
                    int a = age < life - 15 ? 240 : (int)(240 * Math.Max(0, (life - age) / 15));
                    using (var bg = new SolidBrush(Color.FromArgb(a, 26, 31, 38))) g.FillRectangle(bg, box);
                    // Bar colours are green for granted, blue for a claim, red for a ridden red
                    // signal, and orange for any other state.
                    var bar = n.State == 1 ? Color.FromArgb(a, 102, 187, 106) : n.State == 2 ? Color.FromArgb(a, 79, 195, 247) : n.State == 3 ? Color.FromArgb(a, 239, 68, 68) : Color.FromArgb(a, 255, 167, 38);
                    using (var b = new SolidBrush(bar)) g.FillRectangle(b, box.X, box.Y, 4, box.Height);
                    using (var pen = new Pen(Color.FromArgb(a / 2, 120, 130, 140))) g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                    string title = n.State == 3 ? string.Format(Tr("{0} ha rebasado la señal {1}"), n.User, n.Sig) : string.Format(Tr("{0} pide paso (Tab)"), n.User) + (n.Sig >= 0 ? " · " + string.Format(Tr("señal {0}"), n.Sig) : "");
                    // For the first 20 s the overlay is on in alternate half seconds ((int)(age ×
                    // 2) even). It only changes when the 250 ms timer repaints.
                    if (n.State == 3 && age < 20 && (int)(age * 2) % 2 == 0) using (var red = new SolidBrush(Color.FromArgb(a / 3, 239, 68, 68))) g.FillRectangle(red, box);   // a red blink over the notice
                    using (var b = new SolidBrush(n.State == 3 ? Color.FromArgb(a, 239, 68, 68) : Color.FromArgb(a, 255, 213, 79))) g.DrawString(n.State == 3 ? "⚠" : "🔔", sym, b, box.X + 8, box.Y + 5);
                    using (var b = new SolidBrush(Color.FromArgb(a, Theme.Text))) g.DrawString(title, f2, b, new RectangleF(box.X + 30, box.Y + 6, box.Width - 34, 18));
                    using (var b = new SolidBrush(Color.FromArgb(a, bar))) g.DrawString(body, f1, b, new RectangleF(box.X + 30, box.Y + 26, box.Width - 34, bodyH));
                    if (claim)
                    {
                        // The two buttons sit side by side under the body, 110 × 24 scaled pixels
                        // with an 8-pixel gap.
                        float bw = Theme.Px(110), bh = Theme.Px(24), by = box.Y + 26 + bodyH + Theme.Px(4);
                        n.BtnOk = new RectangleF(box.X + 30, by, bw, bh);
                        n.BtnNo = new RectangleF(box.X + 30 + bw + Theme.Px(8), by, bw, bh);
                        using (var b = new SolidBrush(Color.FromArgb(a, 46, 125, 50))) g.FillRectangle(b, n.BtnOk);
                        using (var b = new SolidBrush(Color.FromArgb(a, 120, 40, 40))) g.FillRectangle(b, n.BtnNo);
                        var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        using (var b = new SolidBrush(Color.FromArgb(a, 255, 255, 255)))
                        {
                            g.DrawString(Tr("Dar paso"), f2, b, n.BtnOk, sf);
                            g.DrawString(Tr("No"), f2, b, n.BtnNo, sf);
                        }
                    }
                    // The next card starts 6 pixels below this one.
                    y += h + Theme.Px(6);
                }
                // Alerts are drawn under the last card.
                DrawAlerts(g, area, y);
            }
        }

        /// <summary>Click on a notice: the signal's dispatcher answers a claim; otherwise it jumps to where it happened and the notice goes.</summary>
        bool NoticeClick(Point p)
        {
            // Alerts are tested first, so an alert drawn over a card takes the click.
            if (AlertClick(p)) return true;   // an alert first
            // Cards never overlap because each starts below the previous one, so at most one
            // matches.
            var n = _notices.FirstOrDefault(q => q.Box.Contains(p));
            if (n == null) return false;
            // Answering keeps the card. Setting `Answer` and resetting `At` switches its lifetime
            // from 300 s to 60 s counted from now, and hides the buttons on the next paint.
            if (MySig(n.Sig) && n.State == 2 && n.Answer == null)
                if (n.BtnOk.Contains(p) || n.BtnNo.Contains(p))
                {
                    bool ok = n.BtnOk.Contains(p);
                    _pilot.TabAnswer(n.User, n.Sig, ok);
                    n.Answer = ok ? Tr("das paso…") : Tr("no das paso");
                    n.At = DateTime.Now;
                    _canvas.Invalidate();
                    return true;
                }
            // on the board: center on the signal
            if (Board && n.Sig >= 0 && _board.Signals.FirstOrDefault(q => q.S.Obj == n.Sig) is var sl && sl != null)
            {
                if (n.Zone != null) Select(n.Zone);
                // This centres a 240 × 160 box around the signal at a zoom of 1.6.
                CenterOn(new RectangleF(sl.At.X - 120, sl.At.Y - 80, 240, 160), 1.6f);
                // Restarting the flash and the 250 ms tick makes the signal blink where the view
                // lands.
                _flash[n.Sig] = DateTime.Now; _timer.Interval = 250;
            }
            else if (n.Zone != null)
            {
                Select(n.Zone);
                var ss = _cur?.Signals.FirstOrDefault(q => q.Sig?.Obj == n.Sig);
                if (ss != null)
                {
                    // Zoom is raised to at least 1.6 but never lowered. For example, on an 800 ×
                    // 600 canvas with the signal at (100, 50) and zoom 2, the origin becomes (400
                    // − 200, 300 − 100) = (200, 200).
                    _zoom = Math.Max(_zoom, 1.6f);
                    _origin = new PointF(_canvas.Width / 2f - ss.At.X * _zoom, _canvas.Height / 2f - ss.At.Y * _zoom);   // centers it
                    _flash[n.Sig] = DateTime.Now; _timer.Interval = 250;
                }
            }
            // Any click on a card outside its answer buttons removes the card, even when there was
            // nowhere to jump.
            _notices.Remove(n);
            _canvas.Invalidate();
            return true;
        }

        /// <summary>Dispatching bands exist only on the route that defines them.</summary>
        bool BandsOn => _zones != null
            && string.Equals(Path.GetFileName((_routeDir ?? "").TrimEnd('\\', '/')), "CGL_V22N_RE", StringComparison.OrdinalIgnoreCase)
            && _zones.Any(z => Bandas.Of.ContainsKey(z.Name));

        /// <summary>
        /// Returns 0 for a null zone, when bands are off, or for a zone without a band, so band 0
        /// also gathers every zone when bands are off.
        /// </summary>
        int BandOfZone(string z) => z != null && BandsOn && Bandas.Of.TryGetValue(z, out var b) ? b : 0;

        /// <summary>
        /// Matches a list entry's text against the labels of bands 1 through `Bandas.Count`. It
        /// returns false with `b` set to 0 when none match.
        /// </summary>
        static bool IsBandItem(string s, out int b)
        {
            for (b = 1; b <= Bandas.Count; b++) if (s == Bandas.Label(b)) return true;
            b = 0;
            return false;
        }

        /// <summary>
        /// An empty list is returned before the zones are loaded.
        /// </summary>
        List<string> BandZones(int b) => _zones != null ? _zones.Where(z => BandOfZone(z.Name) == b).Select(z => z.Name).ToList() : new List<string>();

        /// <summary>
        /// A zone counts as listed if it is shown in the list box or recorded in `_listable`.
        /// </summary>
        bool Listed(string z) => z != null && (_list.Items.Contains(z) || _listable.Contains(z));
    }
}
