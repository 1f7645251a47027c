// Stand-in for the simulator (Open Rails' RunActivity.exe), which can't be run here. It takes the
// command line SelectOR's Drive builds (-start -explorer "<route>\PATHS\x.pat" "<consist>.con" ...),
// links with SelectOR's yard map (LocalMapLink) on 127.0.0.1 with the port and token given in
// SELECTOR_MAP_PORT / SELECTOR_MAP_TOKEN (without them, or if nobody listens, it runs on unlinked), and
// ends after SELECTOR_SIM_SECONDS (default 20) or when the link closes. The route is read with the
// program's own readers (the .tdb reader, RouteGraph, RoomMapGeo), as the real simulator reads the same files.
// - One train, named after the consist: it starts at the path's first point (the .pat's TrackPDPs in
//   TrPathNodes order; without them, at the first track section), the switches the path runs through are
//   set its way, and it runs at 72 km/h along the track of the .tdb section by section (TrVectorSections),
//   each switch as it lies, turning back at the end of the track. Every half second:
//   TRAINS <name> 0 0 <x> <z> <heading> 0, with x, z in world coordinates (tile × 2048 + local, x east,
//   z north: what OrGeo.TryLatLon reads) and the heading in degrees clockwise from north.
// - SW: one byte per junction node of the .tdb, in .tdb order (the exit it is set to). THROW <order> <pos>
//   is answered with RES <name> <order> <pos> ok, or fail when there is no such switch or exit.
// - SIG: a pair per signal head, the heads numbered as RoomMapGeo numbers them (aspect as in RoomMapDraw,
//   draw state). Every head stands at stop until SIGNAL <obj> <pick> sets the pick-th of the ways
//   SchematicCircuits.Options gives from that signal: its switches thrown, its heads clear.
using System.Globalization;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Orts.Formats.Msts;
using SelectOR;

var files = args.SkipWhile(a => a != "-explorer" && a != "-activity").Skip(1).ToList();
if (files.Count == 0) { Console.Error.WriteLine("uso: RunActivity -start -explorer <.pat> <.con> ... | -activity <.act>"); return 2; }
var route = Path.GetDirectoryName(Path.GetDirectoryName(files[0]));
var name = Regex.Replace(Path.GetFileNameWithoutExtension(files.Count > 1 && files[1].EndsWith(".con", StringComparison.OrdinalIgnoreCase) ? files[1] : files[0]), @"\s", "_");
var tdb = Directory.GetFiles(route, "*.tdb").FirstOrDefault();
var nodes = tdb == null ? new TrackNode[0] : new TrackDatabaseFile(tdb).TrackDB.TrackNodes;
var juncs = Enumerable.Range(0, nodes.Length).Where(n => nodes[n]?.TrJunctionNode != null).ToList();
var sw = new byte[juncs.Count];
var graph = tdb == null ? null : RouteGraph.Load(route);
var geo = RoomMapGeo.Build(graph, route);
var sbe = graph == null ? null : SchematicCircuits.SignalsByEdge(graph, geo);
var sig = new byte[2 * geo.Heads.Count];
string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
double N(string s) => double.Parse(s, CultureInfo.InvariantCulture);
(double X, double Z) P(int tx, int tz, double x, double z) => (tx * 2048.0 + x, tz * 2048.0 + z);
double Seg((double X, double Z) a, (double X, double Z) b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Z - a.Z) * (b.Z - a.Z));

// The line of each vector node: its sections' starts, then the node at its far end (pin 1).
var lines = nodes.Select(n => n?.TrVectorNode == null ? null : n.TrVectorNode.TrVectorSections.Select(s => P(s.TileX, s.TileZ, s.X, s.Z))
    .Concat(n.TrPins.Length > 1 && nodes[n.TrPins[1].Link]?.UiD is UiD u ? new[] { P(u.TileX, u.TileZ, u.X, u.Z) } : new (double X, double Z)[0]).ToList()).ToArray();
double Len(int v) => Enumerable.Range(1, Math.Max(0, lines[v].Count - 1)).Sum(i => Seg(lines[v][i - 1], lines[v][i]));
// The place on the track (of node only, if given) nearest to a world point: node, metres from its start, how far.
(int V, double D, double Away) Nearest((double X, double Z) q, int only = -1)
{
    var best = (V: -1, D: 0.0, Away: double.MaxValue);
    for (int v = 0; v < lines.Length; v++)
    {
        if (lines[v] == null || only >= 0 && v != only) continue;
        double at = 0;
        for (int i = 1; i < lines[v].Count; i++)
        {
            var (a, b) = (lines[v][i - 1], lines[v][i]);
            double l = Seg(a, b), t = l > 0 ? Math.Max(0, Math.Min(1, ((q.X - a.X) * (b.X - a.X) + (q.Z - a.Z) * (b.Z - a.Z)) / (l * l))) : 0;
            double away = Seg(q, (a.X + (b.X - a.X) * t, a.Z + (b.Z - a.Z) * t));
            if (away < best.Away) best = (v, at + t * l, away);
            at += l;
        }
    }
    return best;
}

// The path: its points in the order of its nodes (next main node; 4294967295 ends it).
var pat = File.Exists(files[0]) ? File.ReadAllText(files[0]) : "";
var pdps = Regex.Matches(pat, @"TrackPDP\s*\(\s*(\S+)\s+(\S+)\s+(\S+)\s+\S+\s+(\S+)", RegexOptions.IgnoreCase).Cast<Match>()
    .Select(m => P(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), N(m.Groups[3].Value), N(m.Groups[4].Value))).ToList();
var pnodes = Regex.Matches(pat, @"TrPathNode\s*\(\s*\S+\s+(\d+)\s+\d+\s+(\d+)", RegexOptions.IgnoreCase).Cast<Match>()
    .Select(m => (Next: long.Parse(m.Groups[1].Value), Pdp: int.Parse(m.Groups[2].Value))).ToList();
var way = new List<(double X, double Z)>();
for (long k = 0; k < pnodes.Count && way.Count <= pnodes.Count; k = pnodes[(int)k].Next)
    if (pnodes[(int)k].Pdp < pdps.Count) way.Add(pdps[pnodes[(int)k].Pdp]);
// A switch at a path point is set to the exit nearest to the next point.
for (int i = 0; i + 1 < way.Count; i++)
    for (int o = 0; o < juncs.Count; o++)
        if (nodes[juncs[o]].UiD is UiD u && Seg(P(u.TileX, u.TileZ, u.X, u.Z), way[i]) < 5)
            sw[o] = (byte)nodes[juncs[o]].TrPins.Skip((int)Math.Max(1, nodes[juncs[o]].Inpins))
                .Select((p, k) => (k, Nearest(way[i + 1], p.Link).Away)).OrderBy(e => e.Away).First().k;

// The train: on vector node v, d metres from its start, running towards its end (dir 1) or its start.
var start = way.Count > 0 ? Nearest(way[0]) : (V: Array.FindIndex(lines, l => l != null), D: 0.0, Away: 0.0);
int v = start.V, dir = way.Count > 1 && Nearest(way[1], v).D < start.D ? -1 : 1;
double d = start.D;
void Move(double step)
{
    for (int guard = 0; v >= 0 && step > 0 && guard < 100; guard++)
    {
        double len = Len(v), room = dir > 0 ? len - d : d;
        if (step <= room) { d += dir * step; return; }
        step -= room; d = dir > 0 ? len : 0;
        int end = nodes[v].TrPins[dir > 0 ? 1 : 0].Link, next = -1;
        if (nodes[end]?.TrJunctionNode is not null)
        {
            var j = nodes[end];
            int first = (int)Math.Max(1, j.Inpins), k = Array.FindIndex(j.TrPins, p => p.Link == v);
            next = k >= first ? j.TrPins[0].Link : first + sw[juncs.IndexOf(end)] < j.TrPins.Length ? j.TrPins[first + sw[juncs.IndexOf(end)]].Link : -1;
        }
        if (next < 0 || lines[next] == null) { dir = -dir; continue; }   // end of the track: back the other way
        dir = nodes[next].TrPins[0].Link == end ? 1 : -1;
        v = next; d = dir > 0 ? 0 : Len(next);
    }
}
(double X, double Z, double Hdg) Where()
{
    if (v < 0) return (0, 0, 0);
    var l = lines[v]; double left = d;
    for (int i = 1; i < l.Count; i++)
    {
        double s = Seg(l[i - 1], l[i]);
        if (left > s && i < l.Count - 1) { left -= s; continue; }
        double t = s > 0 ? Math.Min(1, left / s) : 0, dx = l[i].X - l[i - 1].X, dz = l[i].Z - l[i - 1].Z;
        return (l[i - 1].X + dx * t, l[i - 1].Z + dz * t, (Math.Atan2(dx, dz) * 180 / Math.PI + (dir > 0 ? 360 : 180)) % 360);
    }
    return (l[0].X, l[0].Z, 0);
}
// Aspect and draw state of head h: its type's first state at stop, its last otherwise.
void Aspect(int h, byte a) { sig[2 * h] = a; sig[2 * h + 1] = (byte)(a == 0 ? 0 : Math.Max(0, (geo.Heads[h].Look?.States.Length ?? 1) - 1)); }
Console.WriteLine($"Simulador (sustituto): {Path.GetFileName(route)}, tren {name}, {sw.Length} agujas, {geo.Heads.Count} cabezas de señal");

var secs = int.TryParse(Environment.GetEnvironmentVariable("SELECTOR_SIM_SECONDS"), out var s) ? s : 20;
var end = DateTime.UtcNow.AddSeconds(secs);
TimeSpan Left(DateTime t) => t > DateTime.UtcNow ? t - DateTime.UtcNow : TimeSpan.Zero;
using var c = new TcpClient();
try { c.Connect("127.0.0.1", int.Parse(Environment.GetEnvironmentVariable("SELECTOR_MAP_PORT") ?? "")); }
catch (Exception e) when (e is FormatException || e is SocketException) { Thread.Sleep(Left(end)); return 0; }
var ns = c.GetStream();
var w = new StreamWriter(ns) { AutoFlush = true, NewLine = "\n" };
var r = new StreamReader(ns);
w.WriteLine("HELLO " + Environment.GetEnvironmentVariable("SELECTOR_MAP_TOKEN"));
void States() { w.WriteLine("SW " + Convert.ToBase64String(sw)); w.WriteLine("SIG " + Convert.ToBase64String(sig)); }
void Report() { var (x, z, h) = Where(); w.WriteLine($"TRAINS {name} 0 0 {F(x)} {F(z)} {F(h)} 0"); Room.Report(name, x, z); }
void Command(string[] p)
{
    if (p[0] == "THROW" && p.Length >= 3 && int.TryParse(p[1], out var o) && int.TryParse(p[2], out var pos))
    {
        var ok = o >= 0 && o < sw.Length && pos >= 0 && pos < nodes[juncs[o]].Outpins;
        if (ok) sw[o] = (byte)pos;
        w.WriteLine($"RES {name} {o} {pos} {(ok ? "ok" : "fail")}");
        if (ok) States();
    }
    if (p[0] == "SIGNAL" && p.Length >= 3 && int.TryParse(p[1], out var obj) && int.TryParse(p[2], out var pick))
    {
        var at = geo.Signals.FirstOrDefault(q => q.Obj == obj);
        var ways = at != null && sbe != null && SchematicCircuits.SignalPlace(sbe, at, out var e, out var off, out var sd) ? SchematicCircuits.Options(graph, sbe, e, off, sd, 3000) : null;
        if (ways == null || pick < 0 || pick >= ways.Count) return;
        foreach (var (nd, np) in ways[pick].Switches) if (juncs.IndexOf(nd) is var k && k >= 0) sw[k] = (byte)np;
        foreach (int h in at.Heads) Aspect(h, 2);
        States();
    }
}
try
{
    States();
    Report();
    var line = r.ReadLineAsync();
    for (var tick = DateTime.UtcNow.AddSeconds(0.5); DateTime.UtcNow < end;)
    {
        if (DateTime.UtcNow >= tick) { Move(10); Report(); tick = tick.AddSeconds(0.5); }
        if (!line.Wait(Left(tick < end ? tick : end))) continue;
        if (line.Result == null) break;
        Command(line.Result.Split(' '));
        line = r.ReadLineAsync();
    }
}
catch (Exception e) when (e is IOException || e is AggregateException) { }   // the link closed
return 0;
