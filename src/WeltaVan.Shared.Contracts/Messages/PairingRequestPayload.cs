/*
 * Immutable record for a pairing request, naming the controller, the pairing method, an optional
 * PIN or public key and the session it asks for.
 */
namespace WeltaVan.Shared.Contracts.Messages;

public sealed record PairingRequestPayload
{
    public string ControllerName { get; init; } = "";
    public string ControllerId { get; init; } = "";
    public PairingMethod Method { get; init; }
    public string? Pin { get; init; }
    public string? PublicKey { get; init; }
    /// <summary>
    /// If left unset, these defaults ask for FullControl mode but only the ViewScreen permission.
    /// </summary>
    public SessionMode RequestedMode { get; init; } = SessionMode.FullControl;
    public SessionPermissions RequestedPermissions { get; init; } = SessionPermissions.ViewScreen;
}
