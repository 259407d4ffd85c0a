/*
 * Announces devices appearing and disappearing through events once started, and also keeps a
 * snapshot list of current ones.
 */
namespace WeltaVan.Controller.Core.Devices;

public interface IDeviceDiscovery
{
    event EventHandler<DiscoveredDevice> DeviceFound;
    event EventHandler<string> DeviceLost;      // DeviceId
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync();
    IReadOnlyList<DiscoveredDevice> Current { get; }
}
