// Stand-in for the game store's web server: entry point. Usage: StoreServer <port> <dataFolder> [tokenLifetimeSeconds=3600]
namespace StoreServer
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: StoreServer <port> <dataFolder> [tokenLifetimeSeconds=3600]");
                return 2;
            }
            int lifetime = args.Length > 2 ? int.Parse(args[2]) : 3600;
            var server = new Server(port, Path.GetFullPath(args[1]), lifetime);
            server.Start();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
