using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelsaRel.Foundation;

namespace BelsaRel.Reviews;

/// <summary>
/// Sends the user's review of the product, tagged with the installation, version,
/// platform and language, and remembers whether this installation has sent one.
/// </summary>
public static class AppReviews
{
    /// <summary>The product name sent with every request.</summary>
    public const string Product = "belsarel";
    /// <summary>The platform label sent with every request.</summary>
    public const string Platform = "linux";

    /// <summary>Whether this installation has already sent a review.</summary>
    public static bool Sent => Installation.ReviewSent;

    /// <summary>Raised when a successful send marks this installation as heard.</summary>
    public static event Action? SentChanged;

    /// <summary>The review that could not be sent yet, kept until it leaves.</summary>
    internal static BelsaRel.Core.ReviewDraft? Draft { get; set; }

    /// <summary>
    /// The flag is set before the event fires, so handlers that read Sent see true.
    /// </summary>
    internal static void MarkSent()
    {
        Installation.ReviewSent = true;
        Draft = null;
        SentChanged?.Invoke();
    }

    /// <summary>
    /// The assembly version as major.minor.build, sent as "version".
    /// </summary>
    public static string Version
    {
        get
        {
            // With no version, 1.0.0 is used. A version without a build number has Build -1, so
            // Version(2, 3) becomes "2.3.0".
            var version = typeof(AppReviews).Assembly.GetName().Version ?? new Version(1, 0, 0);
            return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        }
    }

    /// <summary>
    /// The language the program's interface uses, taken from the current culture and
    /// matched against the supported languages; English otherwise.
    /// </summary>
    public static string Language
    {
        get
        {
            // Most specific name first, then each ancestor's name.
            var culture = AppLanguage.Current;
            var supported = AppLanguage.Languages.Select(l => l.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // For "pt-BR" the candidates are "pt-BR", "pt", the invariant culture's empty name
            // (skipped below), then "pt".
            string[] candidates = [culture.Name, culture.Parent.Name, culture.Parent.Parent.Name, culture.TwoLetterISOLanguageName];
            foreach (var candidate in candidates)
            {
                if (candidate.Length > 0 && supported.Contains(candidate))
                {
                    // Returns the id as spelled in the language list, not in the culture's casing.
                    return AppLanguage.Languages.First(l => string.Equals(l.Id, candidate, StringComparison.OrdinalIgnoreCase)).Id;
                }
            }
            return "en";
        }
    }

    public static BelsaRel.Core.ReviewRequest Request(BelsaRel.Core.ReviewDraft draft) => BelsaRel.Core.ReviewRequest.From(
        draft, AppInstallCount.Id, Product, Platform, Version, BelsaRel.Core.OsRelease.Current(), Language);

    /// <summary>
    /// Sends the review. When it counts as sent the installation is marked; otherwise the
    /// draft is kept.
    /// </summary>
    public static async Task<BelsaRel.Core.ReviewResult> SendAsync(
        BelsaRel.Core.ReviewDraft draft,
        CancellationToken cancel = default)
    {
        // If this throws, neither branch below runs and Draft keeps its previous value.
        var result = await new BelsaRel.Core.ReviewClient(Transport).SendAsync(Request(draft), cancel);
        if (result.CountsAsSent)
        {
            MarkSent();
        }
        else
        {
            // The draft that failed replaces any earlier one, so it can be sent again later.
            Draft = draft;
        }
        return result;
    }

    // -- installation marker --

    public static BelsaRel.Core.InstallationStore Installation { get; } = new(
        Path.Combine(AppInfo.SettingsFolder, "installation.json"));

    /// <summary>Tests replace this with a fake.</summary>
    public static BelsaRel.Core.IReviewTransport Transport { get; set; } = new BelsaRel.Core.HttpReviewTransport();
}
