// Stand-in for the simulator's multiplayer room server (the "sala" SwitchPilot talks to), not the real one.
// TCP on 127.0.0.1 only, SwitchPilot's SELECTOR protocol: UTF-16LE frames " n: body" both ways.
// It keeps the room's state for one route and broadcasts every change to every client: chiefs (JEFES),
// itineraries (ITINS + ITIN replies), switch states (STATES: one byte per junction of the route's .tdb,
// in .tdb order), signal states (SIGS: aspect and draw state per signal head), block directions of the
// route's trayectos (BLOQUEO), chat (CHAT, with the last lines on joining), drivers' Tab requests (TAB)
// and the radio relay (RADIO). The route data is read with the program's own readers (RouteGraph,
// RoomMapGeo, Schematic, Trayectos), as the real server reads the same files.
// Trains (TRAINS, TRAINNOS): a driver's train while that driver's simulator is in the room (it sends
// " n: MOVE <user> <train> <world x> <world z> <cars> <length>" frames; speed and direction come from
// two reports, the track section from the route); when that simulator leaves, its train stays as loose
// wagons "SUELTO-<user>-<n>"; with a backend (RoomServer.Timetable), one standing AI train
// "IA-<locomotive>-<service id>" per active service of the room timetable, at its origin.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SelectOR.Room
{
    public sealed class RoomServer : IDisposable
    {
        sealed class Client
        {
            public TcpClient Tcp; public NetworkStream Ns; public string Name = "?";
            public bool Hello, Jefe, Listen, Asked; public string Talk, Sim; public HashSet<string> Channels; // null: every channel; Sim: the user whose train it drives
            public readonly HashSet<string> Muted = new HashSet<string>(); public readonly Queue<DateTime> Says = new Queue<DateTime>();
        }
        sealed class Zone { public string Z, N; public int[] S, W; public bool M; }
        sealed class Itin { public int O, D; public string N, St; public int[][] W; }
        sealed class Train { public string Uid, Service; public Client Sim; public double Wx, Wz, Kmh, Off, Len; public int Edge = -1, Cars; public bool Fwd = true, Player; public DateTime At = DateTime.UtcNow; }

        readonly TcpListener _tcp;
        readonly object _l = new object();
        readonly List<Client> _clients = new List<Client>();
        readonly List<Zone> _zones = new List<Zone>();
        readonly List<Itin> _itins = new List<Itin>();
        readonly List<string> _chat = new List<string>();
        readonly HashSet<string> _gmuted = new HashSet<string>();
        readonly Dictionary<int, int> _order = new Dictionary<int, int>();   // nodo de aguja → su byte en STATES
        readonly byte[] _sw, _sig;                                         // STATES y SIGS (2 bytes por cabeza)
        readonly RoomMapGeo _geo;
        readonly List<(string[] Zones, int Via)> _vias = new List<(string[], int)>();
        readonly string[] _blocks;                                          // por vía: sentido A/B/0, ocupada 0/1, j = el jefe
        readonly string _bhash;
        readonly RouteGraph _g;
        readonly string _route;
        readonly Dictionary<string, Train> _trains = new Dictionary<string, Train>();
        readonly Dictionary<string, string> _nos = new Dictionary<string, string>();     // uid → "no type dest [con] [stops]" as TRAINNO said
        readonly Dictionary<int, string> _held = new Dictionary<int, string>();          // switch order → the driver it is granted to
        readonly HashSet<string> _helpers = new HashSet<string>(), _retired = new HashSet<string>();
        int _loose;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public int Port => ((IPEndPoint)_tcp.LocalEndpoint).Port;

        /// <summary>The room for the route in routeDir on 127.0.0.1:port (0 = a free port).</summary>
        public RoomServer(int port, string routeDir)
        {
            var g = _g = RouteGraph.Load(routeDir);
            _route = RouteIds.IdOf(routeDir);
            for (int i = 0; i < g.JunctionOrder.Length; i++) _order[g.JunctionOrder[i]] = i;
            _sw = new byte[g.JunctionOrder.Length];
            _geo = RoomMapGeo.Build(g, routeDir);
            _sig = new byte[2 * _geo.Heads.Count];
            for (int h = 0; h < _geo.Heads.Count; h++) SetAspect(h, 2);
            var trs = Trayectos.Build(g, Schematic.Zones(g));
            foreach (var t in trs) foreach (var v in t.Vias) _vias.Add((t.Zones.ToArray(), _vias.Count));
            _blocks = _vias.Select(v => "00-").ToArray();
            _bhash = Trayectos.Hash(trs);
            _tcp = new TcpListener(IPAddress.Loopback, port);
        }

        public RoomServer Start()
        {
            _tcp.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient t;
                    try { t = await _tcp.AcceptTcpClientAsync(); } catch { return; }
                    var c = new Client { Tcp = t, Ns = t.GetStream() };
                    lock (_l) _clients.Add(c);
                    _ = Task.Run(() => Read(c));
                }
            });
            return this;
        }

        public void Dispose() { try { _tcp.Stop(); } catch { } lock (_l) foreach (var c in _clients.ToList()) c.Tcp.Close(); }

        async Task Read(Client c)
        {
            var dec = Encoding.Unicode.GetDecoder();
            var buf = new byte[8192]; var chars = new char[8192]; var sb = new StringBuilder();
            try
            {
                int n;
                while ((n = await c.Ns.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    sb.Append(chars, 0, dec.GetChars(buf, 0, n, chars, 0));
                    while (true)
                    {
                        string s = sb.ToString();
                        int colon = s.IndexOf(':');
                        if (colon < 0 || !int.TryParse(s.Substring(0, colon).Trim(), out int len)) { if (colon >= 0) sb.Remove(0, colon + 1); break; }
                        if (colon + 2 + len > s.Length) break;
                        string body = s.Substring(colon + 2, len);
                        sb.Remove(0, colon + 2 + len);
                        if (body.StartsWith("SELECTOR ", StringComparison.Ordinal)) lock (_l) On(c, body.Substring(9));
                        else if (body.StartsWith("MOVE ", StringComparison.Ordinal)) lock (_l) Move(c, body.Split(' '));
                    }
                }
            }
            catch { }
            lock (_l) Gone(c);
        }

        void Gone(Client c)
        {
            if (!_clients.Remove(c)) return;
            try { c.Tcp.Close(); } catch { }
            if (c.Talk != null) Relay(c, c.Talk, "RADIO END " + c.Name);
            if (c.Hello) { Chat('o', c.Name, ""); if (c.Listen) Who(); }
            if (c.Sim != null && _trains.TryGetValue(c.Sim, out var t) && t.Sim == c)
            {
                // the simulator has gone: its train stays where it was, as loose wagons
                _trains.Remove(t.Uid);
                t.Uid = $"SUELTO-{t.Uid}-{++_loose}"; t.Player = false; t.Sim = null; t.Kmh = 0;
                _trains[t.Uid] = t;
                All("TRAINS " + Trains());
            }
            if (c.Hello && ByName(c.Name) == null)
            {
                foreach (int o in _held.Where(kv => kv.Value == c.Name).Select(kv => kv.Key).ToList()) _held.Remove(o);
                if (_nos.Remove(c.Name)) All("TRAINNOS " + Nos());
            }
        }

        static void Send(Client c, string body)
        {
            string m = "SELECTOR " + body;
            var data = Encoding.Unicode.GetBytes(" " + m.Length + ": " + m);
            try { lock (c) c.Ns.Write(data, 0, data.Length); } catch { }
        }
        void All(string body) { foreach (var c in _clients.Where(x => x.Hello)) Send(c, body); }
        static string Esc(string s) => Uri.EscapeDataString(s);
        static string Un(string s) => Uri.UnescapeDataString(s);
        static int[] Ints(string csv) => csv == "-" ? new int[0] : csv.Split(',').Select(int.Parse).ToArray();
        Client ByName(string n) => _clients.FirstOrDefault(x => x.Hello && x.Name == n);
        string HolderOfNode(int n) => _zones.FirstOrDefault(z => z.W.Contains(n))?.N;
        string HolderOfSig(int s) => _zones.FirstOrDefault(z => z.S.Contains(s))?.N;

        /// <summary>Base64 of the int32 LE length and the gzip of the bytes, as STATES and SIGS go.</summary>
        public static string Pack(byte[] raw)
        {
            var m = new MemoryStream();
            m.Write(BitConverter.GetBytes(raw.Length), 0, 4);
            using (var gz = new System.IO.Compression.GZipStream(m, System.IO.Compression.CompressionMode.Compress, true)) gz.Write(raw, 0, raw.Length);
            return Convert.ToBase64String(m.ToArray());
        }
        string Jefes() => JsonSerializer.Serialize(_zones.Select(z => new { z = z.Z, n = z.N, s = z.S, w = z.W, m = z.M }));
        string Itins() => JsonSerializer.Serialize(_itins.Select(i => new Dictionary<string, object>
        {
            ["o"] = i.O, ["d"] = i.D, ["n"] = i.N, ["r"] = "jefe", ["st"] = i.St, ["t"] = 0, ["w"] = i.W,
            ["q"] = i.St == "queue" ? _itins.Where(x => x.St == "queue").ToList().IndexOf(i) + 1 : 0,
            ["y"] = i.St == "queue" ? "una aguja está en otro itinerario · a switch is in another route" : null,
        }));
        string Blocks() => _vias.Count == 0 ? "BLOQUEO -" : $"BLOQUEO {_vias.Count} {_bhash}|" + string.Join(",", _blocks);
        /// <summary>Each train: uid, tile, place in the tile, km/h, player, and on the track its section (.tdb vector node), cars,
        /// the direction its body lies from the reported head (1: toward the section's end) and its length.</summary>
        string Trains() => string.Join(";", _trains.Values.Select(t =>
        {
            int tx = (int)Math.Round(t.Wx / 2048), tz = (int)Math.Round(t.Wz / 2048);
            string s = string.Format(Inv, "{0} {1} {2} {3:0.##} {4:0.##} {5:0.#} {6}", t.Uid, tx, tz, t.Wx - tx * 2048.0, t.Wz - tz * 2048.0, t.Kmh, t.Player ? 1 : 0);
            return t.Edge < 0 ? s : s + string.Format(Inv, " {0} {1} {2} {3:0.#}", _g.Edges[t.Edge].Vec, t.Cars, t.Fwd ? 0 : 1, t.Len);
        }));
        string Nos() => string.Join(";", _nos.Select(kv => kv.Key + " " + kv.Value));
        string Roles() => "ROLES - " + (_helpers.Count == 0 ? "-" : string.Join(",", _helpers));

        /// <summary>A simulator's report: its driver's train at world (x, z).</summary>
        void Move(Client c, string[] a)
        {
            if (a.Length < 7 || !double.TryParse(a[3], NumberStyles.Float, Inv, out double wx) || !double.TryParse(a[4], NumberStyles.Float, Inv, out double wz)) return;
            if (c.Sim == null)
            {
                if (_trains.TryGetValue(a[1], out var other) && other.Sim != null) return;   // that user already drives here
                c.Sim = a[1];
                Console.WriteLine($"{c.Sim} conduce {a[2]}");
            }
            if (!_trains.TryGetValue(c.Sim, out var t)) _trains[c.Sim] = t = new Train { Uid = c.Sim, Sim = c, Player = true, Wx = wx, Wz = wz };
            int.TryParse(a[5], out t.Cars);
            double.TryParse(a[6], NumberStyles.Float, Inv, out t.Len);
            var now = DateTime.UtcNow;
            double dt = (now - t.At).TotalSeconds, d = Math.Sqrt((wx - t.Wx) * (wx - t.Wx) + (wz - t.Wz) * (wz - t.Wz));
            t.Kmh = dt > 0.05 ? d / dt * 3.6 : t.Kmh;
            t.At = now;
            Place(t, wx, wz);
            All("TRAINS " + Trains());
        }

        /// <summary>The train's track section and offset; its direction from the last move along the track.</summary>
        void Place(Train t, double wx, double wz)
        {
            t.Wx = wx; t.Wz = wz;
            if (!OrGeo.TryLatLon(wx, wz, out double lat, out double lon) || !_g.Nearest(lat, lon, 60, out int e, out double off, out _)) { t.Edge = -1; return; }
            if (t.Edge == e && Math.Abs(off - t.Off) > 0.01) t.Fwd = off > t.Off;
            else if (t.Edge >= 0 && t.Edge != e)
            {
                int n = t.Fwd ? _g.Edges[t.Edge].B : _g.Edges[t.Edge].A;
                if (_g.Edges[e].A == n || _g.Edges[e].B == n) t.Fwd = _g.Edges[e].A == n;
            }
            t.Edge = e; t.Off = off;
        }

        int SwitchPos(int node) => _order.TryGetValue(node, out int o) ? _sw[o] : 0;

        /// <summary>The first signal facing the train on its track ahead (switches as they lie), or -1.</summary>
        int SignalAhead(Train t)
        {
            if (t.Edge < 0) return -1;
            var (px, py) = _g.PointAt(t.Edge, t.Off);
            var (lat, lon) = _g.Unproj(px, py);
            foreach (var (e, a, b) in _g.PathPieces(_g.Edges[t.Edge].Vec, lat, lon, t.Fwd ? 1 : 0, t.Cars, 0, 5000, SwitchPos) ?? Enumerable.Empty<(int, double, double)>())
            {
                var s = _geo.Signals.Where(q => q.Edge == e && !double.IsNaN(q.Hdg) && (b > a ? q.Off > a + 0.5 && q.Off <= b : q.Off < a - 0.5 && q.Off >= b))
                    .Where(q =>
                    {
                        var (ax, ay) = _g.PointAt(e, Math.Max(0, q.Off - 3));
                        var (bx, by) = _g.PointAt(e, Math.Min(_g.Edges[e].Len, q.Off + 3));
                        return Math.Cos(q.Hdg - Math.Atan2(by - ay, bx - ax)) > 0 == b > a;   // it faces the way the train goes
                    })
                    .OrderBy(q => Math.Abs(q.Off - a)).FirstOrDefault();
                if (s != null) return s.Obj;
            }
            return -1;
        }

        /// <summary>WANT/FIX/CANCEL/PASSED of a driver: a switch ahead is granted to the first driver who wants it and thrown
        /// where it is wanted; one in a chief's area or in a set route is granted only as it lies.</summary>
        void Want(Client c, string[] a)
        {
            if (a.Length < 4 || !int.TryParse(a[1], out int tx) || !int.TryParse(a[2], out int tz) || !int.TryParse(a[3], out int id)
                || !_geo.ById.TryGetValue((tx, tz, id), out var sw) || !_order.TryGetValue(sw.Node, out int o)) return;
            string key = $"{tx} {tz} {id}";
            _held.TryGetValue(o, out var who);
            if (a[0] == "CANCEL" || a[0] == "PASSED") { if (who == c.Name) _held.Remove(o); return; }
            if (!_trains.TryGetValue(c.Name, out var t) || !t.Player) { Send(c, "REFUSED " + key); return; }
            int pos = a[0] == "WANT" && a.Length > 4 && int.TryParse(a[4], out int p) ? p : _sw[o];
            string chief = HolderOfNode(sw.Node) ?? _itins.FirstOrDefault(i => i.St == "set" && i.W.Any(w => w[0] == sw.Node))?.N;
            if (who != null && who != c.Name) { Send(c, $"WAIT {key} {who} 1"); return; }
            if (chief != null && _sw[o] != pos) { Send(c, $"WAIT {key} {chief} 1"); return; }
            if (chief == null) _held[o] = c.Name;
            if (_sw[o] != pos) { _sw[o] = (byte)pos; All("STATES " + Pack(_sw)); }
            Send(c, $"GRANTED {key} {pos}");
        }

        /// <summary>Aspect (0 stop, 2 clear, 4 call-on) and draw state of head h: its type's first state at stop, its last otherwise.</summary>
        void SetAspect(int h, byte aspect)
        {
            _sig[2 * h] = aspect;
            int states = _geo.Heads[h].Look?.States.Length ?? 1;
            _sig[2 * h + 1] = (byte)(aspect == 0 ? 0 : Math.Max(0, states - 1));
        }

        void Chat(char kind, string from, string text)
        {
            string line = $"CHAT {DateTimeOffset.UtcNow.ToUnixTimeSeconds()} {kind} {from}\t{text}";
            _chat.Add(line);
            if (_chat.Count > 50) _chat.RemoveAt(0);
            All(line);
        }

        void On(Client c, string body)
        {
            var a = body.Split(' ');
            if (a[0] == "HELLO" && a.Length > 1)
            {
                c.Name = a[1];
                if (c.Hello) return;                     // el mismo HELLO otra vez: cambia la prioridad
                c.Hello = true;
                Send(c, "READY 7");
                foreach (var s in new[] { "JEFES " + Jefes(), "ITINS " + Itins(), "WHY []", Blocks(), "STATES " + Pack(_sw), "SIGS " + Pack(_sig), "TRAINS " + Trains(), "TRAINNOS " + Nos(), Roles() }) Send(c, s);
                if (_helpers.Contains(c.Name)) Send(c, "HELPER 1");
                foreach (var s in _chat) Send(c, s);
                Chat('i', c.Name, "");
                return;
            }
            if (!c.Hello) return;
            switch (a[0])
            {
                case "SAY":
                    while (c.Says.Count > 0 && (DateTime.UtcNow - c.Says.Peek()).TotalSeconds > 10) c.Says.Dequeue();
                    if (c.Says.Count >= 5) { Send(c, "CHATERR slow"); return; }
                    c.Says.Enqueue(DateTime.UtcNow);
                    Chat('m', c.Name, body.Substring(4));
                    return;
                case "JEFE": if (a.Length > 1) Jefe(c, a); return;
                case "ASKCLEAR":
                    // the driver asks to pass the signal ahead of its train: the chiefs see it with that signal
                    int ahead = _trains.TryGetValue(c.Name, out var mine) && mine.Player ? SignalAhead(mine) : -2;
                    if (ahead < 0) { Send(c, $"TAB {c.Name} -1 0 " + (ahead == -2 ? "No llevas tren en la sala · You have no train in the room" : "No hay señal por delante · No signal ahead")); return; }
                    c.Asked = true;
                    All($"TAB {c.Name} {ahead} 2");
                    return;
                case "RELEASE": c.Asked = false; return;
                case "THROWNODE":
                    if (a.Length < 3 || !int.TryParse(a[1], out int node) || !_order.TryGetValue(node, out int o) || !byte.TryParse(a[2], out byte pos)) return;
                    string holder = HolderOfNode(node);
                    if (holder != null && holder != JefeName(c) && !_helpers.Contains(c.Name)) { Send(c, "MAPERR jefe " + holder); return; }
                    if (holder == null && !(_trains.TryGetValue(c.Name, out var drives) && drives.Player)) { Send(c, "MAPERR notmine"); return; }
                    if (_itins.Any(i => i.St == "set" && i.W.Any(w => w[0] == node)) || _held.TryGetValue(o, out var hw) && hw != c.Name) { Send(c, "MAPERR busy"); return; }
                    _sw[o] = pos;
                    All("STATES " + Pack(_sw));
                    return;
                case "SIGNAL":
                    if (a.Length < 3 || !int.TryParse(a[1], out int obj) || !int.TryParse(a[2], out int code)) return;
                    string hs = HolderOfSig(obj);
                    if (hs != null && hs != JefeName(c)) { Send(c, "MAPERR jefe " + hs); return; }
                    if (code != 0 && code != 1 && code != 4) { Send(c, "MAPERR noforce"); return; }
                    var heads = _geo.Signals.Where(s => s.Obj == obj).SelectMany(s => s.Heads).ToList();
                    if (heads.Count == 0) return;
                    foreach (int h in heads) SetAspect(h, (byte)(code == 1 ? 0 : code == 4 ? 4 : 2));
                    All("SIGS " + Pack(_sig));
                    return;
                case "BLOQUEO":
                    if (a.Length < 3 || !int.TryParse(a[1], out int via)) return;
                    if (via < 0 || via >= _vias.Count) { Send(c, "BLOQUEOMSG NO Ese trayecto no existe · No such block line"); return; }
                    if (JefeName(c) == null || !_vias[via].Zones.Any(z => _zones.Any(q => q.Z == z && q.N == c.Name)))
                    { Send(c, "BLOQUEOMSG NO Ese trayecto no es de tus dependencias · That line is not in your areas"); return; }
                    if (_blocks[via][1] == '1') { Send(c, "BLOQUEOMSG NO La vía está ocupada · The track is occupied"); return; }
                    char d = a[2] == "A" ? 'A' : a[2] == "B" ? 'B' : '0';
                    _blocks[via] = d + "0" + (d == '0' ? "-" : "j");
                    Send(c, "BLOQUEOMSG OK Sentido de bloqueo cambiado · Block direction changed");
                    All(Blocks());
                    return;
                case "ITIN": if (a.Length > 2 && int.TryParse(a[2], out int org)) Route(c, a, org); return;
                case "RADIO": if (a.Length > 1) Radio(c, a); return;
                case "TRAINNO": if (a.Length > 3) { _nos[c.Name] = string.Join(" ", a.Skip(1)); All("TRAINNOS " + Nos()); } return;
                case "WANT": case "CANCEL": case "PASSED": case "FIX": Want(c, a); return;
                case "SETHELPER":
                    if (a.Length < 3 || !c.Jefe) { Send(c, "MAPERR nojefe"); return; }
                    if (a[2] == "1") _helpers.Add(a[1]); else _helpers.Remove(a[1]);
                    foreach (var h in _clients.Where(x => x.Hello && x.Name == a[1])) Send(h, "HELPER " + a[2]);
                    All(Roles());
                    return;
                case "WHO": return;   // presence: a driver's ping
            }
        }

        string JefeName(Client c) => c.Jefe ? c.Name : null;

        /// <summary>The route's id, as the room timetable names it.</summary>
        public string RouteId => _route;

        /// <summary>The room timetable (the backend's room_ai_services_list): one AI train per active service not retired,
        /// standing at the first platform or siding of its origin.</summary>
        public void Timetable(string json)
        {
            lock (_l)
            {
                var keep = new HashSet<string>();
                using (var doc = JsonDocument.Parse(json))
                    foreach (var s in doc.RootElement.EnumerateArray())
                    {
                        string S(string k) => s.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : "";
                        string name = S("name"), loco = S("consist");
                        if (s.TryGetProperty("active", out var ac) && ac.ValueKind == JsonValueKind.False || _retired.Contains(name)) continue;
                        try { using var spec = JsonDocument.Parse(S("spec")); loco = spec.RootElement.GetProperty("units").EnumerateArray().First(u => u.GetProperty("type").GetString() == "engine").GetProperty("file").GetString(); }
                        catch { }
                        string uid = $"IA-{loco.Replace(' ', '_')}-{s.GetProperty("id")}";
                        var at = HorarioSalaForm.PlaceSpots(_g, S("origin"));
                        if (at.Count == 0) continue;
                        keep.Add(uid);
                        if (_trains.ContainsKey(uid)) continue;
                        var (x, y) = _g.PointAt(at[0].Edge, at[0].Pos);
                        var (lat, lon) = _g.Unproj(x, y);
                        if (!OrGeo.TryWorld(null, lat, lon, out double wx, out double wz)) continue;
                        var t = new Train { Uid = uid, Service = name };
                        Place(t, wx, wz);
                        _trains[uid] = t;
                        _nos[uid] = $"{(name.Length > 0 ? name.Replace(' ', '_') : uid)} {(S("kind").Length > 0 ? S("kind") : "-")} {Esc(S("destination").Length > 0 ? S("destination") : "-")}";
                    }
                foreach (var uid in _trains.Keys.Where(k => RoomAi.Is(k) && !keep.Contains(k)).ToList()) { _trains.Remove(uid); _nos.Remove(uid); }
                All("TRAINS " + Trains());
                All("TRAINNOS " + Nos());
            }
        }

        void Jefe(Client c, string[] a)
        {
            void Zones() => All("JEFES " + Jefes());
            if (a[1] == "TAKE")
            {
                if (a.Length < 3 || a[2].Length != 64 || !a[2].All(Uri.IsHexDigit)) { Send(c, "JEFEERR ticket"); return; }
                c.Jefe = true;
                Send(c, "JEFEOK " + c.Name);
                return;
            }
            if (a[1] == "KICK" || a[1] == "LOOSE")
            {
                string who = a[1] == "LOOSE" ? "#" + (a.Length > 2 ? a[2] : "") : a.Length > 2 ? Un(a[2]) : "", reason = a.Length > 3 ? Un(a[3]) : "";
                var t = a[1] == "KICK" ? ByName(who) : null;
                var train = a[1] == "KICK" ? (_trains.TryGetValue(who, out var pt) && pt.Player ? pt : null)
                    : _trains.Values.FirstOrDefault(x => RoomLoose.Is(x.Uid) && x.Uid.EndsWith("-" + who.Substring(1), StringComparison.Ordinal));
                string err = !c.Jefe ? "notjefe" : a[1] == "LOOSE" ? (train == null ? "notin" : null) : reason.Trim().Length < 3 || reason.Length > 300 ? "reason"
                    : who == c.Name ? "self" : t == null && train == null ? "notin" : t?.Jefe == true ? "jefe" : null;
                Send(c, (err == null ? "KICKOK " : "KICKERR ") + Esc(who) + (err == null ? "" : " " + err));
                if (err != null) return;
                // out of the room: the train (and the simulator that drives it), and the driver's program, told why
                if (train != null) { _trains.Remove(train.Uid); if (train.Sim != null) Gone(train.Sim); All("TRAINS " + Trains()); }
                foreach (var k in _clients.Where(x => x.Hello && x.Name == who && a[1] == "KICK").ToList()) { Send(k, "BLOCKED " + Esc(reason)); Gone(k); }
                return;
            }
            if (!c.Jefe) { Send(c, "JEFEERR ticket"); return; }
            switch (a[1])
            {
                case "ADD":
                    if (a.Length < 6) return;
                    string z = Un(a[2]);
                    var held = _zones.FirstOrDefault(q => q.Z == z);
                    if (held != null && held.N != c.Name && !(a.Length > 6 && a[6] == "force")) { Send(c, $"JEFEERR busy {Esc(z)} {held.N}"); return; }
                    _zones.Remove(held);
                    _zones.Add(new Zone { Z = z, N = c.Name, S = Ints(a[3]), W = Ints(a[4]), M = held?.N == c.Name && held.M });
                    Zones();
                    return;
                case "DEL": if (a.Length > 2 && _zones.RemoveAll(q => q.Z == Un(a[2]) && q.N == c.Name) > 0) Zones(); return;
                case "LEAVE": c.Jefe = false; _zones.RemoveAll(q => q.N == c.Name); Zones(); return;
                case "MANUAL":
                    var mz = a.Length > 3 ? _zones.FirstOrDefault(q => q.Z == Un(a[2]) && q.N == c.Name) : null;
                    if (mz != null) { mz.M = a[3] == "1"; Zones(); }
                    return;
                case "DROP": if (a.Length > 3 && _zones.RemoveAll(q => q.N == a[3]) > 0) Zones(); return;
                case "TABOK": case "TABNO":
                    if (a.Length < 4) return;
                    var u = ByName(a[2]);
                    if (u == null || !u.Asked) { Send(c, "MAPERR notin"); return; }
                    u.Asked = false;
                    All($"TAB {u.Name} {a[3]} {(a[1] == "TABOK" ? 1 : 0)} {c.Name}");
                    return;
                case "AIRETIRE":
                    if (a.Length < 4) return;
                    string svc = Un(a[3]);
                    foreach (var x in _trains.Values.Where(x => RoomAi.Is(x.Uid) && (svc == "*" || x.Service == svc || x.Service.Replace(' ', '_') == svc)).ToList())
                    { _trains.Remove(x.Uid); _nos.Remove(x.Uid); _retired.Add(x.Service); }
                    All("TRAINS " + Trains()); All("TRAINNOS " + Nos());
                    All("AIRETIRED " + a[3]);
                    return;
            }
        }

        /// <summary>ITIN SET/DEL/FIRST: a route whose switches another set route holds waits in the queue.</summary>
        void Route(Client c, string[] a, int o)
        {
            void Reply(bool ok, string text) => Send(c, $"ITIN {c.Name} {(ok ? 1 : 0)} {o} {text}");
            if (!c.Jefe) { Reply(false, "Necesitas el mando de la dependencia · You need to hold the area"); return; }
            string hs = HolderOfSig(o);
            if (hs != c.Name) { Reply(false, hs == null ? "Esa señal no es de tus dependencias · That signal is not in your areas" : $"Eso es de la dependencia de {hs} · That belongs to {hs}"); return; }
            var it = _itins.FirstOrDefault(i => i.O == o);
            switch (a[1])
            {
                case "SET":
                    if (a.Length < 5 || !int.TryParse(a[3], out int d)) return;
                    if (it != null) { Reply(false, "Ya hay un itinerario desde esa señal · There is already a route from that signal"); return; }
                    var w = a[4] == "-" ? new int[0][] : a[4].Split(',').Select(p => p.Split(':').Select(int.Parse).ToArray()).ToArray();
                    it = new Itin { O = o, D = d, N = c.Name, W = w, St = "queue" };
                    _itins.Add(it);
                    Promote();
                    Reply(true, it.St == "set" ? "Itinerario establecido · Route set" : "Itinerario en cola · Route queued");
                    break;
                case "DEL":
                    if (it == null) { Reply(false, "No hay itinerario desde esa señal · No route from that signal"); return; }
                    _itins.Remove(it);
                    Promote();
                    Reply(true, "Itinerario anulado · Route cancelled");
                    break;
                case "FIRST":
                    if (it == null || it.St != "queue") { Reply(false, "No está en la cola · Not in the queue"); return; }
                    _itins.Remove(it);
                    _itins.Insert(_itins.FindIndex(i => i.St == "queue") is int q && q >= 0 ? q : _itins.Count, it);
                    Promote();
                    Reply(true, "Primero de la cola · First in the queue");
                    break;
                default: return;
            }
            All("ITINS " + Itins());
        }

        /// <summary>Queued routes whose switches no set route holds are set, in queue order, and their switches thrown.</summary>
        void Promote()
        {
            bool thrown = false;
            foreach (var it in _itins.Where(i => i.St == "queue").ToList())
            {
                var held = new HashSet<int>(_itins.Where(i => i.St == "set").SelectMany(i => i.W.Select(x => x[0])));
                if (it.W.Any(x => held.Contains(x[0]))) continue;
                it.St = "set";
                foreach (var x in it.W) if (_order.TryGetValue(x[0], out int o)) { _sw[o] = (byte)x[1]; thrown = true; }
            }
            if (thrown) All("STATES " + Pack(_sw));
        }

        bool Hears(Client l, string ch) => ch == "*" || ch == "todas" || (ch == "jefes" ? l.Jefe : l.Channels == null || l.Channels.Contains(ch));
        void Relay(Client from, string ch, string body)
        {
            foreach (var l in _clients.Where(x => x != from && x.Hello && x.Listen && !x.Muted.Contains(from.Name) && Hears(x, ch))) Send(l, body);
        }
        void Who() => All("RADIO WHO " + string.Join(",", _clients.Where(x => x.Hello && x.Listen).Select(x => x.Name)));

        void Radio(Client c, string[] a)
        {
            switch (a[1])
            {
                case "CH": if (a.Length > 2) c.Channels = a[2] == "*" ? null : new HashSet<string>(a[2] == "-" ? new string[0] : a[2].Split(',')); return;
                case "LISTEN": c.Listen = true; Who(); return;
                case "ON":
                    if (_gmuted.Contains(c.Name)) { Send(c, "RADIO ERR muted " + Esc("Te han silenciado · You have been muted")); return; }
                    c.Talk = a.Length > 2 ? a[2] : "*";
                    Send(c, "RADIO OK");
                    Relay(c, c.Talk, $"RADIO START {c.Name} {(c.Jefe ? "j" : "-")} {c.Talk}");
                    return;
                case "V": if (c.Talk != null && a.Length > 3) Relay(c, c.Talk, $"RADIO V {c.Name} {a[2]} {a[3]}"); return;
                case "OFF": if (c.Talk != null) { Relay(c, c.Talk, "RADIO END " + c.Name); c.Talk = null; } return;
                case "MUTE": if (a.Length > 3) { if (a[3] == "1") c.Muted.Add(a[2]); else c.Muted.Remove(a[2]); } return;
                case "GMUTE":
                    if (a.Length < 5 || !c.Jefe) { Send(c, "RADIO ERR nojefe " + Esc("Solo los jefes de circulación · Chiefs only")); return; }
                    if (a[4] == "1") _gmuted.Add(a[3]); else _gmuted.Remove(a[3]);
                    var t = ByName(a[3]);
                    if (a[4] == "1" && t?.Talk != null) { Relay(t, t.Talk, "RADIO END " + t.Name); t.Talk = null; All("RADIO CUT " + t.Name); }
                    All("RADIO GMUTED " + string.Join(",", _gmuted));
                    return;
            }
        }
    }
}
