using Xunit;

namespace ChemistryService.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task BothListenersAcceptConnectionsOnTheirConfiguredPorts()
        {
            await using var service = new ServiceHost();
            await ServiceHost.SendAsync(service.ChemistryPort, string.Empty);
            await ServiceHost.SendAsync(service.XRayPort, string.Empty);
        }
    }
}
