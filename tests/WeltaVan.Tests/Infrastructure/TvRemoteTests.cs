using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using WeltaVan.Controller.Infrastructure.Tv;
using WeltaVan.Shared.Contracts;
using WeltaVan.Stubs.SamsungTv;
using static WeltaVan.Tests.TestHelpers;

namespace WeltaVan.Tests.Infrastructure;

public class TvRemoteTests
{
    [Fact]
    public async Task RemoteGetsATokenSendsKeysTextAndAppsAndReusesTheToken()
    {
        await using var tv = new SamsungTvStandIn(0, 0);
        var received = new ConcurrentQueue<string>();
        tv.Received += received.Enqueue;
        await tv.StartAsync();

        using var remote = new SamsungTvRemote("Test", wsPort: tv.WsPort, restPort: tv.RestPort);
        // A null token asks for a fresh pairing; the token returned here is passed back in the
        // reconnect below.
        var first = await remote.ConnectAsync("127.0.0.1", null);
        Assert.True(first.Success, first.Error);
        Assert.False(string.IsNullOrEmpty(first.Token));
        Assert.Equal(DeviceKind.SamsungTizen, remote.Kind);

        // The remote maps its own key names to the TV's codes, so Ok arrives as KEY_ENTER and
        // Digit7 as KEY_7.
        await remote.SendKeyAsync(RemoteKey.Ok);
        await remote.SendKeyAsync(RemoteKey.Digit7);
        await remote.SendTextAsync("Salam dünya");
        await remote.LaunchAppAsync("3201907018807");
        await Until(() => received.Count == 4);
        Assert.Equal(new[] { "key KEY_ENTER", "key KEY_7", "text Salam dünya", "app 3201907018807" }, received);

        await remote.DisconnectAsync();
        Assert.False(remote.IsConnected);
        // After DisconnectAsync any send must throw rather than be dropped silently.
        await Assert.ThrowsAsync<InvalidOperationException>(() => remote.SendKeyAsync(RemoteKey.Home));

        var again = await remote.ConnectAsync("127.0.0.1", first.Token);
        Assert.Equal((true, first.Token), (again.Success, again.Token));
    }

    [Fact]
    public async Task ConnectToAClosedPortOrARefusingTvFailsAndSendingWithoutAConnectionThrows()
    {
        // Nothing is expected to listen on port 1, so the failure must come back in the result,
        // with an Error text and no token, rather than as an exception.
        using var remote = new SamsungTvRemote(wsPort: 1, restPort: 1);
        var result = await remote.ConnectAsync("127.0.0.1", null);
        Assert.Equal((false, null), (result.Success, result.Token));
        Assert.NotNull(result.Error);
        await Assert.ThrowsAsync<InvalidOperationException>(() => remote.SendTextAsync("x"));

        // A TV that refuses closes the socket before ms.channel.connect.
        var free = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 and stopping at once yields a port number that was free a moment ago
        // for the HttpListener to take.
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var tv = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        tv.Start();
        // Serves exactly one WebSocket upgrade and closes it with PolicyViolation, as a TV that
        // refuses pairing would.
        _ = Task.Run(async () =>
        {
            var ws = (await (await tv.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "refused", default);
        });
        // TLS is turned off because the HttpListener here serves plain http on a single port.
        using var refused = new SamsungTvRemote(useTls: false, wsPort: port);
        Assert.False((await refused.ConnectAsync("127.0.0.1", null)).Success);
    }
}
