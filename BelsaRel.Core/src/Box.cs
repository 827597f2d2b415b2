namespace BelsaRel.Core;

/// <summary>
/// An axis-aligned box. The capture geometry needs nothing else: where a stitch lands,
/// where a camera frame sits, where an overlay can be dragged.
/// </summary>
public readonly record struct Box( double X, double Y, double Width, double Height )
{
    /// <summary>
    /// Right and bottom are exclusive of nothing special; they are simply origin plus size, so a
    /// zero-size box has them equal to its origin.
    /// </summary>
    public double Right => X + Width;
    public double Bottom => Y + Height;

    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;

    /// <summary>The same size, shifted by a delta.</summary>
    public Box Offset( double dx, double dy ) => this with { X = X + dx, Y = Y + dy };

    /// <summary>Whether <paramref name="other" /> lies within this box, edges included.</summary>
    public bool Contains( Box other ) =>
           other.X >= X
        && other.Y >= Y
        && other.Right <= Right
        && other.Bottom <= Bottom;
}
