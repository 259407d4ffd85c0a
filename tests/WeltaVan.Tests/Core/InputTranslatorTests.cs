/*
 * Tests how InputTranslator turns normalized pointer positions and millisecond timestamps into
 * protocol commands. One translator serves a whole test, so earlier clicks feed the double-tap
 * check of later ones, while xUnit's new instance per test keeps tests apart.
 */
using WeltaVan.Controller.Core.Input;
using WeltaVan.Shared.Contracts;
using WeltaVan.Shared.Contracts.Messages;

namespace WeltaVan.Tests.Core;

public class InputTranslatorTests
{
    private readonly InputTranslator _t = new();

    /// <summary>
    /// Asserts that the press yields PointerDown and returns what the release yields. upX lets the
    /// release land at another x.
    /// </summary>
    private IReadOnlyList<InputCommand> Click(double x, double y, long downMs, long upMs, double? upX = null)
    {
        Assert.Equal(MessageType.PointerDown, _t.PointerDown(x, y, PointerButton.Left, downMs)!.Value.Type);
        return _t.PointerUp(upX ?? x, y, PointerButton.Left, upMs);
    }

    [Fact]
    public void ShortClickIsATapAndASecondCloseOneADoubleTap()
    {
        var first = Click(0.5, 0.5, 0, 100);
        Assert.Equal(new[] { MessageType.PointerUp, MessageType.Tap }, first.Select(c => c.Type));
        Assert.Equal(0.5, ((TapPayload)first[1].Payload).X);
        // The first click released at 100; this one, pressed at 200 and moved 0.01, is a
        // DoubleTap. The click at 300 is a plain Tap again, so a double tap is not chained into a
        // third, and one at 1000 is too late.
        Assert.Equal(MessageType.DoubleTap, Click(0.51, 0.5, 200, 250)[1].Type);
        Assert.Equal(MessageType.Tap, Click(0.51, 0.5, 300, 350)[1].Type);
        Assert.Equal(MessageType.Tap, Click(0.51, 0.5, 1000, 1050)[1].Type);
    }

    [Fact]
    public void HeldClickIsALongPressAndAMovedOneASwipe()
    {
        // Held from 0 to 700 ms at one point, the click is a long press whose DurationMs is 700.
        var held = (LongPressPayload)Click(0.2, 0.2, 0, 700)[1].Payload;
        Assert.Equal(700, held.DurationMs);

        _t.PointerDown(0.1, 0.1, PointerButton.Left, 1000);
        Assert.Equal(MessageType.PointerMove, _t.PointerMove(0.5, 0.1)!.Value.Type);
        var swipe = (SwipePayload)_t.PointerUp(0.1, 0.1, PointerButton.Left, 1010)[1].Payload;
        // The press was at 0.1, moved to 0.5 and released at 0.1 after 10 ms, yet EndX is the
        // release position and DurationMs is 50.
        Assert.Equal((0.1, 0.1, 0.1, 50), (swipe.StartX, swipe.EndX, swipe.EndY, swipe.DurationMs));
    }

    [Fact]
    public void RightButtonGivesBackAndCancelDropsTheGesture()
    {
        // A right press yields nothing and its release a single Back action. After Cancel, a move
        // gives null and the release gives no commands.
        Assert.Null(_t.PointerDown(0.5, 0.5, PointerButton.Right, 0));
        var back = Assert.Single(_t.PointerUp(0.5, 0.5, PointerButton.Right, 10));
        Assert.Equal(GlobalActionType.Back, ((GlobalActionPayload)back.Payload).Action);

        _t.PointerDown(0.5, 0.5, PointerButton.Left, 20);
        _t.Cancel();
        Assert.Null(_t.PointerMove(0.6, 0.6));
        Assert.Empty(_t.PointerUp(0.5, 0.5, PointerButton.Left, 30));
    }

    [Fact]
    public void ScrollCarriesItsDeltas()
    {
        var cmd = _t.Scroll(0.3, 0.4, 0, -120);
        Assert.Equal(MessageType.Scroll, cmd.Type);
        Assert.Equal(-120, ((ScrollPayload)cmd.Payload).DeltaY);
    }
}
