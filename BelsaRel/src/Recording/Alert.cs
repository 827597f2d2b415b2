using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Recording;

/// <summary>A recording's error message, shown on the monitor the recording was on.</summary>
internal static class Alert
{
    public static void Show(string message, MonitorInfo monitor)
    {
        // An invisible owner at the middle of the monitor's work area: the message centres over it,
        // so it appears where the user was recording.
        var work = monitor.WorkArea;
        var anchor = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            Width = 1,
            Height = 1,
        };
        anchor.SourceInitialized += (_, _) =>
            WindowHelpers.PlaceAt(anchor, new System.Drawing.Rectangle(work.X + work.Width / 2, work.Y + work.Height / 2, 1, 1), true);
        anchor.Show();
        try
        {
            MessageDialog.Show(anchor, message, Strings.Recording_WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            WindowClosing.CloseSafely(anchor);
        }
    }
}
