/*
 * Drives a TV's WebSocket remote-control channel. ConnectAsync opens the socket and waits for the
 * channel-connect event, which may carry a pairing token, then starts a background loop that
 * drains incoming frames. Keys and text go out as JSON frames on that socket, while app launch is
 * a separate HTTP POST to the REST port using the host remembered from the last ConnectAsync. The
 * key map turns RemoteKey values into the TV's key codes.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using WeltaVan.Shared.Contracts;

namespace WeltaVan.Controller.Infrastructure.Tv;

/// <summary>
/// Token is the token in effect after connecting, either granted by the TV or the one passed in; on
/// failure it is null and Error holds the exception message.
/// </summary>
public sealed record TvConnectResult(bool Success, string? Token, string? Error = null);

public sealed class SamsungTvRemote : ITvRemote, IDisposable
{
    private readonly int _wsPort;
    private readonly int _restPort;
    private readonly bool _useTls;
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _loopCts;
    private readonly string _clientName;
    private string _lastHost = "";

    public DeviceKind Kind => DeviceKind.SamsungTizen;
    public bool IsConnected => _ws?.State == WebSocketState.Open;
    public string? Token { get; private set; }

    /// <summary>
    /// The WebSocket port is used whichever scheme useTls selects; the REST port is used only by
    /// LaunchAppAsync.
    /// </summary>
    public SamsungTvRemote(string clientName = "WeltaVan", bool useTls = true,
        int wsPort = 8002, int restPort = 8001)
    {
        _clientName = clientName;
        _useTls = useTls;
        _wsPort = wsPort;
        _restPort = restPort;
    }

    public async Task<TvConnectResult> ConnectAsync(string host, string? token, CancellationToken ct = default)
    {
        try
        {
            _lastHost = host;
            // The client name travels Base64-encoded in the query, e.g. "WeltaVan" becomes
            // "V2VsdGFWYW4=".
            var name = Convert.ToBase64String(Encoding.UTF8.GetBytes(_clientName));
            var scheme = _useTls ? "wss" : "ws";
            var url = $"{scheme}://{host}:{_wsPort}/api/v2/channels/samsung.remote.control?name={name}";
            // Without a token the request carries no token parameter, which is the case for a
            // client the TV has not yet paired.
            if (!string.IsNullOrEmpty(token)) url += $"&token={token}";

            var ws = new ClientWebSocket();
            ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true; // TV self-signed
            await ws.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);
            // _ws and Token are set before the channel-connect wait, so IsConnected already reads
            // true while the TV is still deciding.
            _ws = ws;
            Token = token;

            // Read until ms.channel.connect (token may arrive in the first frame); a TV that refuses closes first.
            var granted = await AwaitChannelConnectAsync(ws, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("TV bağlantını rədd etdi");
            // An empty result means the connect event carried no token, so the token passed in is
            // kept.
            if (!string.IsNullOrEmpty(granted)) Token = granted;

            // The loop's source is linked to the caller's token, so cancelling the ct given to
            // ConnectAsync also stops the loop; the task is not awaited and catches its own
            // errors.
            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _ = ReceiveLoopAsync(_loopCts.Token);
            return new TvConnectResult(true, Token);
        }
        catch (Exception ex)
        {
            // Refusal, timeout, socket errors and bad JSON all come back as a failed result
            // instead of being thrown.
            return new TvConnectResult(false, null, ex.Message);
        }
    }

    private static async Task<string?> AwaitChannelConnectAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Each ReceiveAsync result is parsed on its own, so a message must arrive whole within 16
        // KiB; otherwise Parse throws and ConnectAsync reports failure.
        var buffer = new byte[16 * 1024];
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A 35-second limit on top of the caller's token; when it expires ReceiveAsync throws and
        // ConnectAsync returns failure.
        timeout.CancelAfter(TimeSpan.FromSeconds(35));
        while (ws.State == WebSocketState.Open)
        {
            var res = await ws.ReceiveAsync(buffer, timeout.Token).ConfigureAwait(false);
            // A close frame, or the socket leaving Open, means refusal (null); events other than
            // ms.channel.connect are skipped.
            if (res.MessageType == WebSocketMessageType.Close) return null;
            var text = Encoding.UTF8.GetString(buffer, 0, res.Count);
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.TryGetProperty("event", out var ev) && ev.GetString() == "ms.channel.connect")
            {
                if (root.TryGetProperty("data", out var data) && data.TryGetProperty("token", out var tok))
                    return tok.GetString();
                return "";
            }
        }
        return null;
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Incoming frames are read and discarded; the loop ends on a close frame, on cancellation
        // or on any receive error.
        var buffer = new byte[16 * 1024];
        try
        {
            while (_ws?.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var res = await _ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (res.MessageType == WebSocketMessageType.Close) break;
            }
        }
        catch { /* closed */ }
    }

    /// <summary>
    /// Any RemoteKey the map does not list is sent as KEY_ENTER.
    /// </summary>
    public Task SendKeyAsync(RemoteKey key, CancellationToken ct = default)
    {
        var payload = new
        {
            method = "ms.remote.control",
            @params = new
            {
                Cmd = "Click",
                DataOfCmd = SamsungKeyMap.Map(key),
                Option = "false",
                TypeOfRemote = "SendRemoteKey"
            }
        };
        return SendJsonAsync(payload, ct);
    }

    public Task SendTextAsync(string text, CancellationToken ct = default)
    {
        // Text is sent as Base64 of its UTF-8 bytes, e.g. "hi" becomes "aGk=".
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        var payload = new
        {
            method = "ms.remote.control",
            @params = new { Cmd = b64, DataOfCmd = "base64", TypeOfRemote = "SendInputString" }
        };
        return SendJsonAsync(payload, ct);
    }

    public async Task LaunchAppAsync(string appId, CancellationToken ct = default)
    {
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        // _lastHost comes from the most recent ConnectAsync even if it failed; before any connect
        // it is empty and the URL has no host. A non-success status throws from
        // EnsureSuccessStatusCode.
        var url = $"http://{_lastHost}:{_restPort}/api/v2/applications/{appId}";
        (await http.PostAsync(url, null, ct).ConfigureAwait(false)).EnsureSuccessStatusCode();
    }

    private async Task SendJsonAsync(object payload, CancellationToken ct)
    {
        // Sends fail immediately when not connected; nothing is queued.
        if (_ws == null || _ws.State != WebSocketState.Open)
            throw new InvalidOperationException("TV bağlı deyil");
        var json = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json);
        // The whole payload is sent as a single text frame.
        await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
    }

    public async Task DisconnectAsync()
    {
        // The receive loop is cancelled first; the close handshake then runs with no cancellation,
        // any errors are ignored, and _ws is cleared so IsConnected reads false.
        try { _loopCts?.Cancel(); } catch { }
        if (_ws != null)
        {
            try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
            catch { }
            _ws.Dispose();
            _ws = null;
        }
    }

    /// <summary>
    /// Unlike DisconnectAsync, no close handshake is attempted; the socket is only disposed.
    /// </summary>
    public void Dispose()
    {
        try { _loopCts?.Cancel(); } catch { }
        _ws?.Dispose();
    }
}

public static class SamsungKeyMap
{
    /// <summary>
    /// The default arm maps every unlisted key to KEY_ENTER, the same code as Ok.
    /// </summary>
    public static string Map(RemoteKey key) => key switch
    {
        RemoteKey.Up => "KEY_UP",
        RemoteKey.Down => "KEY_DOWN",
        RemoteKey.Left => "KEY_LEFT",
        RemoteKey.Right => "KEY_RIGHT",
        RemoteKey.Ok => "KEY_ENTER",
        RemoteKey.Back => "KEY_RETURN",
        RemoteKey.Home => "KEY_HOME",
        RemoteKey.Menu => "KEY_MENU",
        RemoteKey.VolumeUp => "KEY_VOLUP",
        RemoteKey.VolumeDown => "KEY_VOLDOWN",
        RemoteKey.Mute => "KEY_MUTE",
        RemoteKey.ChannelUp => "KEY_CHUP",
        RemoteKey.ChannelDown => "KEY_CHDOWN",
        RemoteKey.Play => "KEY_PLAY",
        RemoteKey.Pause => "KEY_PAUSE",
        RemoteKey.Stop => "KEY_STOP",
        RemoteKey.Rewind => "KEY_REWIND",
        RemoteKey.FastForward => "KEY_FF",
        RemoteKey.Power => "KEY_POWER",
        RemoteKey.Source => "KEY_SOURCE",
        RemoteKey.Digit0 => "KEY_0",
        RemoteKey.Digit1 => "KEY_1",
        RemoteKey.Digit2 => "KEY_2",
        RemoteKey.Digit3 => "KEY_3",
        RemoteKey.Digit4 => "KEY_4",
        RemoteKey.Digit5 => "KEY_5",
        RemoteKey.Digit6 => "KEY_6",
        RemoteKey.Digit7 => "KEY_7",
        RemoteKey.Digit8 => "KEY_8",
        RemoteKey.Digit9 => "KEY_9",
        _ => "KEY_ENTER"
    };
}
