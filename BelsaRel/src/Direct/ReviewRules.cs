using System.Globalization;
using System.Text.RegularExpressions;

namespace BelsaRel.Direct;

/// <summary>What a review must be before it is sent: the form checks it, and the counter counts as these rules do.</summary>
public static partial class ReviewRules
{
    /// <summary>The shortest and longest text, in characters as a reader sees them.</summary>
    public const int MinLength = 20;
    public const int MaxLength = 500;

    /// <summary>The longest name.</summary>
    public const int MaxName = 40;

    /// <summary>What a name may not contain, so it cannot be an e-mail address.</summary>
    public const string ForbiddenInName = "@";

    /// <summary>The first part of the draft that cannot be sent (rating, then name, then text), or null when it may be sent.</summary>
    public static ReviewField? Problem(ReviewDraft draft)
    {
        if (draft.Rating is < 1 or > 5) return ReviewField.Rating;
        var name = CleanName(draft.Name);
        if (name.Contains(ForbiddenInName, StringComparison.Ordinal) || Length(name) > MaxName) return ReviewField.Name;
        var length = Length(CleanText(draft.Text));
        if (length is < MinLength or > MaxLength) return ReviewField.Text;
        return null;
    }

    /// <summary>Characters as a reader sees them: an emoji or a letter with its accents counts once.</summary>
    public static int Length(string text) => new StringInfo(text).LengthInTextElements;

    /// <summary>The text as it is sent: Windows line ends made plain, at most one empty line in a row, no space around it.</summary>
    public static string CleanText(string? text) =>
        ExtraLines().Replace((text ?? "").Replace("\r\n", "\n").Replace('\r', '\n'), "\n\n").Trim();

    /// <summary>The name as it is sent: one line, single spaces, no space around it.</summary>
    public static string CleanName(string? name) => Spaces().Replace(name ?? "", " ").Trim();

    [GeneratedRegex(@"\n[ \t]*\n(?:[ \t]*\n)+")]
    private static partial Regex ExtraLines();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
