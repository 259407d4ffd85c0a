/*
 * Immutable capture size and orientation, with a derived aspect ratio.
 */
namespace WeltaVan.Shared.Contracts;

/// <summary>
/// Ekran yakalama / yayın ayarları.
/// </summary>
public sealed record ScreenConfiguration
{
    public int Width { get; init; }
    public int Height { get; init; }
    public ScreenOrientation Orientation { get; init; } = ScreenOrientation.Unknown;

    /// <summary>
    /// A zero height yields 0 rather than infinity or NaN; 1920x1080 gives about 1.778.
    /// </summary>
    public double AspectRatio => Height == 0 ? 0 : (double)Width / Height;
}
