using Microsoft.Win32;
using Drawing = System.Drawing;

namespace BelsaRel.Foundation;

/// <summary>
/// The program's logo. The artwork is missing: this draws a plain placeholder, a rounded square in
/// the brand blue, at any size.
/// </summary>
public static class AppIcons
{
    private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private static bool s_lightTaskbar = LightTaskbar();

    /// <summary>Raised when the taskbar switches between light and dark, so title bars can take the matching icon.</summary>
    public static event Action? TaskbarThemeChanged;

    static AppIcons()
    {
        SystemEvents.UserPreferenceChanged += (_, _) =>
        {
            var light = LightTaskbar();
            if (light == s_lightTaskbar) return;
            s_lightTaskbar = light;
            Application.Current?.Dispatcher.BeginInvoke(() => TaskbarThemeChanged?.Invoke());
        };
    }

    /// <summary>The logo, <paramref name="size"/> DIPs square.</summary>
    public static ImageSource Logo(int size) => Placeholder(size, AppAccent.Light);

    /// <summary>The small icon for title bars, in the colour that stands out on the taskbar's theme.</summary>
    public static ImageSource WindowIcon => Placeholder(16, s_lightTaskbar ? AppAccent.Light : AppAccent.Dark);

    /// <summary>The tray's icon, a placeholder too: a disc in the colour that stands out on the taskbar.</summary>
    public static Drawing.Icon TrayIcon()
    {
        var accent = s_lightTaskbar ? AppAccent.Light : AppAccent.Dark;
        using var bitmap = new Drawing.Bitmap(32, 32);
        using (var graphics = Drawing.Graphics.FromImage(bitmap))
        using (var brush = new Drawing.SolidBrush(Drawing.Color.FromArgb(accent.R, accent.G, accent.B)))
        {
            graphics.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.FillEllipse(brush, 2, 2, 28, 28);
        }
        return Drawing.Icon.FromHandle(bitmap.GetHicon());
    }

    private static ImageSource Placeholder(int size, Color accent)
    {
        var drawing = new GeometryDrawing(new SolidColorBrush(accent), null,
            new RectangleGeometry(new Rect(0, 0, size, size), size * 0.22, size * 0.22));
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    private static bool LightTaskbar() =>
        Registry.CurrentUser.OpenSubKey(Personalize)?.GetValue("SystemUsesLightTheme") is int value && value != 0;
}
