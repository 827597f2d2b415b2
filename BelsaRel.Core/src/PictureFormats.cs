using System.Text;

namespace BelsaRel.Core;

/// <summary>
/// A picture's format, read from its bytes rather than from its name; why a
/// picture that opened showed nothing; and where a HEIF/HEIC's own size is.
/// </summary>
public static class PictureFormats
{
    /// <summary>
    /// A file dialog's filter for the picture formats known here.
    /// </summary>
    public const string DialogPatterns = "*.png;*.jpg;*.jpeg;*.heic;*.heif;*.webp;*.bmp;*.gif;*.tif;*.tiff";

    /// <summary>What a set of bytes is, from its leading signature.</summary>
    public static PictureFormat Detect(ReadOnlySpan<byte> data)
    {
        // Only four bytes are compared, yet at least eight are required.
        if (data.Length >= 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            return PictureFormat.Png;
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            return PictureFormat.Jpeg;
        // RIFF is a shared container, so the WEBP form type at offset 8 must match as well.
        if (data.Length >= 12 && Ascii(data, 0, 4) == "RIFF" && Ascii(data, 8, 4) == "WEBP")
            return PictureFormat.WebP;
        if (IsHeic(data))
            return PictureFormat.Heic;
        if (data.Length >= 2 && data[0] == 'B' && data[1] == 'M')
            return PictureFormat.Bmp;
        // Only "GIF" is checked; the version after it is not.
        if (data.Length >= 6 && Ascii(data, 0, 3) == "GIF")
            return PictureFormat.Gif;
        // TIFF in either byte order: "II*\0" little-endian or "MM\0*" big-endian.
        if (data.Length >= 4
            && (data[0] == 0x49 && data[1] == 0x49 && data[2] == 0x2A && data[3] == 0
            || data[0] == 0x4D && data[1] == 0x4D && data[2] == 0 && data[3] == 0x2A))
        {
            return PictureFormat.Tiff;
        }
        return PictureFormat.Unknown;
    }

    /// <summary>
    /// Why an opened picture showed nothing: HEIC points to the HEVC
    /// extension when Windows has a decoder and to the HEIF extension when
    /// it has none, WebP without a decoder to the WebP extension; anything
    /// else is just unreadable.
    /// </summary>
    public static PictureProblem Diagnose(PictureFormat format, bool windowsHasDecoder) => format switch
    {
        PictureFormat.Heic when windowsHasDecoder => PictureProblem.NeedsHevcExtensions,
        PictureFormat.Heic => PictureProblem.NeedsHeifExtensions,
        PictureFormat.WebP when !windowsHasDecoder => PictureProblem.NeedsWebpExtensions,
        _ => PictureProblem.Unreadable,
    };

    /// <summary>
    /// Whether an EXIF rotation applies to the format. HEIC stores it as
    /// an <c>irot</c> transform instead, which <see cref="HeifSize"/>
    /// already accounts for.
    /// </summary>
    public static bool UsesExifOrientation(PictureFormat format)
        => format != PictureFormat.Heic;

    /// <summary>
    /// A HEIF/HEIC's primary item size—with its <c>irot</c> rotation
    /// applied—read out of its container rather than from a decoder. Best
    /// effort: null for anything unusual within the box structure.
    /// </summary>
    public static (int Width, int Height)? HeifSize(ReadOnlySpan<byte> data)
    {
        try
        {
            // meta is looked for only among the top-level boxes.
            if (Box(data, 0, data.Length, "meta") is not (var mStart, var mEnd))
                return null;
            // meta is a full box, so four bytes of version and flags come before its children.
            var p = mStart + 4; // full-box flags
            if (Box(data, p, mEnd, "pitm") is not (var pStart, _))
                return null;
            // pitm version 0 holds a 16-bit item ID and later versions a 32-bit one, after its
            // four bytes of version and flags.
            var primary = data[pStart] == 0
                ? ReadU16(data, pStart + 4)
                : ReadU32(data, pStart + 4);

            if (Box(data, p, mEnd, "iprp") is not (var iprpStart, var iprpEnd))
                return null;
            if (Box(data, iprpStart, iprpEnd, "ipco") is not (var ipcoStart, var ipcoEnd))
                return null;
            // Properties are kept in order because ipma refers to them by 1-based index. Index 0
            // means no property.
            var properties = new List<(string Type, int DataStart)>();
            for (var q = ipcoStart; q + 8 <= ipcoEnd;)
            {
                var (size, headerSize) = BoxSize(data, q, ipcoEnd);
                // A zero size marks a malformed box; stopping avoids looping on the same offset
                // forever.
                if (size <= 0)
                    break;
                properties.Add((Ascii(data, q + 4), q + headerSize));
                q += size;
            }

            (int Width, int Height)? dimensions = null;
            var rotation = 0;
            for (var q = iprpStart; q + 8 <= iprpEnd;)
            {
                var (size, headerSize) = BoxSize(data, q, iprpEnd);
                if (size <= 0)
                    break;
                if (Ascii(data, q + 4) == "ipma")
                {
                    var at = q + headerSize;
                    var version = data[at];
                    // Bit 0 of the flags selects 16-bit association entries. The top bit of each
                    // entry is the essential flag and is masked off.
                    var flags = data[at + 3];
                    var count = ReadU32(data, at + 4);
                    at += 8;

                    // Entries also stop at the end of the ipma box, whatever count claims.
                    for (uint n = 0; n < count && at < q + size; n++)
                    {
                        var itemId = version < 1 ? ReadU16(data, at) : ReadU32(data, at);
                        at += version < 1 ? 2 : 4;
                        var associations = data[at++];
                        for (var a = 0; a < associations; a++)
                        {
                            int index;
                            if ((flags & 1) != 0) { index = ReadU16(data, at) & 0x7FFF; at += 2; }
                            else { index = data[at] & 0x7F; at += 1; }

                            // Associations for other items, and indexes outside the list, are read
                            // past and ignored.
                            if (itemId != primary || index < 1 || index > properties.Count)
                                continue;
                            // A later ispe or irot for the primary item replaces an earlier one.
                            var (type, dataStart) = properties[index - 1];
                            // ispe is a full box: width and height follow four bytes of version
                            // and flags.
                            if (type == "ispe")
                                dimensions = ((int)ReadU32(data, dataStart + 4), (int)ReadU32(data, dataStart + 8));
                            else if (type == "irot")
                                rotation = data[dataStart] & 0x3;
                        }
                    }
                }
                q += size;
            }

            // A 32-bit size above int.MaxValue becomes negative when cast and is rejected here
            // along with zero.
            if (dimensions is not (var w, var h) || w <= 0 || h <= 0)
                return null;
            return rotation % 2 == 1 ? (h, w) : (w, h);
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            // A box whose sizes point past the data throws on indexing; that becomes null like any
            // other unusual structure.
            return null;
        }
    }

    /// <summary>
    /// Whether decoded dimensions reveal a decoder that returned a
    /// placeholder instead of failing: less than half the expected width
    /// or height.
    /// </summary>
    public static bool IsPlaceholder(int width, int height, (int Width, int Height)? expected)
        => expected is ({ } w, { } h) && (width * 2 < w || height * 2 < h);

    /// <summary>First box of the given type within [start, end).</summary>
    private static (int Start, int End)? Box(ReadOnlySpan<byte> data, int start, int end, string type)
    {
        var p = start;
        while (p + 8 <= end)
        {
            var (size, headerSize) = BoxSize(data, p, end);
            if (size <= 0)
                return null;
            // The returned range starts after the header and ends at the box's end.
            if (Ascii(data, p + 4) == type)
                return (p + headerSize, p + size);
            p += size;
        }
        return null;
    }

    /// <summary>(total size, header size) of the box at <paramref name="at"/>,
    /// with the <c>size == 0</c> (to-end) and <c>size == 1</c> (64-bit size)
    /// forms resolved against <paramref name="end"/>.</summary>
    private static (int Size, int HeaderSize) BoxSize(ReadOnlySpan<byte> data, int at, int end)
    {
        long size = ReadU32(data, at);
        var headerSize = 8;
        if (size == 1)
        {
            // Size 1 means a 64-bit size follows in bytes 8 to 15.
            size = (long)ReadU32(data, at + 8) << 32 | ReadU32(data, at + 12);
            headerSize = 16;
        }
        else if (size == 0)
        {
            // Size 0 means the box runs to the end of the enclosing range.
            size = end - at;
        }
        // A size smaller than the header, or one running past `end`, gives (0, 0), which every
        // caller treats as "stop". The check also keeps the int cast in range.
        return size >= headerSize && at + size <= end ? ((int)size, headerSize) : (0, 0);
    }

    /// <summary>
    /// Box fields are big-endian.
    /// </summary>
    private static ushort ReadU16(ReadOnlySpan<byte> data, int at)
        => (ushort)(data[at] << 8 | data[at + 1]);

    private static uint ReadU32(ReadOnlySpan<byte> data, int at)
        => (uint)data[at] << 24 | (uint)data[at + 1] << 16 | (uint)data[at + 2] << 8 | data[at + 3];

    /// <summary>
    /// HEIF/HEIC: an <c>ftyp</c> box with an HEVC brand at offset 8 or
    /// among the compatible brands after it.
    /// </summary>
    private static readonly string[] HevcBrands = ["heic", "heix", "heim", "heis", "hevc", "hevx", "hevm", "hevs"];

    private static bool IsHeic(ReadOnlySpan<byte> data)
    {
        if (data.Length < 16 || Ascii(data, 4, 4) != "ftyp")
            return false;
        // The ftyp box's own size limits how far compatible brands are searched.
        long size = (uint)(data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]);
        // At least 16 bytes, never past the data. For example, size 24 checks the brands at 16 and
        // 20.
        var count = (int)Math.Min(data.Length, size < 16 ? 16 : size);
        if (HevcBrands.Contains(Ascii(data, 8, 4)))
            return true;
        // Brands start at 16, after the major brand at 8 and the minor version at 12.
        for (var at = 16; at + 4 <= count; at += 4)
            if (HevcBrands.Contains(Ascii(data, at, 4)))
                return true;
        return false;
    }

    /// <summary>
    /// Bytes above 0x7F decode as '?', so they never match a signature.
    /// </summary>
    private static string Ascii(ReadOnlySpan<byte> data, int at, int length = 4)
        => Encoding.ASCII.GetString(data.Slice(at, length));
}
