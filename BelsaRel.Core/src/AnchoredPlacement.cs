namespace BelsaRel.Core;

/// <summary>
/// Floating result windows follow their source control. Flip to the other
/// side when the preferred side would run off the work area, then clamp
/// the window into the work area.
/// </summary>
public static class AnchoredPlacement
{
    public static (double X, double Y) Place(Box anchor, double width, double height,
        Box workArea, bool above, double gap = 4)
    {
        var below = anchor.Bottom + gap;
        var upward = anchor.Y - gap - height;

        // Don't flip into a worse fit: if neither side holds the whole
        // window, keep the preferred side and let the clamp below decide.
        var belowFits = below + height <= workArea.Bottom;
        var upwardFits = upward >= workArea.Y;
        // Flips only when the preferred side overflows and the other side fits.
        var y = above
            ? (upwardFits || !belowFits) ? upward : below
            : (belowFits || !upwardFits) ? below : upward;
        var x = anchor.X;

        // Math.Max is applied last, so a window larger than the work area is pinned to its left
        // and top edges.
        x = Math.Max(workArea.X, Math.Min(x, workArea.Right - width));
        y = Math.Max(workArea.Y, Math.Min(y, workArea.Bottom - height));
        return (x, y);
    }
}
