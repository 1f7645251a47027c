// Stand-in for the simulator's multiplayer side. When SelectOR's Drive starts it for the room (SELECTOR_ROOM_HOST,
// SELECTOR_ROOM_PORT and SELECTOR_ROOM_USER in the environment) it joins the room server and tells it where the
// player's train is after every report: one frame " n: MOVE <user> <train> <world x> <world z> <cars> <length>",
// UTF-16LE framed as the room's other messages. Cars and length come from the consist on the command line (its
// Engine/Wagon entries and the Size of each vehicle's .eng/.wag). A room that does not answer, or that closes the
// connection (a chief's kick), is left alone.
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

static class Room
{
    static NetworkStream _ns;
    static bool _tried;
    static string _user;
    static int _cars;
    static double _len;

    /// <summary>The train called name is at world (x, z).</summary>
    public static void Report(string name, double x, double z)
    {
        if (!_tried) Join();
        if (_ns == null) return;
        string m = string.Format(CultureInfo.InvariantCulture, "MOVE {0} {1} {2:0.##} {3:0.##} {4} {5:0.#}", _user, name, x, z, _cars, _len);
        var data = Encoding.Unicode.GetBytes(" " + m.Length + ": " + m);
        try { _ns.Write(data, 0, data.Length); } catch { _ns = null; }
    }

    static void Join()
    {
        _tried = true;
        _user = Environment.GetEnvironmentVariable("SELECTOR_ROOM_USER");
        if (!int.TryParse(Environment.GetEnvironmentVariable("SELECTOR_ROOM_PORT"), out int port) || string.IsNullOrEmpty(_user)) return;
        var con = Environment.GetCommandLineArgs().FirstOrDefault(a => a.EndsWith(".con", StringComparison.OrdinalIgnoreCase) && File.Exists(a));
        if (con != null)
            foreach (Match v in Regex.Matches(File.ReadAllText(con), @"\b(Engine|Wagon)Data\s*\(\s*(""[^""]*""|\S+)\s+(""[^""]*""|\S+)\s*\)", RegexOptions.IgnoreCase))
            {
                _cars++;
                var f = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(con)), "TRAINSET", v.Groups[3].Value.Trim('"'), v.Groups[2].Value.Trim('"') + (v.Groups[1].Value.Equals("Engine", StringComparison.OrdinalIgnoreCase) ? ".eng" : ".wag"));
                var size = File.Exists(f) ? Regex.Match(File.ReadAllText(f), @"\bSize\s*\(\s*\S+\s+\S+\s+([\d.]+)", RegexOptions.IgnoreCase) : Match.Empty;
                if (size.Success) _len += double.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture);
            }
        try
        {
            var c = new TcpClient { NoDelay = true };
            if (c.ConnectAsync(Environment.GetEnvironmentVariable("SELECTOR_ROOM_HOST") ?? "127.0.0.1", port).Wait(3000)) _ns = c.GetStream();
        }
        catch { }
    }
}
