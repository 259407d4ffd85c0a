namespace WeltaVan.Shared.Contracts;

/// <summary>
/// Canlı ekran yayını için codec / bitrate / fps tercihi.
/// </summary>
public sealed record VideoConfig
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int TargetFps { get; init; }
    public int BitrateKbps { get; init; }
    public string Codec { get; init; } = "mjpeg";
}
