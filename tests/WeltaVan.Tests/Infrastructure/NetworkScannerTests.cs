/*
 * Runs the network discovery code against real sockets. The full scan runs only inside the
 * isolated namespace with interface wv0. It must list the local host, the gateway and a host known
 * only from the neighbour table, in address order, with flags taken from open ports and the MAC
 * vendor prefix. The other tests cover a single port probe and the vendor lookup.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WeltaVan.Controller.Infrastructure.Discovery;
using WeltaVan.Shared.Contracts;

namespace WeltaVan.Tests.Infrastructure;

public class NetworkScannerTests
{
    /// <summary>
    /// Each percentage is added under a lock, so reports from concurrent probes cannot corrupt the
    /// list; the test reads only the maximum, so report order does not matter.
    /// </summary>
    private sealed class Reports : IProgress<NetworkScanProgress>
    {
        public readonly List<int> Percents = new();
        public void Report(NetworkScanProgress value) { lock (Percents) Percents.Add(value.Percent); }
    }

    [Fact]
    public async Task ScanFindsSelfGatewayWithItsPortsAndAnArpOnlyHostSorted()
    {
        TestHelpers.RequireIsolatedNetwork();
        Process.Start("ip", "neigh replace 10.77.0.9 lladdr 8c:79:f5:00:00:09 dev wv0 nud permanent").WaitForExit();
        var listeners = new[] { 47821, 8002, 8001, 554, 37777 }.Select(p => new TcpListener(IPAddress.Parse("10.77.0.2"), p)).ToList();
        listeners.ForEach(l => l.Start());
        var reports = new Reports();
        try
        {
            Assert.Equal((IPAddress.Parse("10.77.0.1"), IPAddress.Parse("10.77.0.2")), NetworkScanner.GetLocalContext());
            var hosts = await NetworkScanner.ScanAsync(reports);

            Assert.Equal(new[] { "10.77.0.1", "10.77.0.2", "10.77.0.9" }, hosts.Select(h => h.Ip));
            Assert.Equal((true, false, false), (hosts[0].IsSelf, hosts[0].IsGateway, hosts[0].HasWeltaVanAgent));
            var gateway = hosts[1];
            // All five listeners sit on the gateway address, so only it gets the agent, TV and
            // camera flags; its Kind is still expected to be Computer.
            Assert.Equal((true, true, true, true), (gateway.IsGateway, gateway.HasWeltaVanAgent, gateway.IsSamsungTv, gateway.IsCamera));
            Assert.Equal(DeviceKind.Computer, gateway.Kind);
            // A Samsung vendor prefix alone does not set the TV flag on the neighbour-only host.
            Assert.Equal(("8c:79:f5:00:00:09", "Samsung", false), (hosts[2].Mac, hosts[2].Vendor, hosts[2].IsSamsungTv));
            Assert.Equal(100, reports.Percents.Max());
        }
        finally { listeners.ForEach(l => l.Stop()); }
    }

    [Fact]
    public async Task PortProbeTellsOpenFromClosed()
    {
        // Port 0 lets the OS pick a free port; after Stop the same port must read as closed.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.True(await NetworkScanner.IsPortOpenAsync("127.0.0.1", port, 800));
        listener.Stop();
        Assert.False(await NetworkScanner.IsPortOpenAsync("127.0.0.1", port, 800));
    }

    /// <summary>
    /// Dash or colon separators and either letter case give the same vendor. An unknown prefix or a
    /// MAC too short to hold one gives an empty string, not an exception.
    /// </summary>
    [Theory]
    [InlineData("8C-79-F5-12-34-56", "Samsung")]
    [InlineData("8c:79:f5:12:34:56", "Samsung")]
    [InlineData("00:11:22:33:44:55", "")]
    [InlineData("8c:79", "")]
    public void OuiLookupNamesTheVendor(string mac, string vendor) => Assert.Equal(vendor, OuiBrand.Lookup(mac));
}
