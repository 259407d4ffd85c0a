// Runs the agent stand-in (see AgentStandIn.cs): --port N (0 takes a free one), --pin PIN, --name NAME.
using WeltaVan.Shared.Protocol;
using WeltaVan.Stubs.Agent;

string? Arg(string name) =>
    Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

using var agent = new AgentStandIn(
    int.Parse(Arg("--port") ?? ProtocolConstants.DefaultControlPort.ToString()), Arg("--pin"), Arg("--name"));
agent.Start();
agent.StartDiscovery();
Console.WriteLine($"[agent] listening on port {agent.Port}, PIN {agent.Pin}, thumbprint {agent.Thumbprint}");

while (Console.ReadLine() is { } line)
{
    try { await agent.HandleCommandAsync(line.Trim()); }
    catch (Exception ex) { Console.WriteLine($"[agent] {ex.Message}"); }
}
await Task.Delay(Timeout.Infinite);
