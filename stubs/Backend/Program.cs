// Stand-in for SelectOR's backend and its sign-in service: the console wrapper of BackendServer.
// Usage: SelectOR.Backend.exe <port> <store.json> [accounts.json (default: the one beside the exe)]
namespace SelectOR.Backend
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port)) { Console.Error.WriteLine("usage: SelectOR.Backend <port> <store.json> [accounts.json]"); Environment.ExitCode = 2; return; }
            var accounts = BackendServer.LoadAccounts(args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json"));
            using var server = new BackendServer(port, args[1], accounts).Start();
            Console.WriteLine($"backend stand-in on http://127.0.0.1:{port}/ ({accounts.Count} accounts, store {args[1]})");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
