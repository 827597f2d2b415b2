namespace BelsaRel.Core;

/// <summary>
/// Where the self-view bubble sits: pinned to a corner of the capture, and dragged free
/// when it says so.
/// </summary>
public static class CameraBubbleGeometry
{
    public const double DefaultInset = 40;

    /// <summary>The cushion around the window's visible part in Window mode, which is all there is to capture.</summary>
    public const double WindowInset = 20;

    /// <summary>
    /// Any size other than small or large, including an undefined value, gets the medium width.
    /// </summary>
    public static double Width( CameraSize size ) => size switch
    {
        CameraSize.Small => 160,
        CameraSize.Large => 300,
        _ => 220,
    };

    public static ( double Width, double Height ) Size( CameraSize size, CameraShape shape )
    {
        var width = Width( size );

        // A circle is as wide as it is tall; the rounded frame is a touch wider than tall.
        return ( width, shape == CameraShape.Circle ? width : Math.Round( width * 3.0 / 4.0 ) );
    }

    /// <summary>
    /// A circle's radius is half its shorter side; the frame's is 12 percent of it, so a 220 by 165
    /// frame rounds 19.8 to 20.
    /// </summary>
    public static double CornerRadius( CameraShape shape, double width, double height ) =>
        shape == CameraShape.Circle ? Math.Min( width, height ) / 2 : Math.Round( Math.Min( width, height ) * 0.12 );

    /// <summary><see cref="frame" /> shifted as little as needed to lie within <see cref="bounds" />.</summary>
    public static Box Clamped( Box frame, Box bounds ) =>
        frame with
        {
            X = Math.Max( bounds.X, Math.Min( frame.X, bounds.Right - frame.Width ) ),
            Y = Math.Max( bounds.Y, Math.Min( frame.Y, bounds.Bottom - frame.Height ) ),
        };

    /// <summary>
    /// Where the bubble is put: centered on its saved place on the screen when it has one,
    /// else in the working area's bottom-right corner, kept within the screen either way.
    /// </summary>
    /// <param name="normalizedCenter">The bubble's center on its display, as 0..1 fractions, if it has a saved place there.</param>
    /// <param name="screen">The display it sits on, in screen points.</param>
    /// <param name="workArea">The same display's working area — where its bottom-right corner lies when it has no place of its own.</param>
    public static Box Frame( ( double Width, double Height ) size, ( double X, double Y )? normalizedCenter, Box screen, Box workArea )
    {
        // The saved place is a center, so half the size is taken off to get the top-left; 0.5 of a
        // 1920-wide screen with a 220 bubble gives X 850.
        if ( normalizedCenter is { } placeOnScreen )
            return Clamped( new Box(
                X: screen.X + placeOnScreen.X * screen.Width - size.Width / 2,
                Y: screen.Y + placeOnScreen.Y * screen.Height - size.Height / 2,
                size.Width,
                size.Height ), screen );

        // The default corner uses the work area, keeping the bubble off any taskbar, but is
        // clamped against the whole screen.
        return Clamped( new Box(
            X: workArea.Right - DefaultInset - size.Width,
            Y: workArea.Bottom - DefaultInset - size.Height,
            size.Width,
            size.Height ), screen );
    }

    /// <summary>
    /// Window mode has no region to carry it, so its corner is the window's own:
    /// <see cref="WindowInset" /> in from the visible part's bottom-right, wherever it has moved to.
    /// </summary>
    public static Box Frame( ( double Width, double Height ) size, Box window ) =>
        Clamped( new Box(
            X: window.Right - WindowInset - size.Width,
            Y: window.Bottom - WindowInset - size.Height,
            size.Width,
            size.Height ), window );

    /// <summary>
    /// Where the bubble is once its surface has moved from <see cref="old" /> to <see cref="now" />: on each axis it keeps
    /// its distance from the edge on the side of the surface's center it leans to, and stays within the surface.
    /// </summary>
    public static Box Following( Box bubble, Box old, Box now )
    {
        // Past the center the bubble keeps to the far edge; otherwise to the near one.
        double X() => bubble.CenterX > old.CenterX
            ? now.Right - ( old.Right - bubble.X )
            : now.X + ( bubble.X - old.X );

        // A bubble exactly on the center line counts as the near side and keeps its distance from
        // the top or left.
        double Y() => bubble.CenterY > old.CenterY
            ? now.Bottom - ( old.Bottom - bubble.Y )
            : now.Y + ( bubble.Y - old.Y );

        // Clamping last keeps the bubble inside a surface that shrank below where the kept
        // distance would put it.
        return Clamped( bubble with { X = X(), Y = Y() }, now );
    }

    /// <summary>The bubble's center as 0..1 fractions of the screen it sits on — independent of its size and of where the screen is.</summary>
    public static ( double X, double Y ) NormalizedCenter( Box frame, Box screen ) => (
        ( frame.CenterX - screen.X ) / Math.Max( screen.Width, 1 ),
        ( frame.CenterY - screen.Y ) / Math.Max( screen.Height, 1 )
    );
}
