namespace BelsaRel.Core;

/// <summary>
/// What the search engine knows about one capture: the file it reads, its size and
/// modification time, and what it read. One capture's worth of OCR, keyed on its path. Path plus
/// length plus modification time identifies one capture; a file that changes is simply recognized again.
/// </summary>
public sealed record SearchEntry(
    string Path,
    long Length,
    System.DateTime ModifiedUtc,
    int Width,
    int Height,
    System.Collections.Generic.IReadOnlyList<OcrLine> Lines,
    string? Codes = null,
    System.Collections.Generic.IReadOnlyList<OcrBox>? CodeBoxes = null)
{
    /// <summary>
    /// A capture counts as having text only if some line has words or Codes is non-empty; lines
    /// with no words do not count.
    /// </summary>
    public bool HasText => Lines.Any(l => l.Words.Count > 0) || !string.IsNullOrEmpty(Codes);
}
