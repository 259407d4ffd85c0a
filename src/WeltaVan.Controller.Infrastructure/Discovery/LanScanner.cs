/*
 * Holds what a LAN scan records about one host (addresses, names, classification flags, last-seen
 * time) and a progress snapshot with a percentage and detail text. A host derives its device kind
 * from its flags, and a numeric key so that lists sort by address rather than as strings.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using WeltaVan.Shared.Contracts;

namespace WeltaVan.Controller.Infrastructure.Discovery;

/// <summary>A host found on the local network.</summary>
public sealed class NetworkHost
{
    public string Ip { get; set; } = "";
    public string Mac { get; set; } = "";
    public string HostName { get; set; } = "";
    public string Vendor { get; set; } = "";
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
    public bool IsActive { get; set; }
    public bool HasWeltaVanAgent { get; set; }
    public bool IsSamsungTv { get; set; }
    public bool IsCamera { get; set; }
    public bool IsGateway { get; set; }
    public bool IsSelf { get; set; }

    /// <summary>
    /// Agent presence wins over the TV flag. A host with neither, including one flagged only as
    /// camera or gateway, maps to WindowsDevice.
    /// </summary>
    public DeviceKind Kind =>
        HasWeltaVanAgent ? DeviceKind.Computer :
        IsSamsungTv ? DeviceKind.SamsungTizen :
        DeviceKind.WindowsDevice;

    /// <summary>Numeric IP for stable sorting.</summary>
    public uint SortKey
    {
        get
        {
            var parts = Ip.Split('.');
            // Anything that is not four dot-separated byte values returns uint.MaxValue, so
            // malformed addresses sort at or after every valid one.
            if (parts.Length != 4) return uint.MaxValue;
            uint v = 0;
            foreach (var p in parts)
            {
                if (!byte.TryParse(p, out var b)) return uint.MaxValue;
                v = (v << 8) | b;
            }
            return v;
        }
    }
}

public sealed class NetworkScanProgress
{
    public int Percent { get; set; }
    public string Detail { get; set; } = "";
}
