/*
 * Immutable gesture message records that carry positions as X and Y doubles. A tap also names a
 * pointer, and a long press carries a duration.
 */
namespace WeltaVan.Shared.Contracts.Messages;

public sealed record NormalizedPoint
{
    public double X { get; init; }

    public double Y { get; init; }
}

public sealed record TapPayload
{
    public double X { get; init; }

    public double Y { get; init; }

    public int PointerId { get; init; }
}

public sealed record DoubleTapPayload
{
    public double X { get; init; }

    public double Y { get; init; }
}

public sealed record LongPressPayload
{
    public double X { get; init; }

    public double Y { get; init; }

    /// <summary>
    /// Defaults to 600 when the sender leaves it unset.
    /// </summary>
    public int DurationMs { get; init; } = 600;
}
