/*
 * Immutable records that carry the data of input messages: swipe, scroll and pointer coordinates,
 * text, key commands and global actions, plus an acknowledgement that names a message id and
 * whether it was handled.
 */
namespace WeltaVan.Shared.Contracts.Messages;

public sealed record SwipePayload
{
    public double StartX { get; init; }
    public double StartY { get; init; }
    public double EndX { get; init; }
    public double EndY { get; init; }
    /// <summary>
    /// When an initializer leaves it unset, a swipe lasts 200 milliseconds.
    /// </summary>
    public int DurationMs { get; init; } = 200;
}

public sealed record ScrollPayload
{
    public double X { get; init; }
    public double Y { get; init; }
    public double DeltaX { get; init; }
    public double DeltaY { get; init; }
}

public sealed record PointerPayload
{
    public int PointerId { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
}

public sealed record TextInputPayload
{
    public string Text { get; init; } = "";
}

public sealed record KeyCommandPayload
{
    public KeyCommandType Key { get; init; }
}

public sealed record GlobalActionPayload
{
    public GlobalActionType Action { get; init; }
}

public sealed record InputAckPayload
{
    public long AckMessageId { get; init; }
    public bool Handled { get; init; }
    /// <summary>
    /// Nullable, so an acknowledgement may carry no reason at all.
    /// </summary>
    public string? Reason { get; init; }
}
