/*
 * Tests recording geometry: the camera bubble's size, corner radius and placement, a window
 * recording fitted into an even-sized output, and the H.264 limits that decide when HEVC is needed
 * and how a size is shrunk to stay under them.
 */
using BelsaRel.Core;
using Xunit;

namespace BelsaRel.Tests.Core;

public class RecordingGeometryTests
{
	static readonly Box Screen = new(0, 0, 1920, 1080);

	[Fact]
	public void TheBubbleIsSizedByItsSizeAndShape()
	{
		// The rounded rectangles are 4:3, and the small circle is a 160-pixel square.
		Assert.Equal((160d, 160d), CameraBubbleGeometry.Size(CameraSize.Small, CameraShape.Circle));
		Assert.Equal((220d, 165d), CameraBubbleGeometry.Size(CameraSize.Medium, CameraShape.RoundedRectangle));
		Assert.Equal((300d, 225d), CameraBubbleGeometry.Size(CameraSize.Large, CameraShape.RoundedRectangle));
		// A circle's radius is half its side, while a rounded rectangle gets 20.
		Assert.Equal(80, CameraBubbleGeometry.CornerRadius(CameraShape.Circle, 160, 160));
		Assert.Equal(20, CameraBubbleGeometry.CornerRadius(CameraShape.RoundedRectangle, 220, 165));
	}

	[Fact]
	public void TheBubbleSitsInTheWorkAreasCornerOrWhereItWasLeft()
	{
		var size = (220d, 165d);
		// With no saved spot the bubble sits 40 pixels in from the work area's bottom-right: 1920
		// - 220 - 40 = 1660, and 1040 - 165 - 40 = 835 using the work area's height.
		Assert.Equal(new Box(1660, 835, 220, 165), CameraBubbleGeometry.Frame(size, null, Screen, Screen with { Height = 1040 }));

		// A saved centre is a fraction of the screen, so (0.5, 0.5) gives 960 - 110 = 850 and 540
		// - 82.5 = 457.5.
		var left = CameraBubbleGeometry.Frame(size, (0.5, 0.5), Screen, Screen);
		Assert.Equal(new Box(850, 457.5, 220, 165), left);
		Assert.Equal((0.5, 0.5), CameraBubbleGeometry.NormalizedCenter(left, Screen));
		// A centre at (1, 1) is pulled back inside the screen: 1920 - 220 = 1700 and 1080 - 165 =
		// 915.
		Assert.Equal(new Box(1700, 915, 220, 165), CameraBubbleGeometry.Frame(size, (1, 1), Screen, Screen));
		// With only a region, the bubble sits 20 in from its bottom-right: 900 - 220 - 20 = 660
		// and 700 - 165 - 20 = 515.
		Assert.Equal(new Box(660, 515, 220, 165), CameraBubbleGeometry.Frame(size, new Box(100, 100, 800, 600)));
	}

	[Fact]
	public void TheBubbleKeepsToTheEdgesItLeansTo()
	{
		var old = new Box(0, 0, 1000, 800);
		var grown = new Box(100, 50, 1200, 900);
		// Nearer the right and bottom edges, the bubble keeps its distance to them: 100 from the
		// right becomes 1300 - 100 - 200 = 1000, and 50 from the bottom becomes 950 - 50 - 150 =
		// 750.
		Assert.Equal(new Box(1000, 750, 200, 150), CameraBubbleGeometry.Following(new Box(700, 600, 200, 150), old, grown));
		// Nearer the left and top edges, it keeps its offset from them: 100 + 50 = 150 and 50 + 30
		// = 80.
		Assert.Equal(new Box(150, 80, 200, 150), CameraBubbleGeometry.Following(new Box(50, 30, 200, 150), old, grown));
		// In an area smaller than the bubble, it is placed at the area's top-left corner.
		Assert.Equal(new Box(0, 0, 200, 150), CameraBubbleGeometry.Following(new Box(600, 30, 200, 150), old, new Box(0, 0, 150, 100)));
	}

	[Fact]
	public void ARecordingIsAtLeastSixteenAndEven()
	{
		// The width is raised to 16, and the odd height of 1001 drops to 1000.
		Assert.Equal((16, 1000), WindowRecording.OutputSize(5, 1001));
		Assert.Equal((1920, 1080), WindowRecording.OutputSize(1921, 1081));
		// Odd sides are lowered to even but never below 2: 9 gives 8, and 1 gives 2.
		Assert.Equal((2, 8), VideoRules.EvenSize(1, 9));
	}

	[Fact]
	public void TheWindowIsFittedAndCentredWithItsOverlays()
	{
		var window = new Box(300, 200, 400, 300);
		// The 400x300 window scales by 2 to 800x600 and is centred with (800 - 600) / 2 = 100 rows
		// above it.
		Assert.Equal((2d, 0d, 100d), WindowRecording.Fit(window, (800, 800)));
		// The overlay is 10 pixels into the window, which doubles to 20 and, with the 100-row
		// offset, gives y = 120; its size also doubles.
		Assert.Equal(new Box(20, 120, 100, 40), WindowRecording.Place(new Box(310, 210, 50, 20), window, (800, 800)));
	}

	/// <summary>
	/// The limits are counted in 16x16 macroblocks. 3840x2160 fits at 60 fps but not at 65, and a
	/// width of 4097 needs HEVC even at 1 fps.
	/// </summary>
	[Theory]
	[InlineData(3840, 2160, 60, false)]
	[InlineData(3840, 2160, 65, true)]
	[InlineData(4096, 2304, 1, false)]
	[InlineData(4097, 2304, 1, true)]
	public void H264LimitsCountMacroblocks(int width, int height, int fps, bool hevc) =>
		Assert.Equal(hevc, VideoRules.NeedsHevc(width, height, fps));

	[Fact]
	public void ASizeOverTheH264LimitsIsShrunkUnderThem()
	{
		var (width, height, fps) = VideoRules.H264Fit(5120, 2880, 30);
		Assert.False(VideoRules.NeedsHevc(width, height, fps));
		Assert.Equal((0, 0, 30), (width % 2, height % 2, fps));
		Assert.InRange(width / (double)height, 16 / 9.0 - 0.01, 16 / 9.0 + 0.01);
		Assert.InRange(width, 3800, 4096);
		// Inside the limits only the frame rate changes: 120 becomes 60, and 0 is raised to 1
		// while 1921x1081 is trimmed to even.
		Assert.Equal((1920, 1080, 60), VideoRules.H264Fit(1920, 1080, 120));
		Assert.Equal((1920, 1080, 1), VideoRules.H264Fit(1921, 1081, 0));
	}
}
