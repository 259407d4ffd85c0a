/*
 * Tests the adaptive quality controller, which moves one profile step per evaluation and returns
 * null when nothing changes. It also tests how profiles become video configurations for a screen
 * size.
 */
using WeltaVan.Controller.Core.Media;
using WeltaVan.Shared.Contracts;

namespace WeltaVan.Tests.Core;

public class QualityTests
{
    private static readonly ConnectionStats Lossy = new() { PacketLossPercent = 8 };
    private static readonly ConnectionStats Healthy = new() { RoundTripMs = 20 };
    private static readonly ConnectionStats Middling = new() { RoundTripMs = 150 };

    [Fact]
    public void AdaptiveControllerStepsDownOnLossUpWhenHealthyAndNullWhenUnchanged()
    {
        var q = new AdaptiveQualityController();
        Assert.Equal(QualityProfiles.Balanced, q.Current);
        // From Balanced, 8% loss steps down to Low. More loss at Low and a 150 ms round trip
        // change nothing. A 20 ms round trip steps up one level per call to High, and 11 dropped
        // frames step back to Balanced.
        Assert.Equal(QualityProfiles.Low, q.Evaluate(Lossy));
        Assert.Null(q.Evaluate(Lossy));
        Assert.Null(q.Evaluate(Middling));
        Assert.Equal(QualityProfiles.Balanced, q.Evaluate(Healthy));
        Assert.Equal(QualityProfiles.High, q.Evaluate(Healthy));
        Assert.Null(q.Evaluate(Healthy));
        Assert.Equal(QualityProfiles.Balanced, q.Evaluate(new ConnectionStats { DroppedFrames = 11 }));
    }

    [Fact]
    public void ResetMovesToTheModeAndAutoMeansBalanced()
    {
        var q = new AdaptiveQualityController();
        q.Reset(QualityMode.High);
        Assert.Equal(QualityProfiles.High, q.Current);
        q.Reset(QualityMode.Auto);
        Assert.Equal(QualityProfiles.Balanced, q.Current);
        q.Reset(QualityMode.Low);
        // After Reset to Low, a 300 ms round trip gives null: the controller stays at Low.
        Assert.Null(q.Evaluate(new ConnectionStats { RoundTripMs = 300 }));
    }

    [Fact]
    public void ProfilesScaleToTheLongEdgeWithEvenSizes()
    {
        Assert.Equal(QualityProfiles.Balanced, QualityProfiles.ForMode(QualityMode.Auto));
        var low = QualityProfiles.ToVideoConfig(QualityProfiles.ForMode(QualityMode.Low), 1080, 2400);
        // Low scales the 2400 long edge to 720, so 1080 becomes 1080 × 720 / 2400 = 324.
        Assert.Equal((324, 720, 15, 1500, "mjpeg"), (low.Width, low.Height, low.TargetFps, low.BitrateKbps, low.Codec));
        var small = QualityProfiles.ToVideoConfig(QualityProfiles.High, 1001, 501, "h264");
        // High leaves 1001x501 unshrunk but raises the odd sizes to the even 1002x502, and the
        // given codec passes through.
        Assert.Equal((1002, 502, "h264"), (small.Width, small.Height, small.Codec));
    }
}
