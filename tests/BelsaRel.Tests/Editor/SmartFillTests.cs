using BelsaRel.Core;
using Xunit;

namespace BelsaRel.Tests.Editor;

public sealed class SmartFillTests
{
	/// <summary>An RGBA image whose pixel (x, y) is the colour <paramref name="color"/> gives.</summary>
	static byte[] Image(int width, int height, Func<int, int, (byte R, byte G, byte B)> color)
	{
		var pixels = new byte[width * height * 4];
		for (int y = 0; y < height; y++)
		for (int x = 0; x < width; x++)
		{
			var (r, g, b) = color(x, y);
			pixels[(y * width + x) * 4] = r; pixels[(y * width + x) * 4 + 1] = g; pixels[(y * width + x) * 4 + 2] = b; pixels[(y * width + x) * 4 + 3] = 255;
		}
		return pixels;
	}

	[Fact]
	public void ASelectionWithNothingRoundItIsWhiteAndAFlatSurroundGivesItsColour()
	{
		var white = SmartFill.Fill(Image(4, 4, (_, _) => (0, 0, 0)), 4, 4, -2, 0, 10, 4);
		Assert.Equal((SmartFillMethod.White, 4, 4), (white.Method, white.Width, white.Height));
		Assert.All(white.Pixels, b => Assert.Equal(255, b));

		// The thing removed from a flat page takes nothing of itself along.
		var page = Image(20, 20, (x, y) => x is >= 8 and < 12 && y is >= 8 and < 12 ? ((byte)0, (byte)0, (byte)0) : ((byte)200, (byte)100, (byte)50));
		var flat = SmartFill.Fill(page, 20, 20, 8, 8, 4, 4);
		Assert.Equal(SmartFillMethod.Mean, flat.Method);
		Assert.Equal(Enumerable.Repeat(new byte[] { 200, 100, 50, 255 }, 16).SelectMany(p => p), flat.Pixels);
	}

	[Fact]
	public void APatternIsContinuedWithCopiedBlocks()
	{
		static (byte, byte, byte) Stripes(int x, int y) => x % 4 < 2 ? ((byte)255, (byte)255, (byte)255) : ((byte)0, (byte)0, (byte)255);
		var image = Image(64, 64, (x, y) => x is >= 24 and < 40 && y is >= 24 and < 40 ? ((byte)255, (byte)0, (byte)0) : Stripes(x, y));

		var fill = SmartFill.Fill(image, 64, 64, 24, 24, 16, 16);

		Assert.Equal((SmartFillMethod.Patch, 4, 4), (fill.Method, fill.BlocksWritten, fill.Blocks));
		Assert.Equal(Image(64, 64, Stripes).Chunk(64 * 4).Skip(24).Take(16).SelectMany(row => row.Skip(24 * 4).Take(16 * 4)), fill.Pixels);
		// Far inside a larger picture, the fill is worked out on the window the search reaches and comes out the same.
		var large = Image(200, 200, (x, y) => x is >= 96 and < 112 && y is >= 96 and < 112 ? ((byte)255, (byte)0, (byte)0) : Stripes(x, y));
		var far = SmartFill.Fill(large, 200, 200, 96, 96, 16, 16);
		Assert.Equal((SmartFillMethod.Patch, 4, 4), (far.Method, far.BlocksWritten, far.Blocks));
		Assert.Equal(fill.Pixels, far.Pixels);
	}

	[Fact]
	public void WhatNoBlockMatchesIsSolvedSmoothlyFromItsEdges()
	{
		// A ramp matches no block elsewhere, so the hole gets the ramp back.
		var ramp = Image(40, 40, (x, y) => ((byte)(x * 6), (byte)(y * 6), 0));
		var fill = SmartFill.Fill(ramp, 40, 40, 10, 10, 20, 20);

		Assert.Equal(SmartFillMethod.Laplace, fill.Method);
		for (int y = 0; y < 20; y++)
		for (int x = 0; x < 20; x++)
		{
			Assert.InRange(fill.Pixels[(y * 20 + x) * 4], (10 + x) * 6 - 3, (10 + x) * 6 + 3);
			Assert.InRange(fill.Pixels[(y * 20 + x) * 4 + 1], (10 + y) * 6 - 3, (10 + y) * 6 + 3);
		}
	}
}
