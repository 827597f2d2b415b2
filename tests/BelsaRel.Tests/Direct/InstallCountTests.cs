/*
 * Tests InstallCounter, which sends a daily count of this installation to the service through
 * LocalService and records the UTC day sent in the settings. It sends nothing when counting is off
 * and keeps the day unset when the service refuses. It also derives an installation id from a
 * machine value once and keeps it.
 */
using System.Net;
using System.Net.Http;
using BelsaRel.Direct;

namespace BelsaRel.Tests.Direct;

public sealed class InstallCountTests
{
    sealed class Settings : IInstallCountSettings
    {
        public bool Enabled { get; set; } = true;
        public string Install { get; set; } = "install-1";
        public string LastSentDay { get; set; } = "";
    }

    static readonly Version App = new(1, 4, 2), Windows = new(10, 0, 22631);

    [Fact]
    public async Task TheCountIsSentOnceADay()
    {
        var service = new LocalService(HttpStatusCode.NoContent);
        // A long-past day makes the first call due.
        var settings = new Settings { LastSentDay = "20000101" };
        var counter = new InstallCounter(service.Client(), settings);

        Assert.True(await counter.SendIfDueAsync(App, Windows, default));
        // The day is now today's, so a second call sends nothing and returns false.
        Assert.False(await counter.SendIfDueAsync(App, Windows, default));

        var (address, body) = service.Requests.Single();
        Assert.Equal(LocalService.Base + "/installs", address.AbsoluteUri);
        Assert.Contains("\"install\":\"install-1\"", body);
        Assert.Contains("\"version\":\"1.4.2\"", body);
        // LastSentDay holds the UTC day in yyyyMMdd form.
        Assert.Equal(DateTime.UtcNow.ToString("yyyyMMdd"), settings.LastSentDay);
    }

    [Fact]
    public async Task NothingIsSentWhenCountingIsOff()
    {
        var service = new LocalService(HttpStatusCode.NoContent);

        Assert.False(await new InstallCounter(service.Client(), new Settings { Enabled = false }).SendIfDueAsync(App, Windows, default));
        Assert.Empty(service.Requests);
    }

    [Fact]
    public async Task ACountTheServiceRefusedIsSentAgain()
    {
        var settings = new Settings();
        var counter = new InstallCounter(new LocalService(HttpStatusCode.ServiceUnavailable).Client(), settings);

        // A 503 answer throws, and the day stays empty, so the next call tries again.
        await Assert.ThrowsAsync<HttpRequestException>(() => counter.SendIfDueAsync(App, Windows, default));
        Assert.Equal("", settings.LastSentDay);
    }

    [Fact]
    public void TheIdIsMadeFromTheMachineOnceAndKept()
    {
        var first = new Settings { Install = "" };
        var again = new Settings { Install = "" };

        // With no stored id, one is made from the machine value and written back to the settings.
        var id = InstallCounter.InstallFor(first, () => "machine-guid");

        Assert.Equal(id, first.Install);
        // The same machine value gives the same id, and the raw value does not appear in it.
        Assert.Equal(id, InstallCounter.InstallFor(again, () => "machine-guid"));
        Assert.DoesNotContain("machine-guid", id);
        // Once stored, the id is kept and the machine value is ignored.
        Assert.Equal(id, InstallCounter.InstallFor(first, () => "other machine"));
    }
}
