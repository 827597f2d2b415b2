namespace BelsaRel.Core;

/// <summary>
/// What a capture does once it has grown into its editor frame, and where from. No
/// entrance means none at all; the rest are what a paste does: lifting off the page,
/// flying in as a framed card, turning in 3D, a polaroid dealt into the frame, or a
/// hologram swept in by a beam.
/// </summary>
public static class EntranceFrames
{
    /// <summary>The id stored in settings.</summary>
    public static string Id(Entrance entrance)
    {
        // Invariant lowercasing keeps stored ids independent of the user's culture; renaming an
        // enum member changes its stored id.
        return entrance.ToString().ToLowerInvariant();
    }

    /// <summary>The entrance a stored id names. Unknown ids fall back to the default.</summary>
    public static Entrance FromId(string id)
    {
        // Ids compare ordinally and case-sensitively, so only the lowercase form Id writes
        // matches; a null or unknown id yields default(Entrance), the enum's zero value.
        return System.Linq.Enumerable.FirstOrDefault(System.Enum.GetValues<Entrance>(), e => Id(e) == id);
    }

    /// <summary>
    /// How long the entrance takes: the matching capture animation's own, and nothing
    /// without an entrance.
    /// </summary>
    public static double Seconds(Entrance entrance)
    {
        return entrance switch
        {
            Entrance.Lift => CaptureAnimations.Seconds(CaptureAnimation.Lift),
            Entrance.Card => CaptureAnimations.Seconds(CaptureAnimation.Card),
            Entrance.Flip => CaptureAnimations.Seconds(CaptureAnimation.Flip),
            Entrance.Polaroid => CaptureAnimations.Seconds(CaptureAnimation.Polaroid),
            Entrance.Hologram => CaptureAnimations.Seconds(CaptureAnimation.Hologram),
            _ => 0,
        };
    }

    /// <summary>
    /// The entrance's time for a capture <paramref name="length"/> seconds long:
    /// capped to half of it, so a trip shorter than the entrance's own time still
    /// leaves room before the expansion takes over.
    /// </summary>
    public static double Seconds(Entrance entrance, double length)
    {
        // A negative length counts as zero, giving no entrance time. For example, an entrance of
        // 0.8 s on a 1 s trip gets 0.5 s.
        return System.Math.Min(Seconds(entrance), System.Math.Max(length, 0) * 0.5);
    }

    /// <summary>
    /// Everything the window draws while the entrance plays out, at fraction
    /// <paramref name="t"/> of its time – drawn in order, bottom first. Without an
    /// entrance, or at a fraction of 1, it is the capture alone.
    /// <para>
    /// Each entrance ends where the growth leaves the capture, so handing over to the
    /// editor is seamless.
    /// </para></summary>
    public static System.Collections.Generic.IReadOnlyList<Sprite> At(Entrance entrance, AnimBox final, double width, double height, double t)
    {
        AnimBox Start(double scale, double drop)
        {
            // Scale multiplies the final size and drop is a fraction of the window height. With
            // drop 0.06 and a 500-pixel window, the start sits 30 pixels lower on the same
            // vertical axis.
            return AnimBox.At(final.CenterX, final.CenterY + drop * height, final.Width * scale, final.Height * scale);
        }

        var unit = CaptureAnimations.Unit(width, height);
        var captureOnly = new Sprite(SpriteKind.Picture, final);
        // At t of 1 or more this is exactly the final box, so the last frame matches what the
        // editor draws.
        if (entrance == Entrance.None || t >= 1)
        {
            return [captureOnly];
        }

        // Negative fractions draw the first frame; fractions of 1 or more never get this far.
        t = System.Math.Max(t, 0);
        var center = (final.CenterX, final.CenterY);
        switch (entrance)
        {
            case Entrance.Lift:
                // The capture appears just below its place, slightly swelling, with a
                // soft shadow lifting it off the page; then it rises into the frame
                // as the shadow rests.
                var start = Start(1, 0.06);
                var startCenter = (start.CenterX, start.CenterY);
                if (t < 0.22)
                {
                    var eased = AnimationEasing.Out(t / 0.22);
                    return
                    [
                        new Sprite(SpriteKind.Picture, AnimBox.At(startCenter, start.Width * (1 + 0.04 * eased), start.Height * (1 + 0.04 * eased)))
                        {
                            Opacity = eased,
                            Shadow = eased,
                        },
                    ];
                }

                // The remaining 78% of the time is rescaled to 0–1 for the rise.
                var raiseT = (t - 0.22) / 0.78;
                var raiseEased = AnimationEasing.Out(raiseT);
                var pos = LerpPoint(startCenter, center, AnimationEasing.BackOut(raiseT, 0.6));
                // Starting from 1.04 continues the swell the first phase ended on, so nothing
                // jumps at t = 0.22.
                var raiseWidth = AnimationEasing.Lerp(start.Width * 1.04, final.Width, raiseEased);
                var raiseHeight = AnimationEasing.Lerp(start.Height * 1.04, final.Height, raiseEased);
                return [new Sprite(SpriteKind.Picture, AnimBox.At(pos, raiseWidth, raiseHeight)) { Shadow = 1 - raiseEased }];
            case Entrance.Card:
                // A white-framed card fades in below, then flies into place,
                // shedding its frame over the second half of the flight.
                var card = Start(0.8, 0.05);
                var frameWidth = 8 * unit;
                if (t < 0.3)
                {
                    var eased = AnimationEasing.Out(t / 0.3);
                    var cardGrow = frameWidth * eased;
                    return
                    [
                        new Sprite(SpriteKind.Picture, card.Grown(cardGrow))
                        {
                            Radius = (4 + 6 * eased) * unit,
                            Frame = eased,
                            Padding = cardGrow,
                            Opacity = eased,
                            Shadow = eased,
                            WhiteFrame = true,
                        },
                    ];
                }

                var flightT = AnimationEasing.InOut((t - 0.3) / 0.7);
                var unframe = AnimationEasing.Smoother((flightT - 0.5) / 0.5);
                // Padding starts at the full frame width the first phase ended on and reaches
                // zero, so the last box is exactly the final one.
                var flightPadding = frameWidth * (1 - flightT);
                var flight = AnimBox.At(LerpPoint((card.CenterX, card.CenterY), center, flightT), AnimationEasing.Lerp(card.Width, final.Width, flightT) + 2 * flightPadding, AnimationEasing.Lerp(card.Height, final.Height, flightT) + 2 * flightPadding);
                return
                [
                    new Sprite(SpriteKind.Picture, flight)
                    {
                        // Ten units is the 4 + 6 radius reached at the end of the fade-in.
                        Radius = 10 * unit * (1 - flightT),
                        Frame = 1 - unframe,
                        Padding = flightPadding,
                        Shadow = 1 - unframe,
                        WhiteFrame = true,
                    },
                ];
            case Entrance.Flip:
                // A whole turn, squashed by the cosine: while the back faces us the
                // dark back is drawn, otherwise the capture, growing into place as
                // it turns.
                var flip = Start(0.6, 0.08);
                var turn = AnimationEasing.InOut(t);
                // One full turn means the cosine is negative between a quarter and three quarters
                // of the turn, so the back shows in the middle half.
                var angle = turn * 2 * System.Math.PI;
                var squash = System.Math.Abs(System.Math.Cos(angle));
                // The opacity fades in over the first 15% of the time and stays full after.
                var fade = System.Math.Min(1, t / 0.15);
                var flipped = System.Math.Cos(angle) < 0;
                var flipCenter = LerpPoint((flip.CenterX, flip.CenterY), center, turn);
                var flipWidth = AnimationEasing.Lerp(flip.Width, final.Width, turn);
                var flipHeight = AnimationEasing.Lerp(flip.Height, final.Height, turn);
                return flipped
                    ? [new Sprite(SpriteKind.Back, AnimBox.At(flipCenter, System.Math.Max(2 * unit, flipWidth * squash), flipHeight)) { Radius = 8 * unit, Opacity = fade }]
                    : [new Sprite(SpriteKind.Picture, AnimBox.At(flipCenter, System.Math.Max(4 * unit, flipWidth * squash), flipHeight)) { Opacity = fade, Shadow = System.Math.Sin(turn * System.Math.PI) }];
            case Entrance.Polaroid:
                // A photo frame grows in below, then is dealt along an arc into
                // place, tilting, and sheds its border near the end.
                var polaroid = Start(0.6, 0.1);
                var polaroidStart = (polaroid.CenterX, polaroid.CenterY);
                if (t < 0.15)
                {
                    var eased = t / 0.15;
                    return
                    [
                        new Sprite(SpriteKind.Photo, AnimBox.At(polaroidStart, polaroid.Width + 28 * unit * eased, polaroid.Height + 40 * unit * eased))
                        {
                            Frame = eased,
                            Padding = (14 * eased + 0.1) * unit,
                            Shadow = eased,
                            Radius = 8 * unit,
                            Opacity = eased,
                        },
                    ];
                }

                var arcT = (t - 0.15) / 0.85;
                var arcGrow = AnimationEasing.Out(arcT);
                // The border is shed only over the last 30% of the arc.
                var border = AnimationEasing.Smoother((arcT - 0.7) / 0.3);
                // The control point lies 120 units left of the start and 180 units above it, so
                // the path bows up and left before landing.
                var arc = AnimationEasing.Bezier(polaroidStart, (polaroidStart.Item1 - 120 * unit, polaroidStart.Item2 - 180 * unit), center, AnimationEasing.InOut(arcT));
                return [
                    new Sprite(SpriteKind.Photo, AnimBox.At(arc, AnimationEasing.Lerp(polaroid.Width + 28 * unit, final.Width, arcGrow), AnimationEasing.Lerp(polaroid.Height + 40 * unit, final.Height, arcGrow)))
                    {
                        Angle = CaptureAnimationFrames.PolaroidAngle(arcT),
                        Frame = 1 - border,
                        Padding = AnimationEasing.Lerp(14, 0, arcGrow) * unit,
                        Shadow = 1 - border,
                        Radius = 8 * unit * (1 - arcGrow),
                    },
                ];
            case Entrance.Hologram:
                // The hologram flickers in, then a beam sweeps down the frame,
                // revealing the capture above it as the hologram fades.
                var seed = AnimationRandom.Seed(t);
                // One scan line every 3 units of height.
                var lines = final.Height / (3 * unit);
                if (t < 0.3)
                {
                    var eased = t / 0.3;
                    // The glitch count follows a sine: none at the ends of the flicker and 14 at
                    // its middle, truncated to whole numbers.
                    return [new Sprite(SpriteKind.Hologram, final) { Opacity = eased, Offsets = AnimationRandom.Glitch(seed, (int)(14 * System.Math.Sin(eased * System.Math.PI)), unit), Lines = lines }];
                }

                var beamT = (t - 0.3) / 0.7;
                var beamY = final.Y + final.Height * beamT;
                // Order matters: the capture shows only above the beam, the hologram only below
                // it, and the beam is drawn last, on top.
                return
                [
                    new Sprite(SpriteKind.Picture, final) { ClipBottom = beamY },
                    new Sprite(SpriteKind.Hologram, final) { Opacity = 1 - beamT, Offsets = new double[18], Lines = lines, VisibleFrom = beamY },
                    CaptureAnimationFrames.Beam((final.X - 6 * unit, beamY), (final.Right + 6 * unit, beamY), (120, 240, 255), 1 - AnimationEasing.Smoother((beamT - 0.85) / 0.15), 2 * unit, 4 * unit),
                ];
        }

        // Only reached by entrance values the switch does not name.
        return [captureOnly];
    }

    internal static (double, double) LerpPoint((double X, double Y) from, (double X, double Y) to, double fraction)
    {
        return (AnimationEasing.Lerp(from.X, to.X, fraction), AnimationEasing.Lerp(from.Y, to.Y, fraction));
    }
}
