using System.Net;
using System.Net.Sockets;
using System.Text;
using ChemistryService.Stubs;
using Microsoft.Extensions.Hosting;
using Xunit;

// Every test starts a whole host, and Serilog's static logger is shared by the hosts of one process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChemistryService.Tests
{
    /// <summary>
    /// The service as Program builds it, with the shipped appsettings.json, on free loopback ports, and
    /// with the MES database stand-in started in-process.
    /// </summary>
    internal sealed class ServiceHost : IAsyncDisposable
    {
        private readonly IHost _host;

        private readonly TdsServer _mes = new TdsServer(0);

        public MesDatabase Database => _mes.Database;

        public int ChemistryPort { get; } = FreePort();

        public int XRayPort { get; } = FreePort();

        public ServiceHost(params string[] settings)
        {
            _host = Program.CreateHostBuilder(new[]
            {
                $"--ChemistryService:TCPPort={ChemistryPort}",
                $"--ChemistryService:XRayTCPWorkerPort={XRayPort}",
                $"--ConnectionStrings:MES=Server=127.0.0.1,{_mes.Port};Database=MES;User Id=test;Password=test;"
            }.Concat(settings).ToArray()).Build();
            _host.Start();
        }

        public async ValueTask DisposeAsync()
        {
            await _host.StopAsync();
            _host.Dispose();
            _mes.Dispose();
        }

        /// <summary>
        /// Connects as an instrument does, once the listener is up, and sends the parts with a pause
        /// between them, so that each arrives in a read of its own.
        /// </summary>
        public static async Task SendAsync(int port, params string[] parts)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    for (int part = 0; part < parts.Length; part++)
                    {
                        if (part > 0)
                        {
                            await Task.Delay(300);
                        }
                        await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes(parts[part]));
                    }
                    return;
                }
                catch (SocketException) when (attempt < 150)
                {
                    await Task.Delay(100);
                }
            }
        }

        public static async Task WaitUntilAsync(Func<bool> condition)
        {
            for (int attempt = 0; !condition(); attempt++)
            {
                Assert.True(attempt < 200, "timed out waiting for the service");
                await Task.Delay(50);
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
    }
}
