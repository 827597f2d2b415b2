/*
 * Checks the timing and sizing rules behind recording: how GIF frame delays are rounded, and when
 * the capture loop takes a frame. It also covers the size a GIF is written at, when video switches
 * to HEVC or is shrunk for H.264, and how a take is named without overwriting an earlier one.
 */
using BelsaRel.Foundation;
using BelsaRel.Recording;
using Xunit;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Tests.Recording;

public sealed class RecordingRulesTests
{
    /// <summary>
    /// One GifClock is shared across the calls, so each delay is measured from where the previous
    /// frame's rounded end fell.
    /// </summary>
    static ushort[] Delays(params int[] endsMs)
    {
        var clock = new GifClock();
        return endsMs.Select(ms => clock.DelayUntil(TimeSpan.FromMilliseconds(ms))).ToArray();
    }

    [Fact]
    public void GifDelaysFollowTheRunningTotalSoRoundingDoesNotDrift()
    {
        // 33 ms is 3.3 hundredths, rounded to 3. 66 ms totals 6.6, rounded to 7, which leaves 4.
        // 100 ms totals 10, which leaves 3, so the delays add up to exactly 10.
        Assert.Equal(new ushort[] { 3, 4, 3 }, Delays(33, 66, 100));
        // Half rounds to even: 25 ms is 2, 35 ms is 4.
        Assert.Equal(new ushort[] { 4 }, Delays(35));
        // No delay below 2; the later frame gives the surplus back: 2 + 2 + 6 = 10 hundredths at 100 ms.
        Assert.Equal(new ushort[] { 2, 2, 6 }, Delays(10, 20, 100));
    }

    /// <summary>
    /// Simulates the loop: a frame is taken only when a check reaches the due time, and NextFrame
    /// sets the next due time.
    /// </summary>
    static int FramesTaken(TimeSpan frame, params double[] checksMs)
    {
        var (next, taken) = (TimeSpan.Zero, 0);
        foreach (var now in checksMs.Select(TimeSpan.FromMilliseconds))
            if (now >= next) (next, taken) = (TakeClock.NextFrame(next, now, frame), taken + 1);
        return taken;
    }

    [Fact]
    public void FramesKeepTheirRateThoughTheLoopWakesLateAndAStallGivesNoBurst()
    {
        var frame = TimeSpan.FromSeconds(1.0 / 30);
        // A second of wake-ups on Windows' 15.625 ms timer takes the 30 frames, not one every third wake-up.
        Assert.Equal(30, FramesTaken(frame, Enumerable.Range(0, 64).Select(i => i * 15.625).ToArray()));
        // Half a second lost: a frame at 500 ms and the next a frame later, not the missed ones at once.
        Assert.Equal(3, FramesTaken(frame, 0, 500, 515.625, 531.25, 546.875));
    }

    [Fact]
    public void AGifIsMadeAtItsSizeInDipsAndNarrowedToTheWidthLimit()
    {
        Assert.Equal((1000, 600), GifRecorder.OutputSize(1500, 900, 1.5, 2000));
        // 3000 is over the 1600 limit, so height shrinks by the same ratio: 1000 times 1600/3000
        // is 533.3, kept as 533.
        Assert.Equal((1600, 533), GifRecorder.OutputSize(3000, 1000, 1, 1600));
        Assert.Equal((1, 1), GifRecorder.OutputSize(1, 1, 2, 1000));
    }

    static VideoRecorder.Settings Video(int fps, bool forceH264) => new(false, false, true, fps, RecordingQuality.High, false, forceH264);

    [Fact]
    public void AnAreaH264CannotHoldUsesHevcAtFullSizeOrIsFittedWhenH264IsForced()
    {
        var large = new Rectangle(0, 0, 7681, 4320);
        Assert.True(VideoRecorder.UsesHevc(large, Video(30, false)));
        Assert.False(VideoRecorder.UsesHevc(large, Video(30, true)));
        Assert.False(VideoRecorder.UsesHevc(new Rectangle(0, 0, 1920, 1080), Video(60, false)));

        Assert.Equal((7680, 4320, 30), VideoRecorder.Encoded(7680, 4320, Video(30, false), hevc: true));
        var (width, height, fps) = VideoRecorder.Encoded(7680, 4320, Video(30, true), hevc: false);
        // Forced H.264 reduces the size to even dimensions that no longer need HEVC at that rate.
        Assert.True(width < 7680 && height < 4320 && width % 2 == 0 && height % 2 == 0);
        Assert.False(BelsaRel.Core.VideoRules.NeedsHevc(width, height, fps));
        // A display's 144 Hz is recorded at 60, what the encoders are fitted for.
        Assert.Equal((1920, 1080, 60), VideoRecorder.Encoded(1920, 1080, Video(144, false), hevc: false));
    }

    [Fact]
    public void TakesAreNamedByTheirDateAndNumberedPastFilesAlreadyThere()
    {
        var name = RecordingStore.FileName("mp4", new DateTime(2025, 3, 14, 9, 26, 53));
        Assert.Equal("Recording 2025-03-14 09-26-53.mp4", name);
        var folder = Directory.CreateTempSubdirectory("belsarel-recordings").FullName;
        try
        {
            Assert.Equal(Path.Combine(folder, name), RecordingStore.Free(folder, name));
            File.WriteAllBytes(Path.Combine(folder, name), []);
            File.WriteAllBytes(Path.Combine(folder, "Recording 2025-03-14 09-26-53 (2).mp4"), []);
            // With the plain name and the (2) copy both taken, the next free number is 3.
            Assert.Equal(Path.Combine(folder, "Recording 2025-03-14 09-26-53 (3).mp4"), RecordingStore.Free(folder, name));
        }
        finally { Directory.Delete(folder, true); }
    }
}
