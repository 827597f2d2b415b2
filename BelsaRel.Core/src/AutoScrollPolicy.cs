namespace BelsaRel.Core;

/// <summary>
/// The policy of an auto-scroll capture, decided without any I/O: each tick says whether
/// to pause, finish, or scroll by a given amount.
/// </summary>
/// <remarks>
/// Three rules, in priority order — pausing beats finishing.
///
/// <list type="number">
/// <item>
/// The pointer is the control. Once a few ticks have passed, movement of it beyond
/// <see cref="TakeoverDistance" /> from the anchor — where it was when capture started —
/// pauses the capture.
/// </item>
/// <item>
/// No progress for longer than <see cref="StallTimeout" /> finishes the capture.
/// </item>
/// <item>
/// A scroll that lands nothing new is reported through <see cref="LostTrack" />, which
/// halves the step, at most once per half second.
/// </item>
/// </list>
/// </remarks>
public sealed class AutoScrollPolicy
{
    /// <summary>The rate of ticking.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds( 80 );

    /// <summary>How long a stretch without progress may last before the capture is finished.</summary>
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds( 1.6 );

    /// <summary>
    /// How far the pointer may stray from where capture started before the user is
    /// considered to have taken over.
    /// </summary>
    public const double TakeoverDistance = 40;

    /// <summary>The smallest scroll worth making, whatever the frame is.</summary>
    public const double MinimumStep = 8;

    private DateTime _lastProgress;
    /// <summary>
    /// Starting at the minimum value lets the first loss of track correct at once.
    /// </summary>
    private DateTime _lastCorrection = DateTime.MinValue;
    private int _ticks;

    public AutoScrollPolicy( double regionHeight, ( double, double ) anchor, DateTime now )
    {
        // Ten percent of the region, rounded, held between 12 and 48: a 300-high region steps 30,
        // a 80-high one 12, a 1000-high one 48.
        Step = Math.Min( Math.Max( Math.Round( regionHeight * 0.1 ), 12 ), 48 );
        Anchor = anchor;
        _lastProgress = now;
    }

    /// <summary>The current size of the progressive scroll.</summary>
    public double Step { get; private set; }

    /// <summary>Where the pointer was when capture started.</summary>
    public ( double X, double Y ) Anchor { get; }

    /// <summary>Decides what the next tick does: pause, finish, or scroll by a given amount.</summary>
    public Decision Tick( DateTime now, ( double X, double Y ) pointer )
    {
        // Straight-line distance from the anchor; a pointer 30 right and 40 down has travelled 50,
        // past the takeover distance.
        var travelled = Math.Sqrt( Math.Pow( pointer.X - Anchor.X, 2 ) + Math.Pow( pointer.Y - Anchor.Y, 2 ) );

        // The user has taken over the surface.
        if ( _ticks >= 3 && travelled > TakeoverDistance )
            return Decision.Pause;

        // Nothing new has landed for too long: the end has been reached.
        if ( _ticks >= 4 && now - _lastProgress > StallTimeout )
            return Decision.Finish;

        // Only a scrolling tick counts, so the early-tick grace for pause and finish lasts three
        // and four scrolls rather than a fixed time.
        _ticks++;
        return Decision.ScrollBy( Step );
    }

    /// <summary>The last scroll landed new material.</summary>
    public void Progressed( DateTime now ) => _lastProgress = now;

    /// <summary>
    /// The last scroll landed nothing new. Returns twice the current step and halves the
    /// step for next time, or <c>null</c> when a correction was made too recently.
    /// </summary>
    public double? LostTrack( DateTime now )
    {
        // Within half a second of the last correction nothing changes, so repeated misses cannot
        // shrink the step on every tick.
        if ( now - _lastCorrection <= TimeSpan.FromMilliseconds( 500 ) )
            return null;

        _lastCorrection = now;
        // A correction counts as progress, giving the smaller step a full stall timeout before the
        // capture is finished.
        _lastProgress = now;

        // Twice the step before halving: with a step of 30 the caller is told 60, and the next
        // ticks scroll by 15.
        var back = Step * 2;
        // Halving stops at the minimum step; 12 becomes 8, and 8 stays 8 however often track is
        // lost.
        Step = Math.Max( MinimumStep, Math.Round( Step / 2 ) );
        return back;
    }

    /// <summary>What a tick decided, with the amount to scroll by when it scrolls.</summary>
    public readonly record struct Decision( Kind Kind, double Amount = 0 )
    {
        public static readonly Decision Pause = new( Kind.Pause, 0 );
        public static readonly Decision Finish = new( Kind.Finish, 0 );

        public static Decision ScrollBy( double amount ) => new( Kind.Scroll, amount );
    }

    /// <summary>The kinds of decision a tick can make.</summary>
    public enum Kind
    {
        Scroll = 0,
        Pause = 1,
        Finish = 2,
    }
}
