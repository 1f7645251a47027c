// Stand-in for the simulator's multiplayer room server (the "sala" SwitchPilot talks to), not the real one.
// TCP on 127.0.0.1 only, SwitchPilot's SELECTOR protocol: UTF-16LE frames " n: body" both ways.
// It keeps the room's state for one route and broadcasts every change to every client: chiefs (JEFES),
// itineraries (ITINS + ITIN replies), switch states (STATES: one byte per junction of the route's .tdb,
// in .tdb order), signal states (SIGS: aspect and draw state per signal head), block directions of the
// route's trayectos (BLOQUEO), chat (CHAT, with the last lines on joining), drivers' Tab requests (TAB)
// and the radio relay (RADIO). The route data is read with the program's own readers (RouteGraph,
// RoomMapGeo, Schematic, Trayectos), as the real server reads the same files. There are no trains here.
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
            public bool Hello, Jefe, Listen, Asked; public string Talk; public HashSet<string> Channels; // null: every channel
            public readonly HashSet<string> Muted = new HashSet<string>(); public readonly Queue<DateTime> Says = new Queue<DateTime>();
        }
        sealed class Zone { public string Z, N; public int[] S, W; public bool M; }
        sealed class Itin { public int O, D; public string N, St; public int[][] W; }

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

        public int Port => ((IPEndPoint)_tcp.LocalEndpoint).Port;

        /// <summary>The room for the route in routeDir on 127.0.0.1:port (0 = a free port).</summary>
        public RoomServer(int port, string routeDir)
        {
            var g = RouteGraph.Load(routeDir);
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
                foreach (var s in new[] { "JEFES " + Jefes(), "ITINS " + Itins(), "WHY []", Blocks(), "STATES " + Pack(_sw), "SIGS " + Pack(_sig) }) Send(c, s);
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
                case "ASKCLEAR": c.Asked = true; All($"TAB {c.Name} -1 2"); return;
                case "RELEASE": c.Asked = false; return;
                case "THROWNODE":
                    if (a.Length < 3 || !int.TryParse(a[1], out int node) || !_order.TryGetValue(node, out int o) || !byte.TryParse(a[2], out byte pos)) return;
                    string holder = HolderOfNode(node);
                    if (holder != null && holder != JefeName(c)) { Send(c, "MAPERR jefe " + holder); return; }
                    if (_itins.Any(i => i.St == "set" && i.W.Any(w => w[0] == node))) { Send(c, "MAPERR busy"); return; }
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
                case "TRAINNO": case "WHO": case "WANT": case "CANCEL": case "PASSED": case "FIX": return;   // trenes: no los hay aquí
            }
        }

        string JefeName(Client c) => c.Jefe ? c.Name : null;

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
                string err = !c.Jefe ? "notjefe" : a[1] == "LOOSE" ? null : reason.Trim().Length < 3 || reason.Length > 300 ? "reason"
                    : who == c.Name ? "self" : t == null ? "notin" : t.Jefe ? "jefe" : null;
                Send(c, (err == null ? "KICKOK " : "KICKERR ") + Esc(who) + (err == null ? "" : " " + err));
                if (err == null && t != null) Gone(t);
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
                case "AIRETIRE": if (a.Length > 3) All("AIRETIRED " + a[3]); return;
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
