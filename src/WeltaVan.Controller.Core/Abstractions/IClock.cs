/*
 * Exposes the current UTC time, both as Unix milliseconds and as an offset.
 */
namespace WeltaVan.Controller.Core.Abstractions;

public interface IClock
{
    long NowMs { get; }
    DateTimeOffset Now { get; }
}

public sealed class SystemClock : IClock
{
    /// <summary>
    /// Milliseconds since the Unix epoch.
    /// </summary>
    public long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public DateTimeOffset Now => DateTimeOffset.UtcNow;
}
