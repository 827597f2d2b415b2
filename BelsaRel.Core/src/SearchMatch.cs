namespace BelsaRel.Core;

/// <summary>One match from a library search — the words or date that matched.</summary>
public sealed record SearchMatch(IReadOnlyList<IndexedWord> Highlights, bool ByText, bool DateOnly = false);
