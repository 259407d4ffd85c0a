/*
 * Keeps the registered-device list in one JSON file, decrypting each device key through the
 * injected protector on load and encrypting copies on save. Every public read and write waits on
 * one SemaphoreSlim, so calls never interleave their file access. Each write goes through Mutate,
 * which loads the file, applies a list edit and saves it. Every read deserializes the file afresh,
 * so changing a returned device has no effect until it is passed to UpsertAsync.
 */
using System.Text.Json;
using WeltaVan.Controller.Core.Devices;

namespace WeltaVan.Controller.Infrastructure.Storage;

/// <summary>
/// JSON-backed device registry with protected device keys.
/// Thread-safe via an async gate; writes through a temp file.
/// </summary>
public sealed class JsonDeviceStore : IDeviceStore
{
    private readonly string _path;
    private readonly ISecretProtector _protector;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// The parent directory is created up front so the first save can write its temp file beside
    /// the target.
    /// </summary>
    public JsonDeviceStore(string path, ISecretProtector protector)
    {
        _path = path;
        _protector = protector;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }

    public async Task<IReadOnlyList<RegisteredDevice>> GetAllAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return LoadDecrypted().Devices; }
        finally { _gate.Release(); }
    }

    public async Task<RegisteredDevice?> GetAsync(string deviceId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return LoadDecrypted().Devices.FirstOrDefault(d => d.DeviceId == deviceId); }
        finally { _gate.Release(); }
    }

    public async Task UpsertAsync(RegisteredDevice device, CancellationToken ct = default)
    {
        await Mutate(list =>
        {
            // Removing every entry with the same id before appending collapses duplicates to one
            // and moves the device to the end of the list.
            list.RemoveAll(d => d.DeviceId == device.DeviceId);
            list.Add(device);
        }, ct).ConfigureAwait(false);
    }

    public Task RemoveAsync(string deviceId, CancellationToken ct = default) =>
        Mutate(list => list.RemoveAll(d => d.DeviceId == deviceId), ct);

    public Task RenameAsync(string deviceId, string newName, CancellationToken ct = default) =>
        Mutate(list =>
        {
            // An unknown id changes nothing, but the unchanged list is still written back to disk.
            var d = list.FirstOrDefault(x => x.DeviceId == deviceId);
            if (d != null) d.DisplayName = newName;
        }, ct);

    public Task SetTrustedAsync(string deviceId, bool trusted, CancellationToken ct = default) =>
        Mutate(list =>
        {
            var d = list.FirstOrDefault(x => x.DeviceId == deviceId);
            if (d != null) d.IsTrusted = trusted;
        }, ct);

    // ---- internals ----

    private async Task Mutate(Action<List<RegisteredDevice>> action, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // forWrite makes a corrupt file throw here instead of loading as empty, so the action
            // and save are skipped and the file stays as it was; finally still releases the gate.
            var data = LoadDecrypted(forWrite: true);
            action(data.Devices);
            SaveEncrypted(data);
        }
        finally { _gate.Release(); }
    }

    /// <summary>An unreadable file reads as empty, but throws before a write, so that it is not overwritten.</summary>
    private Persisted LoadDecrypted(bool forWrite = false)
    {
        // A missing file is an empty registry for both reads and writes, so the first write
        // creates it.
        if (!File.Exists(_path)) return new Persisted();
        try
        {
            var json = File.ReadAllText(_path);
            var data = JsonSerializer.Deserialize<Persisted>(json, JsonOpts) ?? new Persisted();
            // Keys are decrypted in place; whatever the protector returns for an unreadable key
            // (empty for the DPAPI protector) replaces it.
            foreach (var d in data.Devices)
                if (!string.IsNullOrEmpty(d.DeviceKey))
                    d.DeviceKey = _protector.Unprotect(d.DeviceKey);
            return data;
        }
        catch when (!forWrite)
        {
            return new Persisted();
        }
    }

    private void SaveEncrypted(Persisted data)
    {
        // Encrypt keys into a copy so the in-memory model keeps plain keys.
        var onDisk = new Persisted
        {
            Devices = data.Devices.Select(Clone).ToList()
        };
        foreach (var d in onDisk.Devices)
            if (!string.IsNullOrEmpty(d.DeviceKey))
                d.DeviceKey = _protector.Protect(d.DeviceKey);

        // The full JSON goes to a .tmp file first, so a failure while serializing or writing
        // leaves the existing file untouched; only then is it copied over the target and deleted.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(onDisk, JsonOpts));
        File.Copy(tmp, _path, overwrite: true);
        File.Delete(tmp);
    }

    /// <summary>
    /// Only the properties listed here are copied, so any other RegisteredDevice property is saved
    /// with its default value.
    /// </summary>
    private static RegisteredDevice Clone(RegisteredDevice d)
    {
        return new RegisteredDevice
        {
            DeviceId = d.DeviceId,
            DisplayName = d.DisplayName,
            Manufacturer = d.Manufacturer,
            Model = d.Model,
            Type = d.Type,
            OsName = d.OsName,
            OsVersion = d.OsVersion,
            DeviceKey = d.DeviceKey,
            IsTrusted = d.IsTrusted,
            LastKnownAddress = d.LastKnownAddress,
            LastConnected = d.LastConnected,
            DefaultPermissions = d.DefaultPermissions,
            PreferredQuality = d.PreferredQuality
        };
    }

    private sealed class Persisted
    {
        public List<RegisteredDevice> Devices { get; set; } = new();
    }
}
