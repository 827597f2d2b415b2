using BelsaRel.Core;

namespace BelsaRel.Direct;

/// <summary>The website's page for writing a review of an app.</summary>
internal static class WebReview
{
    /// <summary>The page in the language's folder, carrying the installation id so one installation counts once.</summary>
    public static Uri Address(string app, string language, string install) => Page("review", app, language, install);

    /// <summary>A page of the website under the language's folder, for an app and an installation.</summary>
    internal static Uri Page(string slug, string app, string language, string install)
    {
        var folder = Website.Folder(language);
        var root = folder == null ? Website.Home : $"{Website.Home}/{folder}";
        return new Uri($"{root}/{slug}?app={Uri.EscapeDataString(app)}&install={Uri.EscapeDataString(install)}");
    }
}

/// <summary>The website's page for suggesting a feature.</summary>
internal static class WebIdea
{
    public static Uri Address(string app, string language, string install) => WebReview.Page("idea", app, language, install);
}
