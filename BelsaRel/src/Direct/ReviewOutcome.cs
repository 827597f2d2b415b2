namespace BelsaRel.Direct;

/// <summary>A part of the review form.</summary>
public enum ReviewField
{
    Rating,
    Name,
    Text,
    /// <summary>A field the service names that this build does not know.</summary>
    Other,
}

/// <summary>What became of a review sent.</summary>
public abstract record ReviewOutcome
{
    private ReviewOutcome() { }

    /// <summary>The service took the review.</summary>
    public sealed record Sent : ReviewOutcome;

    /// <summary>This installation had sent one already.</summary>
    public sealed record AlreadySent : ReviewOutcome;

    /// <summary>The service refused a field: the part of the form, and the name the service gave it.</summary>
    public sealed record Invalid(ReviewField Part, string Field) : ReviewOutcome;

    /// <summary>The service could not be reached or could not take it now.</summary>
    public sealed record TryLater : ReviewOutcome;
}
