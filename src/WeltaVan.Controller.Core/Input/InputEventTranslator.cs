/*
 * Turns left-button pointer events into protocol input commands and sorts each finished press into
 * a swipe, long press, tap or double tap. Callers are expected to call PointerDown, then any
 * number of PointerMove calls, then PointerUp. The press-start fields carry the press across those
 * calls, and the last-tap fields carry a tap forward so the next press can pair with it. Cancel
 * drops a press that is in progress, and releasing the right button produces a Back global action.
 */
using WeltaVan.Shared.Contracts;
using WeltaVan.Shared.Contracts.Messages;

namespace WeltaVan.Controller.Core.Input;

public readonly record struct InputCommand(MessageType Type, object Payload);

public sealed class InputTranslatorOptions
{
    /// <summary>
    /// Measured in the same coordinate units as the positions given to PointerDown and PointerUp,
    /// and compared against the farthest distance the pointer reached from the down point.
    /// </summary>
    public double MoveThreshold { get; init; } = 0.015;     // tap ↔ swipe limit
    public int LongPressMs { get; init; } = 500;
    public int DoubleTapMs { get; init; } = 300;
    public double DoubleTapDistance { get; init; } = 0.04;
}

public sealed class InputTranslator
{
    private readonly InputTranslatorOptions _opt;
    private bool _down;
    private double _downX, _downY;
    private long _downTime;
    /// <summary>
    /// This is the farthest distance from the down point seen during moves, so a drag out to 0.05
    /// and back to the start still counts as 0.05 and becomes a Swipe.
    /// </summary>
    private double _maxDelta;
    private double _lastTapX, _lastTapY;
    /// <summary>
    /// MinValue means no tap is waiting for a partner, which stops the double-tap test from
    /// matching.
    /// </summary>
    private long _lastTapTime = long.MinValue;

    public InputTranslator(InputTranslatorOptions? options = null)
    {
        _opt = options ?? new InputTranslatorOptions();
    }

    public InputCommand? PointerDown(double nx, double ny, PointerButton button, long nowMs)
    {
        // Other buttons start no press, and the right button is handled only when it is released.
        if (button != PointerButton.Left) return null;
        _down = true;
        _downX = nx;
        _downY = ny;
        _downTime = nowMs;
        _maxDelta = 0;
        return new InputCommand(MessageType.PointerDown, new PointerPayload { PointerId = 0, X = nx, Y = ny });
    }

    public InputCommand? PointerMove(double nx, double ny)
    {
        if (!_down) return null;
        var d = Distance(_downX, _downY, nx, ny);
        if (d > _maxDelta) _maxDelta = d;
        return new InputCommand(MessageType.PointerMove, new PointerPayload { PointerId = 0, X = nx, Y = ny });
    }

    /// <summary>pointer_up və ardınca bir gesture komandası qaytarır.</summary>
    public IReadOnlyList<InputCommand> PointerUp(double nx, double ny, PointerButton button, long nowMs)
    {
        var list = new List<InputCommand>();

        if (button == PointerButton.Right)
        {
            list.Add(new InputCommand(MessageType.GlobalAction, new GlobalActionPayload { Action = GlobalActionType.Back }));
            return list;
        }

        // A release with no tracked left press, for example after Cancel or from a middle button,
        // produces an empty list.
        if (button != PointerButton.Left || !_down)
        {
            _down = false;
            return list;
        }
        _down = false;

        list.Add(new InputCommand(MessageType.PointerUp, new PointerPayload { PointerId = 0, X = nx, Y = ny }));

        // Because of the Max with _maxDelta, a swipe can win over tap and long press even if the
        // pointer ends where it started.
        var totalDistance = Math.Max(_maxDelta, Distance(_downX, _downY, nx, ny));
        var elapsed = nowMs - _downTime;

        // The checks run in a fixed order: swipe first, then long press, then tap or double tap. A
        // slow drag is therefore still a Swipe, and its duration is clamped, so 10 ms becomes 50
        // and 3000 ms becomes 2000.
        if (totalDistance >= _opt.MoveThreshold)
        {
            list.Add(new InputCommand(MessageType.Swipe, new SwipePayload
            {
                StartX = _downX,
                StartY = _downY,
                EndX = nx,
                EndY = ny,
                DurationMs = (int)Math.Clamp(elapsed, 50, 2000),
            }));
            return list;
        }

        if (elapsed >= _opt.LongPressMs)
        {
            // The long press reports the down position rather than the release position.
            list.Add(new InputCommand(MessageType.LongPress, new LongPressPayload { X = _downX, Y = _downY, DurationMs = (int)elapsed }));
            return list;
        }

        // Double tap yoxla.
        if (_lastTapTime != long.MinValue && nowMs - _lastTapTime <= _opt.DoubleTapMs && Distance(_lastTapX, _lastTapY, nx, ny) <= _opt.DoubleTapDistance)
        {
            _lastTapTime = long.MinValue; // reset chain
            list.Add(new InputCommand(MessageType.DoubleTap, new DoubleTapPayload { X = nx, Y = ny }));
        }
        else
        {
            _lastTapTime = nowMs;
            _lastTapX = nx;
            _lastTapY = ny;
            list.Add(new InputCommand(MessageType.Tap, new TapPayload { X = nx, Y = ny, PointerId = 0 }));
        }
        return list;
    }

    /// <summary>
    /// This has no state and does not depend on any press being in progress.
    /// </summary>
    public InputCommand Scroll(double nx, double ny, double deltaX, double deltaY) =>
        new(MessageType.Scroll, new ScrollPayload { X = nx, Y = ny, DeltaX = deltaX, DeltaY = deltaY });

    /// <summary>
    /// Only the press is dropped; a pending tap can still pair with a later one.
    /// </summary>
    public void Cancel() => _down = false;

    private static double Distance(double x1, double y1, double x2, double y2)
    {
        var dx = x2 - x1; var dy = y2 - y1;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
