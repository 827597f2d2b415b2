/*
 * Draws a 22-pixel icon that previews how the given tool will look with the given QuickStyle.
 * Render paints a faint rounded backdrop and then draws a tool-specific sample with the style's
 * colour, size, dash and per-tool options. Tools that match no case leave only the backdrop. The
 * control is not hit-testable, so pointer input passes to whatever lies beneath it. Head is a
 * shared helper that adds solid triangular arrowheads.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using BelsaRel.Foundation;
using Avalonia.Media;

namespace BelsaRel.Editor;

/// <summary>Live miniature of the styling an annotation will receive.</summary>
internal sealed class LookPreview : Control
{
    readonly Tool _tool;
    readonly QuickStyle _look;

    public LookPreview(Tool tool, QuickStyle look)
    {
        _tool = tool;
        _look = look;
        Width = 22;
        Height = 22;
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context)
    {
        context.DrawRectangle(ColorMath.Brush(Color.FromArgb(40, 128, 128, 128)), null, new RoundedRect(new Rect(0, 0, 22, 22), 5));
        var color = _look.Color;
        var brush = ColorMath.Brush(color);
        // Scales the style size down to fit the icon. Size 6 gives 2.52; size 20 gives 8.4,
        // clamped to 4.5; size 1 gives 0.42, raised to 1.
        var thickness = Math.Clamp(_look.Size * 0.42, 1, 4.5);
        var dash = _look.Dashed ? new DashStyle(new AvaloniaList<double> { 2, 1.6 }, 0) : null;
        var pen = new Pen(brush, thickness, dash, PenLineCap.Round, PenLineJoin.Round);

        switch (_tool)
        {
            case Tool.Arrow:
                var from = new Point(4, 18);
                var tip = new Point(18, 4);
                var geometry = new StreamGeometry();
                using (var g = geometry.Open())
                {
                    // The figure is left open and unfilled, so only the shaft is stroked.
                    g.BeginFigure(from, false);
                    // For a curved arrow, (4,6) is the control point of the quadratic curve.
                    if (_look.ArrowStyle == ArrowStyle.Curved) g.QuadraticBezierTo(new Point(4, 6), tip);
                    else g.LineTo(tip);
                    g.EndFigure(false);
                }
                // Thin arrows use 80% of the width, but never less than 1 pixel.
                var stroke = _look.ArrowStyle == ArrowStyle.Thin ? Math.Max(1, thickness * 0.8) : thickness;
                context.DrawGeometry(null, new Pen(brush, stroke, dash, PenLineCap.Round), geometry);
                var curved = _look.ArrowStyle == ArrowStyle.Curved;
                // At the end of a quadratic curve, the tangent runs from the control point to the
                // tip. That is why a curved arrow's head is aimed from (4,6) instead of from the
                // start point.
                Head(context, brush, curved ? new Point(4, 6) : from, tip, 3 + thickness);
                // A double arrow adds a second head at the start, pointing back along the straight
                // shaft.
                if (_look.ArrowStyle == ArrowStyle.Double) Head(context, brush, tip, from, 3 + thickness);
                break;
            case Tool.Rectangle or Tool.Ellipse:
                var shape = new Rect(4, 5, 14, 12);
                // The fill alpha is raised to at least 0.12, so a nearly transparent fill still
                // shows in the preview. Without a fill colour, only the outline is drawn.
                var fill = _look.FillColor is { } fillColor ? ColorMath.Brush(ColorMath.WithAlpha(fillColor, Math.Max(_look.FillOpacity, 0.12))) : null;
                // Outlines are capped at 3 pixels, so a thick style does not swallow the 14 by 12
                // shape.
                var outline = new Pen(brush, Math.Min(thickness, 3), dash, PenLineCap.Round);
                if (_tool == Tool.Rectangle) context.DrawRectangle(fill, outline, new RoundedRect(shape, 2));
                else context.DrawEllipse(fill, outline, shape.Center, shape.Width / 2, shape.Height / 2);
                break;
            case Tool.FilledRectangle:
                context.DrawRectangle(brush, null, new RoundedRect(new Rect(4, 5, 14, 12), 2));
                break;
            case Tool.Line:
                context.DrawLine(pen, new Point(4, 18), new Point(18, 4));
                break;
            case Tool.Text:
                var filled = _look.TextStyle == TextStyle.Filled;
                // The filled text style draws a coloured plate behind the glyphs and switches the
                // text to a contrasting colour.
                if (filled) context.DrawRectangle(brush, null, new RoundedRect(new Rect(2, 4, 18, 14), 3));
                var glyph = TextMetrics.Format("Aa", 10, ColorMath.Brush(filled ? ColorMath.Contrasting(color) : color), TextMetrics.BoldTypeface);
                // Centres the text on the icon's midpoint (11,11) by moving it back by half its
                // measured size.
                context.DrawText(glyph, new Point(11 - glyph.Width / 2, 11 - glyph.Height / 2));
                break;
            case Tool.Counter:
                context.DrawEllipse(brush, new Pen(Brushes.White, 1), new Point(11, 11), 8, 8);
                var badge = TextMetrics.Format("1", 10, ColorMath.Brush(ColorMath.Contrasting(color)), TextMetrics.BoldTypeface);
                context.DrawText(badge, new Point(11 - badge.Width / 2, 11 - badge.Height / 2));
                break;
            case Tool.Highlighter:
                // The highlighter is drawn at 55% alpha with a width of Size clamped to 4–8 and
                // square caps, so it looks like a flat marker band.
                context.DrawLine(new Pen(ColorMath.Brush(ColorMath.WithAlpha(color, 0.55)), Math.Clamp(_look.Size, 4, 8), null, PenLineCap.Square), new Point(4, 11), new Point(18, 11));
                break;
            case Tool.Pencil:
                context.DrawGeometry(null, pen, Geometry.Parse("M4,15 C7,6 10,18 13,9 S17,6 18,8"));
                break;
            case Tool.Callout:
                var bubble = Geometry.Parse("M5,4 H17 A2,2 0 0 1 19,6 V12 A2,2 0 0 1 17,14 H10 L6,18 V14 H5 A2,2 0 0 1 3,12 V6 A2,2 0 0 1 5,4 Z");
                var filledCallout = _look.TextStyle == TextStyle.Filled;
                // A filled callout is painted in the style colour with no outline. Otherwise it
                // has a white body and a coloured outline capped at 2 pixels.
                context.DrawGeometry(filledCallout ? brush : Brushes.White, filledCallout ? null : new Pen(brush, Math.Min(thickness, 2)), bubble);
                break;
            case Tool.Magnify:
                context.DrawEllipse(Brushes.White, new Pen(brush, Math.Min(thickness, 2.5)), new Point(11, 11), 7.5, 7.5);
                break;
            case Tool.Stamp:
                // Draws the star stamp tinted with the style colour, but only when art for "star"
                // exists. Otherwise the backdrop stays empty.
                if (Stamps.Art("star") is not null) context.DrawImage(StampImages.Get("star", null, color), new Rect(3, 3, 16, 16));
                break;
                default: break;
        }
    }

    /// <summary>
    /// Draws a filled triangle whose point is at tip and whose base lies size units back along the
    /// line from from. The base's half-width is 0.6 times size.
    /// </summary>
    static void Head(DrawingContext context, IBrush brush, Point from, Point tip, double size)
    {
        var dx = tip.X - from.X;
        var dy = tip.Y - from.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // When the two points coincide, there is no direction to aim along, so the head is
        // skipped.
        if (length <= 0) return;
        var ux = dx / length;
        var uy = dy / length;
        // For from (4,18), tip (18,4) and size 5.5, the unit vector is about (0.707, −0.707), and
        // the base centre falls at about (14.11, 7.89).
        var back = new Point(tip.X - ux * size, tip.Y - uy * size);
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(tip, true);
            // (−uy, ux) is the perpendicular to the shaft. Adding and subtracting it gives the two
            // base corners on either side of the centre.
            g.LineTo(new Point(back.X - uy * size * 0.6, back.Y + ux * size * 0.6), true);
            g.LineTo(new Point(back.X + uy * size * 0.6, back.Y - ux * size * 0.6), true);
            g.EndFigure(true);
        }
        context.DrawGeometry(brush, null, geometry);
    }
}
