/*
 * Checks how screen points map between the viewer, a 0..1 normalized space and device pixels. The
 * device image is fitted into the viewer, centred, with bars on the spare sides. Points outside
 * the fitted rect are rejected or clamped, and zero or one-pixel sizes give zeros instead of
 * failing.
 */
using WeltaVan.Shared.Protocol;

namespace WeltaVan.Tests.Protocol;

public class CoordinateMapperTests
{
    [Fact]
    public void PortraitScreenIsPillarboxedAndPointsMapBothWays()
    {
        // Scale is the smaller of 800/1080 and 600/2400, which is 0.25, giving 270x600; the x
        // offset is (800-270)/2 = 265.
        var rect = CoordinateMapper.ComputeContentRect(800, 600, 1080, 2400);
        Assert.Equal(new ViewRect(265, 0, 270, 600), rect);

        // (400-265)/270 = 0.5 and 300/600 = 0.5, so the viewer centre is the device centre,
        // 540x1200 on a 1080x2400 screen.
        Assert.True(CoordinateMapper.TryViewportToNormalized(400, 300, rect, out var n));
        Assert.Equal(new NormPoint(0.5, 0.5), n);
        Assert.Equal(new DevicePoint(540, 1200), CoordinateMapper.NormalizedToDevice(n, 1080, 2400));
        // The last pixel column 1079 maps to exactly 1, so the last index, not the width, is the
        // full-scale value.
        Assert.Equal(new NormPoint(1, 0), CoordinateMapper.DeviceToNormalized(1079, 0, 1080, 2400));

        // x=100 lies left of the rect at 265, so the strict mapping fails, while the clamped one
        // pins x to 0 and y=700 (below 600) to 1.
        Assert.False(CoordinateMapper.TryViewportToNormalized(100, 300, rect, out _));
        Assert.Equal(new NormPoint(0, 1), CoordinateMapper.ViewportToNormalizedClamped(100, 700, rect));
    }

    [Fact]
    public void WideScreenIsLetterboxed() =>
        Assert.Equal(new ViewRect(0, 75, 800, 450), CoordinateMapper.ComputeContentRect(800, 600, 1920, 1080));

    [Fact]
    public void InvalidSizesGiveAnEmptyRectAndZeroPoints()
    {
        var empty = CoordinateMapper.ComputeContentRect(800, 600, 0, 1080);
        Assert.Equal(new ViewRect(0, 0, 0, 0), empty);
        Assert.False(CoordinateMapper.TryViewportToNormalized(0, 0, empty, out _));
        Assert.Equal(new NormPoint(0, 0), CoordinateMapper.ViewportToNormalizedClamped(5, 5, empty));
        // A 1x1 device has no span between its first and last pixel, so the result is 0 rather
        // than a division by zero; a 0x0 device maps even an out-of-range point to 0,0.
        Assert.Equal(new NormPoint(0, 0), CoordinateMapper.DeviceToNormalized(5, 5, 1, 1));
        Assert.Equal(new DevicePoint(0, 0), CoordinateMapper.NormalizedToDevice(new NormPoint(2, 2), 0, 0));
    }
}
