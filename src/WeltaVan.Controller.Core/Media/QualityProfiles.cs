/*
 * Defines three fixed quality presets and turns a preset plus a screen size into a VideoConfig,
 * scaling the screen down proportionally so its longer side fits within the preset's limit.
 */
using WeltaVan.Shared.Contracts;

namespace WeltaVan.Controller.Core.Media;

public sealed record QualityProfile(
    QualityMode Mode,
    int MaxLongEdge,
    int TargetFps,
    int BitrateKbps);

public static class QualityProfiles
{
    public static readonly QualityProfile Low = new(QualityMode.Low, MaxLongEdge: 720, TargetFps: 15, BitrateKbps: 1500);
    public static readonly QualityProfile Balanced = new(QualityMode.Balanced, MaxLongEdge: 1080, TargetFps: 30, BitrateKbps: 4000);
    public static readonly QualityProfile High = new(QualityMode.High, MaxLongEdge: 1440, TargetFps: 60, BitrateKbps: 9000);

    /// <summary>
    /// Any mode outside the three known ones gets Balanced.
    /// </summary>
    public static QualityProfile ForMode(QualityMode mode) => mode switch
    {
        QualityMode.Low => Low,
        QualityMode.Balanced => Balanced,
        QualityMode.High => High,
        _ => Balanced,
    };

    public static VideoConfig ToVideoConfig(QualityProfile profile, int screenWidth, int screenHeight, string codec = "mjpeg")
    {
        var longEdge = Math.Max(screenWidth, screenHeight);
        // Screens already within the limit keep scale 1. For example, 2400x1080 with Balanced
        // (1080) gives scale 0.45, which yields 1080x486.
        var scale = longEdge > profile.MaxLongEdge ? (double)profile.MaxLongEdge / longEdge : 1.0;
        var w = Even((int)Math.Round(screenWidth * scale));
        var h = Even((int)Math.Round(screenHeight * scale));
        return new VideoConfig
        {
            Width = w,
            Height = h,
            TargetFps = profile.TargetFps,
            BitrateKbps = profile.BitrateKbps,
            Codec = codec,
        };
    }

    /// <summary>
    /// Odd sizes are rounded up, so 1081 becomes 1082, which can make the result one pixel larger
    /// than the scaled size.
    /// </summary>
    private static int Even(int v) => v % 2 == 0 ? v : v + 1;
}
