using System.Globalization;
using BelsaRel.Core;

namespace BelsaRel.Tests.Settings;

public class AboutLinksTests
{
    [Fact]
    public void The_about_pages_links_lead_to_their_pages_in_the_readers_language()
    {
        // What's new is one page under both names; Home is the language's root; Privacy its own page.
        Assert.Equal(Website.Url(Website.Page.WhatsNew, "de"), Website.Url(Website.Page.Whats, "de"));
        Assert.Equal("https://belsarel.example/de/whats-new", Website.Url(Website.Page.Whats, CultureInfo.GetCultureInfo("de-AT")));
        Assert.Equal("https://belsarel.example/", Website.Url(Website.Page.Home, "en"));
        Assert.Equal("https://belsarel.example/fr/privacy", Website.Url(Website.Page.Privacy, "fr"));
        Assert.Equal("https://belsarel.example/support", Website.Url(Website.Page.Support, "en"));
    }
}
