using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Capturing;

/// <summary>
/// A window on screen as the picker sees it: its handle, its visible frame in physical desktop
/// pixels, its title, the name of the process it belongs to (shown as its label), and whether it
/// is one of this program's own windows.
/// </summary>
public sealed record WindowInfo(nint Handle, Rectangle Frame, string Title, string ProcessName, bool IsOwn);
