namespace BelsaRel.Core;

/// <summary>
/// What Scan Code does with what it read, apart from showing the list.
/// </summary>
public static class CodeScan
{
    /// <summary>
    /// What a scan of a single code copied on its own: a link, a QR code's
    /// text, or another code's text. A Wi-Fi network is not copied.
    /// </summary>
    public enum Copied { Link, QrCode, Code }

    /// <summary>
    /// Only exactly one code copies by itself. No codes, several codes or a Wi-Fi code give null. A
    /// web address is a Link whatever its code format.
    /// </summary>
    public static (string Text, Copied Copied)? CopiedByItself(IReadOnlyList<FoundCode> codes)
        => codes.Count == 1 ? codes[0].Content switch
        {
            CodeContent.WiFi => null,
            CodeContent.WebAddress => (codes[0].Text, Copied.Link),
            _ => (codes[0].Text, codes[0].Format == ZXing.BarcodeFormat.QR_CODE ? Copied.QrCode : Copied.Code),
        } : null;
}
