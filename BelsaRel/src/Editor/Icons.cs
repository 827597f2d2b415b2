/*
 * Builds small vector icons for the editor as 20 by 20 WPF grids of Path shapes laid out in a
 * 20-unit coordinate box. Public factories pick geometry per tool, arrow style, loupe shape or
 * swatch color and hand the paths to Icon, which stacks them in the order given. Stroke and Fill
 * create a new Path on every call, so each returned element tree is fresh and can be placed into
 * one parent of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using BelsaRel.Foundation;

namespace BelsaRel.Editor;

// Icons for the annotation tools. Strokes and fills take the
// hosting control's foreground color via binding.
internal static class Icons
{
    /// <summary>
    /// Public so other code can draw the same eyedropper outline that Eyedropper assembles from
    /// these three pieces.
    /// </summary>
    public const string EyedropperBulb = "M11.3,5.5 L13.9,2.9 A2.3,2.3 0 0 1 17.1,6.1 L14.5,8.7 Z";
    public const string EyedropperCollar = "M10.2,4.8 L15.2,9.8";
    public const string EyedropperTube = "M12,7.4 L5.6,13.8 L4.9,15.1 L3.6,16.4 M12.6,8 L6.2,14.4 L4.9,15.1";

    /// <summary>
    /// Equals the final point of the tube's first subpath, so this value must change together with
    /// EyedropperTube.
    /// </summary>
    public static readonly Point EyedropperTip = new(3.6, 16.4);

    /// <summary>
    /// Tools without a case get an empty grid of the usual 20 by 20 size, so layout stays the same
    /// even when no shape is drawn.
    /// </summary>
    public static FrameworkElement ForTool(Tool tool) => tool switch
    {
        Tool.Crop => Icon(Stroke("M6,2.5 V14 H17.5 M2.5,6 H14 V17.5")),
        Tool.Rectangle => Icon(Stroke(new RectangleGeometry(new Rect(3, 5, 14, 10), 2, 2))),
        Tool.FilledRectangle => Icon(Fill(new RectangleGeometry(new Rect(2.5, 4.5, 15, 11), 2.5, 2.5))),
        Tool.Ellipse => Icon(Stroke(new EllipseGeometry(new Point(10, 10), 7, 7))),
        Tool.Line => Icon(Stroke("M4,16 L16,4")),
        Tool.Arrow => Icon(Stroke("M4.5,15.5 L15.5,4.5 M8.5,4.5 H15.5 V11.5")),
        Tool.Text => Icon(Stroke("M4.5,6 V4 H15.5 V6 M10,4 V16 M7.5,16 H12.5")),
        Tool.Pixelate => Icon(
            Stroke(new RectangleGeometry(new Rect(3, 3, 14, 14), 2, 2)),
            Fill(Checkerboard())),
        Tool.Blur => Icon(Stroke(Drop), HalfFilledDrop()),
        Tool.Counter => Icon(
            Stroke(new EllipseGeometry(new Point(10, 10), 7.5, 7.5)),
            Stroke("M8.4,7.6 L10.4,6.2 V13.8")),
        Tool.Highlighter => Icon(
            Stroke("M12.5,3.5 L16.5,7.5 L9.5,14.5 L5.5,10.5 Z M5.5,10.5 L3.5,16.5 L9.5,14.5"),
            Fill("M11,17 H17 V18.5 H11 Z")),
        Tool.Pencil => Icon(Stroke("M13.5,3.5 L16.5,6.5 L7,16 L3.5,16.5 L4,13 Z M11.5,5.5 L14.5,8.5")),
        Tool.Spotlight => Icon(
            Fill("M5.5,2.5 H14.5 V5 L12.5,8.5 H7.5 L5.5,5 Z"),
            Stroke("M7.5,8.5 V17.5 H12.5 V8.5 M10,11.5 V13.5")),
        Tool.Selection => Icon(Dashed(Stroke(new RectangleGeometry(new Rect(3, 4, 14, 12), 1.5, 1.5)))),
        Tool.Callout => Icon(Stroke("M4.5,4 H15.5 A2,2 0 0 1 17.5,6 V11.5 A2,2 0 0 1 15.5,13.5 H9.5 L6,16.5 V13.5 H4.5 A2,2 0 0 1 2.5,11.5 V6 A2,2 0 0 1 4.5,4 Z")),
        Tool.Magnify => Icon(
            Stroke(new EllipseGeometry(new Point(8.5, 8.5), 5.5, 5.5)),
            Stroke("M12.6,12.6 L17,17 M6.2,8.5 H10.8 M8.5,6.2 V10.8")),
        Tool.Stamp => Icon(
            Stroke("M10,2.6 L12,4.3 L14.6,4.1 L15.2,6.6 L17.4,8 L16.4,10.4 L17.4,12.8 L15.2,14.2 L14.6,16.7 L12,16.5 L10,18.2 L8,16.5 L5.4,16.7 L4.8,14.2 L2.6,12.8 L3.6,10.4 L2.6,8 L4.8,6.6 L5.4,4.1 L8,4.3 Z"),
            Stroke("M7,10.6 L9.2,12.8 L13.2,8.4")),
        Tool.Eraser => Icon(Stroke("M11.6,3.6 L16.4,8.4 L9.6,15.2 H6 L3.6,12.8 Z M7.6,7.6 L12.4,12.4 M9.6,15.2 H16.5")),
        Tool.CutOut => Icon(
            Stroke(new EllipseGeometry(new Point(6, 14.6), 2.6, 2.6)),
            Stroke(new EllipseGeometry(new Point(14, 14.6), 2.6, 2.6)),
            Stroke("M7.6,12.6 L14.6,2.8 M12.4,12.6 L5.4,2.8")),
        _ => Icon(),
    };

    public static FrameworkElement SmartRedact() => Icon(
        Stroke("M2.5,10 C4.6,6.4 7.1,4.9 10,4.9 C12.9,4.9 15.4,6.4 17.5,10 C15.4,13.6 12.9,15.1 10,15.1 C7.1,15.1 4.6,13.6 2.5,10 Z"),
        Stroke(new EllipseGeometry(new Point(10, 10), 2.4, 2.4)),
        Stroke("M3.8,3.8 L16.2,16.2"));

    public static FrameworkElement Simplify()
    {
        // Each bar is 2.6 high with corner radius 1.3, half its height, which gives pill-shaped
        // ends; widths of 14, 9.5 and 12 make the ragged right edge.
        var bars = new GeometryGroup();
        bars.Children.Add(new RectangleGeometry(new Rect(3, 4.4, 14, 2.6), 1.3, 1.3));
        bars.Children.Add(new RectangleGeometry(new Rect(3, 8.7, 9.5, 2.6), 1.3, 1.3));
        bars.Children.Add(new RectangleGeometry(new Rect(3, 13, 12, 2.6), 1.3, 1.3));
        return Icon(Fill(bars));
    }

    /// <summary>
    /// Any shape other than RoundedSquare falls back to the circle.
    /// </summary>
    public static FrameworkElement Loupe(LoupeShape shape) => Icon(shape == LoupeShape.RoundedSquare
        ? Stroke(new RectangleGeometry(new Rect(3.5, 3.5, 13, 13), 3, 3))
        : Stroke(new EllipseGeometry(new Point(10, 10), 6.6, 6.6)));

    private static Path Dashed(Path path)
    {
        // WPF scales dash lengths by StrokeThickness, so with the 1.6 stroke this gives dashes of
        // about 2.24 units and gaps of about 2.08 units.
        path.StrokeDashArray = new DoubleCollection { 1.4, 1.3 };
        path.StrokeDashCap = PenLineCap.Flat;
        return path;
    }

    public static FrameworkElement Eyedropper() => Icon(
        Fill(EyedropperBulb),
        Stroke(EyedropperCollar),
        Stroke(EyedropperTube));

    /// <summary>
    /// The curved arrow is drawn already pointing up and right; the other styles are drawn pointing
    /// right along y=10 and then turned by RotateArrow. Any unlisted style falls to the single-path
    /// arrow with a tapered shaft.
    /// </summary>
    public static FrameworkElement Arrow(ArrowStyle style) => style switch
    {
        ArrowStyle.Curved => Icon(Stroke("M3.5,15.5 Q4.5,6.5 12.2,6.3"), Fill("M17.2,6.2 L12,3.4 L12.3,9.1 Z")),
        _ => RotateArrow(Icon(style switch
        {
            ArrowStyle.Straight => [Stroke("M2.5,10 H12"), Fill("M17.5,10 L11,6.4 V13.6 Z")],
            ArrowStyle.Double => [Stroke("M7,10 H13"), Fill("M17.5,10 L11.5,6.6 V13.4 Z"), Fill("M2.5,10 L8.5,6.6 V13.4 Z")],
            _ => [Fill("M2.5,9.6 L11.8,8.8 L11,6.2 L17.5,10 L11,13.8 L11.8,11.2 L2.5,10.4 Z")],
        })),
    };

    private static FrameworkElement RotateArrow(FrameworkElement icon)
    {
        // The relative origin (0.5, 0.5) turns the icon about its centre. A render transform does
        // not change layout, so the icon keeps its 20 by 20 slot.
        icon.RenderTransformOrigin = new Point(0.5, 0.5);
        // In WPF a negative angle turns counterclockwise, so a right-pointing arrow ends up
        // pointing up and right.
        icon.RenderTransform = new RotateTransform(-45);
        return icon;
    }

    public static FrameworkElement FillSwatch(Color? fill, double opacity)
    {
        // Swatch colors are fixed rather than bound to the hosting control's foreground.
        var icon = new Grid { Width = 20, Height = 20 };
        var rect = new Rect(3, 3, 14, 14);
        // A null fill means no color, drawn as an outlined box crossed by a red diagonal.
        if (fill is not { } color)
        {
            icon.Children.Add(Stroke(new RectangleGeometry(rect, 3, 3)));
            icon.Children.Add(new Path
            {
                Data = Geometry.Parse("M4.5,15.5 L15.5,4.5"),
                StrokeThickness = 1.6,
                Stroke = Palette.Red,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            });
            return icon;
        }

        var body = new RectangleGeometry(rect, 3, 3);
        // Later children draw on top: the white base, then grey checks, then the chosen color at
        // the given opacity, then a thin border. A translucent color therefore lets the checks
        // show through.
        icon.Children.Add(new Path { Data = body, Fill = Brushes.White });
        icon.Children.Add(new Path
        {
            Data = Checkerboard(rect, 4),
            Fill = ColorMath.Brush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
            Clip = body,
        });
        icon.Children.Add(new Path { Data = body, Fill = ColorMath.Brush(ColorMath.WithAlpha(color, opacity)) });
        icon.Children.Add(new Path
        {
            Data = body,
            StrokeThickness = 1,
            Stroke = ColorMath.Brush(Color.FromArgb(90, 0x80, 0x80, 0x80)),
        });
        return icon;
    }

    private static Geometry Checkerboard(Rect area, int cells)
    {
        var geometry = new GeometryGroup();
        // Only the width is used for cell size, so a non-square area gives square cells that do
        // not fill its height. With 0 cells the loops never run and the group is empty.
        var cell = area.Width / cells;
        for (var row = 0; row < cells; row++)
            for (var column = 0; column < cells; column++)
                if ((row + column) % 2 == 0)
                    geometry.Children.Add(new RectangleGeometry(new Rect(
                        area.X + column * cell, area.Y + row * cell, cell, cell)));
        return geometry;
    }

    public static FrameworkElement Background() => Icon(
        Stroke(new RectangleGeometry(new Rect(2.5, 3.5, 15, 13), 3, 3)),
        Fill(new RectangleGeometry(new Rect(6, 7, 8, 6), 1, 1)));

    public static FrameworkElement PlainText() => ForTool(Tool.Text);

    public static FrameworkElement FilledText()
    {
        var body = new RectangleGeometry(new Rect(2, 3, 16, 14), 3, 3);
        // The T is widened into its 1.8-thick outline with round caps. The pen's brush is null
        // because only the resulting geometry is used.
        var bar = Geometry.Parse("M6.5,7.5 V6.5 H13.5 V7.5 M10,6.5 V13.5").GetWidenedPathGeometry(
            new Pen(null, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
        // Subtracting the T from the body leaves it as a hole, so whatever lies behind the icon
        // shows through the letter.
        var mask = Geometry.Combine(body, bar, GeometryCombineMode.Exclude, null);
        return Icon(Fill(mask));
    }

    private static Path HalfFilledDrop()
    {
        var fill = Fill(Drop);
        // The drop spans x 4.5 to 15.5 with its centre at 10, so clipping to x 10 to 20 fills only
        // the right half; the separate outline completes the left.
        fill.Clip = new RectangleGeometry(new Rect(10, 0, 10, 20));
        return fill;
    }

    public static FrameworkElement Picture() => Icon(
        Stroke(new RectangleGeometry(new Rect(3, 4, 14, 12), 2, 2)),
        Stroke("M5.5,14 L9,10.5 L11.5,13 L13,11.5 L15,13.5"),
        Fill(new EllipseGeometry(new Point(12.5, 7.8), 1.3, 1.3)));

    public static FrameworkElement AddPicture() => Icon(
        Stroke("M10.5,16 H5 A2,2 0 0 1 3,14 V6 A2,2 0 0 1 5,4 H15 A2,2 0 0 1 17,6 V10.5"),
        Stroke("M5.5,14 L9,10.5 L11,12.5"),
        Fill(new EllipseGeometry(new Point(12.5, 7.8), 1.3, 1.3)),
        Stroke("M15,12.5 V18.5 M12,15.5 H18"));

    /// <summary>
    /// The geometry is parsed again on every access, so the outline and the half fill in the Blur
    /// icon get separate instances.
    /// </summary>
    private static Geometry Drop
        => Geometry.Parse("M10,2.5 C10,2.5 4.5,8.6 4.5,12.3 A5.5,5.5 0 0 0 15.5,12.3 C15.5,8.6 10,2.5 10,2.5 Z");

    private static Geometry Checkerboard()
    {
        var squares = new GeometryGroup();
        // These five cells of a 3 by 3 grid are the corners and the centre. For example (2, 0)
        // starts at x = 3 + 2 × 14/3 ≈ 12.33, and each cell is about 4.67 units wide.
        foreach (var (column, row) in new[] { (0, 0), (2, 0), (1, 1), (0, 2), (2, 2) })
            squares.Children.Add(new RectangleGeometry(new Rect(
                3 + (column * 14.0 / 3), 3 + (row * 14.0 / 3), 14.0 / 3, 14.0 / 3)));
        return squares;
    }

    private static Grid Icon(params Path[] paths)
    {
        // Snapping is kept off so that fractional coordinates such as 4.5 or 12.33 render
        // antialiased instead of being pushed to whole device pixels.
        var icon = new Grid { Width = 20, Height = 20, SnapsToDevicePixels = false };
        foreach (var path in paths)
            icon.Children.Add(path);
        return icon;
    }

    private static Path Stroke(string data) => Stroke(Geometry.Parse(data));

    /// <summary>
    /// Round joins and caps keep line ends and corners soft at the 1.6 thickness used by every
    /// stroked icon.
    /// </summary>
    private static Path Stroke(Geometry geometry) => new Path
    {
        Data = geometry,
        StrokeThickness = 1.6,
        StrokeLineJoin = PenLineJoin.Round,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
    }.TintedByButton(Shape.StrokeProperty);

    private static Path Fill(string data) => Fill(Geometry.Parse(data));

    private static Path Fill(Geometry geometry) => new Path
    {
        Data = geometry,
    }.TintedByButton(Shape.FillProperty);

    /// <summary>
    /// Returns the same path so the call can end an object initializer expression.
    /// </summary>
    private static Path TintedByButton(this Path path, DependencyProperty property)
    {
        path.SetBinding(property, ButtonForeground());
        return path;
    }

    /// <summary>
    /// The binding looks up the nearest ancestor of type Control. Until the icon sits inside one,
    /// the binding cannot resolve and the brush stays unset, so the shapes do not show.
    /// </summary>
    private static Binding ButtonForeground()
        => new("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1),
        };
}
