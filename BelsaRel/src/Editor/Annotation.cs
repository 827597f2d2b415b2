using System.Windows;
using System.Windows.Media;
using BelsaRel.Resources;

namespace BelsaRel.Editor;

/// <summary>The editor's tools: the annotation tools, the image tools, and the states with no tool.</summary>
internal enum Tool
{
    Crop,
    Selection,
    Arrow,
    Line,
    Rectangle,
    FilledRectangle,
    Ellipse,
    Text,
    Counter,
    Callout,
    Highlighter,
    Pencil,
    Magnify,
    Stamp,
    Spotlight,
    Pixelate,
    Blur,
    Eraser,
    CutOut,
    /// <summary>A placed picture: the style tool while one is selected; it has no toolbar button.</summary>
    Picture,
    /// <summary>No tool at all.</summary>
    None,
    /// <summary>The name the window gives the crop tool, under which turning and the side panels wait.</summary>
    Cursor = Crop,
}

/// <summary>What the toolbar, the options bar and the saved styles know about each tool.</summary>
internal static class ToolInfo
{
    /// <summary>The toolbar's tools in order; groups end at Callout, CutOut and Blur.</summary>
    public static readonly Tool[] All =
    [
        Tool.Arrow, Tool.Line, Tool.Rectangle, Tool.FilledRectangle, Tool.Ellipse, Tool.Text, Tool.Counter, Tool.Callout,
        Tool.Highlighter, Tool.Pencil, Tool.Magnify, Tool.Stamp, Tool.Eraser, Tool.Crop, Tool.Selection, Tool.CutOut,
        Tool.Spotlight, Tool.Pixelate, Tool.Blur,
    ];

    public static string Title(Tool tool) => tool switch
    {
        Tool.Crop => Strings.Editor_ToolCrop,
        Tool.Selection => Strings.Editor_ToolSelection,
        Tool.Arrow => Strings.Editor_ToolArrow,
        Tool.Line => Strings.Editor_ToolLine,
        Tool.Rectangle => Strings.Editor_ToolRectangle,
        Tool.FilledRectangle => Strings.Editor_ToolFilledRectangle,
        Tool.Ellipse => Strings.Editor_ToolEllipse,
        Tool.Text => Strings.Editor_ToolText,
        Tool.Counter => Strings.Editor_ToolCounter,
        Tool.Callout => Strings.Editor_ToolCallout,
        Tool.Highlighter => Strings.Editor_ToolHighlighter,
        Tool.Pencil => Strings.Editor_ToolPencil,
        Tool.Magnify => Strings.Editor_ToolMagnify,
        Tool.Stamp => Strings.Editor_ToolStamp,
        Tool.Spotlight => Strings.Editor_ToolSpotlight,
        Tool.Pixelate => Strings.Editor_ToolPixelate,
        Tool.Blur => Strings.Editor_ToolBlur,
        Tool.Eraser => Strings.Editor_ToolEraser,
        Tool.CutOut => Strings.Editor_ToolCutOut,
        _ => tool.ToString(),
    };

    /// <summary>The single key that picks the tool on the canvas, as shown in its tooltip.</summary>
    public static string Shortcut(Tool tool) => tool switch
    {
        Tool.Crop => "C",
        Tool.Selection => "V",
        Tool.Arrow => "A",
        Tool.Line => "L",
        Tool.Rectangle => "R",
        Tool.FilledRectangle => "F",
        Tool.Ellipse => "O",
        Tool.Text => "T",
        Tool.Counter => "N",
        Tool.Callout => "K",
        Tool.Highlighter => "H",
        Tool.Pencil => "P",
        Tool.Magnify => "M",
        Tool.Stamp => "S",
        Tool.Spotlight => "G",
        Tool.Pixelate => "X",
        Tool.Blur => "B",
        Tool.Eraser => "E",
        Tool.CutOut => "U",
        _ => "",
    };

    /// <summary>The tool's key in the quick-styles file.</summary>
    public static string StorageName(Tool tool) => tool switch
    {
        Tool.FilledRectangle => "filledRectangle",
        Tool.CutOut => "cutOut",
        _ => tool.ToString().ToLowerInvariant(),
    };

    /// <summary>Tools whose marks take a colour, a size and a shadow, and so quick styles.</summary>
    public static bool UsesStyle(Tool tool) => tool is Tool.Arrow or Tool.Line or Tool.Rectangle or Tool.FilledRectangle
        or Tool.Ellipse or Tool.Text or Tool.Counter or Tool.Callout or Tool.Highlighter or Tool.Pencil or Tool.Magnify
        or Tool.Stamp or Tool.Picture;

    /// <summary>Tools the size controls act on: the styled ones, the eraser's width and the cover's grain.</summary>
    public static bool UsesSize(Tool tool) => UsesStyle(tool) || tool is Tool.Eraser or Tool.Pixelate or Tool.Blur;

    public static bool UsesDash(Tool tool) => tool is Tool.Arrow or Tool.Line or Tool.Rectangle or Tool.Ellipse;

    public static bool UsesFill(Tool tool) => tool is Tool.Rectangle or Tool.Ellipse;

    public static bool UsesTextStyle(Tool tool) => tool is Tool.Text or Tool.Callout;
}

/// <summary>The four drawn arrow styles, numbered 0 to 3 in the order the picker lists them, then
/// Plain, which marks other than arrows carry.</summary>
internal enum ArrowStyle { Tapered, Straight, Double, Curved, Plain }

/// <summary>Text drawn plain (with a contrasting outline) or on a filled plate.</summary>
internal enum TextStyle
{
    Plain,
    Filled,
    /// <summary>The quick-styles file's name for plain text, which is drawn outlined.</summary>
    Outline = Plain,
}

internal enum LoupeShape { Circle, RoundedSquare, Rectangle }

internal enum BoxKind { Rectangle, FilledRectangle, Ellipse, Pixelate, Blur, Spotlight, TextBar }

internal enum CutAxis { Horizontal, Vertical }

internal enum CutSeam { Straight, Zigzag }

internal enum Tilt { Left, Right }

internal enum TiltAmount { Small, Medium }

internal enum BackgroundAspect { Auto, Square, FourThree, SixteenNine }

internal enum RedactionStyle { Pixelate, Blur, BlackBar }

/// <summary>The geometry of one mark; each kind is a record of its own.</summary>
internal abstract record AnnotationShape;

/// <summary>
/// One mark on the picture: its shape and the style it was drawn with. Compared by value, so
/// undo and the unsaved-change check see equal states as equal.
/// </summary>
internal sealed record Annotation(AnnotationShape Shape, Color Color, double Size, bool Shadow, TextStyle TextStyle, double Scale)
{
    public AnnotationShape Shape { get; set; } = Shape;

    public Guid Id { get; init; } = Guid.NewGuid();
    public ArrowStyle ArrowStyle { get; init; }
    public bool Dashed { get; init; }
    public Color? FillColor { get; init; }
    public double FillOpacity { get; init; } = 0.3;
    public double Magnification { get; init; } = 2;
    public LoupeShape LoupeShape { get; init; }

    /// <summary>The loupe's magnifications, in the order the options bar offers them.</summary>
    public static readonly double[] Magnifications = [1.5, 2, 3, 4];

    public static string MagnificationTitle(double value) => $"{value:0.#}×";

    /// <summary>Stroke width in image pixels.</summary>
    public double Thickness => Size * Scale;

    /// <summary>The text size of text, callouts and counters, in image pixels.</summary>
    public double FontSize => (10 + Size * 2.4) * Scale;

    /// <summary>Padding round text on a plate or in a bubble.</summary>
    public double TextPadding => FontSize * 0.35;

    public Tool Tool => Shape switch
    {
        ArrowShape => Tool.Arrow,
        LineShape => Tool.Line,
        BoxShape { Kind: BoxKind.Rectangle } => Tool.Rectangle,
        BoxShape { Kind: BoxKind.FilledRectangle } => Tool.FilledRectangle,
        BoxShape { Kind: BoxKind.Ellipse } => Tool.Ellipse,
        BoxShape { Kind: BoxKind.Pixelate } => Tool.Pixelate,
        BoxShape { Kind: BoxKind.Blur } => Tool.Blur,
        BoxShape { Kind: BoxKind.Spotlight } => Tool.Spotlight,
        TextShape => Tool.Text,
        CounterShape => Tool.Counter,
        CalloutShape => Tool.Callout,
        MagnifyShape => Tool.Magnify,
        StampShape => Tool.Stamp,
        StrokeShape { IsHighlighter: true } => Tool.Highlighter,
        StrokeShape => Tool.Pencil,
        PictureShape => Tool.Picture,
        _ => Tool.None,
    };

    public bool UsesStyle => ToolInfo.UsesStyle(Tool);

    /// <summary>The laid-out text of a text mark.</summary>
    public FormattedText TextLayout(string text, Brush brush, double maxWidth = 0)
    {
        FormattedText formatted = TextMetrics.Format(text.Length == 0 ? " " : text, FontSize, brush);
        if (maxWidth > 0) formatted.MaxTextWidth = maxWidth;
        return formatted;
    }

    /// <summary>A callout's bubble: its rect, grown to hold its text.</summary>
    public Rect CalloutBubble
    {
        get
        {
            if (Shape is not CalloutShape callout) return Rect.Empty;
            Rect rect = callout.Rect;
            double padding = TextPadding;
            FormattedText text = TextLayout(callout.Text, Brushes.Black, Math.Max(rect.Width - padding * 2, 1));
            double height = Math.Max(rect.Height, text.Height + padding * 2);
            return new Rect(rect.X, rect.Y, rect.Width, height);
        }
    }

    /// <summary>A counter's radius.</summary>
    public double CounterRadius => FontSize * 0.85;

    /// <summary>Where the mark lies, in image pixels.</summary>
    public Rect Bounds => Shape switch
    {
        ArrowShape arrow => Geo.BoundingBox(ArrowPath.Points(arrow.Start, arrow.End,
            arrow.Control ?? (ArrowStyle == ArrowStyle.Curved ? ArrowPath.DefaultControl(arrow.Start, arrow.End) : null))),
        LineShape line => new Rect(line.Start, line.End),
        BoxShape box => box.Rect,
        TextShape text => TextBounds(text),
        CounterShape counter => new Rect(counter.Center.X - CounterRadius, counter.Center.Y - CounterRadius, CounterRadius * 2, CounterRadius * 2),
        CalloutShape callout => Rect.Union(CalloutBubble, new Rect(callout.Tail, callout.Tail)),
        MagnifyShape magnify => Rect.Union(magnify.Source, Loupe(magnify)),
        StampShape stamp => stamp.Rect,
        StrokeShape stroke => Geo.BoundingBox(stroke.Points),
        PictureShape picture => picture.Rect,
        _ => Rect.Empty,
    };

    private Rect TextBounds(TextShape text)
    {
        FormattedText formatted = TextLayout(text.Text, Brushes.Black);
        double padding = TextStyle == TextStyle.Filled ? TextPadding : 0;
        return new Rect(text.Origin.X - padding, text.Origin.Y - padding,
            formatted.WidthIncludingTrailingWhitespace + padding * 2, formatted.Height + padding * 2);
    }

    /// <summary>The loupe: the source enlarged by the magnification, centred on the loupe's centre.</summary>
    public Rect Loupe(MagnifyShape magnify)
    {
        double width = magnify.Source.Width * Magnification, height = magnify.Source.Height * Magnification;
        return new Rect(magnify.Center.X - width / 2, magnify.Center.Y - height / 2, width, height);
    }

    /// <summary>The same mark moved by <paramref name="delta"/>.</summary>
    public Annotation Translated(Vector delta)
    {
        Rect Move(Rect r) => Geo.Translated(r, delta);
        AnnotationShape shape = Shape switch
        {
            ArrowShape arrow => new ArrowShape(arrow.Start + delta, arrow.End + delta, arrow.Control is { } c ? c + delta : null),
            LineShape line => new LineShape(line.Start + delta, line.End + delta),
            BoxShape box => box with { Rect = Move(box.Rect) },
            TextShape text => text with { Origin = text.Origin + delta },
            CounterShape counter => counter with { Center = counter.Center + delta },
            CalloutShape callout => callout with { Rect = Move(callout.Rect), Tail = callout.Tail + delta },
            MagnifyShape magnify => new MagnifyShape(Move(magnify.Source), magnify.Center + delta),
            StampShape stamp => stamp with { Rect = Move(stamp.Rect) },
            StrokeShape stroke => stroke with { Points = [.. stroke.Points.Select(p => p + delta)] },
            PictureShape picture => picture with { Rect = Move(picture.Rect) },
            _ => Shape,
        };
        return this with { Shape = shape };
    }

    /// <summary>A callout's size when it was placed without being dragged: room for a few words.</summary>
    public static Size DefaultCalloutSize(double fontSize) => new(Geo.Round(fontSize * 9), Geo.Round(fontSize * 2.6));

    /// <summary>The tail of a new callout: below the bubble's lower left, a couple of lines down.</summary>
    public static Point DefaultCalloutTail(Rect bubble, double fontSize, double scale) =>
        new(bubble.Left + Math.Min(bubble.Width * 0.25, fontSize * 2), bubble.Bottom + fontSize * 1.6 + 8 * scale);
}
