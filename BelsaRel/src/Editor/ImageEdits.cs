namespace BelsaRel.Editor;

using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using Color = System.Windows.Media.Color;

/// <summary>
/// Immutable description of a change to a range of image
/// pixels.
/// </summary>
abstract record ImageEdit
{
    /// <summary>
    /// True when applying the edit can leave pixels with alpha below 255.
    /// </summary>
    public abstract bool MakesTransparent { get; }
}

/// <summary>
/// Represents an eraser erase action.
/// </summary>
/// <param name="Points">
/// Points the eraser passed through.
/// </param>
/// <param name="Width">
/// Width of the eraser stroke.
/// </param>
sealed record EraseEdit(ImmutableArray<Point> Points, double Width)
    : ImageEdit
{
    /// <summary>
    /// Every erase counts, even one with no points.
    /// </summary>
    public override bool MakesTransparent => true;

    // `ImmutableArray` compares by reference, so the
    // points are compared element by element.
    public bool Equals(EraseEdit? other)
        => other is not null
            && Width == other.Width
            && Points.SequenceEqual(other.Points);

    /// <summary>
    /// Only Width and the point count are hashed, so records that Equals treats as equal always
    /// share a hash.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Width, Points.Length);
}

/// <summary>
/// Represents moving a region of the image.
/// </summary>
/// <param name="Source">
/// Region to move.
/// </param>
/// <param name="Offset">
/// What direction to move the <paramref name="Source"/>.
/// </param>
/// <param name="Fill">
/// Color for the area the <paramref name="Source"/> leaves
/// behind.
/// </param>
sealed record MoveEdit(Rect Source, Vector Offset, Color Fill)
    : ImageEdit
{
    /// <summary>
    /// Any alpha below opaque counts, so a fill with A = 128 leaves half-transparent pixels where
    /// the region was.
    /// </summary>
    public override bool MakesTransparent => Fill.A < 255;
}

/// <param name="Rect">
/// Clear area in points.
/// </param>
/// <param name="Fill">
/// Color the <paramref name="Rect"/> is filled with.
/// </param>
sealed record ClearEdit(Rect Rect, Color Fill)
    : ImageEdit
{
    public override bool MakesTransparent => Fill.A < 255;
}

sealed record SmartFillEdit(Rect Rect, FilledPixels Pixels)
    : ImageEdit
{
    public override bool MakesTransparent => Pixels.HasTransparency;
}
