// Runs the Samsung TV stand-in (see SamsungTvStandIn.cs): --ws-port N (default 8002), --rest-port N (default 8001).
using WeltaVan.Stubs.SamsungTv;

int Arg(string name, int fallback) =>
    Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : fallback;

await using var tv = new SamsungTvStandIn(Arg("--ws-port", 8002), Arg("--rest-port", 8001));
await tv.StartAsync();
Console.WriteLine($"[tv] remote control on wss://127.0.0.1:{tv.WsPort}, apps on http://127.0.0.1:{tv.RestPort}");
await tv.WaitForShutdownAsync();
