namespace BelsaRel.Core;

/// <summary>What a decoded QR code means, for display only.</summary>
public abstract record CodeContent
{
    /// <summary>
    /// WiFi sharing codes and web links are recognized specifically;
    /// anything else stays plain text.
    /// </summary>
    public static CodeContent Of(string text) =>
        WifiNetwork.Parse(text) is { } network ? new WiFi(network)
        : CaptureTextResult.IsWebLink(text) ? new WebAddress(new Uri(text.Trim(), UriKind.Absolute))
        : new Plain(text);

    /// <summary>
    /// Of tries WiFi before links, so text that parses as both becomes WiFi. A link's address comes
    /// from the trimmed text.
    /// </summary>
    public sealed record WebAddress(Uri Address) : CodeContent;

    public sealed record WiFi(WifiNetwork Network) : CodeContent;
    public sealed record Plain(string Text) : CodeContent;
}
