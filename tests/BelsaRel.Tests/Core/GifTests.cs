/*
 * Tests the GIF encoder by reading its output back in two ways. GifStructure.Read reports the
 * header, the loop count and each frame's fields. The local Decode and Lzw walk the byte stream
 * and unpack each frame's pixel indices so they can be compared with the source RGBA. GifPalette
 * is tested on its own: exact palettes, cutting to MaxColors, and the tie rule in Nearest.
 */
using BelsaRel.Core;
using Xunit;

namespace BelsaRel.Tests.Core;

public class GifTests
{
	/// <summary>
	/// Builds top-down rows of four bytes per pixel, in R, G, B, A order, from a colour function of
	/// (x, y).
	/// </summary>
	static byte[] Rgba(int width, int height, Func<int, int, (byte R, byte G, byte B, byte A)> at)
	{
		var data = new byte[width * height * 4];
		for (var y = 0; y < height; y++)
			for (var x = 0; x < width; x++)
			{
				var (r, g, b, a) = at(x, y);
				data[(y * width + x) * 4] = r; data[(y * width + x) * 4 + 1] = g;
				data[(y * width + x) * 4 + 2] = b; data[(y * width + x) * 4 + 3] = a;
			}
		return data;
	}

	/// <summary>Each frame of the file as its colour table, its transparent index (-1 when none) and its decoded indices.</summary>
	static List<(byte[] Table, int Transparent, byte[] Indices)> Decode(byte[] gif)
	{
		var frames = new List<(byte[], int, byte[])>();
		// Parsing starts at 13, past the 6-byte signature and the 7-byte logical screen
		// descriptor. No global table is skipped, which matches the encoder's output as the first
		// test asserts.
		int at = 13, transparent = -1;
		// 0x3B is the GIF trailer, and blocks are read until it appears.
		while (gif[at] != 0x3B)
		{
			if (gif[at] == 0x21)
			{
				// In a graphic control extension (0xF9), bit 0 of the byte at +3 flags
				// transparency and the index is at +6; it applies to the next image only.
				if (gif[at + 1] == 0xF9) transparent = (gif[at + 3] & 1) != 0 ? gif[at + 6] : -1;
				// Skips the introducer and label, then sub-blocks each led by their length, up to
				// the zero terminator.
				at += 2;
				while (gif[at] != 0) at += gif[at] + 1;
				at++;
				continue;
			}
			// For an image descriptor, width and height are little-endian at +5 and +7, and the
			// packed flags byte is at +9.
			int width = gif[at + 5] | gif[at + 6] << 8, height = gif[at + 7] | gif[at + 8] << 8;
			// A local table of 2^(n+1) colours takes 3 bytes each, which is 6 << n bytes; n = 7
			// gives 768 bytes for 256 colours.
			var table = gif[(at + 10)..(at + 10 + (6 << (gif[at + 9] & 7)))];
			at += 10 + table.Length;
			// The minimum code size comes before the data sub-blocks, which are joined before
			// decoding.
			int min = gif[at++];
			var data = new List<byte>();
			while (gif[at] != 0) { data.AddRange(gif[(at + 1)..(at + 1 + gif[at])]); at += gif[at] + 1; }
			at++;
			frames.Add((table, transparent, Lzw([.. data], min, width * height)));
			// Clearing the index stops one frame's control block from applying to the next frame.
			transparent = -1;
		}
		return frames;
	}

	/// <summary>
	/// Decodes GIF LZW. Codes are packed least-significant bit first and start at min + 1 bits,
	/// growing as the table fills up to 12 bits and 4096 entries. With min = 2, clear is 4, end is
	/// 5 and codes start 3 bits wide.
	/// </summary>
	static byte[] Lzw(byte[] data, int min, int count)
	{
		int clear = 1 << min, size = min + 1, bits = 0, accumulator = 0, previous = -1;
		var table = new List<byte[]>();
		void Reset() { table.Clear(); for (var i = 0; i < clear + 2; i++) table.Add([(byte)i]); size = min + 1; previous = -1; }
		Reset();
		var output = new List<byte>();
		foreach (var b in data)
		{
			accumulator |= b << bits;
			// Each byte extends the accumulator, and whole codes are taken off the low end while
			// enough bits remain.
			for (bits += 8; bits >= size; )
			{
				int code = accumulator & ((1 << size) - 1);
				accumulator >>= size; bits -= size;
				if (code == clear) { Reset(); continue; }
				if (code == clear + 1) return [.. output];
				// A code not yet in the table is the one about to be added: the previous entry
				// plus that entry's first byte.
				byte[] entry = code < table.Count ? table[code] : [.. table[previous], table[previous][0]];
				output.AddRange(entry);
				if (previous >= 0 && table.Count < 4096) table.Add([.. table[previous], entry[0]]);
				previous = code;
				// The width grows when the table fills the current code range, for example at 8
				// entries with 3-bit codes.
				if (table.Count == 1 << size && size < 12) size++;
			}
		}
		// Running out of data before the end code fails the test.
		Assert.Fail("no end code");
		return [];
	}

	[Fact]
	public void EncodedFramesReadBackWithDelaysLoopAndTransparency()
	{
		// The first frame has two red columns, a blue top row on the rest and green elsewhere:
		// three opaque colours.
		var first = Rgba(5, 3, (x, y) => x < 2 ? ((byte)255, (byte)0, (byte)0, (byte)255) : y == 0 ? ((byte)0, (byte)0, (byte)255, (byte)255) : ((byte)10, (byte)200, (byte)10, (byte)255));
		// The second frame has a transparent diagonal, white below it and black above it. These
		// are two opaque colours, so the transparent index comes after them at 2.
		var second = Rgba(5, 3, (x, y) => x == y ? ((byte)0, (byte)0, (byte)0, (byte)0) : x < y ? ((byte)255, (byte)255, (byte)255, (byte)255) : ((byte)0, (byte)0, (byte)0, (byte)255));

		var gif = GifWriter.Encode([first, second], 5, 3, TimeSpan.FromMilliseconds(70), loop: true);

		var structure = GifStructure.Read(gif);
		Assert.Equal((5, 3, false, 0), (structure.Width, structure.Height, structure.HasGlobalColorTable, structure.LoopCount));
		Assert.Equal(2, structure.Frames.Count);
		// The 70 ms delay is stored as 7 hundredths. Each frame gets a local table of 4 entries,
		// enough for three colours.
		Assert.All(structure.Frames, f => Assert.Equal((0, 0, 5, 3, 7, true, 4), (f.Left, f.Top, f.Width, f.Height, f.DelayHundredths, f.HasLocalColorTable, f.ColorTableSize)));

		var frames = Decode(gif);
		for (var f = 0; f < 2; f++)
		{
			var (table, transparent, indices) = frames[f];
			var source = f == 0 ? first : second;
			for (var i = 0; i < 15; i++)
			{
				// Alpha below 128 counts as transparent and must use the transparent index; opaque
				// pixels must map to their exact colour.
				if (source[i * 4 + 3] < 128) { Assert.Equal(transparent, indices[i]); continue; }
				Assert.NotEqual(transparent, indices[i]);
				Assert.Equal(source[(i * 4)..(i * 4 + 3)], table[(indices[i] * 3)..(indices[i] * 3 + 3)]);
			}
		}
		Assert.Equal(-1, frames[0].Transparent);
		// The transparent index follows the opaque colours.
		Assert.Equal(2, frames[1].Transparent);
	}

	[Fact]
	public void ManyColoursAreCutToTheTableAndStayClose()
	{
		// 4096 distinct colours and one transparent pixel: 255 opaque entries plus the transparent one.
		var source = Rgba(64, 64, (x, y) => x == 0 && y == 0 ? ((byte)0, (byte)0, (byte)0, (byte)0) : ((byte)(x * 4), (byte)(y * 4), (byte)((x + y) * 2), (byte)255));

		var gif = GifWriter.Encode([source], 64, 64, TimeSpan.FromSeconds(1), loop: false);

		var frame = Assert.Single(GifStructure.Read(gif).Frames);
		Assert.Equal(256, frame.ColorTableSize);
		// A non-looping file has no loop count at all, while a looping one reads 0.
		Assert.Null(GifStructure.Read(gif).LoopCount);
		var (table, transparent, indices) = Assert.Single(Decode(gif));
		Assert.Equal(255, transparent);
		Assert.Equal(255, indices[0]);
		for (var i = 1; i < indices.Length; i++)
		{
			Assert.NotEqual(255, indices[i]);
			for (var c = 0; c < 3; c++)
				Assert.InRange(Math.Abs(table[indices[i] * 3 + c] - source[i * 4 + c]), 0, 16);
		}
	}

	[Fact]
	public void DelayAndWidthAreKeptWithinWhatAGifHolds()
	{
		// 125 ms becomes 13 hundredths from 12.5, a 5 ms delay comes out as 2, and an hour is
		// capped at the 16-bit 65535.
		Assert.Equal(2, GifWriter.DelayCentiseconds(TimeSpan.FromMilliseconds(5)));
		Assert.Equal(13, GifWriter.DelayCentiseconds(TimeSpan.FromMilliseconds(125)));
		Assert.Equal(65535, GifWriter.DelayCentiseconds(TimeSpan.FromHours(1)));
		// 3200x1801 is scaled to a width of 1600, with the height of 900.5 rounding to 901;
		// 800x600 is left as it is.
		Assert.Equal((1600, 901), GifWriter.FitWidth(3200, 1801));
		Assert.Equal((800, 600), GifWriter.FitWidth(800, 600));
		// A file cut to 20 bytes makes Read throw a FormatException.
		Assert.Throws<FormatException>(() => GifStructure.Read(GifWriter.Encode([new byte[4]], 1, 1, TimeSpan.Zero, false)[..20]));
	}

	[Fact]
	public void PaletteKeepsExactColoursOrCutsToTheLimit()
	{
		// BGRA: blue, red, blue, green.
		byte[] few = [255, 0, 0, 255, 0, 0, 255, 255, 255, 0, 0, 255, 0, 255, 0, 255];
		// Quantize reads BGRA and returns 0xRRGGBB entries, here in ascending order, with one
		// palette index per pixel.
		var exact = GifPalette.Quantize(few, 2, 2);
		Assert.Equal([0x0000FFu, 0x00FF00u, 0xFF0000u], exact.Palette);
		Assert.Equal([0, 2, 0, 1], exact.Indexes);

		var many = new byte[40 * 40 * 4];
		// Blue and green step by 6 across a 40x40 grid with red fixed at 128, giving 1600 colours,
		// more than the palette holds.
		for (var i = 0; i < 1600; i++) { many[i * 4] = (byte)(i % 40 * 6); many[i * 4 + 1] = (byte)(i / 40 * 6); many[i * 4 + 2] = 128; }
		var cut = GifPalette.Quantize(many, 40, 40);
		Assert.Equal(GifPalette.MaxColors, cut.Palette.Length);
		for (var i = 0; i < 1600; i++)
			for (var c = 0; c < 3; c++)
				Assert.InRange(Math.Abs((int)(cut.Palette[cut.Indexes[i]] >> 8 * c & 0xFF) - many[i * 4 + c]), 0, 8);
	}

	[Fact]
	public void NearestTakesTheLowerIndexOnATie() =>
		Assert.Equal(1, GifPalette.Nearest([0xFFFFFF, 0x000010, 0x000030], 0x000020));
}
