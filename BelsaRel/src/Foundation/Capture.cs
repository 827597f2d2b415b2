using System.Windows.Media.Imaging;

namespace BelsaRel.Foundation;

/// <summary>
/// One screenshot on its way through the program: its pixels, the display scale it was taken at
/// and when. A saved capture knows its file, a kept unsaved one its key in the edit store.
/// </summary>
public sealed record Capture(BitmapSource Image, double Scale, DateTime Date)
{
    /// <summary>A capture taken now.</summary>
    public Capture(BitmapSource image, double scale) : this(image, scale, DateTime.Now)
    {
    }

    public string? FilePath { get; init; }

    public string? UnsavedKey { get; init; }

    /// <summary>Its size in points: the pixels at the scale they were taken at.</summary>
    public Size Size => new(Image.PixelWidth / Scale, Image.PixelHeight / Scale);

    /// <summary>Where on the desktop it was taken, in physical pixels; null for a picture from elsewhere.</summary>
    public System.Drawing.Rectangle? Region { get; set; }
}
