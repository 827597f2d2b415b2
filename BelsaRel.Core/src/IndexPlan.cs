namespace BelsaRel.Core;

/// <summary>What a sync will do, for the caller to decide whether to continue.</summary>
public sealed record IndexPlan(IReadOnlyList<IndexSource> ToRead, IReadOnlyList<string> ToRemove, IReadOnlyList<(string OldId, IndexSource New)> Moved);
