using BelsaRel.Capturing;
using BelsaRel.Core;
using BelsaRel.Foundation;
using System.Windows;
using System.Windows.Media;

namespace BelsaRel.Editor;

internal sealed record OcrLine(string Text, Rect Box, IReadOnlyList<OcrWord> Words)
{
    /// <summary>
    /// Lines read without word boxes fall back in BoxOf to one span across the whole line box.
    /// </summary>
    public OcrLine(string text, Rect box) : this(text, box, Array.Empty<OcrWord>()) { }

    /// <summary>
    /// The union of the words that intersect [start, end) — so a hit covers the code and not the sentence
    /// around it. Lines read without word boxes fall back to an estimate from the whole line.
    /// </summary>
    public Rect BoxOf(int start, int end)
    {
        Rect rect = Rect.Empty;
        // With no word boxes, one pseudo-word spanning the full line stands in, so any hit maps to
        // the whole line box.
        IReadOnlyList<OcrWord> words = Words.Count == 0
            ? new[] { new OcrWord(0, SensitiveText.CharacterCount(Text), Box) }
            : Words;

        foreach (var word in words)
        {
            // Ranges are half-open, so a word ending exactly at start, or starting at end, does
            // not overlap.
            if (word.End <= start || word.Start >= end) continue;

            int from = Math.Max(word.Start, start);
            int to = Math.Min(word.End, end);

            // A fully covered word uses its own box unchanged, with no proportional estimate.
            if (from == word.Start && to == word.End)
            {
                rect.Union(word.Box);
                continue;
            }

            // A match inside one word gets a share of its width, by character offset.
            double wordLength = Math.Max(word.End - word.Start, 1);
            // For a word at chars 10..20, X=50 and width 100, a hit over 12..15 gives x0 = 50 +
            // 100·2/10 = 70 and x1 = 100.
            double x0 = word.Box.X + word.Box.Width * (from - word.Start) / wordLength;
            double x1 = word.Box.X + word.Box.Width * (to - word.Start) / wordLength;

            rect.Union(new Rect(x0, word.Box.Y, x1 - x0, word.Box.Height));
        }

        // Stays Rect.Empty when no word overlaps, and callers skip such hits.
        return rect;
    }
}

internal static class SmartTools
{
    /// <summary>
    /// Reads the shot. An error or a 0-line read is the same thing to a caller — no usable text — so
    /// both come back empty, and the smart tools simply have nothing to do.
    /// </summary>
    public static async Task<IReadOnlyList<OcrLine>> ReadLinesAsync(System.Windows.Media.Imaging.BitmapSource image, double scale)
    {
        // Every failure except running out of memory is logged and treated as an empty read.
        try
        {
            var lines = new List<OcrLine>();
            lines.AddRange(from line in await TextRecognizer.RecognizeLinesAsync(image) select Line(line));
            return lines;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppLog.Write($"Smart tools: no text read ({ex.GetType().Name})");
            return Array.Empty<OcrLine>();
        }
    }

    public static OcrLine Line(RecognizedLine line)
    {
        var words = new List<OcrWord>();
        // Each search starts after the previous word, so a repeated word maps to its next
        // occurrence rather than the first.
        int from = 0;

        foreach (var word in line.Words)
        {
            if (word.Text.Length == 0) continue;

            int start = line.Text.IndexOf(word.Text, from, StringComparison.Ordinal);
            // A word whose text is not in the line text gets no span, and hits over it can only
            // use the other words.
            if (start < 0) continue;

            from = start + word.Text.Length;
            // Spans go through SensitiveText.CharacterIndex so they are measured like the hit
            // offsets from SensitiveText.
            words.Add(new OcrWord(SensitiveText.CharacterIndex(line.Text, start),
                                  SensitiveText.CharacterIndex(line.Text, from), word.Box));
        }

        return new OcrLine(line.Text, line.Box, words);
    }
}

/// <summary>One match a redaction would cover — kind, matched text, and its redaction-space rect.</summary>
internal sealed record RedactionMatch(RedactionKind Kind, string Text, Rect Rect);

/// <summary>
/// Sensitive-value detector: OCR lines → text matches → cover boxes.
/// </summary>
internal static class SmartRedact
{
    public static readonly RedactionKind[] Kinds =
    {
        RedactionKind.Email, RedactionKind.Number, RedactionKind.Url,
        RedactionKind.FilePath, RedactionKind.HexHash, RedactionKind.IpAddress, RedactionKind.UuidToken
    };

    /// <summary>
    /// Matched glyphs carry their own margin — a cover that only touches the glyph boxes can still leave
    /// descenders and antialiasing visible.
    /// </summary>
    public static Rect CoverRect(Rect box, double scale)
    {
        // The margin is computed in pixels, so divide by scale first and multiply back at the end.
        Rect rect = new(box.X / scale, box.Y / scale, box.Width / scale, box.Height / scale);

        // At 40 px of text height, margin = 6, giving 52 px. Short text still gets at least 2 px.
        double margin = Math.Max(2, Geo.Round(rect.Height * 0.15));
        Rect padded = Geo.Integral(Geo.Inset(rect, -margin, -margin));

        return new Rect(padded.X * scale, padded.Y * scale, padded.Width * scale, padded.Height * scale);
    }

    /// <summary>
    /// Matches of every kind with their kinds, plus the hits of the query — the way to blur a word the
    /// kinds don't name.
    /// </summary>
    public static IReadOnlyList<RedactionMatch> Matches(
        IReadOnlyList<OcrLine> lines, string? query, double scale)
    {
        var matches = new List<RedactionMatch>();

        foreach (var line in lines)
        {
            var found = SensitiveText.Find(line.Text, null)
                        .Concat(SensitiveText.FindText(query, line.Text));

            foreach (var hit in found)
            {
                Rect source = line.BoxOf(hit.Start, hit.End);
                // Hits that produce no box, or a box with no area, are dropped.
                if (source.IsEmpty || source.Width <= 0 || source.Height <= 0) continue;

                matches.Add(new RedactionMatch(hit.Kind, hit.Text, CoverRect(source, scale)));
            }
        }

        return matches;
    }

    /// <summary>
    /// Any style other than Blur or BlackBar gets a pixelate cover.
    /// </summary>
    public static Annotation Cover(RedactionStyle style, Rect rect, double scale) => style switch
    {
        RedactionStyle.Blur => new Annotation(new BoxShape(BoxKind.Blur, rect), ColorMath.FromHex(0x1C1C1E), 5, false, TextStyle.Plain, scale),
        RedactionStyle.BlackBar => new Annotation(new BoxShape(BoxKind.FilledRectangle, rect), Colors.Black, 1, false, TextStyle.Plain, scale),
        _ => new Annotation(new BoxShape(BoxKind.Pixelate, rect), ColorMath.FromHex(0x1C1C1E), 5, false, TextStyle.Plain, scale),
    };

    /// <summary>
    /// One cover per distinct match rect, skipping any match an existing cover already contains.
    /// </summary>
    public static IReadOnlyList<Annotation> Annotations(
        IReadOnlyList<RedactionMatch> matches, RedactionStyle style, IEnumerable<Annotation> existing, double scale)
    {
        // Only covering boxes count as existing coverage. Other shapes, text bars included, do
        // not.
        List<Rect> covered = existing.Select(a => a.Shape).OfType<BoxShape>()
            .Where(box => box.Kind is BoxKind.FilledRectangle or BoxKind.Blur or BoxKind.Pixelate)
            .Select(box => box.Rect).ToList();

        var rects = new List<Rect>();

        foreach (var match in matches)
        {
            // Among new matches only identical rects are merged, so a rect inside another new rect
            // still gets its own cover.
            if (rects.Contains(match.Rect) || covered.Any(r => r.Contains(match.Rect))) continue;
            rects.Add(match.Rect);
        }

        return new List<Annotation>(rects.Select(r => Cover(style, r, scale)));
    }
}
