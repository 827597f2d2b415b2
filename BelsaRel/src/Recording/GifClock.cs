using System;

namespace BelsaRel.Recording;

/// <summary>
/// Turns the time each frame is shown until into GIF delays, tracking how much
/// delay has been written so far rather than each frame's own extent, so rounding
/// to GIF's 10 ms units does not add up over the recording.
/// </summary>
/// <remarks>
/// It accumulates with no way to reset, so one is made per recording.
/// </remarks>
internal sealed class GifClock
{
    /// <summary>
    /// In GIF's 10 ms units, so no frame is shown for less than 20 ms.
    /// </summary>
    private const long MinDelay = 2;
    private long _written;

    /// <returns>The delay, in GIF's 10 ms units, for the frame shown until
    /// <paramref name="frameEnd"/>.</returns>
    public ushort DelayUntil(TimeSpan frameEnd)
    {
        // Math.Round rounds halves to even: 25 ms gives 2, 35 ms gives 4.
        var total = (long)Math.Round(frameEnd.TotalMilliseconds / 10);
        // Taken from what has been written, not from the last frameEnd: ends at 33 and 66 ms give
        // 3 then 4. When the minimum lifts a delay, later frames absorb the surplus, though none
        // drops below 2.
        long delay = Math.Clamp(total - _written, MinDelay, ushort.MaxValue);
        _written += delay;
        return (ushort)delay;
    }
}
