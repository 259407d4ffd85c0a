using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using WeltaVan.Controller.Core.Devices;
using WeltaVan.Controller.Infrastructure.Discovery;
using WeltaVan.Stubs.Agent;
using static WeltaVan.Tests.TestHelpers;

namespace WeltaVan.Tests.Infrastructure;

public class DiscoveryTests
{
    [Fact]
    public async Task FindsTheAgentOnceWithItsNamePortAndAddress()
    {
        RequireIsolatedNetwork();
        // Port 0 lets the listener take a free port, which agent.Port then reads back.
        using var agent = new AgentStandIn(0, "123456", "Kitchen tablet");
        agent.Start();
        agent.StartDiscovery();
        var discovery = new UdpDiscovery(NullLogger<UdpDiscovery>.Instance);
        var found = new ConcurrentQueue<DiscoveredDevice>();
        discovery.DeviceFound += (_, d) => found.Enqueue(d);

        await discovery.StartAsync();
        await Until(() => found.Count > 0);
        var first = discovery.Current.Single().SeenAt;
        // Waits for a later answer to refresh SeenAt on the same single entry. The Single found
        // below then proves that repeated answers do not raise DeviceFound again.
        await Until(() => discovery.Current.Single().SeenAt > first);
        await discovery.StopAsync();

        var device = Assert.Single(found);
        Assert.Equal((agent.Device.DeviceId, "Kitchen tablet", "Agent stand-in", "1.0", agent.Port),
            (device.DeviceId, device.Name, device.Model, device.OsVersion, device.Port));
        // The beacon JSON carries no address, so Address must come from the endpoint the answer
        // arrived from.
        Assert.StartsWith("10.77.0.", device.Address);
    }
}
