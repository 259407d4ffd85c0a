/*
 * Immutable identity, hardware, battery and network summary of a device; its defaults describe an
 * Android agent with full capabilities.
 */
namespace WeltaVan.Shared.Contracts;

/// <summary>
/// Ajanla paylaşılan cihaz kimlik + bağlantı özeti.
/// </summary>
public sealed record DeviceInfo
{
    public string DeviceId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
    public DeviceType Type { get; init; } = DeviceType.Unknown;
    public string OsName { get; init; } = "";
    public string OsVersion { get; init; } = "";
    public string AgentVersion { get; init; } = "";
    public int ScreenWidth { get; init; }
    public int ScreenHeight { get; init; }
    public int DensityDpi { get; init; }
    /// <summary>
    /// Defaults to -1 instead of 0, so a record with no battery reading differs from one reporting
    /// zero percent.
    /// </summary>
    public int BatteryPercent { get; init; } = -1;
    public bool IsCharging { get; init; }
    public string NetworkType { get; init; } = "";
    public string IpAddress { get; init; } = "";
    public ScreenOrientation Orientation { get; init; } = ScreenOrientation.Unknown;
    public DeviceKind Kind { get; init; } = DeviceKind.AndroidAgent;
    /// <summary>
    /// Capabilities does not follow Kind: setting only Kind to SamsungTizen still leaves
    /// FullAndroid, so callers should also set DeviceCapabilityRules.DefaultFor(kind).
    /// </summary>
    public DeviceCapabilities Capabilities { get; init; } = DeviceCapabilities.FullAndroid;
}
