/*
 * Carries an error code, its message text and a fatal flag.
 */
namespace WeltaVan.Shared.Contracts.Messages;

/// <summary>Hata mesajı içeriği.</summary>
public sealed record ErrorPayload
{
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
    public bool Fatal { get; init; }
}
