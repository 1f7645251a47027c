/*
 * Runs a loopback-only TCP server for one map client at a time, which must send HELLO with this
 * instance's random token as its first line. After that, each newline-terminated message replaces
 * cached switch, signal, block or train snapshots, or reports a result, and raises events. Start
 * binds a free port and launches the accept loop, and each accepted connection is served on its
 * own task. A newly authenticated client replaces the previous one under a shared lock, and
 * outgoing commands go through that lock to the current writer or are dropped when none exists.
 * Dispose stops the listener and closes the current client.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SelectOR
{
    // SelectOR-side half of the yard map link: plain TCP line protocol,
    // loopback only, token HELLO as first line.
    //   Sent: THROW <order> <pos>, SIGNAL <obj> <pick>.
    //   Received: SW <b64> | BLK <idx csv> | SIG <b64> | TRAINS <entries> | RES <who> <order> <pos> <status>.
    public sealed class LocalMapLink : IDisposable
    {
        private readonly TcpListener _listen;
        /// <summary>
        /// _c and _w are only assigned under _lk, and both are null whenever no authenticated
        /// client is current.
        /// </summary>
        private TcpClient _c;
        private System.IO.StreamWriter _w;
        /// <summary>
        /// Volatile so that the accept and read loops observe a Dispose made on another thread.
        /// </summary>
        private volatile bool _disposed;

        public int Port { get; }
        public string Token { get; }
        public bool Connected { get; private set; }
        public DateTime ConnectedAt { get; private set; }
        /// <summary>
        /// Replaced wholesale by each SW line, never merged with earlier bytes.
        /// </summary>
        public byte[] States { get; private set; }
        public DateTime StatesAt { get; private set; }
        public byte[] SigStates { get; private set; }
        public DateTime SigStatesAt { get; private set; }
        public string Blocked { get; private set; }
        // Every train reported by the TRAINS message.
        public System.Collections.Generic.List<(string name, int car, int trav, double x, double y, double heading, bool backwards)> Trains { get; private set; } = new();
        // Track position per train name, from the extended TRAINS entries.
        public System.Collections.Generic.Dictionary<string, (int tn, int car, int trav, double off)> TrainTrack { get; private set; } = new();

        /// <summary>
        /// Raised on the connection's reader task, not on the caller's thread.
        /// </summary>
        public event Action<string, int, int, string> Result; // (who,order,pos,status)
        public event Action Changed;

        private LocalMapLink(TcpListener l)
        {
            _listen = l;
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            // 16 random bytes give a 32-character hex token, so each instance expects a different
            // HELLO line.
            var tok = new byte[16]; System.Security.Cryptography.RandomNumberGenerator.Fill(tok);
            Token = Convert.ToHexString(tok);
            // The accept loop starts here, so a client can connect before Start has returned.
            _ = Task.Run(AcceptLoop);
        }

        public static LocalMapLink Start()
        {
            // Port 0 lets the OS choose a free port, which the constructor reads back into Port;
            // callers must handle a null return.
            try { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); return new LocalMapLink(l); }
            catch { return null; }
        }

        private async Task AcceptLoop()
        {
            while (!_disposed)
            {
                TcpClient c;
                try { c = await _listen.AcceptTcpClientAsync(); }
                catch { if (_disposed) return; await Task.Delay(500); continue; }
                _ = Task.Run(() => Serve(c));
            }
        }

        private readonly object _lk = new object();

        private async Task Serve(TcpClient c)
        {
            try
            {
                c.NoDelay = true;
                var ns = c.GetStream();
                var sr = new System.IO.StreamReader(ns, new UTF8Encoding(false));
                var first = sr.ReadLineAsync();
                // The handshake must arrive within 5 seconds and match exactly with ordinal
                // comparison; a stream that closes first yields null and also fails.
                if (await Task.WhenAny(first, Task.Delay(5000)) != first || first.Result != ("HELLO " + Token)) { c.Close(); return; }
                lock (_lk)
                {
                    // A second authenticated client evicts the first, whose Serve loop then ends
                    // and skips the state reset below because it is no longer current.
                    try { _c?.Close(); } catch { }
                    _c = c;
                    // AutoFlush sends each command immediately, and "\n" fixes the terminator
                    // regardless of platform.
                    _w = new System.IO.StreamWriter(ns, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                    Connected = true;
                    ConnectedAt = DateTime.UtcNow;
                }
                string line;
                while (!_disposed && (line = await sr.ReadLineAsync()) != null) OnLine(line);
            }
            catch { }
            lock (_lk)
            {
                // State is cleared only if this connection is still current, so an evicted client
                // cannot disconnect its replacement.
                if (ReferenceEquals(_c, c)) { Connected = false; _c = null; _w = null; }
            }
            try { c.Close(); } catch { }
        }

        private void OnLine(string line)
        {
            // The type is split off at the first space, so "BLK 3,7" gives type "BLK" and rest
            // "3,7"; a line with no space gets an empty rest.
            int sp = line.IndexOf(' ');
            var type = sp < 0 ? line : line.Substring(0, sp);
            var rest = sp < 0 ? "" : line.Substring(sp + 1);
            try
            {
                switch (type)
                {
                    // Invalid base64 throws into the catch below, which keeps the previous States
                    // and skips Changed.
                    case "SW": States = Convert.FromBase64String(rest.Trim()); StatesAt = DateTime.UtcNow; break;
                    case "SIG": SigStates = Convert.FromBase64String(rest.Trim()); SigStatesAt = DateTime.UtcNow; break;
                    case "BLK": Blocked = rest.Trim(); break;
                    case "TRAINS":
                        // New collections are filled and then swapped in, so readers see either
                        // the old snapshot or the complete new one.
                        var newTrack = new System.Collections.Generic.Dictionary<string, (int, int, int, double)>(StringComparer.Ordinal);
                        var newTrains = ParseTrains(rest, newTrack);
                        TrainTrack = newTrack;
                        Trains = newTrains;
                        break;
                    case "RES":
                        var p = rest.Split(' ');
                        // RES lines lacking four fields or integer order and position are dropped
                        // without raising Result, although Changed still fires.
                        if (p.Length >= 4 && int.TryParse(p[1], out var ro) && int.TryParse(p[2], out var rp)) Result?.Invoke(p[0], ro, rp, p[3]);
                        break;
                    default:
                        // Unknown message types return early so that Changed is not raised.
                        return;
                }
                Changed?.Invoke();
            }
            catch { }
        }

        private static System.Collections.Generic.List<(string, int, int, double, double, double, bool)> ParseTrains(string s, System.Collections.Generic.Dictionary<string, (int tn, int car, int trav, double off)> track)
        {
            var list = new System.Collections.Generic.List<(string, int, int, double, double, double, bool)>();
            // For example, "A 2 5 1.5 -3 90 1 4 2 5 0.25" adds train A at car 2, trav 5, position
            // (1.5,-3), heading 90, backwards, with track entry (4,2,5,0.25).
            foreach (var ent in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var p = ent.Trim().Split(' ');
                if (p.Length >= 7 && int.TryParse(p[1], out var car) && int.TryParse(p[2], out var trav)
                    && double.TryParse(p[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
                    && double.TryParse(p[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
                {
                    // An unparsable heading becomes 0 instead of discarding the train.
                    if (!double.TryParse(p[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hdg)) hdg = 0;
                    list.Add((p[0], car, trav, x, y, hdg, p[6] == "1"));
                    // Extended TRAINS entry: ... cmdTN cmdCar cmdTrav cmdOff.
                    if (p.Length >= 11 && int.TryParse(p[7], out var ctn) && ctn >= 0
                        && int.TryParse(p[8], out var ccr) && int.TryParse(p[9], out var ctv)
                        && double.TryParse(p[10], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var coff))
                    {
                        // Entries whose cmdTN is negative stay out of TrainTrack, and a repeated
                        // name keeps its last entry.
                        track[p[0]] = (ctn, ccr, ctv, coff);
                    }
                }
            }
            return list;
        }

        private void SendLine(string s)
        {
            // The lock orders writes against connection swaps, and write errors are swallowed.
            lock (_lk) { try { _w?.WriteLine(s); } catch { } }
        }

        public void Throw(int order, int pos) => SendLine($"THROW {order} {pos}");
        public void Send(string line) => SendLine(line);
        public void Signal(int obj, int pick) => SendLine($"SIGNAL {obj} {pick}");

        public void Dispose()
        {
            // The flag is set before Stop so that the failing accept in AcceptLoop returns instead
            // of retrying.
            _disposed = true;
            try { _listen.Stop(); } catch { }
            lock (_lk) { try { _c?.Close(); } catch { } _c = null; _w = null; Connected = false; }
        }
    }
}
