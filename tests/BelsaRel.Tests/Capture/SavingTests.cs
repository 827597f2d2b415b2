/*
 * Checks Naming's two text formats: a screenshot name built from its date and time with hyphens in
 * the clock, and a recording length shown as a clock.
 */
using BelsaRel.Foundation;

namespace BelsaRel.Tests.Capture;

public class SavingTests
{
    [Fact]
    public void A_saved_screenshot_is_named_after_its_moment_and_a_recording_shows_its_length_as_a_clock()
    {
        Assert.Equal("Screenshot 2024-05-13 09-00-07", Naming.ScreenshotName(new DateTime(2024, 5, 13, 9, 0, 7)));
        Assert.Equal("0:07", Naming.Duration(TimeSpan.FromSeconds(7)));
        Assert.Equal("12:34", Naming.Duration(new TimeSpan(0, 12, 34)));
        // Hours appear only past an hour, and then the minutes gain a leading zero; below an hour
        // the minutes stay unpadded, as in "0:07".
        Assert.Equal("1:02:03", Naming.Duration(new TimeSpan(1, 2, 3)));
    }
}
