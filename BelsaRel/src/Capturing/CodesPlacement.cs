using BelsaRel.Core;
using BelsaRel.Foundation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives.PopupPositioning;

namespace BelsaRel.Capturing;

/// <summary>Where the codes panel sits: next to the codes it describes, and fitted on screen both ways.</summary>
internal static class CodesPlacement
{
    public const double Gap = 8;

    public static PixelPoint Place(PixelRect anchor, PixelSize panel, PixelRect usable, int gap)
    {
        // The anchor grown by the gap above and below, so the panel keeps that distance off the codes and never covers them.
        var pad = new Rect(anchor.X, anchor.Y - gap, anchor.Width, anchor.Height + 2 * gap);
        // Asks for the panel below the padded anchor, growing rightwards, within the usable area.
        // Side, gravity and offset are then turned into a top-left point.
        var (side, gravity, offset) = MenuPlacement.Place(pad, new Size(panel.Width, panel.Height), PopupAnchor.BottomLeft, PopupGravity.BottomRight,
            new Rect(usable.X, usable.Y, usable.Width, usable.Height));

        double x = side.HasFlag(PopupAnchor.Right) ? pad.Right : pad.X;
        double y = side.HasFlag(PopupAnchor.Top) ? pad.Y : pad.Bottom;
        // Left or top gravity means the panel extends back from the point, so its size is
        // subtracted.
        if (gravity.HasFlag(PopupGravity.Left)) x -= panel.Width;
        if (gravity.HasFlag(PopupGravity.Top)) y -= panel.Height;
        return new((int)Math.Round(x + offset.X), (int)Math.Round(y + offset.Y));
    }

    public static PixelRect AnchorOf(IReadOnlyList<FoundCode> codes, PixelSize image, PixelRect area)
    {
        // Without codes or a usable image size, the whole capture area is the anchor.
        if (codes.Count == 0 || image.Width <= 0 || image.Height <= 0) return area;
        // The union of all boxes, so the panel sits beside every code at once.
        var u = codes.Select(c => c.Box).Aggregate((a, b) => a.Union(b));
        // Image-to-screen scale. For a 2000-pixel image in a 1000-pixel area, sx is 0.5 and box X
        // 301 maps to floor(150.5) = 150.
        var sx = (double)area.Width / image.Width;
        var sy = (double)area.Height / image.Height;
        // Floored/ceiled, not rounded: a code half a pixel inside the capture must not read as outside it.
        var x = area.X + (int)Math.Floor(u.X * sx);
        var y = area.Y + (int)Math.Floor(u.Y * sy);
        var right = area.X + (int)Math.Ceiling(u.Right * sx);
        var bottom = area.Y + (int)Math.Ceiling(u.Bottom * sy);
        // Clamped inside the capture: a box reaching past the image must not push the anchor off it.
        var code = new PixelRect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y)).Intersect(area);
        // A box wholly outside the capture clamps to nothing, so the area is used instead.
        return code is { Width: > 0, Height: > 0 } ? code : area;
    }
}
