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
        Assert.Equal("1:02:03", Naming.Duration(new TimeSpan(1, 2, 3)));
    }

    [Fact]
    public void Save_as_writes_the_format_the_chosen_name_ends_in()
    {
        Assert.Equal(ImageFormat.Png, ImageExporter.FormatOf("shot.png"));
        Assert.Equal(ImageFormat.Jpeg, ImageExporter.FormatOf("shot.JPEG"));
        Assert.Equal(ImageFormat.Jpeg, ImageExporter.FormatOf("shot.jpg"));
        // Any other name leaves the choice to the settings' format.
        Assert.Null(ImageExporter.FormatOf("shot.gif"));
    }
}
