/*
 * Runs one control session with a remote device. ConnectAsync opens a transport stream, wraps it
 * in a MessageChannel, starts its receive loop, sends a PIN pairing request and starts a heartbeat
 * loop. Incoming frames go through OnFrame, which updates the public properties and raises events,
 * and the state reaches Connected only when an accepted PairingResponse arrives. Outbound sends
 * are gated by Mode and by the permissions the device granted. Teardown is the shared stop path
 * for local stop, remote stop, rejection, channel faults and heartbeat timeout, and it leaves the
 * object ready for another ConnectAsync.
 */
using Microsoft.Extensions.Logging;
using WeltaVan.Controller.Core.Abstractions;
using WeltaVan.Controller.Core.Input;
using WeltaVan.Shared.Contracts;
using WeltaVan.Shared.Contracts.Messages;
using WeltaVan.Shared.Protocol;
using WeltaVan.Shared.Protocol.Framing;

namespace WeltaVan.Controller.Core.Session;

/// <summary>
/// Cihazla olan əlaqəni idarə edən əsas mantiq.
/// Transport, Media və UI qatlarından təcrid olunub — unit-test edilə bilir.
/// </summary>
public sealed class SessionController : IDisposable
{
    private readonly IControlTransport _transport;
    private readonly IClock _clock;
    private readonly ILogger<SessionController> _log;
    private MessageChannel? _channel;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// This is updated by every inbound frame, video included, so the heartbeat timeout measures
    /// silence of any kind rather than missing heartbeat replies.
    /// </summary>
    private long _lastInboundMs;
    /// <summary>
    /// Only a reply that echoes this exact value is used for the round trip, so replies to older
    /// pings are ignored.
    /// </summary>
    private long _lastPingSentMs;
    private long _pingRoundTripMs;

    public SessionController(IControlTransport transport, IClock clock, ILogger<SessionController> log)
    {
        _transport = transport;
        _clock = clock;
        _log = log;
    }

    // ---------- observable state ----------
    public ConnectionState State { get; private set; } = ConnectionState.Idle;
    public DeviceInfo? RemoteDevice { get; private set; }
    public SessionPermissions Permissions { get; private set; } = SessionPermissions.None;
    public SessionMode Mode { get; private set; } = SessionMode.FullControl;
    public ScreenConfiguration Screen { get; private set; } = new();

    public string ControllerName { get; set; } = Environment.MachineName;
    public string ControllerId { get; set; } = "";

    public event Action<ConnectionState>? StateChanged;
    public event Action<VideoFramePayload, byte[]>? VideoFrameReceived;
    public event Action<DeviceInfo>? DeviceInfoReceived;
    public event Action<ScreenConfiguration>? ScreenChanged;
    public event Action<string>? ClipboardReceived;
    public event Action<ErrorPayload>? ErrorReceived;
    public event Action<int>? RoundTripUpdated;
    public event Action<string>? SessionStopped;

    // ---------- connection lifecycle ----------
    public async Task<bool> ConnectAsync(
        string host, int port, string pin, SessionMode mode,
        SessionPermissions requested, CancellationToken ct = default)
    {
        // This stops any previous channel and its loops. The old token source is disposed next
        // because Teardown only cancels it.
        Teardown();
        _cts?.Dispose();
        Mode = mode;
        SetState(ConnectionState.Connecting);

        var stream = await _transport.ConnectAsync(host, port, ct).ConfigureAwait(false);
        _channel = new MessageChannel(stream);
        _channel.FrameReceived += OnFrame;
        _channel.Faulted += OnFaulted;
        _channel.Closed += OnClosed;

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The receive loop is running before the pairing request is sent, so the device's response
        // can reach OnFrame.
        _ = _channel.ReceiveLoopAsync(_cts.Token);

        SetState(ConnectionState.Pairing);
        try
        {
            await _channel.SendAsync(MessageType.PairingRequest, new PairingRequestPayload
            {
                ControllerName = ControllerName,
                ControllerId = ControllerId,
                Method = PairingMethod.Pin,
                Pin = pin,
                RequestedMode = mode,
                RequestedPermissions = requested,
            }, _cts.Token).ConfigureAwait(false);
        }
        catch
        {
            Teardown();
            SetState(ConnectionState.Failed);
            throw;
        }

        // The timeout clock starts when the request goes out. A true return means only that the
        // request was sent; acceptance or rejection arrives later through HandlePairing.
        _lastInboundMs = _clock.NowMs;
        _ = HeartbeatLoopAsync(_cts.Token);
        return true;
    }

    // ---------- sending ----------
    public async Task SendInputAsync(Input.InputCommand cmd)
    {
        if (_channel == null || Mode == SessionMode.ViewOnly) return;
        // Without the touch permission, only keyboard, text and global-action commands pass. This
        // includes the Back action the translator produces for a right-button release.
        if (!Permissions.HasFlag(SessionPermissions.TouchAndGestures) &&
            cmd.Type is not (MessageType.KeyCommand or MessageType.TextInput or MessageType.GlobalAction))
            return;
        await _channel.SendAsync(cmd.Type, cmd.Payload).ConfigureAwait(false);
    }

    public async Task SendTextAsync(string text)
    {
        if (_channel == null || Mode == SessionMode.ViewOnly) return;
        if (!Permissions.HasFlag(SessionPermissions.Keyboard)) return;
        await _channel.SendAsync(MessageType.TextInput, new TextInputPayload { Text = text }).ConfigureAwait(false);
    }

    public async Task SendKeyAsync(KeyCommandType key)
    {
        if (_channel == null || Mode == SessionMode.ViewOnly) return;
        if (!Permissions.HasFlag(SessionPermissions.Keyboard)) return;
        await _channel.SendAsync(MessageType.KeyCommand, new KeyCommandPayload { Key = key }).ConfigureAwait(false);
    }

    public async Task SendGlobalActionAsync(GlobalActionType action)
    {
        if (_channel == null || Mode == SessionMode.ViewOnly) return;
        await _channel.SendAsync(MessageType.GlobalAction, new GlobalActionPayload { Action = action }).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the other sends, this one is not blocked in view-only mode.
    /// </summary>
    public async Task RequestQualityAsync(QualityMode mode)
    {
        if (_channel == null) return;
        await _channel.SendAsync(MessageType.QualityChange, new QualityChangePayload { Mode = mode }).ConfigureAwait(false);
    }

    public async Task StopAsync(string reason = "controller-stop")
    {
        try
        {
            // The stop message is best-effort. A failed send still leads to Idle and Teardown.
            if (_channel != null)
                await _channel.SendAsync(MessageType.SessionStop, new SessionStopPayload { Reason = reason }).ConfigureAwait(false);
        }
        catch { /* best-effort */ }
        SetState(ConnectionState.Idle);
        Teardown();
    }

    // ---------- inbound ----------
    private void OnFrame(Frame frame)
    {
        _lastInboundMs = _clock.NowMs;
        var env = frame.Envelope;

        switch (env.Type)
        {
            case MessageType.PairingResponse:
                HandlePairing(env.GetPayload<PairingResponsePayload>()!);
                break;
            case MessageType.DeviceInfo:
                RemoteDevice = env.GetPayload<DeviceInfo>();
                if (RemoteDevice is { } info)
                    DeviceInfoReceived?.Invoke(info);
                break;
            case MessageType.ScreenConfiguration:
                if (env.GetPayload<ScreenConfiguration>() is { } sc)
                {
                    Screen = sc;
                    ScreenChanged?.Invoke(sc);
                }
                break;
            case MessageType.OrientationChanged:
                if (env.GetPayload<OrientationChangedPayload>() is { } orient)
                {
                    // Any other ScreenConfiguration properties start from their defaults here
                    // instead of being carried over from the previous Screen.
                    Screen = new ScreenConfiguration
                    {
                        Width = orient.Width,
                        Height = orient.Height,
                        Orientation = orient.Orientation,
                    };
                    ScreenChanged?.Invoke(Screen);
                }
                break;
            case MessageType.VideoFrame:
                if (env.GetPayload<VideoFramePayload>() is { } vf)
                    VideoFrameReceived?.Invoke(vf, frame.Binary);
                break;
            case MessageType.ClipboardUpdate:
                if (env.GetPayload<ClipboardUpdatePayload>() is { } clip)
                    ClipboardReceived?.Invoke(clip.Text);
                break;
            case MessageType.Heartbeat:
                if (env.GetPayload<HeartbeatPayload>() is { } hb && hb.SentTicks == _lastPingSentMs)
                {
                    _pingRoundTripMs = _clock.NowMs - hb.SentTicks;
                    RoundTripUpdated?.Invoke((int)_pingRoundTripMs);
                }
                break;
            case MessageType.SessionStop:
                var stop = env.GetPayload<SessionStopPayload>();
                // The event fires before Teardown, and "device-stop" is used when the payload
                // carries no reason.
                SessionStopped?.Invoke(stop?.Reason ?? "device-stop");
                Teardown();
                SetState(ConnectionState.Idle);
                break;
            case MessageType.ErrorMessage:
                if (env.GetPayload<ErrorPayload>() is { } err) ErrorReceived?.Invoke(err);
                break;
        }
    }

    private void HandlePairing(PairingResponsePayload resp)
    {
        if (resp == null) return;
        // A rejection is raised as a fatal error, the channel is torn down, and the state becomes
        // Failed.
        if (!resp.Accepted)
        {
            ErrorReceived?.Invoke(new ErrorPayload
            {
                Code = "pairing-rejected",
                Message = resp.RejectReason ?? "Rədd edildi",
                Fatal = true,
            });
            Teardown();
            SetState(ConnectionState.Failed);
            return;
        }
        Permissions = resp.GrantedPermissions;
        if (resp.Device != null)
        {
            RemoteDevice = resp.Device;
            DeviceInfoReceived?.Invoke(resp.Device);
        }
        // The session id is stored on the channel before Connected is announced.
        if (_channel != null && resp.SessionId != null)
            _channel.SessionId = resp.SessionId;

        SetState(ConnectionState.Connected);
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(ProtocolConstants.HeartbeatIntervalMs, ct).ConfigureAwait(false);
                // Teardown sets _channel to null, so a pending loop also exits here when its delay
                // is not cancelled in time.
                if (_channel == null) break;

                if (_clock.NowMs - _lastInboundMs > ProtocolConstants.HeartbeatTimeoutMs)
                {
                    _log.LogWarning("Heartbeat timeout, bağlantı itdi");
                    Teardown();
                    SetState(ConnectionState.Disconnected);
                    break;
                }
                // The current clock value serves both as the ping's identity and as its send time.
                _lastPingSentMs = _clock.NowMs;
                await _channel.SendAsync(MessageType.Heartbeat,
                    new HeartbeatPayload { SentTicks = _lastPingSentMs }, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* normal */ }
        catch (Exception ex) { _log.LogError(ex, "Heartbeat xətası"); }
    }

    private void OnFaulted(Exception ex)
    {
        _log.LogError(ex, "Kanal xətası");
        Teardown();
        SetState(ConnectionState.Disconnected);
    }

    private void OnClosed()
    {
        // A close seen while Connecting, Idle or Failed does not change the state, and this path
        // does not tear the channel down.
        if (State is ConnectionState.Connected or ConnectionState.Pairing)
            SetState(ConnectionState.Disconnected);
    }

    private void SetState(ConnectionState s)
    {
        // Repeating the same state raises no event.
        if (State == s) return;
        State = s;
        StateChanged?.Invoke(s);
    }

    /// <summary>Stops the network stack while keeping this controller alive
    /// for a subsequent ConnectAsync.</summary>
    private void Teardown()
    {
        try { _cts?.Cancel(); } catch { /* already disposed */ }
        if (_channel != null)
        {
            // A late Closed or Faulted from this channel must not act on the next one.
            _channel.FrameReceived -= OnFrame;
            _channel.Faulted -= OnFaulted;
            _channel.Closed -= OnClosed;
            _channel.Dispose();
        }
        _channel = null;
    }

    public void Dispose()
    {
        Teardown();
        _cts?.Dispose();
    }
}
