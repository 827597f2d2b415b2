/*
 * Describes decoded barcodes: a pixel rectangle with union, scaling and clamping, a record that
 * pairs decoded text with its format and box, and tables that sort formats into linear and
 * two-dimensional and give display names. FoundCode's derived properties are recomputed on every
 * access, delegating to CodeFormats and to the text parsers such as WifiCode.TryParse.
 */
using ZXing;

namespace BelsaRel.Core;

public readonly record struct CodeBox(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public double CenterX => X + Width / 2d;
    public double CenterY => Y + Height / 2d;

    /// <summary>
    /// Smallest box covering both; for example (0,0,10,10) with (5,5,10,10) gives (0,0,15,15).
    /// </summary>
    public CodeBox Union(CodeBox other)
    {
        var x = Math.Min(X, other.X);
        var y = Math.Min(Y, other.Y);
        return new CodeBox(x, y, Math.Max(Right, other.Right) - x, Math.Max(Bottom, other.Bottom) - y);
    }

    // Maps this box by a uniform factor, rounding outward so the whole code stays covered.
    public CodeBox Scaled(double factor) => new(
        (int)Math.Floor(X * factor),
        (int)Math.Floor(Y * factor),
        (int)Math.Ceiling(Width * factor),
        (int)Math.Ceiling(Height * factor));

    /// <summary>
    /// Clamping the far edges against the already clamped origin keeps sizes from going negative;
    /// for example (-5,2,20,4) in a 10x10 image gives (0,2,10,4), and a box wholly outside gets
    /// zero width or height.
    /// </summary>
    public CodeBox Clamped(int width, int height)
    {
        var x = Math.Clamp(X, 0, width);
        var y = Math.Clamp(Y, 0, height);
        return new CodeBox(x, y, Math.Clamp(Right, x, width) - x, Math.Clamp(Bottom, y, height) - y);
    }
}

public sealed record FoundCode(string Text, BarcodeFormat Format, CodeBox Box)
{
    public bool IsLinear => CodeFormats.IsLinear(Format);
    public bool IsLink => CaptureTextResult.IsWebLink(Text);
    /// <summary>
    /// Null unless the text starts with the WIFI: prefix; the payload is parsed again on each read.
    /// </summary>
    public WifiCode? Wifi => WifiCode.TryParse(Text);
    public string FormatName => CodeFormats.Name(Format);
    public CodeContent Content => CodeContent.Of(Text);
}

public static class CodeFormats
{
    /// <summary>
    /// IsLinear consults only this list.
    /// </summary>
    public static readonly BarcodeFormat[] Linear =
    [
        BarcodeFormat.EAN_8, BarcodeFormat.EAN_13, BarcodeFormat.UPC_A, BarcodeFormat.UPC_E,
        BarcodeFormat.CODE_39, BarcodeFormat.CODE_128, BarcodeFormat.ITF,
    ];

    public static readonly BarcodeFormat[] TwoDimensional =
    [
        BarcodeFormat.QR_CODE, BarcodeFormat.DATA_MATRIX,
        BarcodeFormat.PDF_417, BarcodeFormat.AZTEC,
    ];

    /// <summary>
    /// Two-dimensional and unlisted formats both return false.
    /// </summary>
    public static bool IsLinear(BarcodeFormat format) => Array.IndexOf(Linear, format) >= 0;

    /// <summary>
    /// Formats not listed, such as MAXICODE, fall back to the enum name.
    /// </summary>
    public static string Name(BarcodeFormat format) => format switch
    {
        BarcodeFormat.EAN_8 => "EAN-8",
        BarcodeFormat.EAN_13 => "EAN-13",
        BarcodeFormat.UPC_A => "UPC-A",
        BarcodeFormat.UPC_E => "UPC-E",
        BarcodeFormat.CODE_39 => "Code 39",
        BarcodeFormat.CODE_128 => "Code 128",
        BarcodeFormat.ITF => "ITF",
        BarcodeFormat.QR_CODE => "QR",
        BarcodeFormat.DATA_MATRIX => "Data Matrix",
        BarcodeFormat.PDF_417 => "PDF417",
        BarcodeFormat.AZTEC => "Aztec",
        _ => format.ToString(),
    };
}
