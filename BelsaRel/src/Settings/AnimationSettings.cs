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
    public const double Width = CaptureAnimationLoop.Width, Height = CaptureAnimationLoop.Height;

    public enum Pointer { None, Crosshair, Camera }

    /// <summary>
    /// One moment: the scene flying (<see cref="Motion"/> its progress, null while nothing flies),
    /// the scene resting in the card (-1 for none), the selection being dragged, how far the
    /// window's highlight is up (0 to 1), and the pointer.
    /// </summary>
    public readonly record struct Moment(int Scene, double? Motion, int Resting, MotionRect? Selection,
                                         double Highlight, (double, double)? PointerAt, Pointer PointerKind);

    /// <summary>The window on the sample desktop, the second capture.</summary>
    public static MotionRect Window => CaptureAnimationLoop.Window;

    /// <summary>Where capture <paramref name="scene"/> is taken from (an area of the window, the window, the full screen), in the desktop's pixels.</summary>
    public static MotionRect Source(int scene) => CaptureAnimationLoop.Shots[scene];

    /// <summary>The animation's input for one capture: from where it was taken into the loop's card for it.</summary>
    public static MotionInput Input(int scene, bool cardOnRight)
    {
        var shot = Source(scene);
        var frame = CaptureAnimationLoop.CardFor(shot, cardOnRight);
        return new MotionInput(new MotionRect(0, 0, Width, Height), shot, frame.Inflate(-4), frame, cardOnRight,
                               (int)shot.Width, (int)shot.Height);
    }

    /// <summary>The moment <paramref name="seconds"/> into the loop; the loop repeats.</summary>
    public static Moment At(double seconds, double flight)
    {
        var (phase, spot, fraction) = CaptureAnimationLoop.At(seconds, flight);
        var area = Source(0);
        switch (phase)
        {
            case CaptureAnimationLoop.Phase.Rest:
                return new(0, null, -1, null, 0, (area.X, area.Y), Pointer.Crosshair);
            case CaptureAnimationLoop.Phase.Drag:
                // Eased in and out, as a hand drags.
                var eased = fraction * fraction * (3 - 2 * fraction);
                var dragged = new MotionRect(area.X, area.Y, area.Width * eased, area.Height * eased);
                return new(0, null, -1, dragged, 0, (dragged.Right, dragged.Bottom), Pointer.Crosshair);
            case CaptureAnimationLoop.Phase.Pause:
                return new(0, null, -1, area, 0, (area.Right, area.Bottom), Pointer.Crosshair);
            case CaptureAnimationLoop.Phase.Hover:
                return new(1, null, 0, null, fraction, (Window.CenterX, Window.CenterY), Pointer.Camera);
            case CaptureAnimationLoop.Phase.Fly:
                return new(spot, fraction, spot - 1, null, 0, null, Pointer.None);
            default:
                return new(spot, null, spot, null, 0, null, Pointer.None);
        }
    }
}
