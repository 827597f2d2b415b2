namespace BelsaRel.Core;

/// <summary>
/// <para>
/// Writes an animated GIF from RGBA frames of identical size.
/// </para>
/// <para>
/// Every frame gets a local colour table of its own: its exact colours when they fit, a median cut
/// otherwise. Pixels below half opacity share one extra transparent index.
/// </para>
/// </summary>
public static partial class GifWriter
{
	public const int DefaultMaxWidth = 1600;

	/// <summary>Six bits per channel: 64 levels each.</summary>
	const int HistogramBits = 6;

	const int HistogramSize = 1 << 3 * HistogramBits;

	const int MaxCodes = 1 << 12;

	/// <summary>Slots in the LZW hash table, four for every code there can be.</summary>
	const int HashBits = 14;

	const int HashSize = 1 << HashBits;

	/// <summary>Pixels with less alpha than this are transparent.</summary>
	const int TransparentBelow = 128;

	/// <summary>
	/// Each frame is written with its own colour table, a graphic-control block and an LZW stream of its own.
	/// </summary>
	public static byte[] Encode(IReadOnlyList<byte[]> frames, int width, int height, TimeSpan delay, bool loop)
	{
		ArgumentNullException.ThrowIfNull(frames);
		if (frames.Count == 0)
			throw new ArgumentException("At least one frame is needed.", nameof(frames));
		if (width is < 1 or > 65535)
			throw new ArgumentOutOfRangeException(nameof(width));
		if (height is < 1 or > 65535)
			throw new ArgumentOutOfRangeException(nameof(height));

		var length = (long)width * height * 4;
		for (var i = 0; i < frames.Count; i++)
		{
			if (frames[i] is not { Length: var byteCount } || byteCount != length)
				throw new ArgumentException($"Frame {i} is not {width} x {height} RGBA.", nameof(frames));
		}

		var hundredths = DelayCentiseconds(delay);
		using var stream = new MemoryStream();
		stream.Write("GIF89a"u8);
		WriteUInt16(stream, width);
		WriteUInt16(stream, height);

		stream.WriteByte(0); // No global colour table.
		// Background colour index.
		stream.WriteByte(0);
		// Pixel aspect ratio: zero means none given.
		stream.WriteByte(0);

		if (loop)
		{
			stream.WriteByte(0x21);
			stream.WriteByte(0xFF);   // Application Extension.
			stream.WriteByte(11);
			stream.Write("NETSCAPE2.0"u8);
			// Sub-block of three bytes: id 1, then the loop count.
			stream.WriteByte(3);
			stream.WriteByte(1);
			WriteUInt16(stream, 0);   // Zero is forever.
			stream.WriteByte(0);
		}

		var indices = new byte[width * height];
		foreach (var frame in frames)
		{
			var (palette, colourCount, transparentIndex) = Quantise(frame, indices);
			var bitsPerPixel = 1;
			// colourCount is at least two, so this gives 1 to 8 bits: 256 colours need 8.
			while (1 << bitsPerPixel < colourCount)
				bitsPerPixel++;

			stream.WriteByte(0x21);   // Extension Introducer.
			stream.WriteByte(0xF9);   // Graphic Control Extension.
			stream.WriteByte(4);
			// Disposal method 2 sits in bits 2 to 4: 2 << 2 = 8.
			stream.WriteByte((byte)(8 | (transparentIndex >= 0 ? 1 : 0))); // Packed Fields: disposal "restore to background", transparency.

			WriteUInt16(stream, hundredths);
			stream.WriteByte((byte)(transparentIndex >= 0 ? transparentIndex : 0));
			// Block terminator.
			stream.WriteByte(0);

			stream.WriteByte(0x2C);   // Image Descriptor.
			WriteUInt16(stream, 0);   // Left.
			WriteUInt16(stream, 0);   // Top.
			WriteUInt16(stream, width);
			WriteUInt16(stream, height);
			// Five colours give bitsPerPixel 3, a size field of 2, and 8 entries, i.e. 24 bytes.
			stream.WriteByte((byte)(0x80 | bitsPerPixel - 1)); // Packed Fields: a local table of 2^(size+1) entries.

			// Entries past colourCount are left as zeros, because the table must hold a full power
			// of two.
			var table = new byte[3 << bitsPerPixel];
			Array.Copy(palette, table, colourCount * 3);
			stream.Write(table);

			// The minimum code size is never below two, even for a two-colour table.
			var minCodeSize = Math.Max(2, bitsPerPixel);
			stream.WriteByte((byte)minCodeSize);
			LzwEncode(indices, minCodeSize, stream);
		}

		stream.WriteByte(0x3B);   // Trailer.
		return stream.ToArray();
	}

	/// <summary>
	/// The size to put a frame at for a width limit: only ever reduced, keeping the aspect ratio, and never
	/// below one pixel.
	/// </summary>
	public static (int Width, int Height) FitWidth(int width, int height, int maxWidth = DefaultMaxWidth)
	{
		if (width <= maxWidth)
			return (Math.Max(1, width), Math.Max(1, height));

		// 3200 × 1801 at a limit of 1600 gives 900.5, rounded away from zero to 901.
		var scaledHeight = (int)Math.Round((double)height * maxWidth / width, MidpointRounding.AwayFromZero);
		return (Math.Max(1, maxWidth), Math.Max(1, scaledHeight));
	}

	/// <summary>The frame delay in hundredths of a second, clamped to what GIF can hold and to at least two.</summary>
	internal static int DelayCentiseconds(TimeSpan delay) =>
		(int)Math.Clamp(Math.Floor(delay.TotalMilliseconds / 10 + 0.5), 2, 65535);

	static void WriteUInt16(Stream stream, int value)
	{
		stream.WriteByte((byte)(value & 0xFF));
		stream.WriteByte((byte)((value >> 8) & 0xFF));
	}

	/// <summary>Exact colours when the frame's opaque colours fit the table, the median cut otherwise.</summary>
	static (byte[] Palette, int ColourCount, int TransparentIndex) Quantise(byte[] rgba, byte[] indices)
	{
		var pixelCount = indices.Length;
		var withTransparent = false;
		for (var i = 3; i < rgba.Length; i += 4)
		{
			if (rgba[i] < TransparentBelow)
			{
				withTransparent = true;
				break;
			}
		}

		// With transparency, one slot is held back for the transparent index placed after the
		// opaque colours.
		var opaqueCapacity = withTransparent ? 255 : 256;
		var palette = new byte[256 * 3];
		// When this gives up with -1, the indices and palette it has written so far are
		// overwritten by the median cut.
		var opaqueColours = ExactPalette(rgba, indices, opaqueCapacity, palette);
		if (opaqueColours < 0)
			opaqueColours = MedianCutPalette(rgba, indices, opaqueCapacity, palette);

		var transparentIndex = -1;
		if (withTransparent)
		{
			// The transparent index always follows the opaque colours. A fully transparent frame
			// gets index 0 and a table padded to two entries.
			transparentIndex = opaqueColours;
			opaqueColours++;
			var source = 0;
			var alphaAt = 3;
			while (source < pixelCount)
			{
				if (rgba[alphaAt] < TransparentBelow)
					indices[source] = (byte)transparentIndex;
				source++;
				alphaAt += 4;
			}
		}

		// GIF89a has no table under two entries, and the code size follows from it.
		return (palette, Math.Max(opaqueColours, 2), transparentIndex);
	}

	/// <summary>
	/// Keeps every opaque colour as it is, in order of first appearance; returns -1 at the first colour past
	/// <paramref name="maxColours"/>.
	/// </summary>
	static int ExactPalette(byte[] rgba, byte[] indices, int maxColours, byte[] palette)
	{
		var codes = new Dictionary<int, int>(maxColours + 1);
		var previousKey = -1;
		var lastIndex = 0;
		var colours = 0;
		var source = 0;
		var alphaAt = 3;
		while (source < indices.Length)
		{
			if (rgba[alphaAt] < TransparentBelow)
			{
				source++;
				alphaAt += 4;
				continue;
			}

			var key = (rgba[alphaAt - 3] << 16) | (rgba[alphaAt - 2] << 8) | rgba[alphaAt - 1];
			// Runs of one colour reuse the previous index without a dictionary lookup.
			if (key != previousKey)
			{
				if (!codes.TryGetValue(key, out lastIndex))
				{
					if (colours == maxColours)
						return -1;

					lastIndex = colours++;
					codes[key] = lastIndex;
					palette[lastIndex * 3] = rgba[alphaAt - 3];
					palette[lastIndex * 3 + 1] = rgba[alphaAt - 2];
					palette[lastIndex * 3 + 2] = rgba[alphaAt - 1];
				}

				previousKey = key;
			}

			indices[source] = (byte)lastIndex;
			source++;
			alphaAt += 4;
		}

		return colours;
	}

	/// <summary>
	/// Keeps the top six bits of each channel. For (255, 0, 4): 63 &lt;&lt; 12 | 0 &lt;&lt; 6 | 1 =
	/// 258049.
	/// </summary>
	static int HistogramKey(byte r, byte g, byte b) =>
		(r >> 2 << HistogramBits * 2) | (g >> 2 << HistogramBits) | (b >> 2);

	static int Channel(int key, int channel) =>
		key >> ((2 - channel) * HistogramBits) & 63;

	/// <summary>
	/// A median cut over a histogram of the opaque pixels: boxes are split on their longest channel until the
	/// palette is full, each box becomes the mean of its pixels, and every pixel takes the nearest mean.
	/// </summary>
	static int MedianCutPalette(byte[] rgba, byte[] indices, int maxColours, byte[] palette)
	{
		var histogram = new int[HistogramSize];
		var sumR = new long[HistogramSize];
		var sumG = new long[HistogramSize];
		var sumB = new long[HistogramSize];

		for (var i = 0; i < rgba.Length; i += 4)
		{
			if (rgba[i + 3] < TransparentBelow)
				continue;

			var key = HistogramKey(rgba[i], rgba[i + 1], rgba[i + 2]);
			histogram[key]++;
			sumR[key] += rgba[i];
			sumG[key] += rgba[i + 1];
			sumB[key] += rgba[i + 2];
		}

		var occupied = 0;
		for (var key = 0; key < HistogramSize; key++)
		{
			if (histogram[key] > 0)
				occupied++;
		}

		var cells = new int[occupied];
		var at = 0;
		for (var key = 0; key < HistogramSize; key++)
		{
			if (histogram[key] > 0)
				cells[at++] = key;
		}

		var boxes = new List<Box> { MakeBox(cells, histogram, 0, occupied) };
		while (boxes.Count < maxColours)
		{
			// For the first half of the palette the box to split is chosen by population times range,
			// after that by range alone.
			var byPopulation = boxes.Count < maxColours / 2;
			var split = -1;
			var bestLoss = 0.0;
			for (var i = 0; i < boxes.Count; i++)
			{
				var box = boxes[i];
				// A box of one cell, or one flat in every channel, cannot be split. When no box
				// can be split the palette ends with fewer colours than allowed.
				if (box.Length < 2 || box.LongestRange == 0)
					continue;

				var loss = byPopulation
					? (double)box.Population * box.LongestRange
					: box.LongestRange;
				if (loss > bestLoss)
				{
					bestLoss = loss;
					split = i;
				}
			}

			if (split < 0)
				break;

			var oldBox = boxes[split];
			var channel = oldBox.LongestChannel;
			// Ties are broken on the full key, so the order does not depend on Array.Sort, which
			// is not stable.
			Array.Sort(cells, oldBox.Start, oldBox.Length, Comparer<int>.Create((a, b) =>
			{
				var cmp = Channel(a, channel).CompareTo(Channel(b, channel));
				return cmp != 0 ? cmp : a.CompareTo(b);
			}));

			// Cut where the running population first reaches half, leaving at least one cell on each side.
			var wantedPopulation = oldBox.Population / 2;
			long accumulated = 0;
			var cut = oldBox.Start + oldBox.Length;
			for (var cell = oldBox.Start; cell < oldBox.Start + oldBox.Length - 1; cell++)
			{
				accumulated += histogram[cells[cell]];
				cut = cell + 1;
				if (accumulated >= wantedPopulation)
					break;
			}

			boxes[split] = MakeBox(cells, histogram, oldBox.Start, cut - oldBox.Start);
			boxes.Add(MakeBox(cells, histogram, cut, oldBox.Start + oldBox.Length - cut));
		}

		var means = new int[boxes.Count * 3];
		for (var b = 0; b < boxes.Count; b++)
		{
			var box = boxes[b];
			long red = 0, green = 0, blue = 0;
			for (var cell = box.Start; cell < box.Start + box.Length; cell++)
			{
				var key = cells[cell];
				red += sumR[key];
				green += sumG[key];
				blue += sumB[key];
			}

			// The floor of one guards the division. Adding half the population first rounds to
			// nearest: sums of 5 over 2 pixels give 3.
			var population = Math.Max(1L, box.Population);
			means[b * 3] = (int)((red + population / 2) / population);
			means[b * 3 + 1] = (int)((green + population / 2) / population);
			means[b * 3 + 2] = (int)((blue + population / 2) / population);
			palette[b * 3] = (byte)means[b * 3];
			palette[b * 3 + 1] = (byte)means[b * 3 + 1];
			palette[b * 3 + 2] = (byte)means[b * 3 + 2];
		}

		// Each occupied cell is matched to its nearest mean once, then looked up.
		var nearest = new short[HistogramSize];
		Array.Fill(nearest, (short)-1);
		var boxCount = boxes.Count;
		var pixel = 0;
		var alphaAt = 3;
		while (pixel < indices.Length)
		{
			if (rgba[alphaAt] < TransparentBelow)
			{
				pixel++;
				alphaAt += 4;
				continue;
			}

			var key = HistogramKey(rgba[alphaAt - 3], rgba[alphaAt - 2], rgba[alphaAt - 1]);
			int index = nearest[key];
			if (index < 0)
			{
				var count = histogram[key];
				// The cell's own mean is matched rather than the exact pixel colour, so every
				// pixel in a cell gets the same index and the match is cached. count is positive
				// because this opaque pixel was counted.
				var targetR = (int)((sumR[key] + count / 2) / count);
				var targetG = (int)((sumG[key] + count / 2) / count);
				var targetB = (int)((sumB[key] + count / 2) / count);
				var best = int.MaxValue;
				index = 0;
				for (var i = 0; i < boxCount; i++)
				{
					var dr = targetR - means[i * 3];
					var dg = targetG - means[i * 3 + 1];
					var db = targetB - means[i * 3 + 2];
					var distance = dr * dr + dg * dg + db * db;
					if (distance < best)
					{
						best = distance;
						index = i;
					}
				}

				// An index is at most 255, so it fits a short, and -1 stays free to mean not yet
				// matched.
				nearest[key] = (short)index;
			}

			indices[pixel] = (byte)index;
			pixel++;
			alphaAt += 4;
		}

		return boxCount;
	}

	/// <summary>A box over cells[start..start+length): its population and its longest channel.</summary>
	static Box MakeBox(int[] cells, int[] histogram, int start, int length)
	{
		var box = new Box { Start = start, Length = length };
		int[] low = [63, 63, 63], high = [0, 0, 0];
		for (var i = start; i < start + length; i++)
		{
			box.Population += histogram[cells[i]];
			for (var c = 0; c < 3; c++)
			{
				low[c] = Math.Min(low[c], Channel(cells[i], c));
				high[c] = Math.Max(high[c], Channel(cells[i], c));
			}
		}

		for (var c = 0; c < 3; c++)
		{
			if (high[c] - low[c] > box.LongestRange)
			{
				box.LongestRange = high[c] - low[c];
				box.LongestChannel = c;
			}
		}

		return box;
	}

	struct Box
	{
		public int Start;
		public int Length;
		public long Population;
		public int LongestChannel;
		public int LongestRange;
	}

	/// <summary>LZW with 4096 as the biggest code there is, the table wiped in full at that point instead of growing any further.</summary>
	static void LzwEncode(byte[] indices, int minCodeSize, Stream output)
	{
		var clearCode = 1 << minCodeSize;
		var endCode = clearCode + 1;

		var hashCodes = new int[HashSize];
		var hashPrefixes = new short[HashSize];
		Array.Fill(hashCodes, -1);

		var writer = new BitWriter(output);
		var codeSize = minCodeSize + 1;
		var nextCode = clearCode + 2;

		void Emit(int code)
		{
			writer.Write(code, codeSize);
			// Widen the code once the next code no longer fits, up to twelve bits.
			if (nextCode > (1 << codeSize) - 1 && codeSize < 12)
				codeSize++;
		}

		Emit(clearCode);
		// Encode rejects zero width or height, so there is always a first index.
		int prefix = indices[0];

		for (var i = 1; i < indices.Length; i++)
		{
			var suffix = indices[i];
			// The prefix is a code below 4096 and fits in twelve bits, so suffix and prefix never
			// overlap. Prefix 300 with suffix 7 gives 7 × 4096 + 300 = 28972.
			var key = (suffix << 12) | prefix;
			// Multiplicative hashing: the top 14 bits of key × 0x9E3779B1 pick the slot. There are
			// at most 4096 codes in 16384 slots, so the table stays at most a quarter full and
			// linear probing always reaches a free slot.
			var slot = (int)((uint)(key * -1640531535) >> (32 - HashBits));
			while (hashCodes[slot] != -1 && hashCodes[slot] != key)
				slot = (slot + 1) & (HashSize - 1);

			if (hashCodes[slot] == key)
			{
				prefix = hashPrefixes[slot];
				continue;
			}

			Emit(prefix);
			if (nextCode < MaxCodes)
			{
				hashCodes[slot] = key;
				hashPrefixes[slot] = (short)nextCode++;
			}
			else
			{
				// Once the table is full, a clear code goes out at the current width, and both
				// table and width start over.
				writer.Write(clearCode, codeSize);
				Array.Fill(hashCodes, -1);
				codeSize = minCodeSize + 1;
				nextCode = clearCode + 2;
			}

			prefix = suffix;
		}

		Emit(prefix);
		writer.Write(endCode, codeSize);
		writer.Flush();
		output.WriteByte(0); // Block Terminator.
	}

	/// <summary>Packs LZW codes least significant bit first, and gathers the result into 255-byte sub-blocks as it goes.</summary>
	sealed class BitWriter(Stream output)
	{
		readonly byte[] block = new byte[byte.MaxValue];
		int blockLength;
		uint buffer;
		int bitCount;

		public void Write(int code, int size)
		{
			// Before a write fewer than eight bits are pending, and a code has at most twelve, so
			// the buffer never holds more than 19 bits.
			buffer |= (uint)code << bitCount;
			bitCount += size;
			while (bitCount >= 8)
			{
				AddByte((byte)buffer);
				buffer >>= 8;
				bitCount -= 8;
			}
		}

		public void Flush()
		{
			if (bitCount > 0)
				AddByte((byte)buffer);

			buffer = 0;
			bitCount = 0;
			if (blockLength > 0)
				WriteBlock();
		}

		void AddByte(byte value)
		{
			block[blockLength++] = value;
			if (blockLength == byte.MaxValue)
				WriteBlock();
		}

		void WriteBlock()
		{
			output.WriteByte((byte)blockLength);
			output.Write(block, 0, blockLength);
			blockLength = 0;
		}
	}
}
