/*
 * Checks that both TCP listeners accept connections, and that a listener whose port is taken at
 * start binds once the port is free.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ChemistryService.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task BothListenersAcceptConnectionsOnTheirConfiguredPorts()
        {
            await using var service = new ServiceHost();
            // An empty send only proves that the connection is accepted.
            await ServiceHost.SendAsync(service.ChemistryPort, string.Empty);
            await ServiceHost.SendAsync(service.XRayPort, string.Empty);
        }

        [Fact]
        public async Task ChemistryListenerStartsOnceItsBusyPortIsFreed()
        {
            int port = ServiceHost.FreePort();
            var busy = new TcpListener(IPAddress.Loopback, port);
            busy.Start();
            await using var service = new ServiceHost($"--ChemistryService:TCPPort={port}");
            // The final send needs the service to bind the port again after this delay.
            await Task.Delay(1000); // the service's first start fails on the busy port
            busy.Stop();

            await ServiceHost.SendAsync(port, string.Empty);
        }
    }
}
