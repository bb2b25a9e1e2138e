/*
 * Points the service's Loki sink at a LokiServer on a free port through command-line settings,
 * then checks the labels on what arrives.
 */
using ChemistryService.Stubs;
using Xunit;

namespace ChemistryService.Tests
{
    public class LokiTests
    {
        [Fact]
        public async Task ListenerStartedEventsAreShippedWithTheAppMachineAndConfiguredLabels()
        {
            int lokiPort = ServiceHost.FreePort();
            using var loki = new LokiServer(lokiPort);
            await using var service = new ServiceHost(
                "--Serilog:EnableLoki=true", $"--Serilog:LokiUrl=http://127.0.0.1:{lokiPort}", "--Serilog:LokiLabels:site=lab");
            // The two listener-started lines, one per listener, give a point to wait on. Every
            // line received by then must carry all three labels.
            await ServiceHost.WaitUntilAsync(() => loki.Lines().Count(entry => entry.Line.Contains("Listener started on Address")) == 2);

            Assert.All(loki.Lines(), entry =>
            {
                Assert.Equal("chemistry-service", entry.Labels["app"]);
                Assert.Equal(Environment.MachineName, entry.Labels["machine_name"]);
                Assert.Equal("lab", entry.Labels["site"]);
            });
        }
    }
}
