/*
 * Immutable snapshot of stream statistics; numeric fields default to zero, and ConnectionKind
 * defaults to an empty string.
 */
namespace WeltaVan.Shared.Contracts;

/// <summary>
/// Bağlantı/yayın istatistikleri.
/// </summary>
public sealed record ConnectionStats
{
    public int Fps { get; init; }
    public int BitrateKbps { get; init; }
    public double PacketLossPercent { get; init; }
    public int RoundTripMs { get; init; }
    public int DecodeMs { get; init; }
    public int DroppedFrames { get; init; }
    public string ConnectionKind { get; init; } = "";
}
