/*
 * Checks how capture commands split into plain commands and their copy-only variants. It goes only
 * through the static lookups on CaptureActions: Base, CopiesOnly, the Primary and CopyVariants
 * lists, and UsesSelfTimer.
 */
using BelsaRel.Foundation;

namespace BelsaRel.Tests.Capture;

public class CaptureActionsTests
{
    [Fact]
    public void A_copy_variant_is_its_plain_command_that_only_copies()
    {
        // CopyVariants must keep the order Fullscreen, Area, Window, because each variant's Base
        // is compared with this list position by position.
        Assert.Equal(
            [CaptureAction.Fullscreen, CaptureAction.Area, CaptureAction.Window],
            CaptureActions.CopyVariants.Select(CaptureActions.Base));
        Assert.All(CaptureActions.CopyVariants, a => Assert.True(CaptureActions.CopiesOnly(a)));
        // The plain commands are their own base and deliver as usual.
        Assert.All(CaptureActions.Primary, a =>
        {
            Assert.Equal(a, CaptureActions.Base(a));
            Assert.False(CaptureActions.CopiesOnly(a));
        });
        // Between them the tray's two lists hold every command once.
        Assert.Equal(Enum.GetValues<CaptureAction>().Order(), CaptureActions.Primary.Concat(CaptureActions.CopyVariants).Order());
    }

    [Fact]
    public void The_self_timer_waits_only_before_screenshots()
    {
        CaptureAction[] timed = [CaptureAction.Fullscreen, CaptureAction.Area, CaptureAction.Window,
            CaptureAction.FullscreenCopy, CaptureAction.AreaCopy, CaptureAction.WindowCopy];
        Assert.All(timed, a => Assert.True(CaptureActions.UsesSelfTimer(a)));
        // Scrolling, text and recording are the commands that start without the countdown.
        Assert.All([CaptureAction.Scrolling, CaptureAction.Text, CaptureAction.Record], a => Assert.False(CaptureActions.UsesSelfTimer(a)));
    }
}
