using System.Globalization;

namespace BelsaRel.Capturing;

/// <summary>A short label on a dark rounded pill, centred on a point: the selection's size, a window's name, the hint.</summary>
internal static class Pill
{
    private static readonly Brush Back = Frozen(new SolidColorBrush(Color.FromArgb(0xD8, 0x20, 0x20, 0x20)));
    private static readonly Brush Fore = Brushes.White;
    private static readonly Typeface Face = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <param name="prominent">Larger, for the hint that tells what to do.</param>
    public static void Draw(DrawingContext context, Visual visual, string text, Point centre, bool prominent)
    {
        var dpi = VisualTreeHelper.GetDpi(visual);
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face,
            prominent ? 15 : 12, Fore, dpi.PixelsPerDip);
        double padX = prominent ? 16 : 10, padY = prominent ? 8 : 4;
        var box = new Rect(centre.X - formatted.Width / 2 - padX, centre.Y - formatted.Height / 2 - padY,
            formatted.Width + 2 * padX, formatted.Height + 2 * padY);
        double radius = box.Height / 2;
        context.DrawRoundedRectangle(Back, null, box, radius, radius);
        context.DrawText(formatted, new Point(box.X + padX, box.Y + padY));
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
