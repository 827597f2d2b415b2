namespace BelsaRel.Core;

/// <summary>
/// The desktop's "animations" setting, read from KDE's and GNOME's own stores.
/// </summary>
public static class DesktopMotion
{
    /// <summary>
    /// Whether KDE's animations factor says animations are off, in kdeglobals text.
    /// <c>null</c> when there is no such reading.
    /// </summary>
    public static bool? OffInKdeGlobals(string? kdeglobals)
    {
        if (kdeglobals is null)
        {
            return null;
        }

        var inKde = false;
        // Trimming each line also drops the carriage return of CRLF text.
        foreach (var raw in kdeglobals.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                // Only an exact "[KDE]" header opens the section; any other header closes it, and
                // keys before the first header are ignored.
                inKde = line == "[KDE]";
                continue;
            }

            if (!inKde || !line.StartsWith("AnimationDurationFactor", System.StringComparison.Ordinal))
            {
                continue;
            }

            var equals = line.IndexOf('=');
            // The prefix test also admits longer keys, so the key before '=' must match exactly.
            if (equals < 0 || line[..equals].Trim() != "AnimationDurationFactor")
            {
                continue;
            }

            // The first matching entry decides, and an unparseable value gives null without
            // looking further. A factor of 0 or below means off; 0.5 still means on.
            return double.TryParse(line[(equals + 1)..].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var factor)
                ? factor <= 0
                : null;
        }

        return null;
    }

    /// <summary>
    /// Whether GNOME's <c>enable-animations</c> says animations are off, in gsettings'
    /// printed value (<c>true</c> or <c>false</c>). <c>null</c> when it is neither.
    /// </summary>
    public static bool? OffInGSettings(string? value)
    {
        // gsettings prints the value followed by a newline; only exact lowercase words count.
        return value?.Trim() switch
        {
            "false" => true,
            "true" => false,
            _ => null,
        };
    }
}
