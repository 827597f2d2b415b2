/*
 * Checks a scrolling-capture session without reading the screen. Judge maps each stitcher outcome
 * to a status note and to whether the capture ends by itself. The session's callback receives null
 * exactly once when it is cancelled or finished before any frame was read.
 */
using BelsaRel.Capturing;
using BelsaRel.Core;
using BelsaRel.Resources;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Tests.Capture;

public class ScrollingCaptureTests
{
    [Fact]
    public void Only_reaching_the_length_limit_finishes_the_scroll_by_itself()
    {
        Assert.Equal((Strings.Capturing_ScrollLimitReached, true), ScrollingCapture.Judge(ScrollStitcher.Outcome.LimitReached));
        Assert.Equal((Strings.Capturing_ScrollDownSlowly, false), ScrollingCapture.Judge(ScrollStitcher.Outcome.Started));
        Assert.Equal((Strings.Capturing_ScrollKeepScrolling, false), ScrollingCapture.Judge(ScrollStitcher.Outcome.Appended));
        // A lost page says so and goes on; an unchanged read leaves the note as it is.
        Assert.Equal((Strings.Capturing_ScrollLostTrack, false), ScrollingCapture.Judge(ScrollStitcher.Outcome.NoMatch));
        Assert.Equal(((string?)null, false), ScrollingCapture.Judge(ScrollStitcher.Outcome.Unchanged));
    }

    [Fact]
    public void Cancelling_or_finishing_with_nothing_read_delivers_nothing_once()
    {
        var cancelled = new List<object?>();
        // No frame is ever read in this test, so the first argument is given as null.
        var scroll = new ScrollingCapture(null!, new Rectangle(0, 0, 200, 200), c => cancelled.Add(c));
        scroll.Cancel();
        scroll.Finish();
        scroll.Cancel();
        // Of the three calls, only the first reaches the callback.
        Assert.Equal([null], cancelled);

        var finished = new List<object?>();
        new ScrollingCapture(null!, new Rectangle(0, 0, 200, 200), c => finished.Add(c)).Finish();
        // Finishing with nothing read delivers null, the same as cancelling.
        Assert.Equal([null], finished);
    }
}
