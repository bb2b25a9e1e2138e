// Starts a stand-in host for a run by hand: "mes [port]" for the MES SQL Server (default 1433),
// "loki [port]" for Grafana Loki (default 3100). Both listen on 127.0.0.1 until stopped.
namespace ChemistryService.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "loki")
            {
                int lokiPort = args.Length > 1 ? int.Parse(args[1]) : 3100;
                using var loki = new LokiServer(lokiPort);
                Console.WriteLine("Loki stand-in listening on 127.0.0.1:{0}", lokiPort);
                Thread.Sleep(Timeout.Infinite);
            }

            int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            using var server = new TdsServer(port);
            Console.WriteLine("MES SQL Server stand-in listening on 127.0.0.1:{0}", server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
