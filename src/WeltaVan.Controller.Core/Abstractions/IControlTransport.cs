/*
 * Opens a cancellable byte stream to a given host and port.
 */
namespace WeltaVan.Controller.Core.Abstractions;

public interface IControlTransport
{
    Task<Stream> ConnectAsync(string host, int port, CancellationToken ct = default);
}
