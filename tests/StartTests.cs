using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace ChemistryService.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task BothListenersAcceptConnectionsOnTheirConfiguredPorts()
        {
            int chemistryPort = FreePort(), xrayPort = FreePort();
            using var host = Program.CreateHostBuilder(new[]
            {
                $"--ChemistryService:TCPPort={chemistryPort}",
                $"--ChemistryService:XRayTCPWorkerPort={xrayPort}"
            }).Build();
            await host.StartAsync();
            try
            {
                await ConnectAsync(chemistryPort);
                await ConnectAsync(xrayPort);
            }
            finally
            {
                await host.StopAsync();
            }
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static async Task ConnectAsync(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    return;
                }
                catch (SocketException) when (attempt < 50)
                {
                    await Task.Delay(100);
                }
            }
        }
    }
}
