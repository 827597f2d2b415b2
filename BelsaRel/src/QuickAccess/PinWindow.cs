using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.QuickAccess;

/// <summary>
/// A screenshot pinned to the screen: a borderless window above the others showing it at its actual
/// size, moved by dragging, zoomed with the wheel, made see-through from its menu. While a recording
/// runs, the pins are left out of it.
/// </summary>
internal sealed class PinWindow : Window
{
    private static readonly List<PinWindow> s_open = [];
    private static bool s_recording;
    private static readonly int[] Opacities = [100, 80, 60, 40, 20];

    private readonly BitmapSource _picture;
    private double _zoom = 1;

    /// <summary>Pins the capture where it was taken, or in the middle of the screen under the pointer.</summary>
    public static void Pin(Capture capture) => new PinWindow(capture).Show();

    /// <summary>A recording starts (true) or has ended: the pins keep out of it while it runs.</summary>
    public static void SetRecording(bool recording)
    {
        s_recording = recording;
        foreach (var pin in s_open) pin.KeepOutOfRecording();
    }

    private PinWindow(Capture capture)
    {
        _picture = capture.Image;
        Title = Strings.QuickAccess_PinnedScreenshot;
        WindowStyle = WindowStyle.None;
        // Transparency is what lets the window's opacity show.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = Top = -32000;
        Width = Height = 1;
        Content = new Image { Source = _picture, Stretch = Stretch.Fill };
        ContextMenu = Menu();
        SourceInitialized += (_, _) =>
        {
            s_open.Add(this);
            KeepOutOfRecording();
            Place(capture.Region);
        };
        Closed += (_, _) => s_open.Remove(this);
        MouseLeftButtonDown += (_, _) => DragMove();
        MouseWheel += (_, e) => Zoom(_zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1));
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            WindowClosing.CloseSafely(this);
        };
    }

    private ContextMenu Menu()
    {
        var opacity = new MenuItem { Header = Strings.QuickAccess_PinOpacity };
        foreach (var percent in Opacities)
        {
            var item = new MenuItem
            {
                Header = string.Format(Strings.QuickAccess_PinOpacityPercent, percent),
                IsCheckable = true,
                IsChecked = percent == 100,
            };
            item.Click += (_, _) =>
            {
                Opacity = percent / 100.0;
                foreach (MenuItem other in opacity.Items) other.IsChecked = other == item;
            };
            opacity.Items.Add(item);
        }
        var actualSize = new MenuItem { Header = Strings.QuickAccess_PinActualSize };
        actualSize.Click += (_, _) => Zoom(1);
        var close = new MenuItem { Header = Strings.Common_Close };
        close.Click += (_, _) => WindowClosing.CloseSafely(this);
        return new ContextMenu { Items = { opacity, actualSize, new Separator(), close } };
    }

    // Over the place it was taken, pixel for pixel; a picture from elsewhere goes in the middle of the
    // work area under the pointer, made smaller if it would not fit.
    private void Place(Rectangle? region)
    {
        if (region is { } taken)
        {
            WindowHelpers.PlaceAt(this, new Rectangle(taken.X, taken.Y, _picture.PixelWidth, _picture.PixelHeight), true, exact: true);
            return;
        }
        var work = MonitorInfo.UnderCursor.WorkArea;
        _zoom = Math.Min(1, 0.9 * Math.Min((double)work.Width / _picture.PixelWidth, (double)work.Height / _picture.PixelHeight));
        int width = (int)Math.Round(_picture.PixelWidth * _zoom), height = (int)Math.Round(_picture.PixelHeight * _zoom);
        WindowHelpers.PlaceAt(this, new Rectangle(work.X + (work.Width - width) / 2, work.Y + (work.Height - height) / 2, width, height), true, exact: true);
    }

    // Grows or shrinks about the window's centre; 1 shows the picture's pixels one to one.
    private void Zoom(double zoom)
    {
        _zoom = Math.Clamp(zoom, 0.1, 8);
        var frame = WindowHelpers.FrameOf(WindowHelpers.Handle(this));
        int width = Math.Max(1, (int)Math.Round(_picture.PixelWidth * _zoom));
        int height = Math.Max(1, (int)Math.Round(_picture.PixelHeight * _zoom));
        WindowHelpers.PlaceAt(this, new Rectangle(frame.X + (frame.Width - width) / 2, frame.Y + (frame.Height - height) / 2, width, height), true);
    }

    private void KeepOutOfRecording() =>
        Native.SetWindowDisplayAffinity(WindowHelpers.Handle(this), s_recording ? Native.WDA_EXCLUDEFROMCAPTURE : Native.WDA_NONE);
}
