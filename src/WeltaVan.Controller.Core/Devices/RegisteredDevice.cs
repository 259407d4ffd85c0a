/*
 * Mutable record the device store saves per device: identity and description, last address and
 * connection time, a trust flag, and default permissions and quality. New records start as Unknown
 * type, Default permissions and Balanced quality.
 */
using WeltaVan.Shared.Contracts;

namespace WeltaVan.Controller.Core.Devices;

/// <summary>Daha önce bağlanmış olan ve listede kalıcı gösterilen cihaz.</summary>
public sealed class RegisteredDevice
{
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Null when no key is known. The store tests show it written to disk protected and read back
    /// as plain text.
    /// </summary>
    public string? DeviceKey { get; set; }          // cihaz bazlı anahtar
    public string DisplayName { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public DeviceType Type { get; set; } = DeviceType.Unknown;
    public string OsName { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string LastKnownAddress { get; set; } = "";
    public bool IsTrusted { get; set; }
    public DateTimeOffset? LastConnected { get; set; }
    public SessionPermissions DefaultPermissions { get; set; } = SessionPermissions.Default;
    public QualityMode PreferredQuality { get; set; } = QualityMode.Balanced;
}
