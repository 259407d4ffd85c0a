using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using Microsoft.Extensions.Logging.Abstractions;
using WeltaVan.Controller.Core.Abstractions;
using WeltaVan.Controller.Core.Input;
using WeltaVan.Controller.Core.Session;
using WeltaVan.Controller.Infrastructure.Net;
using WeltaVan.Shared.Contracts;
using WeltaVan.Shared.Contracts.Messages;
using WeltaVan.Shared.Protocol;
using WeltaVan.Stubs.Agent;
using static WeltaVan.Tests.TestHelpers;

namespace WeltaVan.Tests.Session;

/// <summary>SessionController + TlsControlTransport against the agent stand-in on loopback.</summary>
public sealed class SessionTests : IDisposable
{
    /// <summary>
    /// A clock the test moves by hand, so heartbeat timing does not depend on real time.
    /// </summary>
    private sealed class ManualClock : IClock
    {
        public long NowMs { get; set; } = 1_000_000;
        public DateTimeOffset Now => DateTimeOffset.FromUnixTimeMilliseconds(NowMs);
    }

    private readonly AgentStandIn _agent = new(0, "123456");
    private readonly TlsControlTransport _transport = new();
    private readonly ConcurrentQueue<Envelope> _received = new();
    private readonly List<ConnectionState> _states = new();
    private readonly SessionController _session;

    public SessionTests() : this(new SystemClock()) { }

    /// <summary>
    /// The clock is passed only to the session; the public constructor uses the system clock, and
    /// the heartbeat test builds a second instance with a ManualClock.
    /// </summary>
    private SessionTests(IClock clock)
    {
        _agent.Start();
        _agent.Received += _received.Enqueue;
        _session = new SessionController(_transport, clock, NullLogger<SessionController>.Instance);
        _session.StateChanged += _states.Add;
    }

    public void Dispose()
    {
        _session.Dispose();
        _agent.Dispose();
    }

    /// <summary>
    /// Waits for either Connected or Failed, so callers can assert both successful and rejected
    /// pairings.
    /// </summary>
    private async Task ConnectAsync(SessionMode mode = SessionMode.FullControl, SessionPermissions permissions = SessionPermissions.Default, string pin = "123456")
    {
        await _session.ConnectAsync("127.0.0.1", _agent.Port, pin, mode, permissions);
        await Until(() => _session.State is ConnectionState.Connected or ConnectionState.Failed);
    }

    /// <summary>
    /// Last throws when no such message exists, so callers first wait until one has arrived.
    /// </summary>
    private Envelope ReceivedOf(MessageType type) => _received.Last(e => e.Type == type);

    /// <summary>
    /// Counts established connections whose local port is the agent's, that is, agent-side ends, to
    /// show an earlier connection was closed.
    /// </summary>
    private int OpenConnections() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
        .Count(c => c.LocalEndPoint.Port == _agent.Port && c.State == TcpState.Established);

    [Fact]
    public async Task RightPinConnectsWithTheGrantedPermissionsScreenAndFrame()
    {
        ScreenConfiguration? screen = null;
        byte[]? frame = null;
        _session.ScreenChanged += s => screen = s;
        _session.VideoFrameReceived += (_, bytes) => frame = bytes;

        // Only ViewScreen and Keyboard are requested, and the session must report exactly those as
        // granted.
        await ConnectAsync(permissions: SessionPermissions.ViewScreen | SessionPermissions.Keyboard);
        await Until(() => frame != null);

        Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Pairing, ConnectionState.Connected }, _states);
        Assert.Equal(SessionPermissions.ViewScreen | SessionPermissions.Keyboard, _session.Permissions);
        Assert.Equal(_agent.Device.DeviceId, _session.RemoteDevice!.DeviceId);
        Assert.Equal(_agent.Thumbprint, _transport.LastServerThumbprint);
        Assert.Equal((1080, 2400), (screen!.Width, screen.Height));
        Assert.Equal("placeholder frame"u8.ToArray(), frame);

        await _session.SendTextAsync("hi");
        await Until(() => _received.Any(e => e.Type == MessageType.TextInput));
        // Messages after pairing carry the session id the agent assigned, while the pairing
        // request itself went out with an empty one.
        Assert.Equal(_agent.SessionId, ReceivedOf(MessageType.TextInput).Sid);
        Assert.Equal("", ReceivedOf(MessageType.PairingRequest).Sid);
    }

    [Fact]
    public async Task WrongPinFailsWithPairingRejected()
    {
        ErrorPayload? error = null;
        _session.ErrorReceived += e => error = e;
        // The agent expects 123456, so 000000 ends in a fatal pairing-rejected error and the
        // Failed state.
        await ConnectAsync(pin: "000000");
        Assert.Equal(ConnectionState.Failed, _session.State);
        Assert.Equal(("pairing-rejected", "wrong PIN", true), (error!.Code, error.Message, error.Fatal));
    }

    [Fact]
    public async Task OnlyThePinnedThumbprintIsAccepted()
    {
        _transport.SetPinnedThumbprint(new string('0', 64));
        // A wrong pin makes the handshake fail with an exception out of ConnectAsync; the same
        // session then connects once the right thumbprint is pinned.
        await Assert.ThrowsAsync<AuthenticationException>(() => ConnectAsync());
        _transport.SetPinnedThumbprint(_agent.Thumbprint);
        await ConnectAsync();
        Assert.Equal(ConnectionState.Connected, _session.State);
    }

    [Fact]
    public async Task InboundMessagesReachTheirEventsAndAStopFromTheDeviceEndsInIdle()
    {
        var events = new ConcurrentQueue<string>();
        _session.DeviceInfoReceived += d => events.Enqueue("device " + d.Name);
        _session.ScreenChanged += s => events.Enqueue($"screen {s.Width}x{s.Height} {s.Orientation}");
        _session.ClipboardReceived += t => events.Enqueue("clip " + t);
        _session.ErrorReceived += e => events.Enqueue("error " + e.Message);
        _session.SessionStopped += r => events.Enqueue("stopped " + r);
        await ConnectAsync();
        // Connecting delivers DeviceInfo and ScreenChanged first, so the test waits for those two
        // before driving the agent.
        await Until(() => events.Count == 2);

        await _agent.SendAsync(MessageType.DeviceInfo, new DeviceInfo { Name = "Renamed" });
        foreach (var line in new[] { "rotate", "clip copied", "error disk full", "stop" })
            await _agent.HandleCommandAsync(line);
        await Until(() => _session.State == ConnectionState.Idle);

        Assert.Equal(new[] { "device WeltaVan agent stand-in", "screen 1080x2400 Portrait", "device Renamed",
            "screen 2400x1080 Landscape", "clip copied", "error disk full", "stopped agent-stop" }, events);
        Assert.Equal("Renamed", _session.RemoteDevice!.Name);
        Assert.Equal(ScreenOrientation.Landscape, _session.Screen.Orientation);
    }

    [Theory]
    [InlineData(SessionMode.FullControl, SessionPermissions.Default, "Tap TextInput KeyCommand GlobalAction QualityChange")]
    [InlineData(SessionMode.FullControl, SessionPermissions.ViewScreen, "GlobalAction QualityChange")]
    [InlineData(SessionMode.ViewOnly, SessionPermissions.All, "QualityChange")]
    public async Task OutboundCommandsFollowPermissionsAndMode(SessionMode mode, SessionPermissions permissions, string expected)
    {
        await ConnectAsync(mode, permissions);
        var translator = new InputTranslator();
        translator.PointerDown(0.25, 0.75, PointerButton.Left, 0);
        // Down then up at the same point after 50 ms yields a list of messages; element 1 is sent
        // and expected to arrive as a Tap with y 0.75.
        await _session.SendInputAsync(translator.PointerUp(0.25, 0.75, PointerButton.Left, 50)[1]);
        await _session.SendTextAsync("abc");
        await _session.SendKeyAsync(KeyCommandType.Enter);
        await _session.SendGlobalActionAsync(GlobalActionType.Home);
        await _session.RequestQualityAsync(QualityMode.High);
        // QualityChange is sent last and passes every case, so its arrival means every earlier
        // allowed command has arrived too.
        await Until(() => _received.Any(e => e.Type == MessageType.QualityChange));

        // Pairing and heartbeat traffic is dropped, leaving only the commands under test.
        var sent = _received.Where(e => e.Type is not (MessageType.PairingRequest or MessageType.Heartbeat)).ToList();
        Assert.Equal(expected, string.Join(' ', sent.Select(e => e.Type)));
        Assert.Equal(QualityMode.High, ReceivedOf(MessageType.QualityChange).GetPayload<QualityChangePayload>()!.Mode);
        // With fewer than five commands the per-payload checks below would index the wrong
        // messages, so they run only when all passed.
        if (sent.Count < 5) return;
        Assert.Equal(0.75, sent[0].GetPayload<TapPayload>()!.Y);
        Assert.Equal("abc", sent[1].GetPayload<TextInputPayload>()!.Text);
        Assert.Equal(KeyCommandType.Enter, sent[2].GetPayload<KeyCommandPayload>()!.Key);
        Assert.Equal(GlobalActionType.Home, sent[3].GetPayload<GlobalActionPayload>()!.Action);
    }

    [Fact]
    public async Task HeartbeatEchoGivesARoundTripAndSilenceOverEightSecondsDisconnects()
    {
        var clock = new ManualClock();
        using var test = new SessionTests(clock);
        var roundTrip = -1;
        test._session.RoundTripUpdated += ms => roundTrip = ms;
        await test.ConnectAsync();
        // The manual clock has not moved, so the first heartbeat echo measures a round trip of 0
        // ms.
        await Until(() => roundTrip == 0);

        // Moving the clock 8001 ms, just past eight seconds without an echo, must drop the session
        // to Disconnected, not Idle.
        clock.NowMs += 8001;
        await Until(() => test._session.State == ConnectionState.Disconnected);
    }

    [Fact]
    public async Task StopSendsSessionStopEndsInIdleAndALaterConnectWorks()
    {
        await ConnectAsync();
        await _session.StopAsync();
        await Until(() => _received.Any(e => e.Type == MessageType.SessionStop));
        // Skip(2) passes over Connecting and Pairing; a controller stop goes straight from
        // Connected to Idle.
        Assert.Equal(new[] { ConnectionState.Connected, ConnectionState.Idle }, _states.Skip(2));
        Assert.Equal("controller-stop", ReceivedOf(MessageType.SessionStop).GetPayload<SessionStopPayload>()!.Reason);

        await ConnectAsync();
        Assert.Equal(ConnectionState.Connected, _session.State);

        // Connecting again without a stop closes the earlier connection.
        await ConnectAsync();
        // Only one agent-side connection may remain once the new session is up, proving the
        // earlier one was closed.
        await Until(() => OpenConnections() == 1);
        Assert.Equal(ConnectionState.Connected, _session.State);
    }
}
