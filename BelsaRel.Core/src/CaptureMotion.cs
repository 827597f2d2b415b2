namespace BelsaRel.Core;

/// <summary>A box in DIPs measured from the stage's top left (or, as a crop, in fractions of the picture).</summary>
public readonly record struct MotionRect(double X, double Y, double Width, double Height)
{
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;

    /// <summary>Grown by <paramref name="by"/> on every side; a negative amount shrinks it.</summary>
    public MotionRect Inflate(double by) => new(X - by, Y - by, Width + 2 * by, Height + 2 * by);

    /// <summary>A box of the given size around a centre.</summary>
    public static MotionRect At(double centerX, double centerY, double width, double height) =>
        new(centerX - width / 2, centerY - height / 2, width, height);
}

/// <summary>
/// What one run of the animation knows: the stage, where the capture was taken, where its picture
/// and frame sit in the Quick Access card, which side the card is on and the picture's size in pixels.
/// </summary>
public sealed record MotionInput(MotionRect Screen, MotionRect Source, MotionRect CardPicture, MotionRect CardFrame,
    bool CardOnRight, int PixelWidth, int PixelHeight);

/// <summary>
/// One thing drawn in a frame. <see cref="Crop"/> is the part of the picture shown, in fractions of it;
/// <see cref="Clip"/> limits the sprite to a box of the stage; <see cref="Angle"/> turns it in degrees about
/// its centre; <see cref="Blur"/> is a shadow's or glow's spread; <see cref="Hole"/> the radius an iris leaves open.
/// </summary>
public sealed record MotionSprite(MotionPart Part, MotionRect Box)
{
    public MotionRect? Crop { get; init; }
    public MotionRect? Clip { get; init; }
    public double Opacity { get; init; } = 1;
    public double Angle { get; init; }
    public double Radius { get; init; }
    public double Blur { get; init; }
    public double Hole { get; init; }
}

/// <summary>
/// The frames of the capture animation: the capture leaves the place it was taken and lands in the
/// Quick Access card. Every frame of one animation has the same sprites in the same order (bottom first),
/// so a stage can keep one visual per sprite; a sprite not seen at a moment has opacity 0.
/// At 0 the picture covers the place it was taken, at 1 the card's picture and frame.
/// </summary>
public static class CaptureMotion
{
    /// <summary>The card's corner radius, and that of the picture inside it.</summary>
    public const double CardRadius = 8, PictureRadius = 4;

    /// <summary>Seconds one run takes. Under reduced motion, and with no animation, the card only fades in.</summary>
    public static double Duration(CaptureAnimation animation, bool reduced) => animation switch
    {
        CaptureAnimation.None => 0.2,
        _ when reduced => 0.25,
        CaptureAnimation.Lift => 0.55,
        CaptureAnimation.Card => 0.6,
        CaptureAnimation.Flip => 0.7,
        CaptureAnimation.Polaroid => 0.8,
        CaptureAnimation.Hologram => 0.9,
        _ => 0.45,
    };

    /// <summary>The id stored in settings ("polaroid").</summary>
    public static string Id(CaptureAnimation animation) => animation.ToString().ToLowerInvariant();

    /// <summary>The animation a stored id names, or null for an id this version does not know.</summary>
    public static CaptureAnimation? FromId(string? id)
    {
        foreach (var animation in Enum.GetValues<CaptureAnimation>())
            if (Id(animation) == id) return animation;
        return null;
    }

    /// <summary>Everything drawn at fraction <paramref name="t"/> (0 to 1) of the run.</summary>
    public static MotionSprite[] Frame(CaptureAnimation animation, MotionInput input, double t, bool reduced)
    {
        t = Math.Clamp(double.IsNaN(t) ? 0 : t, 0, 1);
        if (reduced || animation == CaptureAnimation.None) return Still(input, t);
        return animation switch
        {
            CaptureAnimation.Lift => Lift(input, t),
            CaptureAnimation.Card => Card(input, t),
            CaptureAnimation.Flip => Flip(input, t),
            CaptureAnimation.Polaroid => Polaroid(input, t),
            CaptureAnimation.Hologram => Hologram(input, t),
            _ => Standard(input, t),
        };
    }

    // Nothing moves: the card and its picture fade in where they will stay.
    private static MotionSprite[] Still(MotionInput input, double t)
    {
        var shown = Out(t);
        return [.. CardParts(input, shown), Landed(input, MotionPart.Picture) with { Opacity = shown }];
    }

    // A white flash over the taken area, then the picture glides into the card.
    private static MotionSprite[] Standard(MotionInput input, double t)
    {
        var move = InOut(t);
        return
        [
            .. CardParts(input, Smooth((t - 0.4) / 0.6)),
            Flying(input, MotionPart.Picture, input.Source, move),
            new(MotionPart.MaskFill, input.Source) { Opacity = 0.6 * Math.Max(0, 1 - t / 0.15) },
        ];
    }

    // The picture swells a little over a growing shadow, then rises into the card as the shadow rests.
    private static MotionSprite[] Lift(MotionInput input, double t)
    {
        var s = input.Source;
        var lifted = MotionRect.At(s.CenterX, s.CenterY - 0.02 * s.Height, s.Width * 1.04, s.Height * 1.04);
        MotionRect box;
        double shadow, move;
        if (t < 0.25)
        {
            var up = Out(t / 0.25);
            box = Lerp(s, lifted, up);
            shadow = up;
            move = 0;
        }
        else
        {
            move = InOut((t - 0.25) / 0.75);
            box = Lerp(lifted, input.CardPicture, move);
            shadow = 1 - move;
        }
        return
        [
            .. CardParts(input, Smooth((t - 0.5) / 0.5)),
            new(MotionPart.Halo, Shift(box, 0, 6 * shadow)) { Radius = PictureRadius * move, Blur = 4 + 8 * shadow, Opacity = 0.4 * shadow },
            Sprite(input, MotionPart.Picture, box, move),
        ];
    }

    // A dark card frames the picture where it was taken, then the framed picture flies into place.
    private static MotionSprite[] Card(MotionInput input, double t)
    {
        const double pad = 8;
        var framed = Math.Min(1, Out(t / 0.25));
        var move = InOut((t - 0.25) / 0.75);
        var card = Lerp(input.Source.Inflate(pad * framed), input.CardFrame, move);
        return
        [
            new(MotionPart.Halo, card) { Radius = CardRadius, Blur = 8, Opacity = 0.35 * framed },
            new(MotionPart.Card, card) { Radius = CardRadius * framed, Opacity = framed },
            new(MotionPart.ContentBackground, Lerp(input.Source, input.CardPicture, move)) { Radius = PictureRadius * move, Opacity = framed },
            Flying(input, MotionPart.Picture, input.Source, move),
        ];
    }

    // One whole turn while flying: the back shows while it faces the viewer.
    private static MotionSprite[] Flip(MotionInput input, double t)
    {
        var turn = InOut(t);
        var cos = Math.Cos(turn * 2 * Math.PI);
        var box = Lerp(input.Source, input.CardPicture, turn);
        var squashed = MotionRect.At(box.CenterX, box.CenterY, Math.Max(2, box.Width * Math.Abs(cos)), box.Height);
        return
        [
            .. CardParts(input, Smooth((t - 0.6) / 0.4)),
            new(MotionPart.Back, squashed) { Radius = PictureRadius, Opacity = cos < 0 ? 1 : 0 },
            Sprite(input, MotionPart.Picture, squashed, turn) with { Opacity = cos < 0 ? 0 : 1 },
        ];
    }

    // A shutter closes and opens over the taken area, a white photo frame grows around the picture,
    // and the photo is dealt along an arc into the card, tilting, shedding its border at the end.
    private static MotionSprite[] Polaroid(MotionInput input, double t)
    {
        var s = input.Source;
        var shutter = Math.Clamp(t / 0.2, 0, 1);
        var open = Math.Sqrt(s.Width * s.Width + s.Height * s.Height) / 2 + 1;
        var grow = Out(Math.Clamp((t - 0.2) / 0.2, 0, 1));
        var arc = Math.Clamp((t - 0.4) / 0.6, 0, 1);
        var move = InOut(arc);
        var shed = Smooth((arc - 0.7) / 0.3);
        // The control point lies above the start, towards the card's far side, so the photo bows up before landing.
        var p = input.CardPicture;
        var control = (X: s.CenterX + (input.CardOnRight ? -0.25 : 0.25) * Math.Abs(p.CenterX - s.CenterX), Y: Math.Min(s.Top, p.Top) - 0.1 * input.Screen.Height);
        var cx = Bezier(s.CenterX, control.X, p.CenterX, move);
        var cy = Bezier(s.CenterY, control.Y, p.CenterY, move);
        var picture = MotionRect.At(cx, cy, Lerp(s.Width, p.Width, move), Lerp(s.Height, p.Height, move));
        var side = 0.06 * Math.Min(s.Width, s.Height) * grow * (1 - shed);
        var photo = new MotionRect(picture.X - side, picture.Y - side, picture.Width + 2 * side, picture.Height + 4 * side);
        var angle = (input.CardOnRight ? 8 : -8) * Math.Sin(Math.PI * arc) * (1 - shed);
        return
        [
            .. CardParts(input, Smooth((t - 0.7) / 0.3)),
            new(MotionPart.Halo, photo) { Radius = 2, Blur = 6, Opacity = 0.35 * grow * (1 - shed), Angle = angle },
            new(MotionPart.Back, photo) { Radius = 2, Opacity = grow * (1 - shed), Angle = angle },
            Sprite(input, MotionPart.Picture, picture, move) with { Angle = angle },
            new(MotionPart.CornerMask, s) { Hole = open * (1 - 0.8 * Math.Sin(Math.PI * shutter)), Opacity = Math.Min(1, 4 * Math.Sin(Math.PI * shutter)) },
        ];
    }

    // A scan line turns the picture into a hologram, the hologram flies to the card towards a ring,
    // and a beam sweeps down the card revealing the picture above it.
    private static MotionSprite[] Hologram(MotionInput input, double t)
    {
        var s = input.Source;
        var p = input.CardPicture;
        var scan = Math.Clamp(t / 0.3, 0, 1);
        var move = InOut(Math.Clamp((t - 0.3) / 0.4, 0, 1));
        var sweep = Math.Clamp((t - 0.7) / 0.3, 0, 1);
        var scanY = s.Top + s.Height * scan;
        var beamY = p.Top + p.Height * sweep;
        var hologram = Flying(input, MotionPart.Hologram, s, move);
        var ring = 1.2 * Math.Max(p.Width, p.Height) * Out(Math.Clamp((t - 0.45) / 0.4, 0, 1));
        return
        [
            .. CardParts(input, Smooth((t - 0.5) / 0.3)),
            t < 0.3
                ? new(MotionPart.Picture, s) { Crop = Full, Clip = new MotionRect(s.X, scanY, s.Width, s.Bottom - scanY) }
                : Landed(input, MotionPart.Picture) with { Clip = new MotionRect(p.X, p.Y, p.Width, beamY - p.Top) },
            t < 0.3
                ? hologram with { Clip = new MotionRect(s.X, s.Y, s.Width, scanY - s.Top), Opacity = scan }
                : hologram with { Clip = new MotionRect(p.X, beamY, p.Width, p.Bottom - beamY), Opacity = 1 - sweep },
            new(MotionPart.Scan, new MotionRect(s.Left - 6, scanY, s.Width + 12, 0)) { Radius = 2, Blur = 4, Opacity = t < 0.3 ? 1 - Smooth((scan - 0.85) / 0.15) : 0 },
            new(MotionPart.Ring, MotionRect.At(p.CenterX, p.CenterY, ring, ring)) { Blur = 4, Opacity = Math.Sin(Math.PI * Math.Clamp((t - 0.45) / 0.4, 0, 1)) },
            new(MotionPart.Beam, new MotionRect(p.Left - 6, beamY, p.Width + 12, 0)) { Radius = 2, Blur = 4, Opacity = t < 0.7 ? 0 : 1 - Smooth((sweep - 0.85) / 0.15) },
        ];
    }

    // The card's shadow, frame and the white behind its picture, at the given opacity.
    private static MotionSprite[] CardParts(MotionInput input, double shown) =>
    [
        new(MotionPart.Halo, input.CardFrame) { Radius = CardRadius, Blur = 8, Opacity = 0.35 * shown },
        new(MotionPart.Card, input.CardFrame) { Radius = CardRadius, Opacity = shown },
        new(MotionPart.ContentBackground, input.CardPicture) { Radius = PictureRadius, Opacity = shown },
    ];

    private static MotionSprite Landed(MotionInput input, MotionPart part) => Sprite(input, part, input.CardPicture, 1);

    private static MotionSprite Flying(MotionInput input, MotionPart part, MotionRect from, double move) =>
        Sprite(input, part, Lerp(from, input.CardPicture, move), move);

    // The picture in a box, cropped from the whole picture (where it was taken) towards the card's fill crop.
    private static MotionSprite Sprite(MotionInput input, MotionPart part, MotionRect box, double move) =>
        new(part, box) { Crop = Lerp(Full, FillCrop(input), move), Radius = PictureRadius * move };

    private static readonly MotionRect Full = new(0, 0, 1, 1);

    /// <summary>The part of the picture the card shows: the middle of it, filling the card's picture box.</summary>
    public static MotionRect FillCrop(MotionInput input)
    {
        var p = input.CardPicture;
        if (input.PixelWidth <= 0 || input.PixelHeight <= 0 || p.Width <= 0 || p.Height <= 0) return Full;
        var picture = (double)input.PixelWidth / input.PixelHeight;
        var card = p.Width / p.Height;
        return picture > card
            ? new MotionRect((1 - card / picture) / 2, 0, card / picture, 1)
            : new MotionRect(0, (1 - picture / card) / 2, 1, picture / card);
    }

    private static double Lerp(double from, double to, double t) => from + (to - from) * t;

    private static MotionRect Lerp(MotionRect from, MotionRect to, double t) =>
        new(Lerp(from.X, to.X, t), Lerp(from.Y, to.Y, t), Lerp(from.Width, to.Width, t), Lerp(from.Height, to.Height, t));

    private static MotionRect Shift(MotionRect r, double x, double y) => r with { X = r.X + x, Y = r.Y + y };

    private static double Bezier(double from, double control, double to, double t) =>
        (1 - t) * (1 - t) * from + 2 * (1 - t) * t * control + t * t * to;

    private static double Out(double t) => 1 - Math.Pow(1 - Math.Clamp(t, 0, 1), 3);

    private static double InOut(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
    }

    private static double Smooth(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return t * t * (3 - 2 * t);
    }
}
