namespace BelsaRel.Core;

// A match with its context: the text around the hit, with marked ranges for emphasis, and the boxes of the lines that matched.
public sealed record SearchHit(RecentFile File, SearchEntry Entry, IReadOnlyList<OcrBox> Boxes, SearchExcerpt Excerpt, int TextTerms, int Terms)
{
    // Terms matched, but none of them in the recognized text.
    public bool FoundByDateOnly => Terms > 0 && TextTerms == 0;
}

/// <summary>
/// Marks are (Start, Length) ranges into Text.
/// </summary>
public sealed record SearchExcerpt(string Text, IReadOnlyList<(int Start, int Length)> Marks);
