/*
 * Computes exponential backoff delays with a cap, and decides whether another attempt is allowed.
 */
namespace WeltaVan.Shared.Protocol;

/// <summary>Yeniden bağlanma / hata yeniden deneme politikası — üstel geri çekilme + sınır.</summary>
public sealed class RetryPolicy
{
    public int MaxAttempts { get; init; } = 6;
    public int BaseDelayMs { get; init; } = 500;
    public int MaxDelayMs { get; init; } = 15_000;
    public double Factor { get; init; } = 2.0;

    public int DelayForAttempt(int attempt)
    {
        if (attempt <= 0) return 0;
        // With the defaults, attempts 1 to 5 give 500, 1000, 2000, 4000 and 8000 ms. Attempt 6
        // would give 16000, which is capped to 15000. ShouldRetry allows attempts while the count
        // is below 6.
        var delay = BaseDelayMs * Math.Pow(Factor, attempt - 1);
        if (delay > MaxDelayMs) delay = MaxDelayMs;
        return (int)delay;
    }

    public bool ShouldRetry(int attempt) => attempt < MaxAttempts;
}
