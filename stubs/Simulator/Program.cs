// Stand-in for the simulator (Open Rails' RunActivity.exe), which can't be run here. It takes the
// command line SelectOR's Drive builds (-start -explorer "<route>\PATHS\x.pat" "<consist>.con" ...),
// links with SelectOR's yard map (LocalMapLink) on 127.0.0.1 with the port and token given in
// SELECTOR_MAP_PORT / SELECTOR_MAP_TOKEN, reports one train (named after the consist, standing at the
// first track section of the route's .tdb) and the route's switches (one byte per junction node of
// the .tdb), answers THROW with RES, and ends after SELECTOR_SIM_SECONDS (default 20) or when the
// link closes.
using System.Globalization;
using System.Net.Sockets;
using System.Text.RegularExpressions;

var files = args.SkipWhile(a => a != "-explorer" && a != "-activity").Skip(1).ToList();
if (files.Count == 0) { Console.Error.WriteLine("uso: RunActivity -start -explorer <.pat> <.con> ... | -activity <.act>"); return 2; }
var route = Path.GetDirectoryName(Path.GetDirectoryName(files[0]));
var name = Regex.Replace(Path.GetFileNameWithoutExtension(files.Count > 1 && files[1].EndsWith(".con", StringComparison.OrdinalIgnoreCase) ? files[1] : files[0]), @"\s", "_");
var tdb = Directory.GetFiles(route, "*.tdb").FirstOrDefault();
var text = tdb == null ? "" : File.ReadAllText(tdb);
var sw = new byte[Regex.Matches(text, @"\bTrJunctionNode\b", RegexOptions.IgnoreCase).Count];
// First section: count, then SectionIndex ShapeIndex WFNameX WFNameZ WorldFileUiD flag1 flag2 flag3 TileX TileZ X Y Z ...
var sec = Regex.Match(text, @"TrVectorSections\s*\(([^)]*)\)", RegexOptions.IgnoreCase).Groups[1].Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
double N(int i) => sec.Length > i && double.TryParse(sec[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
var (x, z) = (N(9) * 2048 + N(11), N(10) * 2048 + N(13));
Console.WriteLine($"Simulador (sustituto): {Path.GetFileName(route)}, tren {name}, {sw.Length} agujas");

var secs = int.TryParse(Environment.GetEnvironmentVariable("SELECTOR_SIM_SECONDS"), out var s) ? s : 20;
var end = DateTime.UtcNow.AddSeconds(secs);
if (!int.TryParse(Environment.GetEnvironmentVariable("SELECTOR_MAP_PORT"), out var port)) { Thread.Sleep(secs * 1000); return 0; }
using var c = new TcpClient();
c.Connect("127.0.0.1", port);
var ns = c.GetStream();
var w = new StreamWriter(ns) { AutoFlush = true, NewLine = "\n" };
var r = new StreamReader(ns);
w.WriteLine("HELLO " + Environment.GetEnvironmentVariable("SELECTOR_MAP_TOKEN"));
void Report() { w.WriteLine("SW " + Convert.ToBase64String(sw)); w.WriteLine($"TRAINS {name} 0 0 {F(x)} {F(z)} 0 0"); Room.Report(name, x, z); }
Report();
for (var line = r.ReadLineAsync(); line.Wait(end - DateTime.UtcNow < TimeSpan.Zero ? TimeSpan.Zero : end - DateTime.UtcNow) && line.Result != null; line = r.ReadLineAsync())
{
    var p = line.Result.Split(' ');
    if (p[0] != "THROW" || p.Length < 3 || !int.TryParse(p[1], out var o) || !int.TryParse(p[2], out var pos)) continue;
    var ok = o >= 0 && o < sw.Length && pos >= 0 && pos < 256;
    if (ok) sw[o] = (byte)pos;
    w.WriteLine($"RES {name} {o} {pos} {(ok ? "ok" : "fail")}");
    if (ok) Report();
}
return 0;
