using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using BelsaRel.Foundation;

namespace BelsaRel.Editor;

/// <summary>Draws an SVG's own path data, so the toolbar glyphs travel as path data rather than drawn approximations. Thickness matches the SVG's stroke: 1.6 on a 20px box.</summary>
internal sealed class VectorIcon : Control
{
    public sealed record Part(Geometry Geometry, bool Filled, Rect? Clip = null);

    // clip carries the marker-end icons: the SVGs draw the arrow head as a marker with overflow:hidden over the viewBox
    private readonly Part[] _parts;

    /// <summary>
    /// Without this, a foreground colour change would not repaint, leaving the glyph in its old
    /// colour.
    /// </summary>
    static VectorIcon() => AffectsRender<VectorIcon>(TextElement.ForegroundProperty);

    public VectorIcon(Part[] parts)
    {
        _parts = parts;
        Width = 20; Height = 20;
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context)
    {
        var color = TextElement.GetForeground(this) ?? Palette.Text;
        var pen = new Pen(color, 1.6, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        foreach (var part in _parts)
        {
            // Disposed each iteration, so a clip bounds only its own part.
            using var clip = part.Clip is { } r ? context.PushClip(r) : (DrawingContext.PushedState?)null;
            // Filled parts get only the brush, outlined parts only the pen.
            context.DrawGeometry(part.Filled ? color : null, part.Filled ? null : pen, part.Geometry);
        }
    }
}
