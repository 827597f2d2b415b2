/*
 * Declares the user32 call and affinity values that control whether screen captures and recordings
 * can see a window.
 */
using System.Runtime.InteropServices;

namespace BelsaRel.Foundation;

internal static partial class Native
{
    /// <summary>
    /// Passing this lets captures see the window again.
    /// </summary>
    public const uint WDA_NONE = 0x00;
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    /// <summary>Whether screenshots and recordings see the window.</summary>
    [DllImport("user32.dll")]
    public static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
}
