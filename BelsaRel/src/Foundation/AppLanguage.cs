using System.Globalization;

namespace BelsaRel.Foundation;

/// <summary>The languages of the interface and the one it uses.</summary>
public static class AppLanguage
{
    /// <summary>The interface's languages (the website's too): the code and the language's own name.</summary>
    public static IReadOnlyList<(string Code, string Name)> Languages { get; } =
    [
        ("en", "English"),
        ("de", "Deutsch"),
        ("fr", "Français"),
        ("es", "Español"),
        ("it", "Italiano"),
        ("ja", "日本語"),
        ("ko", "한국어"),
        ("pt-BR", "Português (Brasil)"),
        ("zh-Hans", "简体中文"),
        ("zh-Hant", "繁體中文"),
    ];

    /// <summary>
    /// The culture the interface uses, fixed at the start: the language chosen in the settings, else
    /// Windows' display language. A new choice applies after a restart.
    /// </summary>
    public static CultureInfo Current { get; } = Preferences.Shared.Language is { Length: > 0 } chosen ? Culture(chosen) : CultureInfo.CurrentUICulture;

    /// <summary>The code of the interface's language, as sent with reviews and web links: the nearest of Languages to Current, else "en".</summary>
    public static string Code { get; } = Nearest(Current);

    private static CultureInfo Culture(string code)
    {
        try { return CultureInfo.GetCultureInfo(code); }
        catch (CultureNotFoundException) { return CultureInfo.CurrentUICulture; }
    }

    /// <summary>The culture itself, then its parents, so "de-AT" finds "de" and "zh-TW" finds "zh-Hant".</summary>
    private static string Nearest(CultureInfo culture)
    {
        for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
        {
            foreach (var (code, _) in Languages)
            {
                if (string.Equals(code, c.Name, StringComparison.OrdinalIgnoreCase)) return code;
            }
        }
        return "en";
    }
}
