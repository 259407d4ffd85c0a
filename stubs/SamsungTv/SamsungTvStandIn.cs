// Stand-in for a Samsung TV, which this machine lacks. It is no TV and shows nothing: it serves the two
// endpoints SamsungTvRemote talks to, on 127.0.0.1. The remote-control WebSocket (TLS with a self-signed
// certificate) grants a token in `ms.channel.connect`, keeping one it issued before, and prints each key
// and text command it receives; the REST call that launches an app prints the app id and answers 200.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server.Features;
using WeltaVan.Shared.Protocol.Security;

namespace WeltaVan.Stubs.SamsungTv;

public sealed class SamsungTvStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, byte> _tokens = new();

    /// <summary>Each command received, as printed: `key KEY_..`, `text ..` or `app ..`.</summary>
    public event Action<string>? Received;

    public int WsPort => PortOf("https");
    public int RestPort => PortOf("http");

    public SamsungTvStandIn(int wsPort = 8002, int restPort = 8001)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        var certificate = EphemeralCertificate.Create("Samsung TV stand-in");
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, wsPort, o => o.UseHttps(certificate));
            k.Listen(IPAddress.Loopback, restPort);
        });
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Map("/api/v2/channels/samsung.remote.control", RemoteControlAsync);
        _app.MapPost("/api/v2/applications/{appId}", (string appId) => { Print("app " + appId); return Results.Ok(); });
    }

    private int PortOf(string scheme) =>
        new Uri(_app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First(a => a.StartsWith(scheme + "://"))).Port;

    public Task StartAsync() => _app.StartAsync();

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    private void Print(string line)
    {
        Console.WriteLine("[tv] " + line);
        Received?.Invoke(line);
    }

    private async Task RemoteControlAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        string? token = context.Request.Query["token"];
        if (token is null || !_tokens.ContainsKey(token))
            _tokens.TryAdd(token = PairingCrypto.NewId()[..8], 0);
        var name = Encoding.UTF8.GetString(Convert.FromBase64String(context.Request.Query["name"].ToString()));
        Console.WriteLine($"[tv] {name} connected, token {token}");

        using var ws = await context.WebSockets.AcceptWebSocketAsync();
        var connect = JsonSerializer.SerializeToUtf8Bytes(new { @event = "ms.channel.connect", data = new { token } });
        await ws.SendAsync(connect, WebSocketMessageType.Text, true, context.RequestAborted);

        var buffer = new byte[16 * 1024];
        while (ws.State == WebSocketState.Open)
        {
            var res = await ws.ReceiveAsync(buffer, context.RequestAborted);
            if (res.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                break;
            }
            using var doc = JsonDocument.Parse(buffer.AsMemory(0, res.Count));
            var p = doc.RootElement.GetProperty("params");
            if (p.GetProperty("TypeOfRemote").GetString() == "SendRemoteKey")
                Print("key " + p.GetProperty("DataOfCmd").GetString());
            else if (p.GetProperty("TypeOfRemote").GetString() == "SendInputString")
                Print("text " + Encoding.UTF8.GetString(Convert.FromBase64String(p.GetProperty("Cmd").GetString()!)));
        }
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
