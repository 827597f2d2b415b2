/*
 * Tests Reviewer and ReviewSender sending a review draft through LocalService, and ReviewRules
 * checking a draft before it is sent. Each status the service can answer maps to a ReviewOutcome.
 * Only a sent or previously sent review marks the installation; every failure keeps the draft for
 * a later attempt.
 */
using System.Net;
using System.Net.Http;
using BelsaRel.Direct;

namespace BelsaRel.Tests.Direct;

public sealed class ReviewTests
{
    sealed class Settings : IReviewSettings
    {
        public string Install { get; set; } = "install-1";
        public bool ReviewSent { get; set; }
        public ReviewDraft Draft { get; set; }
    }

    /// <summary>
    /// The name has extra and surrounding spaces. The text has CRLF line breaks, a run of blank
    /// lines and a trailing space, all of which sending cleans.
    /// </summary>
    static readonly ReviewDraft Written = new(5, "  Ada  Lovelace ", "Quick to capture and annotate.\r\n\r\n\r\n\r\nLove it. ");

    /// <summary>
    /// Each call uses new settings, so ReviewSent and Draft reflect only this one send.
    /// </summary>
    static async Task<(ReviewOutcome, Settings, LocalService)> Send(LocalService service)
    {
        var settings = new Settings();
        var reviewer = new Reviewer(new ReviewSender(service.Client()), settings, "belsarel");
        return (await reviewer.SendAsync(Written, new Version(1, 4, 2), new Version(10, 0, 22631), "de", default), settings, service);
    }

    [Fact]
    public async Task AReviewIsSentCleanedAndTheInstallationMarked()
    {
        var (outcome, settings, service) = await Send(new LocalService(HttpStatusCode.Created));

        Assert.IsType<ReviewOutcome.Sent>(outcome);
        Assert.True(settings.ReviewSent);
        Assert.Null(settings.Draft);
        var (address, body) = service.Requests.Single();
        Assert.Equal(LocalService.Base + "/reviews", address.AbsoluteUri);
        // Spaces inside the name collapse to one, and the ends are trimmed.
        Assert.Contains("\"name\":\"Ada Lovelace\"", body);
        // CRLF becomes LF, the run of blank lines shrinks to a single empty line, and the trailing
        // space is gone.
        Assert.Contains("\"text\":\"Quick to capture and annotate.\\n\\nLove it.\"", body);
        Assert.Contains("\"rating\":5", body);
    }

    [Fact]
    public async Task AReviewSentBeforeCountsAsSent()
    {
        // A 409 Conflict counts as the service already holding this installation's review.
        var (outcome, settings, _) = await Send(new LocalService(HttpStatusCode.Conflict));

        Assert.IsType<ReviewOutcome.AlreadySent>(outcome);
        Assert.True(settings.ReviewSent);
    }

    [Theory]
    [InlineData("name", ReviewField.Name)]
    [InlineData("photo", ReviewField.Other)]
    public async Task ARefusedFieldIsNamedAndTheDraftKept(string field, ReviewField part)
    {
        // The 422 body names the refused field. A known name maps to its ReviewField, any other
        // maps to Other, and the raw name is kept.
        var (outcome, settings, _) = await Send(new LocalService(HttpStatusCode.UnprocessableEntity, $$"""{"field":"{{field}}"}"""));

        Assert.Equal(new ReviewOutcome.Invalid(part, field), outcome);
        Assert.False(settings.ReviewSent);
        Assert.Equal(Written, settings.Draft);
    }

    [Fact]
    public async Task NoAnswerOrAServiceErrorMeansTryLater()
    {
        // A thrown HttpRequestException stands for no connection at all.
        var offline = new LocalService(_ => throw new HttpRequestException("refused"));
        // A network failure, a 503, and a 400 with a non-JSON body all lead to TryLater.
        foreach (var service in new[] { offline, new LocalService(HttpStatusCode.ServiceUnavailable), new LocalService(HttpStatusCode.BadRequest, "oops") })
        {
            var (outcome, settings, _) = await Send(service);

            Assert.IsType<ReviewOutcome.TryLater>(outcome);
            Assert.False(settings.ReviewSent);
            Assert.Equal(Written, settings.Draft);
        }
    }

    [Theory]
    [InlineData(0, "Ada", 30, ReviewField.Rating)]
    [InlineData(4, "ada@example.com", 30, ReviewField.Name)]
    [InlineData(4, "Ada", ReviewRules.MinLength - 1, ReviewField.Text)]
    [InlineData(4, "Ada", ReviewRules.MaxLength + 1, ReviewField.Text)]
    [InlineData(4, "", ReviewRules.MaxLength, null)]
    public void TheFormIsCheckedBeforeSending(int rating, string name, int length, ReviewField? problem)
    {
        // Trailing line breaks are added to every text, and a length of exactly MaxLength still
        // passes, so the line breaks are not counted. An empty name is allowed; an address-like
        // one is not.
        Assert.Equal(problem, ReviewRules.Problem(new ReviewDraft(rating, name, new string('é', length) + "\r\n\r\n\r\n")));
    }
}
