using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using BelsaRel.Core;

namespace BelsaRel.Editor;

/// <summary>
/// Draws a document: the edited image, its marks, the edge effects and the background, in image
/// pixels (one unit is one pixel, 96 DPI). The canvas, the previews and every export go through here.
/// </summary>
internal static class Renderer
{
    /// <summary>
    /// The finished picture: the crop of the image with its marks, its edges, and the background
    /// round it. <paramref name="final"/> also warps the perspective, which the canvas shows flat,
    /// and gives the picture the capture's density, as saved and copied pictures carry it.
    /// </summary>
    public static BitmapSource RenderImage(EditorState state, ImageSources sources, bool final)
    {
        sources.Use(state.ImageEdits);
        sources.UsePictures(state.Annotations);
        var (width, height) = sources.SizeFor(state.ImageEdits);
        Composition composition = Composition.Make(new Size(width, height), state, sources.Scale);
        BitmapSource content = RenderContent(state, sources, composition.CropRect);
        if (composition.Edges is { } edges) content = WithEdges(content, edges, sources.Scale, final);
        if (composition.Background is { } background)
            content = Compose(content, composition, background, edges: composition.Edges, sources.Scale);
        return final ? AtDensity(content, sources.Scale) : content;
    }

    /// <summary>The image with its marks inside <paramref name="rect"/>, without background or edges, at the capture's density.</summary>
    public static BitmapSource RenderImageLayer(EditorState state, ImageSources sources, Rect rect)
    {
        sources.Use(state.ImageEdits);
        sources.UsePictures(state.Annotations);
        return AtDensity(RenderContent(state, sources, rect), sources.Scale);
    }

    /// <summary>
    /// The pixels marked with 96 DPI times the scale, as captures are: a rendering is made at 96 DPI, and
    /// a saved file's DPI is what gives a reopened picture its scale (EditorContent.ScaleOf).
    /// </summary>
    private static BitmapSource AtDensity(BitmapSource image, double scale) =>
        Math.Abs(image.DpiX - 96 * scale) < 0.01 && Math.Abs(image.DpiY - 96 * scale) < 0.01 ? image
            : ImageEdits.Image(ImageEdits.Pixels(image), image.PixelWidth, image.PixelHeight, 96 * scale, 96 * scale);

    /// <summary>Draws one mark as the canvas does, for previews; covers that need the picture under them are shown as a tint.</summary>
    public static void Draw(DrawingContext dc, Annotation annotation) => Draw(dc, annotation, null, Rect.Empty);

    /// <summary>A stroke through the points, smoothed by running quadratic curves between their midpoints.</summary>
    public static Geometry SmoothPath(ImmutableArray<Point> points)
    {
        var geometry = new StreamGeometry();
        if (points.Length > 0)
        {
            using StreamGeometryContext context = geometry.Open();
            context.BeginFigure(points[0], false, false);
            if (points.Length == 1) context.LineTo(points[0], true, true);
            else if (points.Length == 2) context.LineTo(points[1], true, true);
            else
            {
                for (int i = 1; i < points.Length - 1; i++)
                    context.QuadraticBezierTo(points[i], Geo.Midpoint(points[i], points[i + 1]), true, true);
                context.LineTo(points[^1], true, true);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>A stamp in <paramref name="rect"/>: a key cap with its label, or the symbol's icon.</summary>
    public static void DrawStamp(DrawingContext dc, Rect rect, string symbol, string? text, Color color)
    {
        Brush ink = ColorMath.Brush(color);
        if (symbol == Stamps.KeyCap)
        {
            var (face, strip, radius) = Stamps.KeyCapGeometry(rect);
            dc.DrawRoundedRectangle(ColorMath.Brush(Stamps.KeyCapFaceColor(color)), null, strip, radius, radius);
            dc.DrawGeometry(ink, null, face);
            FormattedText label = TextMetrics.Format(text ?? "", Stamps.KeyCapFontSize(rect.Height), ink);
            dc.DrawText(label, new Point(strip.X + (strip.Width - label.WidthIncludingTrailingWhitespace) / 2,
                strip.Y + (strip.Height - label.Height) / 2));
            return;
        }
        if (Stamps.PathFor(symbol) is not { } path) return;
        // The icons are drawn on a 64-unit square.
        dc.PushTransform(new MatrixTransform(rect.Width / 64, 0, 0, rect.Height / 64, rect.X, rect.Y));
        dc.DrawGeometry(ink, null, path);
        dc.Pop();
    }

    /// <summary>The pixel size of a pixelation block or a blur radius for a cover of the given size.</summary>
    public static int CoverGrain(double size, double scale) => (int)Math.Max(4, Geo.Round((4 + size * 2) * scale));

    /// <summary>Renders a visual of the given pixel size to a frozen bitmap.</summary>
    internal static BitmapSource Rasterize(Visual visual, int width, int height)
    {
        var target = new RenderTargetBitmap(Math.Max(width, 1), Math.Max(height, 1), 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    // MARK: - The picture

    /// <summary>The layer's part inside <paramref name="crop"/> with every mark drawn over it; marks with a shadow cast it.</summary>
    private static BitmapSource RenderContent(EditorState state, ImageSources sources, Rect crop)
    {
        Int32Rect pixels = ImageEdits.PixelRect(crop);
        BitmapSource current = sources.Current;
        Rect image = new(0, 0, current.PixelWidth, current.PixelHeight);
        var root = new ContainerVisual { Transform = new TranslateTransform(-pixels.X, -pixels.Y) };
        var layer = new DrawingVisual();
        using (DrawingContext dc = layer.RenderOpen()) dc.DrawImage(current, image);
        root.Children.Add(layer);
        foreach (Annotation annotation in state.Annotations)
        {
            var mark = new DrawingVisual();
            using (DrawingContext dc = mark.RenderOpen()) Draw(dc, annotation, sources, image);
            // Only the styled marks take a shadow (the bottom bar offers it for them alone); a highlighter never does.
            if (annotation.Shadow && annotation.UsesStyle && annotation.Tool is not Tool.Highlighter)
                mark.Effect = new DropShadowEffect
                {
                    Color = Colors.Black, Direction = 270, ShadowDepth = 1.5 * annotation.Scale,
                    BlurRadius = 6 * annotation.Scale, Opacity = 0.35,
                };
            root.Children.Add(mark);
        }
        return Rasterize(root, pixels.Width, pixels.Height);
    }

    /// <summary>The torn outline, the faded edges and (finally) the perspective, applied to the content.</summary>
    private static BitmapSource WithEdges(BitmapSource content, EdgeEffects edges, double scale, bool final)
    {
        int width = content.PixelWidth, height = content.PixelHeight;
        Rect rect = new(0, 0, width, height);
        if (edges.Torn is { } torn)
        {
            IReadOnlyList<Point> outline = EdgeEffects.TornOutlinePixels(rect, torn, scale);
            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(outline[0], true, true);
                context.PolyLineTo(outline.Skip(1).ToList(), true, false);
            }
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.PushClip(geometry);
                dc.DrawImage(content, rect);
                dc.Pop();
            }
            content = Rasterize(visual, width, height);
        }
        if (!edges.Fade && (edges.Perspective is null || !final)) return content;
        byte[] pixels = ImageEdits.Pixels(content);
        if (edges.Fade)
        {
            // The ramp is measured in DIPs, so it looks the same at every scale.
            Rect points = new(0, 0, width / scale, height / scale);
            Parallel.For(0, height, y =>
            {
                for (int x = 0; x < width; x++)
                {
                    double alpha = EdgeEffects.FadeAlpha(new Point((x + 0.5) / scale, (y + 0.5) / scale), points);
                    if (alpha >= 1) continue;
                    int i = (y * width + x) * 4;
                    for (int channel = 0; channel < 4; channel++) pixels[i + channel] = (byte)(pixels[i + channel] * alpha + 0.5);
                }
            });
        }
        if (edges.Perspective is { } tilt && final)
        {
            var homography = new Homography(rect, EdgeEffects.PerspectiveQuad(rect, tilt, edges.PerspectiveAmount));
            pixels = homography.Warp(pixels, width, height, 1, new Point(0, 0), width, height);
        }
        return ImageEdits.Image(pixels, width, height);
    }

    /// <summary>The content on its background: padded, centred, with rounded corners and a soft shadow.</summary>
    private static BitmapSource Compose(BitmapSource content, Composition composition, BackgroundSettings background,
        EdgeEffects? edges, double scale)
    {
        Rect canvas = new(composition.CanvasSize);
        Rect place = new(composition.ContentRect.X, composition.ContentRect.Y, content.PixelWidth, content.PixelHeight);
        var root = new ContainerVisual();
        var backdrop = new DrawingVisual();
        using (DrawingContext dc = backdrop.RenderOpen())
        {
            Brush fill = background.Fill switch
            {
                GradientFill gradient => GradientPreset.At(gradient.Index).BrushFor(canvas),
                SolidFill solid => ColorMath.Brush(solid.Color),
                _ => Brushes.White,
            };
            dc.DrawRectangle(fill, null, canvas);
        }
        root.Children.Add(backdrop);
        var picture = new DrawingVisual();
        using (DrawingContext dc = picture.RenderOpen())
        {
            // Torn and tilted edges have their own outline, which a rounding would cut into.
            double radius = edges is { Torn: null, Perspective: null } || edges is null ? background.CornerRadius * scale : 0;
            if (radius > 0) dc.PushClip(new RectangleGeometry(place, radius, radius));
            dc.DrawImage(content, place);
            if (radius > 0) dc.Pop();
        }
        if (background.Shadow)
            picture.Effect = new DropShadowEffect
            {
                Color = Colors.Black, Direction = 270, ShadowDepth = 6 * scale, BlurRadius = 28 * scale, Opacity = 0.3,
            };
        root.Children.Add(picture);
        return Rasterize(root, (int)canvas.Width, (int)canvas.Height);
    }

    // MARK: - Marks

    /// <summary>Draws one mark. With <paramref name="sources"/>, covers sample the layer inside <paramref name="image"/>.</summary>
    internal static void Draw(DrawingContext dc, Annotation annotation, ImageSources? sources, Rect image)
    {
        Brush ink = ColorMath.Brush(annotation.Color);
        switch (annotation.Shape)
        {
            case ArrowShape arrow:
                DrawArrow(dc, annotation, arrow, ink);
                break;
            case LineShape line:
                dc.DrawLine(StrokePen(annotation, ink), line.Start, line.End);
                break;
            case BoxShape box:
                DrawBox(dc, annotation, box, ink, sources, image);
                break;
            case TextShape text:
                DrawText(dc, annotation, text);
                break;
            case CounterShape counter:
                double radius = annotation.CounterRadius;
                dc.DrawEllipse(ink, null, counter.Center, radius, radius);
                FormattedText number = TextMetrics.Format(counter.Number.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    annotation.FontSize, ColorMath.Brush(ColorMath.Contrasting(annotation.Color)));
                dc.DrawText(number, new Point(counter.Center.X - number.WidthIncludingTrailingWhitespace / 2, counter.Center.Y - number.Height / 2));
                break;
            case CalloutShape callout:
                DrawCallout(dc, annotation, callout, ink);
                break;
            case MagnifyShape magnify:
                DrawLoupe(dc, annotation, magnify, ink, sources);
                break;
            case StampShape stamp:
                DrawStamp(dc, stamp.Rect, stamp.Symbol, stamp.Text, annotation.Color);
                break;
            case StrokeShape stroke:
                DrawStroke(dc, annotation, stroke);
                break;
            case PictureShape:
                DrawPicture(dc, annotation, sources);
                break;
        }
    }

    private static Pen StrokePen(Annotation annotation, Brush ink, double? thickness = null)
    {
        var pen = new Pen(ink, thickness ?? annotation.Thickness)
        {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round,
        };
        if (annotation.Dashed)
        {
            // Dash lengths are in pen widths; flat caps keep the gaps open.
            pen.DashStyle = new DashStyle([ArrowPath.DashLength, ArrowPath.GapLength], 0);
            pen.DashCap = PenLineCap.Flat;
            pen.StartLineCap = pen.EndLineCap = PenLineCap.Flat;
        }
        pen.Freeze();
        return pen;
    }

    private static void DrawArrow(DrawingContext dc, Annotation annotation, ArrowShape arrow, Brush ink)
    {
        // A curved arrow without a handle bends by its default.
        Point? control = arrow.Control
            ?? (annotation.ArrowStyle == ArrowStyle.Curved ? ArrowPath.DefaultControl(arrow.Start, arrow.End) : null);
        if (ArrowPath.Make(arrow.Start, arrow.End, control, annotation.ArrowStyle, annotation.Thickness * 1.2, annotation.Scale)
            is not { } path) return;
        if (annotation.Dashed)
        {
            dc.DrawGeometry(null, StrokePen(annotation, ink, path.ShaftWidth), path.Shaft);
            dc.DrawGeometry(ink, null, path.Heads);
        }
        else
        {
            var join = new Pen(ink, annotation.Scale) { LineJoin = PenLineJoin.Round };
            join.Freeze();
            dc.DrawGeometry(ink, join, path.Outline);
        }
    }

    private static void DrawBox(DrawingContext dc, Annotation annotation, BoxShape box, Brush ink, ImageSources? sources, Rect image)
    {
        Rect rect = box.Rect;
        if (rect.IsEmpty) return;
        Brush? fill = annotation.FillColor is { } fillColor ? ColorMath.Brush(ColorMath.WithAlpha(fillColor, annotation.FillOpacity)) : null;
        switch (box.Kind)
        {
            case BoxKind.Rectangle:
                double corner = 2 * annotation.Scale;
                dc.DrawRoundedRectangle(fill, StrokePen(annotation, ink), rect, corner, corner);
                break;
            case BoxKind.FilledRectangle:
                dc.DrawRectangle(ink, null, rect);
                break;
            case BoxKind.Ellipse:
                dc.DrawEllipse(fill, StrokePen(annotation, ink), Geo.Center(rect), rect.Width / 2, rect.Height / 2);
                break;
            case BoxKind.Pixelate or BoxKind.Blur:
                if (sources is null)
                {
                    dc.DrawRectangle(ColorMath.Brush(Color.FromArgb(96, 128, 128, 128)), null, rect);
                    break;
                }
                BitmapSource cover = sources.Cover(CoverGrain(annotation.Size, annotation.Scale), box.Kind == BoxKind.Blur);
                dc.PushClip(new RectangleGeometry(Rect.Intersect(rect, image) is { IsEmpty: false } inside ? inside : Rect.Empty));
                dc.DrawImage(cover, new Rect(0, 0, cover.PixelWidth, cover.PixelHeight));
                dc.Pop();
                break;
            case BoxKind.Spotlight:
            {
                // Everything but the lit rect is dimmed; a preview dims a margin round it.
                Rect dimmed = image.IsEmpty ? Geo.Inset(rect, -rect.Width * 0.2, -rect.Height * 0.2) : image;
                double round = 6 * annotation.Scale;
                var shade = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(dimmed),
                    new RectangleGeometry(rect, round, round));
                dc.DrawGeometry(ColorMath.Brush(Color.FromArgb(140, 0, 0, 0)), null, shade);
                break;
            }
            case BoxKind.TextBar:
            {
                // The paper covers the line, and a bar of the line's ink stands in for its words.
                dc.DrawRectangle(ColorMath.Brush(box.Cover ?? Colors.White), null, rect);
                Rect bar = SimplifyBars.Bar(rect, annotation.Scale);
                dc.DrawRoundedRectangle(ColorMath.Brush(ColorMath.WithAlpha(annotation.Color, SimplifyBars.Opacity)), null,
                    bar, bar.Height / 2, bar.Height / 2);
                break;
            }
        }
    }

    private static void DrawText(DrawingContext dc, Annotation annotation, TextShape text)
    {
        if (text.Text.Length == 0) return;
        Color contrast = ColorMath.Contrasting(annotation.Color);
        if (annotation.TextStyle == TextStyle.Filled)
        {
            double padding = annotation.TextPadding;
            dc.DrawRoundedRectangle(ColorMath.Brush(annotation.Color), null, annotation.Bounds, padding, padding);
            dc.DrawText(annotation.TextLayout(text.Text, ColorMath.Brush(contrast)), text.Origin);
            return;
        }
        // Plain text keeps a thin outline of the contrasting colour, so it reads on any picture.
        Geometry glyphs = annotation.TextLayout(text.Text, Brushes.Black).BuildGeometry(text.Origin);
        var outline = new Pen(ColorMath.Brush(contrast), annotation.FontSize * 0.12) { LineJoin = PenLineJoin.Round };
        outline.Freeze();
        dc.DrawGeometry(null, outline, glyphs);
        dc.DrawGeometry(ColorMath.Brush(annotation.Color), null, glyphs);
    }

    private static void DrawCallout(DrawingContext dc, Annotation annotation, CalloutShape callout, Brush ink)
    {
        Rect bubble = annotation.CalloutBubble;
        if (bubble.IsEmpty || bubble.Width <= 0 || bubble.Height <= 0) return;
        double radius = Math.Min(annotation.FontSize * 0.5, Math.Min(bubble.Width, bubble.Height) / 2);
        Geometry shape = new RectangleGeometry(bubble, radius, radius);
        if (!bubble.Contains(callout.Tail))
        {
            // The tail's base sits on the bubble's centre line toward the tip, a third of a line wide.
            Point center = Geo.Center(bubble);
            Vector toward = callout.Tail - center;
            toward.Normalize();
            var across = new Vector(-toward.Y, toward.X) * Math.Min(annotation.FontSize * 0.6, Math.Min(bubble.Width, bubble.Height) / 3);
            var tail = new StreamGeometry();
            using (StreamGeometryContext context = tail.Open())
            {
                context.BeginFigure(center + across, true, true);
                context.LineTo(callout.Tail, true, true);
                context.LineTo(center - across, true, true);
            }
            shape = new CombinedGeometry(GeometryCombineMode.Union, shape, tail);
        }
        bool filled = annotation.TextStyle == TextStyle.Filled;
        var edge = new Pen(ink, Math.Max(annotation.Thickness / 2, annotation.Scale)) { LineJoin = PenLineJoin.Round };
        edge.Freeze();
        dc.DrawGeometry(filled ? ink : Brushes.White, edge, shape);
        double padding = annotation.TextPadding;
        FormattedText text = annotation.TextLayout(callout.Text,
            filled ? ColorMath.Brush(ColorMath.Contrasting(annotation.Color)) : ink, Math.Max(bubble.Width - padding * 2, 1));
        if (callout.Text.Length > 0) dc.DrawText(text, new Point(bubble.X + padding, bubble.Y + padding));
    }

    private static void DrawLoupe(DrawingContext dc, Annotation annotation, MagnifyShape magnify, Brush ink, ImageSources? sources)
    {
        Rect loupe = annotation.Loupe(magnify);
        if (loupe.IsEmpty || loupe.Width <= 0 || loupe.Height <= 0) return;
        Geometry outline = annotation.LoupeShape switch
        {
            LoupeShape.Circle => new EllipseGeometry(loupe),
            LoupeShape.RoundedSquare => new RectangleGeometry(loupe, loupe.Width * 0.18, loupe.Height * 0.18),
            _ => new RectangleGeometry(loupe),
        };
        dc.PushClip(outline);
        if (sources is null) dc.DrawRectangle(ColorMath.Brush(Color.FromRgb(0xE5, 0xE5, 0xEA)), null, loupe);
        else
        {
            // The layer is drawn enlarged about the source, so the source fills the loupe.
            BitmapSource layer = sources.Layer;
            double magnification = annotation.Magnification;
            dc.DrawImage(layer, new Rect(loupe.X - magnify.Source.X * magnification, loupe.Y - magnify.Source.Y * magnification,
                layer.PixelWidth * magnification, layer.PixelHeight * magnification));
        }
        dc.Pop();
        dc.DrawGeometry(null, StrokePen(annotation with { Dashed = false }, ink), outline);
    }

    private static void DrawStroke(DrawingContext dc, Annotation annotation, StrokeShape stroke)
    {
        if (stroke.Points.Length == 0) return;
        if (stroke.IsHighlighter)
        {
            // A highlighter is a broad, see-through band with square ends.
            var band = new Pen(ColorMath.Brush(ColorMath.WithAlpha(annotation.Color, 0.45)), annotation.Thickness * 3)
            {
                StartLineCap = PenLineCap.Square, EndLineCap = PenLineCap.Square, LineJoin = PenLineJoin.Round,
            };
            band.Freeze();
            dc.DrawGeometry(null, band, SmoothPath(stroke.Points));
            return;
        }
        if (stroke.Points.Length == 1)
        {
            dc.DrawEllipse(ColorMath.Brush(annotation.Color), null, stroke.Points[0], annotation.Thickness / 2, annotation.Thickness / 2);
            return;
        }
        dc.DrawGeometry(null, StrokePen(annotation with { Dashed = false }, ColorMath.Brush(annotation.Color)), SmoothPath(stroke.Points));
    }

    private static readonly ConditionalWeakTable<BitmapSource, Dictionary<ImageOrientation, BitmapSource>> s_oriented = new();

    /// <summary>A placed picture, turned as its shape says, with its frame when it has one.</summary>
    internal static void DrawPicture(DrawingContext dc, Annotation annotation, ImageSources? sources)
    {
        if (annotation.Shape is not PictureShape picture || picture.Rect.IsEmpty) return;
        if (sources?.Pictures.Image(picture.Key) is { } image)
            dc.DrawImage(Oriented(image, picture.Orientation), picture.Rect);
        else
            dc.DrawRectangle(ColorMath.Brush(Color.FromRgb(0xE5, 0xE5, 0xEA)), null, picture.Rect);
        if (picture.Border)
        {
            var frame = new Pen(ColorMath.Brush(ColorMath.FromHex(0x8E8E93)), Math.Max(annotation.Thickness / 2, annotation.Scale));
            frame.Freeze();
            dc.DrawRectangle(null, frame, picture.Rect);
        }
    }

    private static BitmapSource Oriented(BitmapSource image, ImageOrientation orientation)
    {
        if (orientation.IsIdentity) return image;
        Dictionary<ImageOrientation, BitmapSource> turns = s_oriented.GetOrCreateValue(image);
        lock (turns)
        {
            if (!turns.TryGetValue(orientation, out BitmapSource? turned))
            {
                var (width, height) = orientation.Size(image.PixelWidth, image.PixelHeight);
                turned = ImageEdits.Image(orientation.Apply(ImageEdits.Pixels(image), image.PixelWidth, image.PixelHeight), width, height);
                turns[orientation] = turned;
            }
            return turned;
        }
    }
}
