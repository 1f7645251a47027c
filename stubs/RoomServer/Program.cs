// Stand-in for the simulator's multiplayer room server: the console wrapper of RoomServer.
// Usage: SelectOR.RoomServer.exe <port> <route folder> [<backend url> <user> <password>]
// With a backend, the room timetable (room_ai_services_list, read every 20 s with that account) gives the AI trains.
namespace SelectOR.Room
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port)) { Console.Error.WriteLine("usage: SelectOR.RoomServer <port> <route folder>"); Environment.ExitCode = 2; return; }
            using var server = new RoomServer(port, args[1]).Start();
            Console.WriteLine($"room server stand-in on 127.0.0.1:{server.Port} (route {args[1]})");
            if (args.Length >= 5)
                Task.Run(async () =>
                {
                    var prefs = new AppPrefs { BackendUrl = args[2], User = args[3], Password = args[4] };
                    while (true)
                    {
                        if (!Supa.IsLoggedIn) await Supa.SignInAsync(prefs);
                        var (json, err) = await Supa.RpcAsync("room_ai_services_list", new { p_route = server.RouteId });
                        if (err == null) try { server.Timetable(json); } catch { }
                        await Task.Delay(20000);
                    }
                });
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
