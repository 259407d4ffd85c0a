// Stand-in for the WeltaVan agent, the program on the phone, which is not in this repository.
// It is no phone and captures no screen: it serves the agent's TLS control channel with the shared
// protocol's own classes, pairs by PIN, sends a screen configuration and one frame of placeholder bytes,
// echoes heartbeats, prints what it receives, and answers the UDP discovery probe.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using WeltaVan.Shared.Contracts;
using WeltaVan.Shared.Contracts.Messages;
using WeltaVan.Shared.Protocol;
using WeltaVan.Shared.Protocol.Framing;
using WeltaVan.Shared.Protocol.Security;

namespace WeltaVan.Stubs.Agent;

public sealed class AgentStandIn : IDisposable
{
    private readonly X509Certificate2 _certificate = EphemeralCertificate.Create();
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private MessageChannel? _channel;

    public string Pin { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string Thumbprint => EphemeralCertificate.Thumbprint(_certificate);
    public string? SessionId { get; private set; }
    public DeviceInfo Device { get; }
    public ScreenConfiguration Screen { get; private set; } =
        new() { Width = 1080, Height = 2400, Orientation = ScreenOrientation.Portrait };

    /// <summary>Every message received from a controller, after it is printed.</summary>
    public event Action<Envelope>? Received;

    public AgentStandIn(int port = ProtocolConstants.DefaultControlPort, string? pin = null, string? name = null)
    {
        Pin = pin ?? PairingCrypto.GeneratePin();
        _listener = new TcpListener(IPAddress.Any, port);
        Device = new DeviceInfo
        {
            DeviceId = PairingCrypto.NewId(),
            Name = name ?? "WeltaVan agent stand-in",
            Manufacturer = "WeltaVan",
            Model = "Agent stand-in",
            Type = DeviceType.Phone,
            OsName = "stand-in",
            OsVersion = "1.0",
            ScreenWidth = Screen.Width,
            ScreenHeight = Screen.Height,
            Orientation = Screen.Orientation,
        };
    }

    /// <summary>Listens for controllers on the control port.</summary>
    public void Start()
    {
        _listener.Start();
        _ = AcceptLoopAsync(_cts.Token);
    }

    /// <summary>Answers `WELTAVAN?` on the discovery port with `WELTAVAN!` and the beacon JSON.</summary>
    public void StartDiscovery()
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Any, ProtocolConstants.DefaultDiscoveryPort));
        var beacon = Encoding.UTF8.GetBytes(ProtocolConstants.DiscoveryMagic + "!" + JsonSerializer.Serialize(new
        {
            Device.DeviceId, Device.Name, Device.Model, Device.OsVersion, Port
        }, ProtocolJson.Options));
        _ = Task.Run(async () =>
        {
            using (udp)
                while (!_cts.IsCancellationRequested)
                {
                    var probe = await udp.ReceiveAsync(_cts.Token);
                    if (Encoding.UTF8.GetString(probe.Buffer) == ProtocolConstants.DiscoveryMagic + "?")
                        await udp.SendAsync(beacon, probe.RemoteEndPoint, _cts.Token);
                }
        });
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var tcp = await _listener.AcceptTcpClientAsync(ct);
            _ = Task.Run(async () =>
            {
                try
                {
                    var ssl = await TlsFactory.AuthenticateServerAsync(tcp.GetStream(), _certificate, ct);
                    var channel = new MessageChannel(ssl);
                    channel.FrameReceived += frame => _ = OnFrameAsync(channel, frame);
                    await channel.ReceiveLoopAsync(ct);
                    channel.Dispose();
                }
                catch (Exception ex) { Console.WriteLine($"[agent] connection: {ex.Message}"); }
            }, ct);
        }
    }

    private async Task OnFrameAsync(MessageChannel channel, Frame frame)
    {
        var env = frame.Envelope;
        Console.WriteLine($"[agent] received {env.Type} sid={env.Sid} {env.Payload}");
        Received?.Invoke(env);
        if (env.Type == MessageType.Heartbeat)
            await channel.SendAsync(MessageType.Heartbeat, env.Payload);
        if (env.Type != MessageType.PairingRequest) return;

        var request = env.GetPayload<PairingRequestPayload>()!;
        if (request.Pin != Pin)
        {
            await channel.SendAsync(MessageType.PairingResponse, new PairingResponsePayload { Accepted = false, RejectReason = "wrong PIN" });
            return;
        }
        _channel = channel;
        channel.SessionId = SessionId = PairingCrypto.NewId();
        await channel.SendAsync(MessageType.PairingResponse, new PairingResponsePayload
        {
            Accepted = true,
            SessionId = SessionId,
            DeviceKey = PairingCrypto.NewDeviceKey(),
            Device = Device,
            GrantedPermissions = request.RequestedPermissions,
        });
        await channel.SendAsync(MessageType.ScreenConfiguration, Screen);
        var placeholder = Encoding.ASCII.GetBytes("placeholder frame");
        await channel.SendBinaryAsync(MessageType.VideoFrame, new VideoFramePayload
        {
            FrameId = 1, Width = Screen.Width, Height = Screen.Height, IsKeyFrame = true, PayloadLength = placeholder.Length,
        }, placeholder);
    }

    /// <summary>Sends a message to the paired controller.</summary>
    public Task SendAsync<T>(MessageType type, T payload) =>
        _channel?.SendAsync(type, payload) ?? throw new InvalidOperationException("no controller is paired");

    /// <summary>A console line: `clip TEXT`, `rotate`, `error TEXT` or `stop`.</summary>
    public Task HandleCommandAsync(string line)
    {
        var (verb, text) = line.IndexOf(' ') is var i and > 0 ? (line[..i], line[(i + 1)..]) : (line, "");
        switch (verb)
        {
            case "clip": return SendAsync(MessageType.ClipboardUpdate, new ClipboardUpdatePayload { Text = text });
            case "error": return SendAsync(MessageType.ErrorMessage, new ErrorPayload { Code = "agent-error", Message = text });
            case "stop": return SendAsync(MessageType.SessionStop, new SessionStopPayload { Reason = "agent-stop", InitiatedByDevice = true });
            case "rotate":
                Screen = new ScreenConfiguration
                {
                    Width = Screen.Height,
                    Height = Screen.Width,
                    Orientation = Screen.Orientation == ScreenOrientation.Portrait ? ScreenOrientation.Landscape : ScreenOrientation.Portrait,
                };
                return SendAsync(MessageType.OrientationChanged, new OrientationChangedPayload
                {
                    Orientation = Screen.Orientation, Width = Screen.Width, Height = Screen.Height,
                });
            default:
                Console.WriteLine("[agent] commands: clip TEXT | rotate | error TEXT | stop");
                return Task.CompletedTask;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        _channel?.Dispose();
    }
}
