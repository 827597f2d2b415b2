using System.Drawing;

namespace BelsaRel.Core;

/// <summary>
/// Where a small panel goes when it belongs to something that is on the
/// screen somewhere—a row, a button—keeping it inside the work area.
/// </summary>
public static class PanelPlacement
{
    /// <param name="anchor">What the panel belongs to, in the same screen
    /// coordinates as the work area.</param>
    /// <param name="panel">The panel's size.</param>
    /// <param name="work">The area to stay in. A panel larger than it is
    /// put at its top-left corner.</param>
    /// <param name="gap">Between the panel and the thing it belongs to.</param>
    /// <param name="edge">Between the panel and the work area's edge.</param>
    /// <returns>The panel's top-left corner, in screen coordinates.</returns>
    public static Point Place(Rectangle anchor, Size panel, Rectangle work, int gap, int edge)
    {
        var left = work.Left + edge;
        // right and bottom are the furthest the top-left corner can go with the panel still `edge`
        // inside the work area.
        var right = work.Right - edge - panel.Width;
        var top = work.Top + edge;
        var bottom = work.Bottom - edge - panel.Height;

        // Centred on the anchor; the division truncates toward zero. For example, anchor left 0
        // and width 100 with panel width 301 gives (100 − 301) / 2 = −100.
        var x = anchor.Left + (anchor.Width - panel.Width) / 2;

        // Below the anchor when there is room, otherwise above it. When
        // neither has room, the panel ends at the anchor's bottom (or the
        // work area's, if that is higher) and is then kept inside the area.
        int y;
        // For example, anchor bottom 500, gap 4, height 200, work bottom 800, edge 8: 704 ≤ 792,
        // so y = 504.
        if (anchor.Bottom + gap + panel.Height <= work.Bottom - edge)
            y = anchor.Bottom + gap;
        else if (anchor.Top - gap - panel.Height >= work.Top + edge)
            y = anchor.Top - gap - panel.Height;
        else
            y = Math.Min(anchor.Bottom, work.Bottom) - edge - panel.Height;

        // `Math.Clamp` throws when its range is empty, which it is for a
        // panel wider or taller than the work area.
        x = right >= left ? Math.Clamp(x, left, right) : work.Left;
        // A panel too large for the area gets no edge margin; it starts exactly at the work area's
        // corner.
        y = bottom >= top ? Math.Clamp(y, top, bottom) : work.Top;

        return new Point(x, y);
    }
}
