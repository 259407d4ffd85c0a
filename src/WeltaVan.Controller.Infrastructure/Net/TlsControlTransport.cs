using System.Net.Security;
using System.Net.Sockets;
using WeltaVan.Controller.Core.Abstractions;
using WeltaVan.Shared.Protocol.Security;

namespace WeltaVan.Controller.Infrastructure.Net;

/// <summary>
/// Client transport: opens a TCP connection and upgrades it to TLS,
/// checking the agent certificate thumbprint against a pinned one when set.
/// </summary>
public sealed class TlsControlTransport : IControlTransport
{
    private string? _pinnedThumbprint;
    private string? _lastServerThumbprint;

    public string? LastServerThumbprint => _lastServerThumbprint;

    public void SetPinnedThumbprint(string? thumbprint) => _pinnedThumbprint = thumbprint;

    public async Task<Stream> ConnectAsync(string host, int port, CancellationToken ct = default)
    {
        var tcp = new TcpClient { NoDelay = true };
        await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);

        return await TlsFactory.AuthenticateClientAsync(
            tcp.GetStream(),
            targetHost: host,
            pinnedThumbprint: _pinnedThumbprint,
            onServerThumbprint: t => _lastServerThumbprint = t,
            ct: ct).ConfigureAwait(false);
    }
}
