using System.Globalization;

namespace BelsaRel.Core;

/// <summary>The settings of a before-and-after GIF export: how long each side shows, which panel comes first, whether it repeats.</summary>
public sealed record BeforeAfterGifOptions(double FrameSeconds, BeforeAfterShow Show, bool Loop)
{
    /// <summary>The range the option window lets the length run over, in seconds.</summary>
    public const double MinSeconds = 0.5, MaxSeconds = 5, DefaultSeconds = 1.5, StepSeconds = 0.1;

    /// <summary>The widest frame, in pixels. Recipes are screen regions, so a wide monitor would otherwise make a bloated file, and the screen is never shown at that size anyway.</summary>
    public const int MaxWidth = 1600;

    /// <summary>The defaults: one and a half seconds a frame, source first and then the markup, looping.</summary>
    public static BeforeAfterGifOptions Default { get; } = new(DefaultSeconds, BeforeAfterShow.WithoutThenWithMarkup, true);

    /// <summary>The length clamped into the range the window allows and rounded to a tenth.</summary>
    public static double ClampSeconds(double seconds)
    {
        // NaN or an infinity gives the default, not a bound; Math.Clamp would pass NaN straight
        // through.
        if (!double.IsFinite(seconds)) return DefaultSeconds;
        // Clamped, then rounded to a tenth: 0.2 gives 0.5, 2.34 gives 2.3, 7 gives 5. The bounds
        // are whole tenths, so rounding stays in range.
        return Math.Round(Math.Clamp(seconds, MinSeconds, MaxSeconds) * 10) / 10;
    }

    /// <summary>One frame's length in the GIF's own unit, hundredths of a second, as the delay uses.</summary>
    public int DelayHundredths => (int)Math.Round(ClampSeconds(FrameSeconds) * 100);

    /// <summary>The size a frame is written at: the original unless it is wider than MaxWidth, then narrowed in proportion.</summary>
    public static (int Width, int Height) FrameSize(int width, int height)
    {
        // Zero or negative sizes count as one pixel, so the division below never divides by zero.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (width <= MaxWidth) return (width, height);
        // Keeps the aspect ratio with at least one row: 3200 x 900 gives 1600 x 450, 10000 x 2
        // gives 1600 x 1.
        return (MaxWidth, Math.Max(1, (int)Math.Round(height * (double)MaxWidth / width)));
    }

    /// <summary>The length the way it is put in front of the unit, "1.5" and "2".</summary>
    public static string SecondsText(double seconds, IFormatProvider? culture = null)
        => ClampSeconds(seconds).ToString("0.#", culture ?? CultureInfo.CurrentCulture);
}
