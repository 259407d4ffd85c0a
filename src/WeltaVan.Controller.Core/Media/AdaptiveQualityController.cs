using WeltaVan.Shared.Contracts;

namespace WeltaVan.Controller.Core.Media;

/// <summary>
/// Bağlantı statistikalarına əsasən keyfiyyəti endirir və ya artırır.
/// Hədəf: High → Balanced → Low → (bərpa) High
/// </summary>
public sealed class AdaptiveQualityController
{
    private readonly QualityProfile[] _ladder = [QualityProfiles.Low, QualityProfiles.Balanced, QualityProfiles.High];
    private int _index = 1;

    public QualityProfile Current => _ladder[_index];

    /// <summary>Ardıcıl yaxşı/pis istatistika üçün evristika. Null deyilsə profil dəyişib.</summary>
    public QualityProfile? Evaluate(ConnectionStats stats)
    {
        var lossy = stats.PacketLossPercent > 5.0 || stats.RoundTripMs > 250 || stats.DroppedFrames > 10;
        var healthy = stats.PacketLossPercent < 1.0 && stats.RoundTripMs < 90 && stats.DroppedFrames == 0;

        var old = _index;
        if (lossy && _index > 0) _index--;
        else if (healthy && _index < _ladder.Length - 1) _index++;

        return _index != old ? _ladder[_index] : null;
    }

    public void Reset(QualityMode mode) =>
        _index = mode switch
        {
            QualityMode.Low => 0,
            QualityMode.High => 2,
            _ => 1,
        };
}
