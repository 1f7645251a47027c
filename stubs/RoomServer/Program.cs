// Stand-in for the simulator's multiplayer room server: the console wrapper of RoomServer.
// Usage: SelectOR.RoomServer.exe <port> <route folder>
namespace SelectOR.Room
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port)) { Console.Error.WriteLine("usage: SelectOR.RoomServer <port> <route folder>"); Environment.ExitCode = 2; return; }
            using var server = new RoomServer(port, args[1]).Start();
            Console.WriteLine($"room server stand-in on 127.0.0.1:{server.Port} (route {args[1]})");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
