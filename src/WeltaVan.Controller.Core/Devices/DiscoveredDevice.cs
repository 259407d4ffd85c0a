namespace WeltaVan.Controller.Core.Devices;

/// <summary>An agent that answered the discovery probe on the local network.</summary>
public sealed class DiscoveredDevice
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; }
    public DateTimeOffset SeenAt { get; set; }
}
