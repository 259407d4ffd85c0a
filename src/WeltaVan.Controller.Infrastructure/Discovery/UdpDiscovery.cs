/*
 * Finds agents by broadcasting a "WELTAVAN?" probe to UDP port 47820 every two seconds. The same
 * socket listens for replies that start with "WELTAVAN!" followed by a JSON beacon. Each reply
 * becomes a DiscoveredDevice keyed by DeviceId and carrying the sender's address. DeviceFound
 * fires only the first time an id is seen, while later replies refresh the stored entry.
 * StartAsync launches the loops in the background and StopAsync cancels them.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WeltaVan.Controller.Core.Devices;
using WeltaVan.Shared.Protocol;

namespace WeltaVan.Controller.Infrastructure.Discovery;

public sealed record DiscoveryBeacon(string DeviceId, string Name, string Model, string OsVersion, int Port);

public sealed class UdpDiscovery : IDeviceDiscovery
{
    private readonly ILogger<UdpDiscovery> _log;
    /// <summary>
    /// Holds the latest device per DeviceId and is read or written only under _lock.
    /// </summary>
    private readonly Dictionary<string, DiscoveredDevice> _devices = new();
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;

    public event EventHandler<DiscoveredDevice>? DeviceFound;
    public event EventHandler<string>? DeviceLost;

    public IReadOnlyList<DiscoveredDevice> Current
    {
        // Returns a copy, so callers can enumerate it while the listener keeps updating.
        get { lock (_lock) return _devices.Values.ToList(); }
    }

    public UdpDiscovery(ILogger<UdpDiscovery> log) { _log = log; }

    public Task StartAsync(CancellationToken ct = default)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ = Task.Run(() => ListenAndProbeAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        try { _cts?.Cancel(); } catch { }
        return Task.CompletedTask;
    }

    private async Task ListenAndProbeAsync(CancellationToken ct)
    {
        // The sender and receiver share this socket, so replies arrive on the port the outgoing
        // probes use; it is bound here, before either loop starts, and disposed when the receive loop ends.
        using var udp = new UdpClient();
        udp.EnableBroadcast = true;
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        var probe = Encoding.UTF8.GetBytes("WELTAVAN?");
        var broadcast = new IPEndPoint(IPAddress.Broadcast, ProtocolConstants.DefaultDiscoveryPort);

        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await udp.SendAsync(probe, probe.Length, broadcast); } catch { }
                // ContinueWith swallows the delay's cancellation, so the loop ends through its
                // condition instead of throwing.
                await Task.Delay(2000, ct).ContinueWith(_ => { });
            }
        }, ct);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                var text = Encoding.UTF8.GetString(result.Buffer);
                if (!text.StartsWith("WELTAVAN!", StringComparison.Ordinal)) continue;
                // Skips the 10-character marker ("WELTAVAN".Length + 1), leaving only the JSON
                // body.
                var json = text[("WELTAVAN".Length + 1)..];
                var beacon = JsonSerializer.Deserialize<DiscoveryBeacon>(json, ProtocolJson.Options);
                if (beacon is null) continue;

                var dev = new DiscoveredDevice
                {
                    DeviceId = beacon.DeviceId,
                    Name = beacon.Name,
                    Model = beacon.Model,
                    OsVersion = beacon.OsVersion,
                    Address = result.RemoteEndPoint.Address.ToString(),
                    Port = beacon.Port,
                    SeenAt = DateTimeOffset.UtcNow
                };

                bool isNew;
                // isNew is decided before the store replaces any existing entry, and the event is
                // raised after the lock is released.
                lock (_lock) { isNew = !_devices.ContainsKey(dev.DeviceId);
                    _devices[dev.DeviceId] = dev;
                }

                if (isNew) DeviceFound?.Invoke(this, dev);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.LogDebug(ex, "discovery receive"); }
        }
    }
}
