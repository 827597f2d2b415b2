namespace BelsaRel.Core;

using System.Text;

/// <summary>
/// The structure of a GIF file: the logical screen, the frames and the
/// loop count. The values follow the GIF89a specification.
/// </summary>
/// <param name="Width">The logical width of the picture in pixels.</param>
/// <param name="Height">The logical height of the picture in pixels.</param>
/// <param name="HasGlobalColorTable">Whether the file has a global color table.</param>
/// <param name="Frames">Frames in the order of the file.</param>
/// <param name="LoopCount">
/// The number of repetitions from the Netscape 2.0 extension - <see langword="null"/>
/// when the image is not repeated. The zero means infinite repetition.
/// </param>
public sealed record GifStructure(
    int Width, int Height, bool HasGlobalColorTable,
    IReadOnlyList<GifFrameInfo> Frames, int? LoopCount)
{
    /// <summary>
    /// Reads the structure of a GIF file.
    /// </summary>
    /// <exception cref="FormatException">
    /// When the file is not a GIF or its structure is broken.
    /// </exception>
    public static GifStructure Read(ReadOnlySpan<byte> data)
    {
        // The reads below do not check the length of the data; a block that
        // runs past the end throws, which is translated into FormatException.
        try
        {
            return ReadBlocks(data);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            throw new FormatException("The GIF ends in the middle of a block.");
        }
    }

    private static GifStructure ReadBlocks(ReadOnlySpan<byte> data)
    {
        // Six header bytes plus the seven-byte logical screen descriptor make 13. Only the
        // signature is checked, not the version after it.
        if (data.Length < 13 || data[0] != (byte)'G' || data[1] != (byte)'I' || data[2] != (byte)'F')
        {
            throw new FormatException("Not a GIF.");
        }

        // Two-byte values are little-endian; bytes 0x40 0x01 give 320.
        var width = data[6] | (data[7] << 8);
        var height = data[8] | (data[9] << 8);
        var hasGlobalColorTable = (data[10] & 0x80) != 0;
        // The low three bits N give 2^(N+1) entries of three bytes each. N = 7 gives 3 << 8 = 768
        // bytes to skip.
        var position = 13 + (hasGlobalColorTable ? 3 << ((data[10] & 0x07) + 1) : 0);

        var frames = new List<GifFrameInfo>();
        int? loopCount = null;
        // The delay of a graphic control extension belongs to the next image descriptor. It is
        // reset after each frame, so a frame without its own extension gets zero.
        var delay = 0;

        while (position < data.Length)
        {
            var block = data[position];
            switch (block)
            {
                case 0x21: // extension
                    var label = data[position + 1];
                    // This is the position of the length byte of the first sub-block, which is the
                    // extension's own fixed header.
                    var header = position + 2;
                    // The header holds the packed byte, then the delay low and high bytes. A
                    // length of at least four keeps both delay bytes inside the block.
                    if (label == 0xF9 && data[header] >= 4) // the graphic control extension
                    {
                        delay = data[header + 2] | (data[header + 3] << 8);
                    }

                    if (label == 0xFF && data[header] == 11 &&
                        Encoding.ASCII.GetString(data.Slice(header + 1, 11)) == "NETSCAPE2.0")
                    {
                        // The first data sub-block follows the 11-byte identifier. Sub-block id 1
                        // carries the 16-bit little-endian loop count.
                        var sub = header + 12;
                        if (data[sub] >= 3 && data[sub + 1] == 1)
                        {
                            loopCount = data[sub + 2] | (data[sub + 3] << 8);
                        }
                    }

                    // Skipping from the header's length byte passes the header and all data
                    // sub-blocks, since the header is length-prefixed too.
                    position = SkipSubBlocks(data, header);
                    break;

                case 0x2C: // the image descriptor
                    var left = data[position + 1] | (data[position + 2] << 8);
                    var top = data[position + 3] | (data[position + 4] << 8);
                    var frameWidth = data[position + 5] | (data[position + 6] << 8);
                    var frameHeight = data[position + 7] | (data[position + 8] << 8);
                    var localTable = (data[position + 9] & 0x80) != 0;
                    // Here 2 << N is the entry count 2^(N+1); the table takes three bytes per
                    // entry.
                    var tableSize = localTable ? 2 << (data[position + 9] & 0x07) : 0;
                    frames.Add(new GifFrameInfo(left, top, frameWidth, frameHeight, delay, localTable, tableSize));
                    delay = 0;
                    // This skips the 10-byte descriptor, the local table and the one-byte LZW
                    // minimum code size, then the image data sub-blocks.
                    position = SkipSubBlocks(data, position + 10 + (tableSize * 3) + 1);
                    break;

                case 0x3B: // the end
                    // A file with no image descriptor yields an empty frame list.
                    return new GifStructure(width, height, hasGlobalColorTable, frames, loopCount);

                default:
                    throw new FormatException($"Unknown GIF block 0x{data[position]:X2} at {position}.");
            }
        }

        throw new FormatException("The GIF has no end.");
    }

    // Skips the sub-blocks: a sequence of length bytes ending with a zero
    // length byte - at the position of the length byte; the result is the
    // position of the content after the terminating byte.
    private static int SkipSubBlocks(ReadOnlySpan<byte> data, int position)
    {
        // On truncated data the index throws, and Read turns that into FormatException.
        while (data[position] != 0)
        {
            position += data[position] + 1;
        }

        return position + 1;
    }
}

/// <summary>
/// The properties of a single frame of a GIF file.
/// </summary>
/// <param name="Left">The X coordinate of the frame within the logical screen.</param>
/// <param name="Top">The Y coordinate of the frame within the logical screen.</param>
/// <param name="Width">The width of the frame in pixels.</param>
/// <param name="Height">The height of the frame in pixels.</param>
/// <param name="DelayHundredths">The delay in hundredths of a second.</param>
/// <param name="HasLocalColorTable">Whether the frame has a local color table.</param>
/// <param name="ColorTableSize">The number of entries in the local color table.</param>
public sealed record GifFrameInfo(
    int Left, int Top, int Width, int Height, int DelayHundredths,
    bool HasLocalColorTable, int ColorTableSize);
