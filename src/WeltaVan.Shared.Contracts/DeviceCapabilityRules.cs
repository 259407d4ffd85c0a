/*
 * Maps a device kind to its default capability flags and checks a flag set for screen sharing,
 * using only pure static methods.
 */
namespace WeltaVan.Shared.Contracts;

/// <summary>Bir cihaz türüne göre varsayılan yetenek setleri.</summary>
public static class DeviceCapabilityRules
{
    /// <summary>
    /// HasFlag is true when every bit of ScreenShare is present, so any combined set that includes
    /// it also passes.
    /// </summary>
    public static bool HasScreen(DeviceCapabilities caps) => caps.HasFlag(DeviceCapabilities.ScreenShare);

    /// <summary>DeviceKind'a göre varsayılan yetenek seti.</summary>
    public static DeviceCapabilities DefaultFor(DeviceKind kind) => kind switch
    {
        DeviceKind.AndroidAgent => DeviceCapabilities.FullAndroid,
        DeviceKind.WindowsAgent => DeviceCapabilities.FullAndroid,
        DeviceKind.SamsungTizen => DeviceCapabilities.TvRemote,
        DeviceKind.LgWebOs => DeviceCapabilities.TvRemote,
        _ => DeviceCapabilities.None,
    };
}
