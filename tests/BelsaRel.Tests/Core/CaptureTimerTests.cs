/*
 * Checks that CaptureTimer.Seconds keeps a stored delay only when it is one of the offered choices
 * and otherwise gives zero.
 */
using BelsaRel.Core;

namespace BelsaRel.Tests.Core;

public class CaptureTimerTests
{
    [Fact]
    public void A_stored_delay_outside_the_choices_falls_back_to_none()
    {
        Assert.Equal(5, CaptureTimer.Seconds(5));
        Assert.Equal(0, CaptureTimer.Seconds(7));
    }
}
