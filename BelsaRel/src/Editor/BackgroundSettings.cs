using System.Windows;
using System.Windows.Media;

namespace BelsaRel.Editor;

/// <summary>
/// As a record, settings compare by value and are changed through `with` copies.
/// </summary>
internal sealed record BackgroundSettings
{
    public bool IsEnabled { get; init; }

    public BackgroundFill Fill { get; init; } = new GradientFill(0);

    public double Padding { get; init; } = 48;

    public double CornerRadius { get; init; } = 10;

    public bool Shadow { get; init; } = true;

    public BackgroundAspect Aspect { get; init; }

    /// <summary>
    /// A padding for an image with the given size: a fixed fraction of its
    /// shortest side, clamped to a sensible range so it's neither invisible nor huge.
    /// </summary>
    public static double SuggestedPadding(Size size) => Math.Min(Math.Max(Geo.Round(Math.Min(size.Width, size.Height) * 0.09), 24), 140);
}

internal abstract record BackgroundFill;

internal sealed record GradientFill(int Index) : BackgroundFill;

internal sealed record SolidFill(Color Color) : BackgroundFill;

internal static class BackgroundAspects
{
    /// <summary>
    /// Ordered by the enum's underlying values.
    /// </summary>
    public static readonly BackgroundAspect[] All = Enum.GetValues<BackgroundAspect>();

    /// <summary>
    /// Any value besides the three fixed ratios gets the localized auto title, matching Ratio
    /// returning null.
    /// </summary>
    public static string Title(this BackgroundAspect aspect) => aspect switch
    {
        BackgroundAspect.Square => "1:1",
        BackgroundAspect.FourThree => "4:3",
        BackgroundAspect.SixteenNine => "16:9",
        _ => BelsaRel.Resources.Strings.Editor_AspectAuto,
    };

    /// <summary>Width / height ratio of the canvas aspect, or null for auto.</summary>
    public static double? Ratio(this BackgroundAspect aspect) => aspect switch
    {
        BackgroundAspect.Square => 1,
        BackgroundAspect.FourThree => 4.0 / 3,
        BackgroundAspect.SixteenNine => 16.0 / 9,
        _ => null,
    };
}
