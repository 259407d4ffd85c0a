/*
 * Declares the contract each TV backend implements: connect to a host with an optional token, then
 * send keys, text or app launches, and finally disconnect. Kind and IsConnected describe the
 * backend and its connection state.
 */
using WeltaVan.Shared.Contracts;

namespace WeltaVan.Controller.Infrastructure.Tv;

/// <summary>
/// Generic interface for physical-TV remote replacement.
/// </summary>
public interface ITvRemote : IDisposable
{
    DeviceKind Kind { get; }
    bool IsConnected { get; }
    string? Token { get; }

    /// <summary>Open a control connection.</summary>
    Task<TvConnectResult> ConnectAsync(string host, string? token, CancellationToken ct = default);

    /// <summary>Send a single remote key.</summary>
    Task SendKeyAsync(RemoteKey key, CancellationToken ct = default);

    /// <summary>Type a string into the TV's focused input field.</summary>
    Task SendTextAsync(string text, CancellationToken ct = default);

    /// <summary>Launch a TV app by id.</summary>
    Task LaunchAppAsync(string appId, CancellationToken ct = default);

    Task DisconnectAsync();
}
