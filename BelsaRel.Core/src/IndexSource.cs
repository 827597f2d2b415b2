namespace BelsaRel.Core;

/// <summary>A picture the index brings up to date. `Id` is a file path, or `unsaved:` plus a key for a tab without a file.</summary>
public sealed record IndexSource(string Id, long Length, long Modified, DateTime Date)
{
    /// <summary>Id prefix marking a tab that has no file on disk.</summary>
    public const string UnsavedPrefix = "unsaved:";

    /// <summary>Id for a tab without a file, by the tab's key.</summary>
    public static string UnsavedId(string key) => UnsavedPrefix + key;

    /// <summary>True when the picture is a tab without a file on disk.</summary>
    public bool IsUnsaved => Id.StartsWith(UnsavedPrefix, StringComparison.Ordinal);
}
