namespace BelsaRel.Core;

/// <summary>
/// What <c>CaptureText</c> found: the codes decoded in it, or the text the OCR made of it.
/// The two are one decision, not two results — what was read is never both, so a caller
/// opens what this is, not what it hopes it got.
/// </summary>
public abstract record CaptureTextResult
{
    /// <summary>
    /// Decides between the codes and the text. <paramref name="codes" /> are what was
    /// decoded, duplicates in any order; <paramref name="text" /> what the OCR made of the
    /// rest. A capture with neither is nothing found.
    /// </summary>
    public static CaptureTextResult Make( IEnumerable<string> codes, string text )
    {
        // Blank decodings are dropped before deduplication; Distinct keeps first-seen order, so
        // the joined text follows the order codes arrived in.
        var found = codes.Where( c => !string.IsNullOrWhiteSpace( c ) ).Distinct().ToList();

        // Any code at all wins over OCR text, which is then discarded even when present.
        if ( found.Count > 0 )
            return new Codes( string.Join( "\n", found ), IsLink: found.Count == 1 && IsWebLink( found[0] ) );

        // Whitespace-only OCR text is treated as nothing found.
        if ( !string.IsNullOrWhiteSpace( text ) )
            return new Words( text );

        return new Nothing();
    }

    /// <summary>
    /// Whether a code is one to open on its own: an absolute <c>http</c> or <c>https</c> address with a host. A code
    /// whose content holds whitespace is not a link.
    /// </summary>
    public static bool IsWebLink( string text )
    {
        // Surrounding whitespace is tolerated, but the check still runs on the trimmed content
        // only; the original text is what the caller receives.
        var content = text.Trim();

        if ( content.Length == 0 || content.Any( char.IsWhiteSpace ) )
            return false;

        // The scheme test excludes schemes such as file or mailto, and the host test excludes
        // absolute forms that parse without one.
        return Uri.TryCreate( content, UriKind.Absolute, out var uri )
            && ( uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps )
            && !string.IsNullOrEmpty( uri.Host );
    }

    /// <summary>What the capture held as codes: one decoding per line, deduplicated.</summary>
    /// <param name="IsLink">The whole capture is a single web link, so the caller opens it.</param>
    public sealed record Codes( string Text, bool IsLink ) : CaptureTextResult;

    /// <summary>What the capture held as words.</summary>
    public sealed record Words( string Text ) : CaptureTextResult;

    /// <summary>Nothing decoded and no text: the capture is left alone.</summary>
    public sealed record Nothing : CaptureTextResult;
}
