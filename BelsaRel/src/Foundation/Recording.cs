using System.Windows.Media.Imaging;

namespace BelsaRel.Foundation;

/// <summary>
/// A finished recording on its way to the clipboard, the screenshots folder, the video editor or
/// Quick Access: its file, whether that is a video or a GIF, the display scale it was recorded at
/// and when it began. Its length, pixel size and first picture are read from the file.
/// </summary>
public sealed record Recording(string Path, RecordingFormat Format, double Scale, DateTime Date)
{
    public TimeSpan Duration { get; init; }

    /// <summary>Its copy in the screenshots folder, once saved there.</summary>
    public string? SavedPath { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>The first picture, frozen; null when the file gave none.</summary>
    public BitmapSource? Thumbnail { get; init; }
}
