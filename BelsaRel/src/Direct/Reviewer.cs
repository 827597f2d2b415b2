namespace BelsaRel.Direct;

/// <summary>What the review sender keeps: the installation's id, whether a review was sent, and the draft not sent yet.</summary>
public interface IReviewSettings
{
    string Install { get; set; }
    bool ReviewSent { get; set; }
    ReviewDraft Draft { get; set; }
}

/// <summary>Sends this installation's review of an app and keeps the draft until it is taken.</summary>
public sealed class Reviewer
{
    private readonly ReviewSender _sender;
    private readonly IReviewSettings _settings;
    private readonly string _product;

    public Reviewer(ReviewSender sender, IReviewSettings settings, string product)
    {
        _sender = sender;
        _settings = settings;
        _product = product;
    }

    /// <summary>The review written and not sent yet, or null.</summary>
    public ReviewDraft? Draft => _settings.Draft;

    /// <summary>Keeps what was written, to be put back on the form next time.</summary>
    public void Keep(ReviewDraft draft) => _settings.Draft = draft;

    /// <summary>
    /// Sends the review, cleaned, with the installation's id, the versions and the language. Once
    /// the service has it (sent now or before) the installation is marked and the draft dropped;
    /// otherwise the draft is kept.
    /// </summary>
    public async Task<ReviewOutcome> SendAsync(ReviewDraft draft, Version app, Version windows, string language, CancellationToken cancel)
    {
        if (string.IsNullOrEmpty(_settings.Install)) _settings.Install = InstallationId.From(InstallationId.MachineId);
        var review = new ReviewSender.Review(_settings.Install, _product, "windows", UpdateInfo.Normal(app).ToString(3), windows.ToString(), language,
            draft.Rating, ReviewRules.CleanName(draft.Name), ReviewRules.CleanText(draft.Text));
        var outcome = await _sender.SendAsync(review, cancel);
        if (outcome is ReviewOutcome.Sent or ReviewOutcome.AlreadySent)
        {
            _settings.ReviewSent = true;
            _settings.Draft = null;
        }
        else
        {
            _settings.Draft = draft;
        }
        return outcome;
    }
}
