/*
 * Checks the core image helpers with fixed numbers and by checking one member against another.
 * OcrTiling scales a capture and cuts it into overlapping strips whose kept rows join end to end.
 * EdgeGeometry roughens only the chosen torn sides. ImageOrientation reads degrees and flips, then
 * combines, inverts and moves points, rectangles and RGBA pixels. Then is checked against two Map
 * calls, and Apply against MapPixel.
 */
using BelsaRel.Core;
using Xunit;
using Strip = BelsaRel.Core.OcrTiling.Strip;

namespace BelsaRel.Tests.Core;

public class ImageTests
{
	/// <summary>
	/// The eight orientations: i % 4 quarter turns, unflipped for i below 4 and flipped from 4 on.
	/// </summary>
	static readonly ImageOrientation[] All = [.. Enumerable.Range(0, 8).Select(i => new ImageOrientation(i % 4, i >= 4))];

	[Fact]
	public void ATallCaptureIsCutIntoOverlappingStripsThatShareTheRows()
	{
		var layout = OcrTiling.For(3000, 6000, 10000);

		Assert.Equal((1d, 3000, 6000), (layout.Factor, layout.Width, layout.Height));
		// The strips are 2600 tall. The second starts at 2440, 80 rows above its kept range, so
		// the strips overlap. The last starts at 6000 − 2600 = 3400 so it ends at the bottom. The
		// kept ranges 0–2520, 2520–4960 and 4960–6000 cover each row once.
		Assert.Equal([new Strip(0, 2600, 0, 2520), new Strip(2440, 2600, 2520, 4960), new Strip(3400, 2600, 4960, 6000)], layout.Strips);
	}

	[Fact]
	public void SmallCapturesAreDoubledAndWideOnesNarrowed()
	{
		var small = OcrTiling.For(800, 600, 10000);
		Assert.Equal((2d, 1600, 1200), (small.Factor, small.Width, small.Height));
		Assert.Equal(new Strip(0, 1200, 0, 1200), Assert.Single(small.Strips));
		var wide = OcrTiling.For(10400, 100, 10000);
		// 10400 is over the 10000 limit, so the factor is 0.5, giving 5200 × 50.
		Assert.Equal((0.5, 5200, 50), (wide.Factor, wide.Width, wide.Height));
		// The pattern `is var empty` always matches, so default is never used. An empty capture
		// still comes out 2 × 2.
		Assert.Equal((2, 2), OcrTiling.For(0, 0, 10000) is var empty ? (empty.Width, empty.Height) : default);
	}

	[Theory]
	[InlineData(1000, 3000, 2000)]
	[InlineData(2000, 9999, 10000)]
	[InlineData(100, 200000, 10000)]
	public void StripsStayWithinTheLimitAndOwnConsecutiveRows(int width, int height, double max)
	{
		var layout = OcrTiling.For(width, height, max);
		var tallest = Math.Min(max, OcrTiling.Tallest);
		Assert.InRange(layout.Strips.Count, 2, OcrTiling.MaxStrips);
		Assert.Equal(0, layout.Strips[0].KeepFrom);
		for (var i = 0; i < layout.Strips.Count; i++)
		{
			var s = layout.Strips[i];
			Assert.Equal(tallest, s.Height);
			Assert.True(s.Top <= s.KeepFrom && s.KeepFrom < s.KeepTo && s.KeepTo <= s.Top + s.Height);
			if (i > 0) Assert.Equal(layout.Strips[i - 1].KeepTo, s.KeepFrom);
		}
		// Past the strip limit the rows below the last strip are not read.
		Assert.Equal(layout.Strips.Count < OcrTiling.MaxStrips, layout.Strips[^1].KeepTo == layout.Height);
	}

	[Fact]
	public void ATornSideIsRoughAndTheOthersStayStraight()
	{
		// Teeth are 6 deep here, so a rough side's points lie within 6 of it and a straight one's on it.
		var left = EdgeGeometry.TornOutline(0, 0, 300, 200, TornSides.Left);
		Assert.Contains(left, p => p.X > 0 && p.X <= 6);
		Assert.DoesNotContain(left, p => p.X > 6 && p.X < 300);
		var all = EdgeGeometry.TornOutline(0, 0, 300, 200, TornSides.All);
		// With All, the right side is rough too: points fall in the 6-pixel band 294–300, away
		// from the corners.
		Assert.Contains(all, p => p.X >= 294 && p.X < 300 && p.Y > 6 && p.Y < 194);
	}

	[Fact]
	public void OrientationsAreReadFromDegreesAndFlips()
	{
		Assert.Equal(ImageOrientation.RotateRight, ImageOrientation.From(90, false, false));
		Assert.Equal(ImageOrientation.RotateLeft, ImageOrientation.From(-90, false, false));
		// 46 degrees comes out as a right turn, the same as 90.
		Assert.Equal(ImageOrientation.RotateRight, ImageOrientation.From(46, false, false));
		Assert.Equal(ImageOrientation.FlipVertical, ImageOrientation.From(0, false, true));
		// A half turn with both flips undoes itself.
		Assert.Equal(ImageOrientation.Identity, ImageOrientation.From(180, true, true));
		Assert.Equal(new ImageOrientation(1, true), ImageOrientation.From(90, true, false));
		// On a 100 × 50 image, the point (10, 0) goes to (50, 10).
		Assert.Equal((50d, 10d), ImageOrientation.RotateRight.Map(10, 0, 100, 50));
	}

	[Fact]
	public void CombiningAndUndoingAgreeWithMappingPoints()
	{
		foreach (var a in All)
		{
			Assert.Equal(ImageOrientation.Identity, a.Then(a.Inverse));
			foreach (var b in All)
			{
				// b works in the space a produces, so it is given a's output size and point.
				var (w, h) = a.Size(100d, 50d);
				var (x, y) = a.Map(10, 20, 100, 50);
				Assert.Equal(b.Map(x, y, w, h), a.Then(b).Map(10, 20, 100, 50));
			}
		}
		// The 40 × 10 rectangle comes out 10 × 40, because the rotation swaps width and height.
		Assert.Equal((20d, 50d, 10d, 40d), ImageOrientation.FlipVertical.Then(ImageOrientation.RotateLeft).MapRect(10, 20, 40, 10, 100, 50));
	}

	[Fact]
	public void PixelsAreMovedWhereTheirIndicesMap()
	{
		var source = new byte[3 * 2 * 4];
		for (var i = 0; i < source.Length; i++) source[i] = (byte)i;
		foreach (var o in All)
		{
			var result = o.Apply(source, 3, 2);
			var (width, _) = o.Size(3, 2);
			for (var y = 0; y < 2; y++)
				for (var x = 0; x < 3; x++)
				{
					var (tx, ty) = o.MapPixel(x, y, 3, 2);
					// The result's rows are the oriented width wide. Each 4-byte pixel must sit at
					// the index MapPixel gives.
					Assert.Equal(source.AsSpan((y * 3 + x) * 4, 4), result.AsSpan((ty * width + tx) * 4, 4));
				}
		}
		// The buffer holds 3 × 2 pixels, so claiming 4 × 2 throws.
		Assert.Throws<ArgumentException>(() => ImageOrientation.Identity.Apply(source, 4, 2));
	}
}
