using System.Windows;

namespace BelsaRel.Editor;

/// <summary>The layout of an output canvas: the source area of the image (the crop from
/// <see cref="EditorState.Crop"/>, or the whole image), where it sits on the canvas, and the background
/// and edge effects that apply. Without a background the canvas equals the source size.</summary>
internal sealed record Composition(Size CanvasSize, Rect ContentRect, Rect CropRect, BackgroundSettings? Background,
                                   EdgeEffects? Edges = null) {
    /// <summary>The solver. The source rect is the crop intersected with the image bounds; with a
    /// background the canvas adds padding around it, is widened or heightened to the chosen aspect, and
    /// is rounded to whole pixels with the content centered.</summary>
    public static Composition Make(Size imageSize, EditorState state, double scale, bool showsWholeImage = false) {
        // Edge effects are dropped when the whole image is shown or none are set.
        var edges = showsWholeImage || state.Edges.IsEmpty ? null : state.Edges;
        var imageBounds = new Rect(imageSize);
        // An empty or zero-sized crop falls back to the whole image instead of producing an empty canvas.
        var source = imageBounds;
        if (!showsWholeImage && state.Crop is { } requestedSource) {
            // Rect.Intersect gives Rect.Empty when the crop misses the image, and a zero width or
            // height when it only touches an edge.
            var clampedSource = Rect.Intersect(requestedSource, imageBounds);
            if (!clampedSource.IsEmpty && clampedSource.Width > 0 && clampedSource.Height > 0)
                source = clampedSource;
        }
        // Without a background the canvas equals the source, with the content at the origin.
        if (showsWholeImage || !state.Background.IsEnabled)
            return new(source.Size, new Rect(source.Size), source, null, edges);

        var background = state.Background;
        // Padding is scaled into output pixels.
        var padding = background.Padding * scale;
        var width = source.Width + padding * 2;
        var height = source.Height + padding * 2;
        if (BackgroundAspects.Ratio(background.Aspect) is { } ratio) {
            // Only the short side is grown, so padding is never lost. A 900x500 padded canvas at
            // ratio 1 becomes 900x900.
            if (width / height < ratio) width = height * ratio;
            else height = width / ratio;
        }
        width = Geo.Round(width);
        height = Geo.Round(height);
        // Content is centered at a whole-pixel offset, so 900x900 around 800x400 gives (50, 250).
        var rect = new Rect(Geo.Round((width - source.Width) / 2), Geo.Round((height - source.Height) / 2),
                            source.Width, source.Height);
        return new(new(width, height), rect, source, background, edges);
    }

    /// <summary>Maps a point in full-resolution image coordinates onto the canvas: offset past the
    /// content rect, then shifted back by the crop's origin.</summary>
    public Point CanvasPoint(Point image) => new(ContentRect.X + image.X - CropRect.X,
                                                 ContentRect.Y + image.Y - CropRect.Y);

    /// <summary>
    /// Inverse of CanvasPoint.
    /// </summary>
    public Point ImagePoint(Point canvas) => new(canvas.X - ContentRect.X + CropRect.X, canvas.Y - ContentRect.Y + CropRect.Y);
}
