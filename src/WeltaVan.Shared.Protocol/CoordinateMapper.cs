/*
 * Fits a remote screen image into a view area at its own aspect ratio, centred, and converts
 * points between three spaces: view coordinates, normalized 0..1 coordinates over the image, and
 * device pixels. ComputeContentRect gives the fitted rectangle, and the viewport-to-normalized
 * methods map a view point through it. NormalizedToDevice and DeviceToNormalized then move between
 * the 0..1 range and pixel indices, both scaling by size minus one.
 */
namespace WeltaVan.Shared.Protocol;

public readonly record struct ViewRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    public bool Contains(double px, double py) => px >= X && px <= Right && py >= Y && py <= Bottom;
}

public readonly record struct NormPoint(double X, double Y);

public readonly record struct DevicePoint(int X, int Y);

/// <summary>
/// Uzak ekran karesini görünüm alanına oranı koruyarak (ortalanmış) yerleştirir ve
/// görünüm, normalize (0..1) ve cihaz koordinatları arasında dönüşüm yapar.
/// </summary>
public static class CoordinateMapper
{
    /// <summary>
    /// Kaynak görüntünün görünüm alanında ortalanmış, oranı korunmuş dikdörtgeni;
    /// geçersiz boyutlarda boş dikdörtgen döner.
    /// </summary>
    public static ViewRect ComputeContentRect(double viewportWidth, double viewportHeight, int sourceWidth, int sourceHeight)
    {
        if (viewportWidth <= 0 || viewportHeight <= 0 || sourceWidth <= 0 || sourceHeight <= 0)
            return new ViewRect(0, 0, 0, 0);
        var aspect = (double)sourceWidth / sourceHeight;
        double fw, fh;
        // A view wider than the image gets side bars and full height; otherwise it gets full width
        // and bars above and below. For example, a 1000x500 view and a 1920x1080 source give a
        // ratio of 2 against about 1.778, so fh=500 and fw≈888.9. The offsets are then ox≈55.6 and
        // oy=0.
        if (viewportWidth / viewportHeight > aspect) { fh = viewportHeight; fw = fh * aspect; }
        else { fw = viewportWidth; fh = fw / aspect; }
        var ox = (viewportWidth - fw) / 2d;
        var oy = (viewportHeight - fh) / 2d;
        return new ViewRect(ox, oy, fw, fh);
    }

    /// <summary>Nokta içerik alanının dışındaysa veya alan boşsa false döner.</summary>
    public static bool TryViewportToNormalized(double px, double py, ViewRect content, out NormPoint result)
    {
        result = default;
        if (content.Width <= 0 || content.Height <= 0) return false;
        // Contains includes the edges, so a point exactly on the right or bottom edge maps to 1.
        // Clamp01 only absorbs floating-point overshoot.
        if (!content.Contains(px, py)) return false;
        var nx = (px - content.X) / content.Width;
        var ny = (py - content.Y) / content.Height;
        result = new NormPoint(Clamp01(nx), Clamp01(ny));
        return true;
    }

    /// <summary>Noktayı içerik alanına göre normalize eder ve 0..1 aralığına sıkıştırır.</summary>
    public static NormPoint ViewportToNormalizedClamped(double px, double py, ViewRect content)
    {
        // Unlike the Try variant, points outside the image are not rejected. They are pinned to
        // the nearest edge, and an empty rectangle yields (0,0).
        if (content.Width <= 0 || content.Height <= 0) return new NormPoint(0, 0);
        var nx = (px - content.X) / content.Width;
        var ny = (py - content.Y) / content.Height;
        return new NormPoint(Clamp01(nx), Clamp01(ny));
    }

    /// <summary>Normalize noktayı cihaz pikseline çevirir.</summary>
    public static DevicePoint NormalizedToDevice(NormPoint p, int deviceWidth, int deviceHeight)
    {
        // Scaling by size minus one sends 1.0 to the last pixel index. For example, with a width
        // of 1920, x=0.5 gives 959.5, which Math.Round's default to-even rounding turns into 960.
        // With a width of 0 the product is negative, and the clamp below forces it to 0.
        var x = (int)Math.Round(Clamp01(p.X) * (deviceWidth - 1));
        var y = (int)Math.Round(Clamp01(p.Y) * (deviceHeight - 1));
        return new DevicePoint(
            Math.Clamp(x, 0, Math.Max(0, deviceWidth - 1)),
            Math.Clamp(y, 0, Math.Max(0, deviceHeight - 1)));
    }

    public static NormPoint DeviceToNormalized(int px, int py, int deviceWidth, int deviceHeight)
    {
        // Sizes of 0 or 1 would make the divisor zero or negative, so they short-circuit to the
        // origin.
        if (deviceWidth <= 1 || deviceHeight <= 1) return new NormPoint(0, 0);
        return new NormPoint(
            Clamp01((double)px / (deviceWidth - 1)),
            Clamp01((double)py / (deviceHeight - 1)));
    }

    public static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
}
