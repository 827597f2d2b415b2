using System.ComponentModel;
using System.Windows.Controls;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.QuickAccess;
using BelsaRel.Resources;

namespace BelsaRel.Settings;

/// <summary>
/// The Animation page: the looping preview over the sample desktop, the animation that plays after
/// a capture (Preferences.CaptureAnimation), and a switch to see it as it plays under reduced
/// motion. The preview lands on the side the Quick Access card is set to.
/// </summary>
internal static class AnimationSettings
{
    public static FrameworkElement Page()
    {
        var preferences = Preferences.Shared;
        var preview = new AnimationPreview { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 16) };
        // Starts as the system plays it: Windows' animation effects off means reduced motion.
        var reduced = new CheckBox { IsChecked = !CaptureFlight.AnimationEffects() };
        reduced.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        void Show() => preview.Choose(preferences.CaptureAnimation, reduced.IsChecked == true,
                                      preferences.QuickAccessCorner == ScreenCorner.BottomRight);
        reduced.Click += (_, _) => Show();
        Show();

        PropertyChangedEventHandler changed = (_, e) =>
        {
            if (e.PropertyName is not (nameof(Preferences.CaptureAnimation) or nameof(Preferences.QuickAccessCorner))) return;
            if (preview.Dispatcher.CheckAccess()) Show();
            else preview.Dispatcher.BeginInvoke(Show);
        };
        // Followed only while the page is shown, so Preferences does not keep a closed page alive.
        preview.Loaded += (_, _) => { preferences.PropertyChanged -= changed; preferences.PropertyChanged += changed; Show(); };
        preview.Unloaded += (_, _) => preferences.PropertyChanged -= changed;

        var choice = SettingsKit.Choice<CaptureAnimation>(nameof(Preferences.CaptureAnimation), Choices(), 180);
        return SettingsKit.Page(Strings.Settings_TabAnimation,
                                SettingsKit.Card(preview),
                                SettingsKit.Header(Strings.Animation_AfterCapture),
                                SettingsKit.Card(SettingsKit.Row(Strings.Settings_TabAnimation, null, choice, "\uE786"),
                                                 SettingsKit.Row(Strings.Animation_ReducedMotion, null, reduced)),
                                SettingsKit.Footer(Strings.Animation_Note));
    }

    /// <summary>Each animation with its name, in the order the list shows them; None reads "Off".</summary>
    private static IEnumerable<(string, CaptureAnimation)> Choices() =>
    [
        (Strings.Animation_Standard, CaptureAnimation.Standard),
        (Strings.Animation_Lift, CaptureAnimation.Lift),
        (Strings.Animation_Card, CaptureAnimation.Card),
        (Strings.Animation_Flip, CaptureAnimation.Flip),
        (Strings.Animation_Polaroid, CaptureAnimation.Polaroid),
        (Strings.Animation_Hologram, CaptureAnimation.Hologram),
        (Strings.Settings_CountdownOff, CaptureAnimation.None),
    ];
}

/// <summary>
/// What the animation preview shows at each moment of its loop, over the 800×500 sample desktop: a
/// rest, an area dragged out and captured, a window hovered and captured, then the full screen; each
/// capture flies into the Quick Access card and stays there until the next one lands.
/// </summary>
internal static class CaptureAnimationPreview
{
    public const double Width = 800, Height = 500;

    public enum Pointer { None, Crosshair, Camera }

    /// <summary>
    /// One moment: the scene flying (<see cref="Motion"/> its progress, null while nothing flies),
    /// the scene resting in the card (-1 for none), the selection being dragged, how far the
    /// window's highlight is up (0 to 1), and the pointer.
    /// </summary>
    public readonly record struct Moment(int Scene, double? Motion, int Resting, MotionRect? Selection,
                                         double Highlight, (double, double)? PointerAt, Pointer PointerKind);

    /// <summary>The three captures: an area of the window, the window, the full screen.</summary>
    private static readonly MotionRect[] Shots =
    [
        new(174, 132, 452, 160),
        new(161, 61, 478, 373),
        new(0, 0, Width, Height),
    ];

    /// <summary>The window on the sample desktop, the second capture.</summary>
    public static MotionRect Window => Shots[1];

    /// <summary>Where capture <paramref name="scene"/> is taken from, in the desktop's pixels.</summary>
    public static MotionRect Source(int scene) => Shots[scene];

    /// <summary>
    /// The animation's input for one capture: from where it was taken into a 112-wide card 24 from
    /// the bottom corner, as tall as the capture's shape gives, between 56 and 100.
    /// </summary>
    public static MotionInput Input(int scene, bool cardOnRight)
    {
        var shot = Shots[scene];
        var height = Math.Max(56, Math.Min(100, 112 * shot.Height / shot.Width));
        var frame = new MotionRect(cardOnRight ? Width - 24 - 112 : 24, Height - 24 - height, 112, height);
        return new MotionInput(new MotionRect(0, 0, Width, Height), shot, frame.Inflate(-4), frame, cardOnRight,
                               (int)shot.Width, (int)shot.Height);
    }

    private enum Phase { Rest, Drag, Pause, Fly, Hold, Hover }

    /// <summary>The loop's steps; a flight takes as long as the animation does.</summary>
    private static (Phase Phase, int Spot, double Seconds)[] Steps(double flight) =>
    [
        (Phase.Rest, 0, 0.35),
        (Phase.Drag, 0, 0.7),
        (Phase.Pause, 0, 0.15),
        (Phase.Fly, 0, flight),
        (Phase.Hold, 0, 0.9),
        (Phase.Hover, 1, 0.6),
        (Phase.Fly, 1, flight),
        (Phase.Hold, 1, 0.9),
        (Phase.Fly, 2, flight),
        (Phase.Hold, 2, 1.2),
    ];

    /// <summary>The moment <paramref name="seconds"/> into the loop; the loop repeats.</summary>
    public static Moment At(double seconds, double flight)
    {
        var steps = Steps(flight);
        var left = seconds % steps.Sum((s) => s.Seconds);
        if (left < 0 || double.IsNaN(left)) left = 0;
        var (phase, spot, fraction) = (Phase.Hold, 2, 1.0);
        foreach (var step in steps)
        {
            if (left < step.Seconds) { (phase, spot, fraction) = (step.Phase, step.Spot, left / step.Seconds); break; }
            left -= step.Seconds;
        }

        var area = Shots[0];
        switch (phase)
        {
            case Phase.Rest:
                return new(0, null, -1, null, 0, (area.X, area.Y), Pointer.Crosshair);
            case Phase.Drag:
                // Eased in and out, as a hand drags.
                var eased = fraction * fraction * (3 - 2 * fraction);
                var dragged = new MotionRect(area.X, area.Y, area.Width * eased, area.Height * eased);
                return new(0, null, -1, dragged, 0, (dragged.Right, dragged.Bottom), Pointer.Crosshair);
            case Phase.Pause:
                return new(0, null, -1, area, 0, (area.Right, area.Bottom), Pointer.Crosshair);
            case Phase.Hover:
                return new(1, null, 0, null, fraction, (Window.CenterX, Window.CenterY), Pointer.Camera);
            case Phase.Fly:
                return new(spot, fraction, spot - 1, null, 0, null, Pointer.None);
            default:
                return new(spot, null, spot, null, 0, null, Pointer.None);
        }
    }
}
