/*
 * Discovers hosts on the local /24 network in three phases and returns them sorted. First it pings
 * all 254 addresses with limited parallelism, then it merges in the system ARP table, then it
 * identifies each host by MAC vendor, TCP port probes and reverse DNS. GetLocalContext supplies
 * the address that defines the range. Progress is reported from 5 to 100 percent across the
 * phases. OuiBrand maps the first three MAC bytes to a vendor name, using a table built once in
 * its static constructor.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using WeltaVan.Shared.Protocol;

namespace WeltaVan.Controller.Infrastructure.Discovery;

/// <summary>/24 taraması: paralel ping → ARP → tanıma.</summary>
public static class NetworkScanner
{
    /// <summary>
    /// Each port maps to a tag, and a host gets the flag for every tag whose port accepts a TCP
    /// connect, so one host can carry several flags.
    /// </summary>
    static readonly (int Port, string What)[] Probes = { (ProtocolConstants.DefaultControlPort, "weltavan"), (8002, "samsung"), (8001, "samsung"), (554, "camera"), (37777, "camera") };

    /// <summary>
    /// Native IP Helper call used by SendArp, which resolves a MAC through an ARP request even for
    /// hosts that do not answer ping.
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint physicalAddrLen);

    public static async Task<List<NetworkHost>> ScanAsync(IProgress<NetworkScanProgress>? progress, CancellationToken ct = default)
    {
        var (local, gateway) = GetLocalContext();
        // When no usable interface is found, the method returns an empty list instead of throwing.
        if (local == null) return new();
        var prefix = string.Join('.', local.ToString().Split('.').Take(3));
        var targets = Enumerable.Range(1, 254).Select(i => $"{prefix}.{i}").ToList();
        progress?.Report(new NetworkScanProgress { Percent = 5, Detail = $"{targets.Count} ünvan yoxlanılır" });

        // Used as a concurrent set of live IPs, so an address found by both ping and ARP is stored
        // only once.
        var alive = new ConcurrentDictionary<string, byte>();
        int done = 0;
        // At most 64 pings run at once, and each waits up to 600 ms.
        using var gate = new SemaphoreSlim(64);
        await Task.WhenAll(targets.Select(async ip =>
        {
            await gate.WaitAsync(ct);
            // Ping errors are swallowed, but the finally block always frees the slot and counts
            // the address. Every 16th completion reports between 5 and 50 percent, e.g. 128 of 254
            // gives 5 + 22 = 27.
            try
            {
                using var p = new Ping();
                if ((await p.SendPingAsync(ip, 600)).Status == IPStatus.Success) alive.TryAdd(ip, 0);
            }
            catch { }
            finally { gate.Release(); var d = Interlocked.Increment(ref done); if (d % 16 == 0) progress?.Report(new NetworkScanProgress { Percent = 5 + (int)(d * 1.0 / targets.Count * 45), Detail = $"{d}/{targets.Count} · {alive.Count} tapıldı" }); }
        }));

        // ARP — cədvəldəki MAC-lar (ping olmadan da doludur)
        progress?.Report(new NetworkScanProgress { Percent = 52, Detail = "ARP oxunur" });
        var arp = await ReadArpAsync(ct);
        // ARP entries with the same prefix are added even if they did not answer ping, except
        // addresses ending in .255.
        foreach (var kv in arp) if (kv.Key.StartsWith(prefix + ".", StringComparison.Ordinal) && !kv.Key.EndsWith(".255")) alive.TryAdd(kv.Key, 0);

        var localStr = local.ToString();
        // The MAC comes from the ARP table when present, otherwise from a direct SendArp lookup;
        // hosts are ordered by SortKey before probing.
        var hosts = alive.Keys.Where(ip => !ip.EndsWith(".255"))
            .Select(ip => new NetworkHost
            {
                Ip = ip,
                Mac = arp.TryGetValue(ip, out var m) ? m : SendArp(ip),
                IsActive = true,
                IsGateway = gateway != null && ip == gateway.ToString(),
                IsSelf = ip == localStr,
            })
            .OrderBy(h => h.SortKey).ToList();

        progress?.Report(new NetworkScanProgress { Percent = 60, Detail = "cihazlar tanınır" });
        int scanned = 0;
        // One 48-slot gate is shared by every host's probes, so at most 48 TCP connects run at
        // once across the whole scan, each limited to 800 ms.
        using var pgate = new SemaphoreSlim(48);
        await Task.WhenAll(hosts.Select(async h =>
        {
            h.Vendor = OuiBrand.Lookup(h.Mac);
            // port probe-ları paralel fan-out + hər biri 800ms
            await Task.WhenAll(Probes.Select(async probe =>
            {
                await pgate.WaitAsync(ct);
                try
                {
                    // A closed or timed-out port leaves the host's flags unchanged.
                    if (!await IsPortOpenAsync(h.Ip, probe.Port, 800, ct)) return;
                    if (probe.What == "weltavan") h.HasWeltaVanAgent = true;
                    else if (probe.What == "samsung") h.IsSamsungTv = true;
                    else if (probe.What == "camera") h.IsCamera = true;
                }
                catch { }
                finally { pgate.Release(); }
            }));
            try
            {
                // Reverse DNS is capped at 700 ms, and a timeout or lookup failure leaves HostName
                // unset.
                var entry = await Dns.GetHostEntryAsync(h.Ip, ct).WaitAsync(TimeSpan.FromMilliseconds(700), ct);
                h.HostName = entry.HostName;
            }
            catch { }
            Interlocked.Increment(ref scanned);
            // Reports 60 to 98 percent as hosts finish; Math.Max keeps the division defined when
            // the list is empty.
            progress?.Report(new NetworkScanProgress { Percent = 60 + (int)(scanned * 1.0 / Math.Max(hosts.Count, 1) * 38), Detail = $"{scanned}/{hosts.Count}" });
        }));
        progress?.Report(new NetworkScanProgress { Percent = 100, Detail = $"{hosts.Count} cihaz" });
        return hosts;
    }

    /// <summary>
    /// Returns the first interface that is up, is not loopback, does not match one of three
    /// excluded description names, and has an IPv4 gateway other than 0.0.0.0. It is paired with
    /// that interface's first IPv4 address, or (null, null) when no interface qualifies.
    /// </summary>
    public static (IPAddress? local, IPAddress? gateway) GetLocalContext()
    {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var name = ni.Description;
            if (name.Contains("Radmin", StringComparison.OrdinalIgnoreCase) || name.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase) || name.Contains("VMware", StringComparison.OrdinalIgnoreCase)) continue;
            var props = ni.GetIPProperties();
            var gw = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
            if (gw == null) continue;
            var ip = props.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
            if (ip != null) return (ip.Address, gw.Address);
        }
        return (null, null);
    }

    /// <summary>
    /// The timeout works by cancelling a linked token after timeoutMs; any failure, including the
    /// timeout or caller cancellation, returns false.
    /// </summary>
    public static async Task<bool> IsPortOpenAsync(string host, int port, int timeoutMs, CancellationToken ct = default)
    {
        using var client = new TcpClient();
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            await client.ConnectAsync(host, port, cts.Token);
            return client.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs "arp -a" and parses each IPv4 address followed by a six-byte MAC, rewriting "AA-BB-..."
    /// as "aa:bb:...". Broadcast and IPv4 multicast MACs are dropped, and a later line for the same
    /// IP overwrites an earlier one.
    /// </summary>
    static async Task<Dictionary<string, string>> ReadArpAsync(CancellationToken ct)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var psi = new ProcessStartInfo("arp", "-a") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi);
            if (p == null) return map;
            var text = await p.StandardOutput.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            foreach (Match m in Regex.Matches(text, @"(\d{1,3}(?:\.\d{1,3}){3})\s+([0-9a-fA-F]{2}(?:[-:][0-9a-fA-F]{2}){5})"))
            {
                var mac = m.Groups[2].Value.Replace('-', ':').ToLowerInvariant();
                if (mac.StartsWith("ff:ff:ff") || mac.StartsWith("01:00:5e")) continue;
                map[m.Groups[1].Value] = mac;
            }
        }
        catch { }
        // On any failure this returns whatever was collected so far, possibly an empty map.
        return map;
    }

    /// <summary>ARP protokolu — ICMP bəzilərində deaktiv (TV), ARP odur.</summary>
    public static string SendArp(string ip)
    {
        try
        {
            // Returns an empty string for an unparsable address or a non-zero result code.
            if (!IPAddress.TryParse(ip, out var addr)) return "";
            uint dest = BitConverter.ToUInt32(addr.GetAddressBytes(), 0);
            var mac = new byte[6]; uint len = 6;
            return SendARP(dest, 0, mac, ref len) == 0 ? string.Join(':', mac.Take(6).Select(b => b.ToString("x2"))) : "";
        }
        catch { return ""; }
    }
}

/// <summary>OUI prefiks → brend</summary>
public static class OuiBrand
{
    static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase);
    static OuiBrand()
    {
        Add("Samsung", "8c79f5 5c497d e8508b 002637 f8042e bc1485 1c62b8 78bdbc 8425db 88366c a4fc77 cc6ea4 e4e0c5 fca13e 40163b 503237 68ebc5 988389 d0667b 045d4b 2c4401 3423ba 5cf6dc 6c5697 8cc8cd c048e6");
        Add("Apple", "001451 0025bc 0c3021 3c0754 48437c 5c5948 7cd1c3 a4d1d2 b8782e d02598 f0dbf8 f4f15a 28cfe9 34c059");
        Add("Xiaomi", "7811dc 640980 34ce00 f0b429 04cf8c 286c07 3480b3 64b473 7c1dd9 8cbebe acc1ee f8a45f");
        Add("Huawei", "001e10 00259e 0c37dc 104780 28312f 48ad08 5c7d5e 781dba 9c28ef bc7670 e8cd2d");
        Add("TP-Link", "001d0f 14cc20 50c7bf 60e327 74da88 8416f9 a0f3c1 ac84c6 c025e9 e848b8 f483cd");
        Add("Nokia/modem", "d8b020 9c80df b0c2e7 e4f327");
        Add("Realtek", "1c1b0d b42e99 525400");
        Add("Intel", "001b21 3c9509 8c1645 a0a8cd e4a471");
        Add("LG", "001256 00e091 10683f 3810d5 58a2b5 a039f7 c4366c");
        Add("Infinix/Transsion", "f2a4b7 d46e5c 8c0ee3");
    }
    /// <summary>
    /// Prefixes are split on spaces; a prefix listed under two names keeps the name added later.
    /// </summary>
    static void Add(string name, string prefixes) { foreach (var p in prefixes.Split(' ')) Map[p] = name; }
    public static string Lookup(string mac)
    {
        // Keeps only hex digits and takes the first six, so "8C-79-F5-12-34-56" and
        // "8c:79:f5:12:34:56" both give "8c79f5". Null, short input or an unknown prefix returns
        // an empty string.
        var key = new string((mac ?? "").Where(Uri.IsHexDigit).Take(6).ToArray()).ToLowerInvariant();
        return key.Length == 6 && Map.TryGetValue(key, out var v) ? v : "";
    }
}
