// The usual flow of a UI on the controller libraries: find an agent (or take --host), pair by PIN over TLS,
// watch what the device sends, click and type on it, record it in the device registry, and stop.
// Usage: Controller --pin PIN [--host HOST] [--port PORT]
using Microsoft.Extensions.Logging;
using WeltaVan.Controller.Core.Abstractions;
using WeltaVan.Controller.Core.Devices;
using WeltaVan.Controller.Core.Input;
using WeltaVan.Controller.Core.Session;
using WeltaVan.Controller.Infrastructure.Discovery;
using WeltaVan.Controller.Infrastructure.Net;
using WeltaVan.Controller.Infrastructure.Security;
using WeltaVan.Controller.Infrastructure.Storage;
using WeltaVan.Shared.Contracts;
using WeltaVan.Shared.Protocol;

// Returns the argument after the first occurrence of name. It returns null when name is missing or
// is the last argument. With `--pin 1234 --port`, Arg("--pin") gives "1234" and Arg("--port")
// gives null.
string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var pin = Arg("--pin");
// A missing PIN exits with 2, unlike the 1 used below when no agent answers or pairing fails.
if (pin is null) { Console.Error.WriteLine("usage: Controller --pin PIN [--host HOST] [--port PORT]"); return 2; }
var host = Arg("--host");
// Without --port the default control port is used, and a value that is not an integer makes
// int.Parse throw. When discovery runs, the port the agent advertised replaces this value.
var port = int.Parse(Arg("--port") ?? ProtocolConstants.DefaultControlPort.ToString());
using var loggers = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true));

if (host is null)
{
    // No host given: take the first agent that answers the discovery probe within a few seconds.
    var discovery = new UdpDiscovery(loggers.CreateLogger<UdpDiscovery>());
    var first = new TaskCompletionSource<DiscoveredDevice>();
    // TrySetResult succeeds only once, so the first agent to answer wins and later answers change
    // nothing.
    discovery.DeviceFound += (_, d) => first.TrySetResult(d);
    await discovery.StartAsync();
    try
    {
        // WaitAsync throws TimeoutException after five seconds. The finally below stops discovery
        // on both paths.
        var found = await first.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Console.WriteLine($"found {found.Name} ({found.Model}, {found.OsVersion}) at {found.Address}:{found.Port}");
        (host, port) = (found.Address, found.Port);
    }
    catch (TimeoutException)
    {
        Console.WriteLine("no agent answered the discovery probe");
        return 1;
    }
    finally { await discovery.StopAsync(); }
}

var clock = new SystemClock();
var transport = new TlsControlTransport();
using var session = new SessionController(transport, clock, loggers.CreateLogger<SessionController>());
// Completes on the first Connected or Failed state. Other states are only printed.
var paired = new TaskCompletionSource<ConnectionState>();
var firstFrame = new TaskCompletionSource();
// Handlers are attached before ConnectAsync so that no state change or message raised during
// pairing goes unseen.
session.StateChanged += s =>
{
    Console.WriteLine($"state: {s}");
    if (s is ConnectionState.Connected or ConnectionState.Failed) paired.TrySetResult(s);
};
session.DeviceInfoReceived += d => Console.WriteLine($"device: {d.Name}, {d.Manufacturer} {d.Model}, {d.OsName} {d.OsVersion}");
session.ScreenChanged += s => Console.WriteLine($"screen: {s.Width}x{s.Height} {s.Orientation}");
session.VideoFrameReceived += (f, bytes) =>
{
    Console.WriteLine($"frame {f.FrameId}: {f.Width}x{f.Height} {f.Codec}, {bytes.Length} bytes");
    firstFrame.TrySetResult();
};
session.ClipboardReceived += text => Console.WriteLine($"clipboard: {text}");
session.RoundTripUpdated += ms => Console.WriteLine($"round trip: {ms} ms");
session.ErrorReceived += e => Console.WriteLine($"error {e.Code}: {e.Message}");
session.SessionStopped += reason => Console.WriteLine($"stopped by the device: {reason}");

await session.ConnectAsync(host, port, pin, SessionMode.FullControl, SessionPermissions.Default);
// Any result other than Connected exits with 1. If neither state arrives within ten seconds,
// WaitAsync throws TimeoutException instead.
if (await paired.Task.WaitAsync(TimeSpan.FromSeconds(10)) != ConnectionState.Connected) return 1;
Console.WriteLine($"paired with {host}:{port}, permissions {session.Permissions}, certificate {transport.LastServerThumbprint}");
// Input is sent only after the first video frame has arrived; otherwise a TimeoutException is
// thrown after ten seconds.
await firstFrame.Task.WaitAsync(TimeSpan.FromSeconds(10));

// A click at (400, 300) in an 800x600 view, mapped onto the remote screen and sent as a tap.
var content = CoordinateMapper.ComputeContentRect(800, 600, session.Screen.Width, session.Screen.Height);
// If the mapping fails, no pointer input is sent, but the text, key, action and quality requests
// below still go out.
if (CoordinateMapper.TryViewportToNormalized(400, 300, content, out var point))
{
    var onDevice = CoordinateMapper.NormalizedToDevice(point, session.Screen.Width, session.Screen.Height);
    Console.WriteLine($"click (400, 300) -> ({point.X:0.###}, {point.Y:0.###}) -> device ({onDevice.X}, {onDevice.Y})");
    var translator = new InputTranslator();
    var now = clock.NowMs;
    // PointerDown returns a nullable command, and the tests show null for the right button, so the
    // pattern sends it only when present. The release comes 60 ms later at the same point; in the
    // tests a 100 ms click at one point gives PointerUp then Tap.
    if (translator.PointerDown(point.X, point.Y, PointerButton.Left, now) is { } down) await session.SendInputAsync(down);
    foreach (var command in translator.PointerUp(point.X, point.Y, PointerButton.Left, now + 60))
        await session.SendInputAsync(command);
}
await session.SendTextAsync("hello from the WeltaVan example");
await session.SendKeyAsync(KeyCommandType.Enter);
await session.SendGlobalActionAsync(GlobalActionType.Home);
await session.RequestQualityAsync(QualityMode.High);

// Record the device with what the session learned, then print the registry.
var store = new JsonDeviceStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
    Environment.SpecialFolderOption.Create), "WeltaVan", "devices.json"), new DpapiSecretProtector());
var remote = session.RemoteDevice!;
// The store tests show that upserting an existing DeviceId replaces that entry, so repeated runs
// against the same agent keep one record. DeviceKey and IsTrusted stay at their defaults here.
await store.UpsertAsync(new RegisteredDevice
{
    DeviceId = remote.DeviceId,
    DisplayName = remote.Name,
    Manufacturer = remote.Manufacturer,
    Model = remote.Model,
    Type = remote.Type,
    OsName = remote.OsName,
    OsVersion = remote.OsVersion,
    LastKnownAddress = host,
    LastConnected = clock.Now,
});
Console.WriteLine("registry:");
foreach (var d in await store.GetAllAsync())
    Console.WriteLine($"  {d.DeviceId}  {d.DisplayName}  {d.Model}  {d.OsName} {d.OsVersion}  {d.LastKnownAddress}  {d.LastConnected:u}");

await Task.Delay(2500); // long enough for one heartbeat round trip
// Stops the session here; its using declaration then disposes it when the program returns.
await session.StopAsync();
return 0;
