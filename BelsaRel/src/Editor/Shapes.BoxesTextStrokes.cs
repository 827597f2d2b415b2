/*
 * Immutable annotation shapes as records deriving from AnnotationShape, compared by value; only
 * the stroke needs custom equality because it holds a point array.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace BelsaRel.Editor;

internal sealed record BoxShape(BoxKind Kind, Rect Rect, Color? Cover = null) : AnnotationShape;

internal sealed record TextShape(Point Origin, string Text) : AnnotationShape;

internal sealed record CounterShape(Point Center, int Number) : AnnotationShape;

internal sealed record CalloutShape(Rect Rect, Point Tail, string Text) : AnnotationShape;

internal sealed record MagnifyShape(Rect Source, Point Center) : AnnotationShape;

internal sealed record StampShape(Rect Rect, string Symbol, string Text) : AnnotationShape;

/// <summary>Freehand stroke or highlighter band.</summary>
internal sealed record StrokeShape(bool IsHighlighter, ImmutableArray<Point> Points) : AnnotationShape
{
    public bool Equals(StrokeShape? other)
    {
        // Compares points element by element, because ImmutableArray equality alone compares the
        // wrapped array reference.
        return other is not null
            && IsHighlighter == other.IsHighlighter
            && Points.SequenceEqual(other.Points);
    }

    /// <summary>
    /// Hashes only the point count, so equal strokes always hash alike; any two three-point pen
    /// strokes collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(IsHighlighter, Points.Length);
}
