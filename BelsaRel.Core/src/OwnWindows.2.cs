namespace BelsaRel.Core;

/// <summary>
/// Rules for which windows can be picked as capture targets. Pure so they can
/// be tested without a capture session.
/// </summary>
public static class OwnWindows
{
    /// <summary>WS_CAPTION — the title bar style bits.</summary>
    public const long WS_CAPTION = 0x00C00000;

    /// <summary>The display affinity of a window that is not excluded from capture.</summary>
    public const uint WDA_NONE = 0;

    /// <summary>
    /// A window is a pick target when it has all the title bar bits and is not
    /// excluded from capture.
    /// </summary>
    public static bool IsPickable(long style, uint displayAffinity) =>
        (style & WS_CAPTION) == WS_CAPTION && displayAffinity == WDA_NONE;
}
