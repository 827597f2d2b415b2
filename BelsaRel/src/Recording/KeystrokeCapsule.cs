using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BelsaRel.Core;
using Size = Avalonia.Size;

namespace BelsaRel.Recording;

/// <summary>
/// A keystroke caption: one line of text on a shadowed, translucent capsule, placed by <see cref="Core.KeystrokePosition" /> and
/// scaled to the area it is fitted to.
/// </summary>
internal sealed partial class KeystrokeCapsule : Grid
{
    /// <summary>
    /// Sizes at scale 1.
    /// </summary>
    private const double TextSize = 22, PaddingX = 20, PaddingY = 11, CapsuleMargin = 28, Radius = 26;
    private readonly Grid _capsule;
    /// <summary>
    /// This border draws only the shadow, layered beneath the translucent pill.
    /// </summary>
    private readonly Border _pill, _shadow = new() { Background = Brushes.Transparent };
    private readonly TextBlock _text;

    /// <summary>The factor the text, padding and margin were last fitted at.</summary>
    public double Scale { get; private set; } = 1;

    public KeystrokeCapsule(KeystrokePosition position)
    {
        // The caption never takes pointer input.
        IsHitTestVisible = false;
        // Lets the shadow draw outside the caption's bounds.
        ClipToBounds = false;
        // Prefix trimming drops the start of long text, so the latest keys stay visible.
        _text = new TextBlock { FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.PrefixCharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _pill = new Border { Child = _text, Background = new SolidColorBrush(Color.FromArgb(0xBF, 0, 0, 0)) };
        _capsule = new Grid
        {
            Children = { _shadow, _pill }, Opacity = 0,
            HorizontalAlignment = position is KeystrokePosition.Left ? HorizontalAlignment.Left
                : position is KeystrokePosition.Right ? HorizontalAlignment.Right : HorizontalAlignment.Center,
            VerticalAlignment = position is KeystrokePosition.Top ? VerticalAlignment.Top
                : position is KeystrokePosition.Bottom ? VerticalAlignment.Bottom : VerticalAlignment.Center
        };
        Children.Add(_capsule);
        Fit(FullSize);
    }

    public string Text { get => _text.Text; set => _text.Text = value; }

    /// <summary>True when the text had to be trimmed to fit.</summary>
    internal bool IsTrimmed => _text.TextLayout.TextLines.Any(line => line.HasCollapsed);

    /// <summary>The capsule's opacity: 0 hidden, 1 shown.</summary>
    public double CapsuleOpacity { get => _capsule.Opacity; set => _capsule.Opacity = value; }

    /// <summary>
    /// Size the caption to <paramref name="area" /> and scale its text, padding, margin, corners and shadow to it.
    /// </summary>
    public void Fit(Size area)
    {
        Width = Math.Max(0, area.Width);
        Height = Math.Max(0, area.Height);
        var scale = Scale = ScaleFor(area);
        _text.FontSize = TextSize * scale;
        _pill.Padding = new Thickness(PaddingX * scale, PaddingY * scale);
        _capsule.Margin = new Thickness(CapsuleMargin * scale);
        _pill.CornerRadius = _shadow.CornerRadius = new CornerRadius(Radius * scale);
        // Blur follows the scaled horizontal padding so the shadow grows with the pill.
        _shadow.BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 3 * scale, Blur = PaddingX * scale, Color = Color.FromArgb(0x4D, 0, 0, 0) });
        // Leaves the scaled margin on both sides: 260 wide at scale 1 gives 260 - 56 = 204, and
        // never less than 1.
        _capsule.MaxWidth = Math.Max(1, Width - CapsuleMargin * 2 * scale);
    }

    public static readonly Size FullSize = new(260, 112);
}
