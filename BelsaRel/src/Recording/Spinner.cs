using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace BelsaRel.Recording;

/// <summary>A turning arc in the accent colour that says work is under way. It turns only while visible.</summary>
public sealed class Spinner : Border
{
    private readonly RotateTransform _turn = new();

    public Spinner(int size)
    {
        Width = Height = size;
        double thickness = Math.Max(2, size / 8.0);
        // A quarter of the circle, in the dash units WPF measures in stroke thicknesses.
        double circumference = Math.PI * (size - thickness) / thickness;
        var arc = new Ellipse
        {
            StrokeThickness = thickness,
            StrokeDashArray = [circumference / 4, circumference],
            StrokeDashCap = PenLineCap.Round,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _turn,
        };
        arc.SetResourceReference(Shape.StrokeProperty, "AccentFillColorDefaultBrush");
        Child = arc;
        IsVisibleChanged += (_, _) =>
        {
            var turning = IsVisible ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever } : null;
            _turn.BeginAnimation(RotateTransform.AngleProperty, turning);
        };
    }
}
