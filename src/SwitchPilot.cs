/*
 * Keeps an optional TCP link to a server that shares switch reservations, switch and signal
 * states, chat, radio voice, dispatcher (Jefe) zones and itineraries among players. EnsureStarted
 * starts Connect in the background, which sends HELLO and launches Receive; Receive cuts the
 * UTF-16 stream into length-prefixed frames with NextFrame and hands each one to OnMessage, which
 * updates properties and raises events on that receive task. Every outgoing command goes through
 * Send, which frames it the same way and is gated on Ready and on the capability flags that the
 * READY level sets. Tick is called repeatedly with the switches ahead and the ones just passed,
 * and turns changes in that set into WANT, PASSED and CANCEL lines, while the replies land in a
 * status dictionary guarded by the same lock that serialises writes. Close drops the link and
 * clears Ready, and Dispose also stops any reconnection.
 */
namespace SelectOR;

using System.Net.Sockets;
using System.Text;

/// <summary>Optional preview: asks the same-named ORTS server for permission at each switch ahead.
/// Stays silent when the server is old, away or busy.</summary>
public sealed class SwitchPilot : IDisposable
{
    public enum State { Asked, Granted, Waiting, Refused }
    /// <summary>
    /// Since starts at creation time, and OnMessage copies it over from the previous status when
    /// State, Sel and Holder are unchanged, so it measures how long the current situation has
    /// lasted; Sel stays 0 and Holder null unless a GRANTED or WAIT reply fills them.
    /// </summary>
    public sealed class Status { public State State; public int Sel; public string Holder; public int HolderPrio; public DateTime Since = DateTime.UtcNow; }
    /// <summary>
    /// One zone from SELECTOR JEFES: Sigs and Nodes are the signal and node ids it covers, and
    /// Manual is true only when the JSON "m" value is literally true.
    /// </summary>
    public sealed class JefeZone { public string Zone; public string Name; public int[] Sigs; public int[] Nodes; public bool Manual; }
    /// <summary>
    /// One itinerary from SELECTOR ITINS; Switches holds (node, position) pairs, and Train and Why
    /// are null when the server leaves them out.
    /// </summary>
    public sealed class Itin
    {
        public int Origin, Dest;
        public string Owner, Role, State, Train, Why;
        public int Left, Queue;
        public (int, int)[] Switches = [];
    }
    /// <summary>
    /// Single lock for socket writes, _asked, _status and the Ready resets in Receive and Close, so
    /// the receive task, the caller of Tick and the command methods can share them.
    /// </summary>
    readonly object _wl = new();
    readonly string _host, _name;
    readonly int _port;
    int _prio;
    TcpClient _tcp;
    NetworkStream _ns;
    CancellationTokenSource _cts;
    /// <summary>
    /// Earliest time EnsureStarted may try again; it is pushed forward before each attempt, not
    /// after a failure, so even a link that drops at once is retried only 10 s after the attempt
    /// began.
    /// </summary>
    DateTime _nextTry = DateTime.MinValue;
    DateTime _whoAt = DateTime.MinValue;
    /// <summary>
    /// Latest reply per switch key (GRANTED, WAIT or REFUSED); Tick removes an entry as soon as it
    /// sends PASSED or CANCEL for that key.
    /// </summary>
    readonly Dictionary<string, Status> _status = [];
    /// <summary>
    /// Keys that the previous Tick sent as WANT, compared with the next call to find the switches
    /// that dropped out.
    /// </summary>
    readonly HashSet<string> _asked = [];
    /// <summary>
    /// Signal id to zone name; OnJefes builds a fresh dictionary and swaps the reference, so a
    /// lookup sees either the old or the new map whole.
    /// </summary>
    Dictionary<int, string> _sigJefe = [];
    Dictionary<int, string> _nodeJefe = [];

    public SwitchPilot(string host, int port, string name, int prio) { _host = host; _port = port; _name = name; _prio = prio; }
    /// <summary>
    /// Key(1, -2, 30) gives "1 -2 30", the same text OnMessage builds from the three tokens after
    /// GRANTED, WAIT or REFUSED, so replies find the entries Tick created.
    /// </summary>
    public static string Key(int tx, int tz, int id) => tx + " " + tz + " " + id;

    /// <summary>Changing the priority re-slots our queue positions (HELLO with the same name is an update).</summary>
    public int Prio
    {
        get => _prio;
        // With no live link the value is only stored and goes out with the HELLO of the next
        // Connect; the trailing 3 is the same level Connect announces.
        set { if (_prio == value) return; _prio = value; if (Ready) Send($"HELLO {_name} {_prio} 3"); }
    }

    /// <summary>
    /// True from a READY reply until Receive ends or Close runs; almost every send method returns
    /// silently while it is false.
    /// </summary>
    public bool Ready { get; private set; }
    /// <summary>
    /// Once set, EnsureStarted never connects again: Connect sets it when no READY comes in time,
    /// and Dispose sets it for good.
    /// </summary>
    public bool Unsupported { get; private set; }
    /// <summary>Fires with the key, the previous status and the new one.</summary>
    public event Action<string, Status, Status> Changed;

    /// <summary>Switch states (SELECTOR STATES).</summary>
    public byte[] States { get; private set; }
    /// <summary>
    /// Stamped only when a STATES frame decodes; a failed decode leaves both States and this time
    /// unchanged.
    /// </summary>
    public DateTime StatesAt { get; private set; }
    /// <summary>Signal states (SELECTOR SIGS).</summary>
    public byte[] SigStates { get; private set; }
    public DateTime SigStatesAt { get; private set; }
    /// <summary>Our presence as the server sees it (SELECTOR YOU).</summary>
    public string Presence { get; private set; }
    public bool IsDispatcher { get; private set; }
    public DateTime PresenceAt { get; private set; }
    /// <summary>Players in the room, or -1 if the server does not say.</summary>
    public int RoomPlayers { get; private set; } = -1;
    /// <summary>
    /// Raised with the two tokens after GATE OWNER, the second passed as null when the server sends
    /// "-".
    /// </summary>
    public event Action<string, string> GateOwner;
    public string DispatcherName { get; private set; }
    /// <summary>
    /// Replaced as a whole by each ROLES frame, with ordinal comparison of names.
    /// </summary>
    public HashSet<string> Helpers { get; private set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Cleared by Connect before HELLO and set by BLOCKED, where "-" means null.
    /// </summary>
    public string Blocked { get; private set; }
    /// <summary>
    /// Returns 0 when there is no socket or reading its endpoint throws.
    /// </summary>
    public int LocalPort
    {
        get
        {
            try { return (_tcp?.Client?.LocalEndPoint as System.Net.IPEndPoint)?.Port ?? 0; }
            catch { return 0; }
        }
    }

    /// <summary>
    /// Chat gets the UTC time from the frame's Unix seconds, a one-character kind, the sender and
    /// the text after the tab; like every event here it is raised on the task running Receive.
    /// </summary>
    public event Action<DateTime, char, string, string> Chat;
    public event Action ChatReset;
    public event Action<string> ChatError;
    public event Action<string, bool, string> RadioStart;
    public event Action<string, byte[]> RadioVoice;
    public event Action<string> RadioEnd;
    public event Action<string> RadioCut;
    public event Action RadioOk;
    public event Action<string, string> RadioError;
    public event Action<string[]> RadioWho;
    public event Action<string[]> RadioGMuted;

    /// <summary>Connects if not connected; after a failure it retries at most every 10 s.</summary>
    public void EnsureStarted()
    {
        // Each condition blocks a new attempt: permanently unsupported, an attempt already
        // running, a connected socket, or the 10 s back-off not yet over.
        if (Unsupported || _starting || (_tcp != null && _tcp.Connected) || DateTime.UtcNow < _nextTry) return;
        _starting = true;
        _nextTry = DateTime.UtcNow.AddSeconds(10);
        // Fire and forget; _starting stays true until Connect's finally, so repeated calls start
        // at most one attempt at a time.
        _ = Task.Run(Connect);
    }

    bool _starting;

    async Task Connect()
    {
        try
        {
            // Drops any leftover socket and cancels the old receive loop before a new link
            // replaces _tcp and _ns.
            Close();
            var tcp = new TcpClient { NoDelay = true };
            // Connecting gets 5 s; a timeout or refusal throws into the catch, which closes, and
            // the next try waits for _nextTry.
            using var to = new CancellationTokenSource(5000);
            await tcp.ConnectAsync(_host, _port, to.Token);
            _tcp = tcp; _ns = tcp.GetStream();
            _cts = new CancellationTokenSource(); // a NEW token per connection, so Close() (cancel+close) can NEVER throw ObjectDisposedException
            Blocked = null; // cleared BEFORE announcing: a refusal can arrive in the same packet as READY
            Send($"HELLO {_name} {_prio} 3"); // 3 = knows SELECTOR CHAT
            // Receive captures this link's token, so Close of this link stops exactly this loop
            // and no later one.
            _ = Task.Run(() => Receive(_cts.Token));
            // Gives the server 4 s to answer HELLO with READY.
            await Task.Delay(4000);
            // If the link already dropped, Close has nulled _tcp, the comparison fails and the
            // server is not marked unsupported, so a later EnsureStarted can retry.
            if (!Ready && _tcp == tcp) { Unsupported = true; Close(); } // no answer: an old server ignores the line
        }
        catch { Close(); }
        finally { _starting = false; }
    }

    /// <summary>Parsing de tramas sobre un stream: {n}: {cuerpo}. El decoder mantiene los caracteres cortados por read().</summary>
    async Task Receive(CancellationToken tok)
    {
        // UTF-16 matches what Send writes and the length prefix counts UTF-16 characters, so frame
        // lengths line up with the decoded text.
        var dec = Encoding.Unicode.GetDecoder();
        var buf = new byte[8192];
        var chars = new char[8192];
        var sb = new StringBuilder();
        try
        {
            while (!tok.IsCancellationRequested)
            {
                int n = await _ns.ReadAsync(buf.AsMemory(0, buf.Length), tok);
                // A zero-byte read means the server closed the stream.
                if (n <= 0) break;
                int c = dec.GetChars(buf, 0, n, chars, 0);
                sb.Append(chars, 0, c);
                // Every complete frame in the buffer is handled in order; an incomplete tail stays
                // in sb for the next read.
                string body;
                while ((body = NextFrame(sb)) != null) OnMessage(body);
                if (sb.Length > 200000) sb.Clear(); // nunca debería pasar
            }
        }
        catch { }
        // The loop ends on close, read error or cancellation; after that Ready is false so sends
        // stop, and _asked is emptied so the next link starts asking from scratch.
        lock (_wl) { Ready = false; _asked.Clear(); }
        Presence = null;
        // When the server closed or a read failed, Close releases the socket here; when cancelled,
        // Close is what caused it and already ran.
        if (!tok.IsCancellationRequested) Close();
    }

    /// <summary>
    /// Frames are " n: body" with n the body length in characters: for " 16: SELECTOR READY 7" the
    /// colon is at 3, the digits "16" give len 16, the body is the 16 characters after ": ", and
    /// all 21 characters are removed; returns null while fewer characters have arrived.
    /// </summary>
    internal static string NextFrame(StringBuilder sb)
    {
        string s = sb.ToString();
        int colon = s.IndexOf(':');
        if (colon < 0) return null;
        int lenStart = colon;
        while (lenStart > 0 && char.IsDigit(s[lenStart - 1])) lenStart--;
        // No number before the colon means the stream is out of step, so everything up to and
        // including that colon is discarded and the search starts again.
        if (lenStart == colon || !int.TryParse(s.AsSpan(lenStart, colon - lenStart), out var len)) { sb.Remove(0, colon + 1); return NextFrame(sb); }
        // The frame is not complete yet; nothing is removed and Receive waits for more bytes.
        if (colon + 2 + len > s.Length) return null;
        string body = s.Substring(colon + 2, len);
        sb.Remove(0, colon + 2 + len);
        return body;
    }

    /// <summary>
    /// Every event call below sits in its own try/catch so a subscriber that throws cannot reach
    /// Receive, whose catch would end the connection.
    /// </summary>
    void OnMessage(string body)
    {
        if (!body.StartsWith("SELECTOR ", StringComparison.Ordinal)) return;
        if (body.StartsWith("SELECTOR CHAT ", StringComparison.Ordinal)) { OnChat(body[14..]); return; }
        if (body.StartsWith("SELECTOR RADIO ", StringComparison.Ordinal)) { OnRadio(body[15..]); return; }
        if (body.StartsWith("SELECTOR TRAINS ", StringComparison.Ordinal)) { OnTrains(body[16..]); return; }
        if (body.StartsWith("SELECTOR SPAD ", StringComparison.Ordinal))
        {
            // SPAD carries uid, signal and an optional pick, which defaults to "-"; a non-numeric
            // signal drops the frame.
            var f = body[14..].Split(' ');
            if (f.Length >= 2 && int.TryParse(f[1], out int sig))
                try { SpadSeen?.Invoke(f[0], sig, f.Length > 2 ? f[2] : "-"); } catch { }
            return;
        }
        // Skips "SELECTOR TRAINNOS " (18 characters); a bare or space-ended frame gives an empty
        // list, which clears TrainNos.
        if (body.StartsWith("SELECTOR TRAINNOS", StringComparison.Ordinal)) { OnTrainNos(body.Length > 18 ? body[18..] : ""); return; }
        if (body.StartsWith("SELECTOR TAB ", StringComparison.Ordinal))
        {
            // Split into at most four parts so the trailing text may contain spaces; user, signal
            // and position come first.
            var f = body[13..].Split(' ', 4);
            if (f.Length >= 3 && int.TryParse(f[1], out int sig) && int.TryParse(f[2], out int pos))
                try { TabAsked?.Invoke(f[0], sig, pos, f.Length > 3 ? f[3] : ""); } catch { }
            return;
        }
        if (body.StartsWith("SELECTOR BLOQUEO ", StringComparison.Ordinal))
        {
            string rest = body[17..];
            // "-" means no blocks at all, so both the list and its hash are cleared.
            if (rest.Trim() == "-")
            {
                Blocks = null; BlockHash = null;
                try { BlocksChanged?.Invoke(); } catch { }
                return;
            }
            // Format is "count hash|via,via"; with "2 h|a,b" the hash becomes "h" and Blocks
            // ["a","b"], while "3 h|a,b" or a missing bar is ignored and the old blocks stay.
            int bar = rest.IndexOf('|');
            var head = (bar > 0 ? rest[..bar] : "").Split(' ');
            if (bar > 0 && head.Length >= 2 && int.TryParse(head[0], out int count))
            {
                var vias = rest[(bar + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries);
                if (vias.Length == count)
                {
                    BlockHash = head[1]; Blocks = vias;
                    try { BlocksChanged?.Invoke(); } catch { }
                }
            }
            return;
        }
        if (body.StartsWith("SELECTOR BTS ", StringComparison.Ordinal))
        {
            // BTS is a full snapshot of "id:state" pairs separated by commas; malformed pairs are
            // skipped and the result replaces BtStates whole.
            var d = new Dictionary<long, string>();
            foreach (string one in body[13..].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = one.Split(':');
                if (kv.Length == 2 && long.TryParse(kv[0], out long id)) d[id] = kv[1];
            }
            BtStates = d;
            try { BtSnapshot?.Invoke(); } catch { }
            return;
        }
        if (body.StartsWith("SELECTOR BT ", StringComparison.Ordinal))
        {
            var f = body[12..].Split(' ');
            if (f.Length >= 2 && long.TryParse(f[0], out long id))
            {
                // A single BT update copies the dictionary before changing it, so code still
                // holding the earlier BtStates never sees it change.
                BtStates = new Dictionary<long, string>(BtStates) { [id] = f[1] };
                try { BtChanged?.Invoke(id, f[1]); } catch { }
            }
            return;
        }
        if (body.StartsWith("SELECTOR BTERR ", StringComparison.Ordinal)) { try { BtError?.Invoke(body[15..].Trim()); } catch { } return; }
        if (body.StartsWith("SELECTOR BLOQUEOMSG ", StringComparison.Ordinal)) { try { BlockReply?.Invoke(body[20..]); } catch { } return; }
        if (body.StartsWith("SELECTOR JEFES ", StringComparison.Ordinal)) { OnJefes(body[15..]); return; }
        if (body.StartsWith("SELECTOR ITINS ", StringComparison.Ordinal)) { OnItins(body[15..]); return; }
        if (body.StartsWith("SELECTOR WHY ", StringComparison.Ordinal))
        {
            try
            {
                var why = new Dictionary<int, (string, string)>();
                // A JSON array of objects with "s" (signal), "t" (text) and optional "tr" (train);
                // a later entry for the same signal overwrites an earlier one.
                using (var doc = System.Text.Json.JsonDocument.Parse(body[13..]))
                    foreach (var w in doc.RootElement.EnumerateArray())
                    {
                        int sig = w.GetProperty("s").GetInt32();
                        string train = w.TryGetProperty("tr", out var tr) ? tr.GetString() : "";
                        why[sig] = (train, w.GetProperty("t").GetString());
                    }
                // SigWhy is replaced only when the whole array parsed; any error leaves the
                // previous reasons in place.
                SigWhy = why;
                try { WhyChanged?.Invoke(); } catch { }
            }
            catch { }
            return;
        }
        if (body.StartsWith("SELECTOR ITIN ", StringComparison.Ordinal))
        {
            // ITIN replies carry two tokens, the origin signal and optional free text; the second
            // token counts as success only when it is "1".
            var f = body[14..].Split(' ', 4);
            if (f.Length >= 3 && int.TryParse(f[2], out int origin))
                try { ItinReply?.Invoke(f[0], f[1] == "1", origin, f.Length > 3 ? f[3] : ""); } catch { }
            return;
        }
        if (body.StartsWith("SELECTOR SIGS ", StringComparison.Ordinal))
        {
            var st = DecodeStates(body[14..].Trim());
            // The decoded bytes come in pairs per signal head; SigBlocks keeps the second of each,
            // so [a0, b0, a1, b1] gives [b0, b1].
            if (st != null) { SigStates = st; SigBlocks = [.. st.Where((b, i) => i % 2 == 1)]; SigStatesAt = DateTime.UtcNow; }
            return;
        }

        // From here on the rest is split into space-separated tokens, empty ones dropped.
        var a = body[9..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        if (a[0] == "READY")
        {
            // The level gates features: level 5 enables chat, map and agent commands but not
            // driver ones; a missing or non-numeric level gives 0, so Ready is true with every
            // feature off.
            int level = a.Length > 1 && int.TryParse(a[1], out int lv) ? lv : 0;
            ChatOk = level >= 3;
            MapOk = level >= 4;
            AgentOk = level >= 5;
            DriverOk = level >= 7;
            Ready = true;
            if (ChatOk) try { ChatReset?.Invoke(); } catch { }
            // Re-announces a train number stored by SetTrainNo, so it survives reconnection.
            if (MapOk) SendTrainNo();
            return;
        }
        if (a[0] == "CHATERR" && a.Length > 1) { try { ChatError?.Invoke(a[1]); } catch { } return; }
        if (a[0] == "HELPER" && a.Length > 1) { Helper = a[1] == "1"; return; }
        if (a[0] == "JEFEOK" && a.Length > 1)
        {
            JefeMe = a[1];
            try { JefeChanged?.Invoke(); } catch { }
            return;
        }
        if (a[0] == "AIRETIRED" && a.Length > 1) { try { AiRetired?.Invoke(a[1]); } catch { } return; }
        if ((a[0] == "KICKOK" || a[0] == "KICKERR") && a.Length > 1)
        {
            // User and reason are percent-escaped on the wire, like the ones JefeKick sends.
            string user = Uri.UnescapeDataString(a[1]);
            string reason = a.Length > 2 ? Uri.UnescapeDataString(a[2]) : "";
            try { KickReply?.Invoke(user, a[0] == "KICKOK", reason); } catch { }
            return;
        }
        if (a[0] == "JEFEERR" && a.Length > 1) { try { JefeError?.Invoke(string.Join(" ", a.Skip(1))); } catch { } return; }
        if (a[0] == "ROLES" && a.Length > 2)
        {
            DispatcherName = a[1] == "-" ? null : a[1];
            // "-" stands for no dispatcher or no helpers.
            Helpers = new HashSet<string>(a[2] == "-" ? [] : a[2].Split(',', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            return;
        }
        if (a[0] == "MAPERR" && a.Length > 1) { try { MapError?.Invoke(string.Join(" ", a.Skip(1))); } catch { } return; }
        if (a[0] == "BLOCKED" && a.Length > 1) { Blocked = a[1] == "-" ? null : a[1]; return; }
        if (a[0] == "SW" && a.Length >= 5 && int.TryParse(a[1], out int s1) && int.TryParse(a[2], out int s2)
            && int.TryParse(a[3], out int s3) && int.TryParse(a[4], out int s4))
        {
            try { SwitchSet?.Invoke(s1, s2, s3, s4); } catch { }
            return;
        }
        if (a[0] == "STATES" && a.Length >= 2)
        {
            var st = DecodeStates(a[1]);
            if (st != null) { States = st; StatesAt = DateTime.UtcNow; }
            return;
        }
        if (a[0] == "YOU" && a.Length >= 3)
        {
            Presence = a[1];
            IsDispatcher = a[2] == "d";
            PresenceAt = DateTime.UtcNow;
            // The player count is optional; missing, non-numeric or negative values give -1.
            RoomPlayers = a.Length >= 4 && int.TryParse(a[3], out int players) && players >= 0 ? players : -1;
            return;
        }
        if (a[0] == "GATE" && a.Length >= 4 && a[1] == "OWNER") { try { GateOwner?.Invoke(a[2], a[3] == "-" ? null : a[3]); } catch { } return; }
        // Every remaining reply is a verb plus the three key tokens of a switch.
        if (a.Length < 4) return;

        string key = a[1] + " " + a[2] + " " + a[3];
        Status now;
        switch (a[0])
        {
            case "GRANTED":
                // GRANTED may carry a selection number; without a valid one Sel is -1.
                now = new Status { State = State.Granted, Sel = a.Length > 4 && int.TryParse(a[4], out int sel) ? sel : -1 };
                break;
            case "WAIT":
                // WAIT names the holder and its priority, defaulting to "?" and 1.
                now = new Status { State = State.Waiting, Holder = a.Length > 4 ? a[4] : "?", HolderPrio = a.Length > 5 && int.TryParse(a[5], out int hp) ? hp : 1 };
                break;
            case "REFUSED":
                now = new Status { State = State.Refused };
                break;
            default:
                return;
        }
        Status prev;
        lock (_wl)
        {
            _status.TryGetValue(key, out prev);
            // A change only in HolderPrio keeps Since, because it is not part of this comparison.
            if (prev != null && prev.State == now.State && prev.Sel == now.Sel && prev.Holder == now.Holder) now.Since = prev.Since;
            _status[key] = now;
        }
        // Raised outside the lock, with prev null the first time a key gets a reply.
        try { Changed?.Invoke(key, prev, now); } catch { }
    }

    void OnChat(string s)
    {
        try
        {
            // Chat frames are "unix kind sender<TAB>text"; a frame with no tab has empty text.
            int tab = s.IndexOf('\t');
            string head = tab >= 0 ? s[..tab] : s;
            string text = tab >= 0 ? s[(tab + 1)..] : "";
            var f = head.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            // The kind must be exactly one character and the time a whole number of seconds, or
            // the frame is dropped.
            if (f.Length < 3 || !long.TryParse(f[0], out long unix) || f[1].Length != 1) return;
            Chat?.Invoke(DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime, f[1][0], f[2].Trim(), text);
        }
        catch { }
    }

    void OnRadio(string s)
    {
        try
        {
            // A bad frame, such as invalid base64 in V, throws into the catch and is dropped
            // without affecting the link.
            var a = s.Split(' ');
            switch (a[0])
            {
                case "START": if (a.Length >= 3) RadioStart?.Invoke(a[1], a[2] == "j", a.Length >= 4 ? a[3] : "*"); break;
                // V passes the sender and the audio decoded from the fourth token.
                case "V": if (a.Length >= 4) RadioVoice?.Invoke(a[1], Convert.FromBase64String(a[3])); break;
                case "END": if (a.Length >= 2) RadioEnd?.Invoke(a[1]); break;
                case "CUT": RadioCut?.Invoke(a.Length >= 2 ? a[1] : "-"); break;
                case "OK": RadioOk?.Invoke(); break;
                case "ERR": RadioError?.Invoke(a.Length >= 2 ? a[1] : "", a.Length >= 3 ? a[2] : ""); break;
                case "WHO": RadioWho?.Invoke(a.Length >= 2 && a[1].Length > 0 ? a[1].Split(',') : []); break;
                case "GMUTED": RadioGMuted?.Invoke(a.Length >= 2 && a[1].Length > 0 ? a[1].Split(',') : []); break;
            }
        }
        catch { }
    }

    /// <summary>Parsea el JSON de zonas (SELECTOR JEFES).</summary>
    internal static List<JefeZone> ParseJefes(string json)
    {
        // Keys "z", "n", "s" and "w" are required; a missing one throws, and OnJefes then keeps
        // the previous zones.
        var list = new List<JefeZone>();
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        foreach (var z in doc.RootElement.EnumerateArray())
            list.Add(new JefeZone { Zone = z.GetProperty("z").GetString(), Name = z.GetProperty("n").GetString(),
                Sigs = [.. z.GetProperty("s").EnumerateArray().Select(x => x.GetInt32())],
                Nodes = [.. z.GetProperty("w").EnumerateArray().Select(x => x.GetInt32())],
                Manual = z.TryGetProperty("m", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.True });
        return list;
    }

    /// <summary>Texto corto de las cuencas: "Norte (N1, N2), Sur (S1)".</summary>
    internal static string JefesText(IEnumerable<JefeZone> zones) =>
        string.Join(", ", zones.GroupBy(z => z.Name).Select(g => g.Key + " (" + string.Join(", ", g.Select(z => z.Zone).Distinct()) + ")"));

    void OnJefes(string json)
    {
        try
        {
            var list = ParseJefes(json);
            var sj = new Dictionary<int, string>(); var nj = new Dictionary<int, string>();
            foreach (var z in list)
            {
                // A signal or node listed in two zones ends up with the name of the later one.
                foreach (int s in z.Sigs) sj[s] = z.Name;
                foreach (int w in z.Nodes) nj[w] = z.Name;
            }
            _sigJefe = sj; _nodeJefe = nj; JefeZones = list;
            try { JefeChanged?.Invoke(); } catch { }
        }
        catch { /* JEFES mal formado: se ignora */ }
    }

    /// <summary>Itinerarios del servidor (SELECTOR ITINS).</summary>
    void OnItins(string json)
    {
        try
        {
            // Keys "o", "d", "n", "r", "st", "t" and "w" are required; "tr", "q" and "y" are
            // optional, with Queue 0 when absent.
            var list = new List<Itin>();
            using (var doc = System.Text.Json.JsonDocument.Parse(json))
                foreach (var e in doc.RootElement.EnumerateArray())
                    list.Add(new Itin
                    {
                        Origin = e.GetProperty("o").GetInt32(),
                        Dest = e.GetProperty("d").GetInt32(),
                        Owner = e.GetProperty("n").GetString(),
                        Role = e.GetProperty("r").GetString(),
                        State = e.GetProperty("st").GetString(),
                        Left = e.GetProperty("t").GetInt32(),
                        Train = e.TryGetProperty("tr", out var tr) ? tr.GetString() : null,
                        Queue = e.TryGetProperty("q", out var q) ? q.GetInt32() : 0,
                        Why = e.TryGetProperty("y", out var y) ? y.GetString() : null,
                        Switches = [.. e.GetProperty("w").EnumerateArray().Select(x => (x[0].GetInt32(), x[1].GetInt32()))],
                    });
            // Itins, its stamp and the event change only when the whole array parsed.
            Itins = list;
            ItinsAt = DateTime.UtcNow;
            try { ItinsChanged?.Invoke(); } catch { }
        }
        catch { }
    }

    public IReadOnlyList<Itin> Itins { get; private set; } = [];
    public DateTime ItinsAt { get; private set; }
    public event Action ItinsChanged;
    public event Action<string, bool, int, string> ItinReply;
    /// <summary>
    /// First itinerary starting at that signal, or null.
    /// </summary>
    public Itin ItinFrom(int sig) => Itins.FirstOrDefault(i => i.Origin == sig);

    public IReadOnlyList<JefeZone> JefeZones { get; private set; } = [];
    /// <summary>En qué cuenca está la señal (por id de TYPE_OBJECT), o null si no es de ninguna.</summary>
    public string JefeOfSig(int sig) => _sigJefe.TryGetValue(sig, out var n) ? n : null;
    /// <summary>En qué cuenca está el nodo (por su índice RoutePath), o null si no es de ninguna.</summary>
    public string JefeOfNode(int node) => _nodeJefe.TryGetValue(node, out var n) ? n : null;
    /// <summary>Nombre de una cuenca por su código, o null si no existe.</summary>
    public string JefeOfZone(string zone) => JefeZones.FirstOrDefault(z => z.Zone == zone)?.Name;
    /// <summary>Ticket de la cuenca que soy ahora, o null si no soy Jefe.</summary>
    public string JefeMe { get; private set; }
    public event Action JefeChanged;
    /// <summary>Emitted when the server retires an AI (SELECTOR AIRETIRED).</summary>
    public event Action<string> AiRetired;

    public event Action<string, bool, string> KickReply;
    public event Action<string> JefeError;

    /// <summary>A helper asks the Jefe for a switch or signal (SELECTOR TAB).</summary>
    public event Action<string, int, int, string> TabAsked;
    /// <summary>A signal passed without authorisation (SELECTOR SPAD): uid, signal and pick.</summary>
    public event Action<string, int, string> SpadSeen;
    /// <summary>READY level 4 or higher: switches and signals can be operated through the Select.</summary>
    public bool MapOk { get; private set; }
    /// <summary>READY level 7 or higher: node throws, ASKCLEAR and RELEASE.</summary>
    public bool DriverOk { get; private set; }
    /// <summary>A switch set by the server (SELECTOR SW).</summary>
    public event Action<int, int, int, int> SwitchSet;
    /// <summary>READY level 5 or higher: helpers can be set.</summary>
    public bool AgentOk { get; private set; }
    public bool ChatOk { get; private set; }
    public bool Helper { get; private set; }
    public event Action<string> MapError;

    /// <summary>Block lines (SELECTOR BLOQUEO), or null when there are none.</summary>
    public string[] Blocks { get; private set; }
    public string BlockHash { get; private set; }
    public event Action BlocksChanged;
    public event Action<string> BlockReply;
    public event Action BtSnapshot;
    public event Action<long, string> BtChanged;
    public event Action<string> BtError;
    public event Action WhyChanged;

    /// <summary>Announces our train number so that the other players receive it (SELECTOR TRAINNO).</summary>
    public void SetTrainNo(string no, string type, string dest, string con = null, IList<string> stops = null)
    {
        _myNo = no; _myType = type; _myDest = dest; _myCon = con;
        // Blank stops are removed; a null list means no stops.
        _myStops = stops is null ? null : [.. stops.Where(x => !string.IsNullOrWhiteSpace(x))];
        // When not connected the values are only stored; READY with level 4 or more sends them
        // later.
        if (Ready) SendTrainNo();
    }

    /// <summary>
    /// The zone is percent-escaped, and "-" is sent when it is empty.
    /// </summary>
    public void SetBt(long id, string state, string zone) { if (Ready) Send($"BT {id} {state} {Uri.EscapeDataString(string.IsNullOrEmpty(zone) ? "-" : zone)}"); }

    /// <summary>Picks the language half of a "español · English" text.</summary>
    public static string Lang(string t)
    {
        // With "a · b" it returns "b" when I18n.English is true and "a" otherwise; a text without
        // the separator comes back whole.
        if (string.IsNullOrEmpty(t)) return t;
        int i = t.IndexOf(" · ", StringComparison.Ordinal);
        return i < 0 ? t : (I18n.English ? t[(i + 3)..] : t[..i]);
    }
    string _myNo, _myType, _myDest, _myCon;
    string[] _myStops;

    void SendTrainNo()
    {
        if (string.IsNullOrEmpty(_myNo)) return;
        // With number 123, no type, no destination, no connection and stops ["A","B"] the line is
        // "TRAINNO 123 - - - A%7CB"; with no stops and no connection the last two fields are left
        // out.
        bool more = _myStops != null && _myStops.Length > 0;
        // TRAINNO <no> <tipo> <dest> [<con>] [<paradas>]: the intermediate ones are always sent (even if empty), because they are positional
        Send($"TRAINNO {_myNo} {_myType ?? "-"} {Uri.EscapeDataString(string.IsNullOrEmpty(_myDest) ? "-" : _myDest)}"
            + (string.IsNullOrEmpty(_myCon) && !more ? "" : " " + Uri.EscapeDataString(string.IsNullOrEmpty(_myCon) ? "-" : _myCon))
            + (more ? " " + Uri.EscapeDataString(string.Join("|", _myStops)) : ""));
    }
    /// <summary>
    /// Entries separated by ";" are "uid no type dest [con] [stops]"; fewer than four fields skips
    /// the entry, and "-" becomes empty text or no stops.
    /// </summary>
    void OnTrainNos(string s)
    {
        var d = new Dictionary<string, (string, string, string, string, string[])>(StringComparer.Ordinal);
        foreach (string one in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = one.Trim().Split(' ');
            if (f.Length < 4) continue;
            string dest = Uri.UnescapeDataString(f[3]);
            string con = f.Length > 4 ? Uri.UnescapeDataString(f[4]) : "";
            string stops = f.Length > 5 ? Uri.UnescapeDataString(f[5]) : "";
            d[f[0]] = (f[1], f[2] == "-" ? "" : f[2], dest == "-" ? "" : dest, con == "-" ? "" : con,
                stops == "-" || stops.Length == 0 ? [] : stops.Split('|', StringSplitOptions.RemoveEmptyEntries));
        }
        TrainNos = d;
    }
    /// <summary>Train number of each player (uid → number, type, destination, connection, stops), from SELECTOR TRAINNOS.</summary>
    public Dictionary<string, (string No, string Type, string Dest, string Con, string[] Stops)> TrainNos { get; private set; } = new(StringComparer.Ordinal);
    /// <summary>Train positions (SELECTOR TRAINS).</summary>
    public List<(string No, int TX, int TZ, double X, double Z, double Speed, bool Current)> Trains { get; private set; } = [];
    /// <summary>Track data of each train (optional fields of SELECTOR TRAINS): uid → id, count, position and length.</summary>
    public Dictionary<string, (int Id, int Count, int Pos, double Len)> TrainTrack { get; private set; } = [];
    /// <summary>
    /// Each ";" entry is "no tx tz x z speed current [id count pos len]", parsed with the invariant
    /// culture so a dot is always the decimal sign.
    /// </summary>
    void OnTrains(string s)
    {
        var list = new List<(string, int, int, double, double, double, bool)>();
        var track = new Dictionary<string, (int, int, int, double)>(StringComparer.Ordinal);
        foreach (string one in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = one.Trim().Split(' ');
            // Entries without seven fields or with unreadable tile or position values are skipped.
            if (f.Length < 7 || !int.TryParse(f[1], out int tx) || !int.TryParse(f[2], out int tz)
                || !double.TryParse(f[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double x)
                || !double.TryParse(f[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double z)) continue;
            // An unreadable speed becomes 0 instead of rejecting the entry.
            double.TryParse(f[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double sp);
            // train length in metres: optional field 11, older servers don't send it
            list.Add((f[0], tx, tz, x, z, sp, f.Length > 6 && f[6] == "1"));
            // Track data is kept only when all four extra fields parse and the id is not negative.
            if (f.Length >= 11 && int.TryParse(f[7], out int id) && id >= 0
                && int.TryParse(f[8], out int cnt) && int.TryParse(f[9], out int pos)
                && double.TryParse(f[10], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double len))
                track[f[0]] = (id, cnt, pos, len);
        }
        // Both collections are replaced whole, so trains missing from this frame disappear.
        TrainTrack = track;
        Trains = list;
    }

    /// <summary>
    /// Map commands need level 4 and are dropped silently otherwise.
    /// </summary>
    public void Throw(int tx, int tz, int id, int pos) { if (Ready && MapOk) Send($"THROW {tx} {tz} {id} {pos}"); }

    /// <summary>Mueve un desviador compartido a su posición por su índice RoutePath: una sola orden, como la señal.</summary>
    public void ThrowNode(int node, int pos) { if (Ready && DriverOk) Send($"THROWNODE {node} {pos}"); }

    /// <summary>Sets a signal (SIGNAL), needs MapOk.</summary>
    public void Signal(int obj, int pick) { if (Ready && MapOk) Send($"SIGNAL {obj} {pick}"); }
    /// <summary>Asks the Jefe for authorisation to pass a signal at stop (ASKCLEAR).</summary>
    public void Pass() { if (Ready && DriverOk) Send("ASKCLEAR"); }
    /// <summary>Gives the authorisation back (RELEASE).</summary>
    public void Release() { if (Ready && DriverOk) Send("RELEASE"); }
    public void SetHelper(string name, bool on) { if (Ready && AgentOk) Send($"SETHELPER {name} {(on ? 1 : 0)}"); }

    /// <summary>
    /// The text goes out raw, so it must not break framing; the length prefix counts it.
    /// </summary>
    public void Say(string text) { if (Ready && ChatOk) Send("SAY " + text); }

    /// <summary>Radio channels (RADIO CH): null listens to all (*), an empty list to none (-).</summary>
    public void RadioChannels(IEnumerable<string> bands)
    {
        // For ["1","2"] the line is "RADIO CH 1,2".
        if (!(Ready && ChatOk)) return;
        if (bands is null) { Send("RADIO CH *"); return; }
        var channels = string.Join(",", bands);
        Send("RADIO CH " + (channels.Length == 0 ? "-" : channels));
    }

    public void RadioListen() { if (Ready && ChatOk) Send("RADIO LISTEN"); }
    public void RadioOn(string channel = null) { if (Ready && ChatOk) Send(string.IsNullOrEmpty(channel) || channel == "*" ? "RADIO ON" : "RADIO ON " + channel); }
    public void RadioOff() { if (Ready && ChatOk) Send("RADIO OFF"); }
    int _radioSeq;
    /// <summary>
    /// The sequence number counts up from 0 for the life of the object and is not reset on
    /// reconnection.
    /// </summary>
    public void RadioSend(byte[] block) { if (Ready && ChatOk && block is not null) Send("RADIO V " + _radioSeq++ + " " + Convert.ToBase64String(block)); }
    public void RadioMute(string name, bool on) { if (Ready && ChatOk && !string.IsNullOrEmpty(name)) Send($"RADIO MUTE {name} {(on ? 1 : 0)}"); }
    public void RadioGMute(string ticket, string name, bool on) { if (Ready && ChatOk) Send($"RADIO GMUTE {ticket} {name} {(on ? 1 : 0)}"); }
    public void JefeTake(string ticket) { if (Ready) Send("JEFE TAKE " + ticket); }
    /// <summary>
    /// Each list goes out comma-joined or as "-" when empty, and " force" is appended only when
    /// force is true.
    /// </summary>
    public void JefeAdd(string zone, IEnumerable<int> sigs, IEnumerable<int> nodes, IEnumerable<string> keys, bool force)
    { if (Ready) Send($"JEFE ADD {Uri.EscapeDataString(zone)} {JoinOrDash(sigs)} {JoinOrDash(nodes)} {JoinOrDash(keys)}" + (force ? " force" : "")); }

    /// <summary>
    /// [3, 5] gives "3,5" and an empty list gives "-".
    /// </summary>
    internal static string JoinOrDash<T>(IEnumerable<T> l) { string s = string.Join(",", l); return s.Length == 0 ? "-" : s; }
    public void JefeDel(string zone) { if (Ready) Send("JEFE DEL " + Uri.EscapeDataString(zone)); }
    public void JefeKick(string user, string reason) { if (Ready) Send("JEFE KICK " + Uri.EscapeDataString(user) + " " + Uri.EscapeDataString(reason)); }
    public void JefeLoose(int number) { if (Ready) Send("JEFE LOOSE " + number); }
    /// <summary>
    /// JefeMe is cleared locally even when nothing could be sent.
    /// </summary>
    public void JefeLeave() { if (Ready) Send("JEFE LEAVE"); JefeMe = null; }
    public void JefeDrop(string ticket, string name) { if (Ready) Send("JEFE DROP " + ticket + " " + name); }
    /// <summary>Answers a helper's request (SELECTOR TAB) with JEFE TABOK or TABNO.</summary>
    public void TabAnswer(string user, int sig, bool ok) { if (Ready) Send($"JEFE {(ok ? "TABOK" : "TABNO")} {user} {sig}"); }
    /// <summary>
    /// Unlike ThrowNode and Signal, these Jefe versions only need Ready, not DriverOk or MapOk.
    /// </summary>
    public void JefeThrowNode(int node, int pos) { if (Ready) Send($"THROWNODE {node} {pos}"); }
    public void JefeSignal(int obj, int pick) { if (Ready) Send($"SIGNAL {obj} {pick}"); }
    public void SetBlock(int via, char dir) { if (Ready) Send($"BLOQUEO {via} {dir}"); }
    /// <summary>
    /// An empty service is sent as "*".
    /// </summary>
    public void AiRetire(string ticket, string service) { if (Ready) Send("JEFE AIRETIRE " + ticket + " " + (string.IsNullOrEmpty(service) ? "*" : Uri.EscapeDataString(service))); }
    public void JefeManual(string zone, bool on) { if (Ready) Send($"JEFE MANUAL {Uri.EscapeDataString(zone)} {(on ? 1 : 0)}"); }

    /// <summary>Reason per signal: train and text (SELECTOR WHY).</summary>
    public IReadOnlyDictionary<int, (string Train, string Text)> SigWhy { get; private set; } = new Dictionary<int, (string, string)>();
    /// <summary>State of each BT id (SELECTOR BTS and SELECTOR BT).</summary>
    public Dictionary<long, string> BtStates { get; private set; } = new();
    /// <summary>
    /// Pairs become "node:pos", so origin 4, destination 9 and [(12,1),(15,0)] send "ITIN SET 4 9
    /// 12:1,15:0"; no switches send "-".
    /// </summary>
    public void ItinSet(int origin, int dest, IEnumerable<(int, int)> switches)
    {
        string sw = string.Join(",", switches.Select(x => x.Item1 + ":" + x.Item2));
        if (Ready) Send($"ITIN SET {origin} {dest} {(sw.Length == 0 ? "-" : sw)}");
    }
    public void ItinDel(int origin) { if (Ready) Send($"ITIN DEL {origin}"); }
    public void ItinFirst(int origin) { if (Ready) Send($"ITIN FIRST {origin}"); }
    /// <summary>Orden sobre el itinerario de la señal origin: "front" lo pasa el primero de la cola, "cancel" lo anula o lo quita de ella.</summary>
    public void ItinCmd(string verb, int origin, int dest, int a, int b, int c)
    {
        // Only "front" and "cancel" do anything; any other verb is ignored.
        if (verb == "front") ItinFirst(origin);
        else if (verb == "cancel") ItinDel(origin);
    }
    /// <summary>Por qué la señal obj está en parada («tren»: texto), o null si el servidor no lo dice.</summary>
    public string SignalWhy(int obj) => SigWhy.TryGetValue(obj, out var w) ? (string.IsNullOrEmpty(w.Train) ? "" : "«" + w.Train + "»: ") + Lang(w.Text) : null;
    /// <summary>Estado de dibujo de cada cabeza (el segundo byte de cada par de SELECTOR SIGS), o null sin SIGS.</summary>
    public byte[] SigBlocks { get; private set; }
    /// <summary>Dónde empieza la aguja de orden n en States: un byte por aguja, en el orden del .tdb.</summary>
    public int SwitchOffset(int n) => n;
    /// <summary>Bytes de States que dicen la posición de la aguja n: 1 si el servidor la ha mandado, 0 si no.</summary>
    public int SwitchAuth(int n) => States != null && n >= 0 && n < States.Length ? 1 : 0;

    /// <summary>States: 4-byte length followed by gzip data.</summary>
    static byte[] DecodeStates(string b64)
    {
        try
        {
            // The first four bytes hold a length, read with BitConverter in the machine's byte
            // order; the gzip data starts right after them.
            var gz = Convert.FromBase64String(b64);
            int len = BitConverter.ToInt32(gz, 0);
            using var st = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(gz, 4, gz.Length - 4), System.IO.Compression.CompressionMode.Decompress);
            using var m = new System.IO.MemoryStream();
            st.CopyTo(m);
            var raw = m.ToArray();
            // With a length of 3 and 5 decompressed bytes only the first 3 are kept; a length of 0
            // or at least the data size returns all of it.
            return len > 0 && len < raw.Length ? raw.Take(len).ToArray() : raw;
        }
        catch { return null; }
    }

    /// <summary>Sync per-frame: ask for the switches ahead, unlock what you cancel. PASSED = the train passed them.</summary>
    public void Tick(IEnumerable<(int tx, int tz, int id, int pos, double ahead, double held)> ahead, IEnumerable<(int tx, int tz, int id)> passed)
    {
        // Nothing is sent or tracked while not ready; Receive has then already emptied _asked.
        if (!Ready) return;
        // presence ping, once every 3 s
        if ((DateTime.UtcNow - _whoAt).TotalSeconds >= 3) { _whoAt = DateTime.UtcNow; Send("WHO " + _name); }
        var now = new HashSet<string>();
        foreach (var (tx, tz, id, pos, d, held) in ahead)
        {
            var key = Key(tx, tz, id); now.Add(key);
            // Sends WANT for every switch on every call, with distance and held time rounded to
            // whole numbers in invariant format; Math.Round rounds halves to even, so 12.5 becomes
            // 12 and 13.5 becomes 14.
            Send(FormattableString.Invariant($"WANT {key} {pos} {Math.Round(d)} {Math.Round(Math.Max(0, held))}"));
        }
        var pass = new HashSet<string>(passed.Select(p => Key(p.tx, p.tz, p.id)));
        List<string> stale;
        lock (_wl)
        {
            // With _asked {A, B}, this call's keys {B, C} and passed {A}, the stale list is [A],
            // so PASSED A follows WANT B and WANT C; had A not been passed, CANCEL A would be
            // sent.
            stale = _asked.Where(k => !now.Contains(k)).ToList();
            _asked.Clear();
            foreach (var k in now) _asked.Add(k);
        }
        foreach (var k in stale)
        {
            Send((pass.Contains(k) ? "PASSED " : "CANCEL ") + k);
            // Dropping the status means StatusOf returns null for that switch until it is asked
            // for again.
            lock (_wl) _status.Remove(k);
        }
    }

    public void Fix(int tx, int tz, int id) { if (Ready) Send("FIX " + Key(tx, tz, id)); }
    /// <summary>
    /// Null when no reply has come for that switch or it was cancelled or passed.
    /// </summary>
    public Status StatusOf(int tx, int tz, int id) { lock (_wl) return _status.TryGetValue(Key(tx, tz, id), out var st) ? st : null; }

    void Send(string body)
    {
        try
        {
            // For "WHO x" the message "SELECTOR WHO x" is 14 characters, so " 14: SELECTOR WHO x"
            // is written, which NextFrame on the other side reads back.
            string m = "SELECTOR " + body;
            byte[] data = Encoding.Unicode.GetBytes(" " + m.Length + ": " + m);
            // Writing under the lock keeps whole frames from different threads from interleaving;
            // with no stream the call does nothing.
            lock (_wl) _ns?.Write(data, 0, data.Length);
        }
        catch { Close(); }
    }

    void Close()
    {
        // Each step has its own catch so a failure in one cannot skip the field resets below.
        try { _cts?.Cancel(); } catch { }
        try { _tcp?.Close(); } catch { }
        // With Ready false every gated send becomes a no-op until the next READY.
        lock (_wl) { _tcp = null; _ns = null; Ready = false; _asked.Clear(); }
        JefeMe = null;
        Presence = null;
    }
    /// <summary>
    /// Setting Unsupported first makes sure EnsureStarted never reconnects after disposal.
    /// </summary>
    public void Dispose() { Unsupported = true; Close(); }
}
