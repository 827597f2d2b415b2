/*
 * Maps the review sender's install id, sent flag and draft straight onto the shared preferences,
 * so every instance reads and writes the same values.
 */
using BelsaRel.Foundation;

namespace BelsaRel.Direct;

/// <summary>The review sender's settings, kept in the app's preferences.</summary>
internal sealed class ReviewSettings : IReviewSettings
{
    /// <summary>
    /// This shares InstallId with the installation count settings, so both report one id.
    /// </summary>
    public string Install
    {
        get => Preferences.Shared.InstallId;
        set => Preferences.Shared.InstallId = value;
    }

    public bool ReviewSent
    {
        get => Preferences.Shared.ReviewSent;
        set => Preferences.Shared.ReviewSent = value;
    }

    public ReviewDraft Draft
    {
        get => Preferences.Shared.ReviewDraft;
        set => Preferences.Shared.ReviewDraft = value;
    }
}
