/*
 * Tests scroll capture in two parts. ScrollStitcher joins successive overlapping frames into one
 * tall image and keeps a fixed header and footer only once. AutoScrollPolicy decides on each tick
 * whether to scroll, to pause while the user moves the pointer, or to finish when nothing
 * progresses. It also shrinks its step when the stitcher loses track. Frames are built from random
 * grey blocks so that rows differ from each other.
 */
using BelsaRel.Core;
using Xunit;
using Kind = BelsaRel.Core.AutoScrollPolicy.Kind;
using Outcome = BelsaRel.Core.ScrollStitcher.Outcome;

namespace BelsaRel.Tests.Core;

public class ScrollCaptureTests
{
	const int Width = 120;

	/// <summary>Rows of grey blocks, four pixels wide, drawn at random.</summary>
	static PixelFrame Content(int height, int seed)
	{
		// A fixed seed gives the same rows on every run.
		var random = new Random(seed);
		var frame = new PixelFrame(Width, height);
		for (var y = 0; y < height; y++)
			for (var x = 0; x < Width; x += 4)
				frame.Pixels.AsSpan((y * Width + x) * 4, 16).Fill((byte)random.Next(256));
		return frame;
	}

	static readonly PixelFrame Header = Content(20, 1), Page = Content(900, 2), Footer = Content(30, 3);

	/// <summary>The window scrolled down by offset: a fixed header and footer around 250 rows of the page.</summary>
	static PixelFrame View(int offset) => PixelFrame.Stack([Header, Page.CopyRows(offset, 250), Footer]);

	[Fact]
	public void FramesScrolledOverlappingAreJoinedOnceWithTheFixedBandsOnce()
	{
		var stitcher = new ScrollStitcher();

		Assert.Equal(Outcome.Started, stitcher.Add(View(0)));
		// Scrolling by 90 rows appends those 90 new rows; the same view again adds nothing, and
		// LastAppended drops to 0.
		Assert.Equal(Outcome.Appended, stitcher.Add(View(90)));
		Assert.Equal(90, stitcher.LastAppended);
		Assert.Equal(Outcome.Unchanged, stitcher.Add(View(90)));
		Assert.Equal(0, stitcher.LastAppended);
		Assert.Equal(Outcome.Appended, stitcher.Add(View(200)));

		var result = stitcher.Result()!;
		// The page part runs from 0 to 200 + 250 = 450, with the header and footer kept once.
		Assert.Equal((Width, 20 + 450 + 30), (result.Width, result.Height));
		Assert.Equal(result.Height, stitcher.Height);
		Assert.Equal(PixelFrame.Stack([Header, Page.CopyRows(0, 450), Footer]).Pixels, result.Pixels);
		// Preview scales the result down to the given width.
		Assert.Equal(60, stitcher.Preview(60)!.Width);
	}

	[Fact]
	public void FramesThatCannotBeAlignedAreNotAdded()
	{
		var stitcher = new ScrollStitcher();
		Assert.Null(stitcher.Result());
		// Even the first frame can be refused: this one is 4 pixels wide and blank.
		Assert.Equal(Outcome.NoMatch, stitcher.Add(new PixelFrame(4, 100)));
		stitcher.Add(View(0));

		Assert.Equal(Outcome.NoMatch, stitcher.Add(Content(300, 9)));
		// Page rows without the header and footer do not match either, so the result keeps the
		// first view's 300 rows.
		Assert.Equal(Outcome.NoMatch, stitcher.Add(Page.CopyRows(0, 200)));
		Assert.Equal(300, stitcher.Result()!.Height);
	}

	[Fact]
	public void AFrameThatWouldPassTheHeightLimitIsDropped()
	{
		// View(0) is 300 rows tall, and adding 90 would reach 390, over 350, so that frame is
		// dropped.
		var stitcher = new ScrollStitcher(maxHeight: 350);
		stitcher.Add(View(0));
		Assert.Equal(Outcome.LimitReached, stitcher.Add(View(90)));
		Assert.Equal(300, stitcher.Height);
	}

	[Fact]
	public void AutoScrollScrollsByATenthOfTheRegion()
	{
		var start = new DateTime(2025, 1, 1);
		var policy = new AutoScrollPolicy(300, (500, 500), start);
		// The step is a tenth of 300, which is 30, and a pointer left where it began lets the
		// scroll go ahead.
		Assert.Equal(new AutoScrollPolicy.Decision(Kind.Scroll, 30), policy.Tick(start, (500, 500)));
		// Steps are kept between 12 and 48: 50 / 10 = 5 rises to 12, and 2000 / 10 = 200 falls to
		// 48.
		Assert.Equal(12, new AutoScrollPolicy(50, (0, 0), start).Step);
		Assert.Equal(48, new AutoScrollPolicy(2000, (0, 0), start).Step);
	}

	[Fact]
	public void ThePointerTakesOverOnlyAfterThreeTicks()
	{
		var now = new DateTime(2025, 1, 1);
		var policy = new AutoScrollPolicy(300, (0, 0), now);
		for (var i = 0; i < 3; i++)
			Assert.Equal(Kind.Scroll, policy.Tick(now, (100, 100)).Kind);
		Assert.Equal(Kind.Scroll, policy.Tick(now, (24, 32)).Kind);
		// After the first three ticks, a pointer 40 from its start still scrolls, but one just
		// over 50 away pauses.
		Assert.Equal(AutoScrollPolicy.Decision.Pause, policy.Tick(now, (30, 40.1)));
	}

	[Fact]
	public void WithoutProgressTheCaptureFinishes()
	{
		var now = new DateTime(2025, 1, 1);
		var policy = new AutoScrollPolicy(300, (0, 0), now);
		for (var i = 0; i < 4; i++) policy.Tick(now, (0, 0));
		// After the opening ticks, 1.6 s without progress still scrolls.
		Assert.Equal(Kind.Scroll, policy.Tick(now.AddSeconds(1.6), (0, 0)).Kind);
		policy.Progressed(now.AddSeconds(1));
		Assert.Equal(Kind.Scroll, policy.Tick(now.AddSeconds(2.5), (0, 0)).Kind);
		// Progress at 1 s restarts the wait: 2.5 s is 1.5 s later and scrolls, while 2.7 s is 1.7
		// s later and finishes.
		Assert.Equal(AutoScrollPolicy.Decision.Finish, policy.Tick(now.AddSeconds(2.7), (0, 0)));
	}

	[Fact]
	public void LosingTrackHalvesTheStepAtMostTwiceASecond()
	{
		var now = new DateTime(2025, 1, 1);
		var policy = new AutoScrollPolicy(300, (0, 0), now);
		// Losing track returns 60 and halves the step from 30 to 15.
		Assert.Equal(60, policy.LostTrack(now));
		Assert.Equal(15, policy.Step);
		// A second loss within 500 ms is ignored and returns null; one at 501 ms returns 30, twice
		// the current step of 15.
		Assert.Null(policy.LostTrack(now.AddMilliseconds(500)));
		Assert.Equal(30, policy.LostTrack(now.AddMilliseconds(501)));
		policy.LostTrack(now.AddSeconds(2));
		Assert.Equal(8, policy.Step);
		// A correction counts as progress.
		for (var i = 0; i < 4; i++) policy.Tick(now.AddSeconds(2), (0, 0));
		// The loss at 2 s restarted the wait, so 3.5 s, which is 1.5 s later, still scrolls.
		Assert.Equal(Kind.Scroll, policy.Tick(now.AddSeconds(3.5), (0, 0)).Kind);
	}
}
