using BelsaRel.Core;
using BelsaRel.Settings;
using static BelsaRel.Settings.CaptureAnimationPreview;

namespace BelsaRel.Tests.Settings;

public class AnimationPreviewTests
{
    [Fact]
    public void The_loop_drags_an_area_flies_it_then_the_window_and_the_screen_and_starts_again()
    {
        const double flight = 0.5;
        var area = Source(0);

        // At rest the crosshair waits at the area's corner and the card is empty.
        var rest = At(0, flight);
        Assert.Equal((null, -1, Pointer.Crosshair), (rest.Motion, rest.Resting, rest.PointerKind));
        Assert.Equal((area.X, area.Y), rest.PointerAt);

        // Halfway through the drag the selection has grown from the corner, the pointer at its end.
        var drag = At(0.35 + 0.35, flight);
        Assert.Equal(area.Width / 2, drag.Selection!.Value.Width, 6);
        Assert.Equal((drag.Selection.Value.Right, drag.Selection.Value.Bottom), drag.PointerAt);

        // The area flies with nothing in the card yet, then rests there.
        var fly = At(1.2 + 0.25, flight);
        Assert.Equal((0, -1), (fly.Scene, fly.Resting));
        Assert.Equal(0.5, fly.Motion!.Value, 6);
        Assert.Equal((null, 0), (At(1.7 + 0.1, flight).Motion, At(1.7 + 0.1, flight).Resting));

        // The window lights up under the camera pointer before it flies over the area's card.
        var hover = At(2.6 + 0.3, flight);
        Assert.Equal((1, Pointer.Camera), (hover.Scene, hover.PointerKind));
        Assert.Equal(0.5, hover.Highlight, 6);
        Assert.Equal((Window.CenterX, Window.CenterY), hover.PointerAt);
        Assert.Equal((1, 0), (At(3.2 + 0.1, flight).Scene, At(3.2 + 0.1, flight).Resting));

        // The screen flies last; after the full loop it begins again.
        Assert.Equal((2, 1), (At(4.6 + 0.1, flight).Scene, At(4.6 + 0.1, flight).Resting));
        Assert.Equal(rest, At(4.6 + 0.5 + 1.2, flight));
    }

    [Fact]
    public void The_card_sits_in_the_chosen_corner_as_tall_as_the_capture_allows()
    {
        // A wide area gives the shortest card (56), the screen 112 × 500/800 = 70.
        var left = Input(0, cardOnRight: false);
        Assert.Equal(new MotionRect(24, 500 - 24 - 56, 112, 56), left.CardFrame);
        var right = Input(2, cardOnRight: true);
        Assert.Equal(new MotionRect(800 - 24 - 112, 500 - 24 - 70, 112, 70), right.CardFrame);
        Assert.Equal((800, 500), (right.PixelWidth, right.PixelHeight));
    }
}
