/*
 * A window is pickable only when every caption style bit is set and its display affinity is none.
 */
namespace BelsaRel.Core;

public static class OwnWindows
{
    public const long WS_CAPTION = 0x00C00000;
    public const uint WDA_NONE = 0;

    public static bool IsPickable(long style, uint displayAffinity)
        => (style & WS_CAPTION) == WS_CAPTION && displayAffinity == WDA_NONE;
}
