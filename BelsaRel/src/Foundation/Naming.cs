using System.Globalization;

namespace BelsaRel.Foundation;

/// <summary>How captures are named and how a length of time is shown.</summary>
public static class Naming
{
    /// <summary>A screenshot's file name without its extension: "Screenshot 2024-05-13 09-00-00".</summary>
    public static string ScreenshotName(DateTime date) =>
        "Screenshot " + date.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);

    /// <summary>A running time as a clock shows it: "0:07", "12:34", past the hour "1:02:03".</summary>
    public static string Duration(TimeSpan elapsed) =>
        elapsed.TotalHours >= 1
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", elapsed.Minutes, elapsed.Seconds);
}
