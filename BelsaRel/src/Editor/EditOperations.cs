using System.Windows;
using System.Windows.Media;
using BelsaRel.Core;

namespace BelsaRel.Editor;

/// <summary>
/// Quarter-turning and flipping.
/// </summary>
internal sealed record OrientEdit(ImageOrientation Orientation) : ImageEdit
{
    public override bool MakesTransparent => false;

    public PixelBuffer Apply(PixelBuffer buffer)
    {
        var (width, height) = Orientation.Size(buffer.Width, buffer.Height);
        return new PixelBuffer(
            Orientation.Apply(buffer.Pixels, buffer.Width, buffer.Height),
            width, height);
    }
}

/// <summary>
/// Adds background round the picture. It changes the size, the
/// arithmetic is <see cref="CanvasPixels"/>'s.
/// </summary>
internal sealed record CanvasEdit(
    Rect Source,
    double Top, double Bottom, double Left, double Right,
    Color? Fill) : ImageEdit
{
    /// <summary>
    /// Only a border without an opaque fill adds transparency.
    /// </summary>
    public override bool MakesTransparent =>
        Fill is not { A: 255 } && (Top > 0 || Bottom > 0 || Left > 0 || Right > 0);

    /// <summary>The size once the source is clipped to the picture and the border is added.</summary>
    public (int Width, int Height) SizeAfter(int width, int height)
    {
        // Example: a 100×80 picture with Source (50, 50, 100, 100) keeps 50×30. Borders of 10 top,
        // 10 bottom, 5 left and 5 right make 60×50.
        var kept = Rect.Intersect(new Rect(0, 0, width, height), Source);
        // With no overlap, Rect.Intersect gives Rect.Empty, whose size is negative infinity. A
        // zero rect leaves only the border.
        if (kept.IsEmpty)
        {
            kept = new Rect(0, 0, 0, 0);
        }

        return ((int)Geo.Round(kept.Width + Left + Right),
                (int)Geo.Round(kept.Height + Top + Bottom));
    }

    public PixelBuffer Apply(PixelBuffer buffer)
    {
        var clipped = ImageEdits.PixelRect(Source);
        var (pixels, width, height) = CanvasPixels.Pad(
            buffer.Pixels, buffer.Width, buffer.Height,
            clipped.X, clipped.Y, clipped.Width, clipped.Height,
            (int)Geo.Round(Top), (int)Geo.Round(Bottom),
            (int)Geo.Round(Left), (int)Geo.Round(Right),
            Fill is { } fill
                ? CanvasPixels.Premultiplied(fill.A, fill.R, fill.G, fill.B)
                : 0);
        return new PixelBuffer(pixels, width, height);
    }
}

internal sealed record PictureShape(Rect Rect, string Key, ImageOrientation Orientation,
    bool Border = false)
    : AnnotationShape;
