using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace WeltaVan.Tests;

internal static class TestHelpers
{
    /// <summary>Polls until the condition holds, failing after ten seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>Broadcasts and sweeps run only inside the namespace of tests/isolated.sh.</summary>
    public static void RequireIsolatedNetwork() =>
        Assert.True(NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == "wv0"),
            "not inside tests/isolated.sh (no interface wv0): refusing to broadcast or sweep the machine's own network");

    /// <summary>The two ends of a TCP connection on loopback.</summary>
    public static async Task<(Stream Client, Stream Server)> LoopbackPairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        return (client.GetStream(), server.GetStream());
    }
}
