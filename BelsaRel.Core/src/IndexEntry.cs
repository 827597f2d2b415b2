namespace BelsaRel.Core;

/// <summary>One picture's data in the index. Lines empty (`Array.Empty`) while recognition has not run yet; `Empty` sets this up.</summary>
public sealed record IndexEntry(string Id, long Length, long Modified, IndexStatus Status, IReadOnlyList<IReadOnlyList<IndexedWord>> Lines)
{
    /// <summary>Text language this entry was recognized with; unset when not recognized yet.</summary>
    public string Language { get; init; }
    /// <summary>Barcodes and QR codes in the picture; empty by default.</summary>
    public IReadOnlyList<IndexedCode> Codes { get; init; } = Array.Empty<IndexedCode>();
    /// <summary>True when the picture matches this entry: same `Length` and `Modified`.</summary>
    public bool Same(IndexSource source) => source.Length == Length && source.Modified == Modified;
    /// <summary>An entry with no recognized lines, bound to a picture. The caller chooses the state.</summary>
    public static IndexEntry Empty(IndexSource source, IndexStatus status) => new(source.Id, source.Length, source.Modified, status, Array.Empty<IReadOnlyList<IndexedWord>>());
}
