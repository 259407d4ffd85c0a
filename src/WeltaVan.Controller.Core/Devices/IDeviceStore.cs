/*
 * Asynchronous store of registered devices; lookups, removal, renaming and trust changes address
 * devices by their id.
 */
namespace WeltaVan.Controller.Core.Devices;

public interface IDeviceStore
{
    Task<IReadOnlyList<RegisteredDevice>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle a missing device.
    /// </summary>
    Task<RegisteredDevice?> GetAsync(string deviceId, CancellationToken ct = default);
    Task UpsertAsync(RegisteredDevice device, CancellationToken ct = default);
    Task RemoveAsync(string deviceId, CancellationToken ct = default);
    Task RenameAsync(string deviceId, string newName, CancellationToken ct = default);
    Task SetTrustedAsync(string deviceId, bool trusted, CancellationToken ct = default);
}
