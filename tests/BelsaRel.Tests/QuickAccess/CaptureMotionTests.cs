/*
 * Checks the sprite lists that CaptureMotion.Frame builds for one moment of the capture animation,
 * for every animation kind. The tests cover the list's shape over time, the start and landing
 * states, the reduced-motion path, and how animation ids map to and from settings text. All of
 * them share one fixed MotionInput and a set of sample moments.
 */
using System.Text.Json;
using BelsaRel.Core;
using BelsaRel.Foundation;

namespace BelsaRel.Tests.QuickAccess;

public class CaptureMotionTests
{
    // A 400×200 capture taken mid-screen lands in a 240×135 picture of a card at the bottom right.
    private static readonly MotionInput Input = new(new MotionRect(0, 0, 1920, 1080), new MotionRect(700, 400, 400, 200),
        new MotionRect(1650, 890, 240, 135), new MotionRect(1640, 880, 260, 185), true, 800, 400);

    /// <summary>
    /// The moments include both ends and uneven points between them; the first test also adds -1, 2
    /// and NaN to show that out-of-range moments still yield a full frame.
    /// </summary>
    private static readonly double[] Moments = [0, 0.1, 0.25, 0.33, 0.5, 0.71, 0.9, 1];

    public static TheoryData<CaptureAnimation> Animations => new(Enum.GetValues<CaptureAnimation>());

    [Theory, MemberData(nameof(Animations))]
    public void EveryFrameHasTheSameSpritesInTheSameOrder(CaptureAnimation animation)
    {
        foreach (var reduced in new[] { false, true })
        {
            var first = CaptureMotion.Frame(animation, Input, 0, reduced).Select(s => s.Part).ToArray();
            Assert.NotEmpty(first);
            // The part order at moment 0 is the reference that every other moment must reproduce,
            // in normal and in reduced motion alike.
            foreach (var t in Moments.Append(-1).Append(2).Append(double.NaN))
                Assert.Equal(first, CaptureMotion.Frame(animation, Input, t, reduced).Select(s => s.Part));
        }
    }

    [Theory, MemberData(nameof(Animations))]
    public void ThePictureLeavesTheTakenAreaWholeAndLandsFillingTheCard(CaptureAnimation animation)
    {
        var end = CaptureMotion.Frame(animation, Input, 1, false);
        var picture = end.Single(s => s.Part == MotionPart.Picture);
        Assert.Equal(Input.CardPicture, picture.Box);
        Assert.Equal(1, picture.Opacity);
        Assert.Equal(0, picture.Angle);
        // The 2:1 picture is cropped at both sides to fill the 16:9 card.
        Assert.Equal(new MotionRect(1 / 18.0, 0, 8 / 9.0, 1), picture.Crop!.Value, Near);
        Assert.Equal(Input.CardFrame, end.First(s => s.Part == MotionPart.Card).Box);
        // Nothing but the card is left showing.
        Assert.All(end.Where(s => s.Part is not (MotionPart.Picture or MotionPart.Card or MotionPart.Halo or MotionPart.ContentBackground)),
            s => Assert.Equal(0, s.Opacity, 9));
        // With no animation only the landing is checked; the start-state checks below apply to the
        // other kinds.
        if (animation == CaptureAnimation.None) return;

        var start = CaptureMotion.Frame(animation, Input, 0, false);
        var taken = start.Single(s => s.Part == MotionPart.Picture);
        Assert.Equal(Input.Source, taken.Box);
        Assert.Equal(new MotionRect(0, 0, 1, 1), taken.Crop);
        Assert.All(start.Where(s => s.Part is MotionPart.Card or MotionPart.Hologram), s => Assert.Equal(0, s.Opacity));
    }

    [Theory, MemberData(nameof(Animations))]
    public void ReducedMotionOnlyFadesTheCardIn(CaptureAnimation animation)
    {
        Assert.Equal(animation == CaptureAnimation.None ? 0.2 : 0.25, CaptureMotion.Duration(animation, true));
        var before = -1.0;
        foreach (var t in Moments)
        {
            var frame = CaptureMotion.Frame(animation, Input, t, true);
            Assert.DoesNotContain(frame, s => s.Part == MotionPart.Hologram);
            var picture = frame.Single(s => s.Part == MotionPart.Picture);
            Assert.Equal(Input.CardPicture, picture.Box);
            // The picture sits on the card from the start and only its opacity changes, rising at
            // every sampled moment after 0.
            Assert.True(picture.Opacity > before || t == 0);
            before = picture.Opacity;
        }
    }

    [Fact]
    public void IdsRoundTripThroughSettings()
    {
        foreach (var animation in Enum.GetValues<CaptureAnimation>())
        {
            Assert.Equal(animation, CaptureMotion.FromId(CaptureMotion.Id(animation)));
            var json = JsonSerializer.Serialize(animation, Options);
            Assert.Equal(animation, JsonSerializer.Deserialize<CaptureAnimation>(json, Options));
        }
        Assert.Equal("\"hologram\"", JsonSerializer.Serialize(CaptureAnimation.Hologram, Options));
        // FromId gives null for an unknown or null id, unlike the JSON converter, which falls back
        // to a default.
        Assert.Null(CaptureMotion.FromId("genie"));
        Assert.Null(CaptureMotion.FromId(null));
        // An id this version does not know reads as the default animation.
        Assert.Equal(CaptureAnimation.Standard, JsonSerializer.Deserialize<CaptureAnimation>("\"genie\"", Options));
    }

    private static readonly JsonSerializerOptions Options = new() { Converters = { new CaptureAnimationJson() } };

    /// <summary>
    /// Compares rectangles within 1e-9 per field, since fractions such as 1/18 and 8/9 are not
    /// exact in floating point.
    /// </summary>
    private static readonly IEqualityComparer<MotionRect> Near = EqualityComparer<MotionRect>.Create((a, b) =>
        Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9 && Math.Abs(a.Width - b.Width) < 1e-9 && Math.Abs(a.Height - b.Height) < 1e-9);
}
