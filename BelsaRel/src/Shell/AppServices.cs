using BelsaRel.Foundation;

namespace BelsaRel.Shell;

/// <summary>
/// What one part of the program asks of another it does not know: the start fills these in, a
/// caller finds null where the part is missing.
/// </summary>
public static class AppServices
{
    /// <summary>Opens a capture in the editor, at once: it runs while the pick's overlays are still up.</summary>
    public static Action<Capture>? OpenEditor { get; set; }

    /// <summary>Opens a finished video recording in the video editor.</summary>
    public static Action<Foundation.Recording>? OpenVideoEditor { get; set; }

    /// <summary>Opens a picture file in the editor; false when it could not be read.</summary>
    public static Func<string, bool>? OpenImageFile { get; set; }

    /// <summary>An area pick for the editor's "new capture": done gets the capture, or null.</summary>
    public static Action<Action<Capture>>? CaptureArea { get; set; }

    /// <summary>Pins a picture on the screen.</summary>
    public static Action<Capture>? Pin { get; set; }

    /// <summary>Shows a recording on the Quick Access card.</summary>
    public static Action<Foundation.Recording>? ShowInQuickAccess { get; set; }
}
