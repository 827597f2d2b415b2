using System.Windows;
using System.Windows.Automation;
using System.Windows.Documents;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using Visibility = System.Windows.Visibility;
using WpfControl = System.Windows.Controls.Control;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace BelsaRel.Capturing;

/// <summary>The small window the found codes get: the list on a floating card, with a close
/// mark in its corner, placed beside the region the codes came from.</summary>
public sealed class CodePanel : Window
{
    /// <summary>Space between a code's region and the panel.</summary>
    internal const double GapDips = 8;

    /// <summary>The card's shadow margin, every edge — <see cref="Place"/> steps the window back
    /// out by the same amount, so the card itself lands at <see cref="GapDips"/>.</summary>
    internal const double ShadowDips = 10;

    /// <summary>At most one: a second appearing replaces the first.</summary>
    private static CodePanel? s_current;

    private readonly MonitorInfo _monitor;
    private readonly Rectangle _anchor;
    private readonly CodeList _list;
    private bool _wasActive;

    /// <summary>False for a panel that must not take the foreground when it is placed.</summary>
    internal bool TakesFocus { get; init; } = true;

    /// <summary>Where the panel sits, in physical pixels of its display. Null until it's placed.</summary>
    internal Rectangle? PlacedBounds { get; private set; }

    /// <summary>Raised once the panel has been placed.</summary>
    internal event Action? Placed;

    /// <param name="owner">The capture's overlay window, for the "Open this link?" ask to be modal to.</param>
    public static void Show(IReadOnlyList<FoundCode> codes, MonitorInfo monitor,
        Rectangle anchor, Window? owner = null)
    {
        // The old panel closes before the new one is built, so at most one is ever up.
        CloseCurrent();
        var panel = new CodePanel(codes, monitor, anchor, new CodeActions());
        // Owned by a visible overlay instead of topmost, so it never sits in front of its own ask.
        if (owner is { IsVisible: true })
        {
            // Owned by the overlay, the panel stays above it without being topmost, and the ask it
            // owns can come in front.
            panel.Owner = owner;
            panel.Topmost = false;
        }
        s_current = panel;
        panel.Show();
    }

    /// <summary>Gone — for the result label's X, a second capture replacing the first, the app ending.</summary>
    public static void CloseCurrent()
    {
        // The field is cleared even if closing fails. The Closed handler also clears it, but only
        // while it still points at that panel.
        var panel = s_current;
        if (panel is not null) WindowClosing.CloseSafely(panel);
        s_current = null;
    }

    internal CodePanel(IReadOnlyList<FoundCode> codes, MonitorInfo monitor,
        Rectangle anchor, CodeActions actions)
    {
        _monitor = monitor;
        _anchor = anchor;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        // The panel never activates on showing; Place activates it once it is positioned, and only
        // when TakesFocus is set.
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Built off screen and invisible — it's measured first, and only shown once placed.
        Left = -10000;
        Top = -10000;
        Opacity = 0;
        Title = codes.Count == 1
            ? CodeList.KindOf(codes[0])
            : string.Format(Strings.Codes_FoundOther, codes.Count);

        // The close mark is 28 wide and reaches 6 past the 16 padding, so it covers 22 of the
        // content width; 26 leaves 4 clear.
        _list = new CodeList(codes, actions, () => this, rightRoom: 26);

        // The X floats over the code, not beside it: a window that wide for one mark, with the
        // code below it, looks broken.
        var close = new System.Windows.Controls.Button
        {
            Content = "\uE711", // close (Segoe MDL2)
            FontSize = 11,
            Width = 28,
            Height = 28,
            ToolTip = Strings.Common_Close,
            Focusable = false,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            // Past the card's own corner.
            Margin = new System.Windows.Thickness(0, -6, -6, 0),
        };
        // The app's glyph button style, where there is one.
        if (Application.Current?.TryFindResource("GlyphButton")
            is System.Windows.Style style) close.Style = style;
        // The list falls back to Segoe MDL2 Assets where Segoe Fluent Icons isn't installed.
        close.FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        close.Foreground = Palette.Text;
        AutomationProperties.SetName(close, Strings.Common_Close);
        close.Click += (_, _) => WindowClosing.CloseSafely(this);

        // A floating card, inset by its own shadow so the effect never clips against the window's
        // edge — like the measurement label.
        var card = new System.Windows.Controls.Border
        {
            Child = new System.Windows.Controls.Grid { Children = { _list, close } },
            Background = Palette.Panel,
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(ShadowDips),
            Padding = new System.Windows.Thickness(16, 14, 16, 14),
            Margin = new System.Windows.Thickness(ShadowDips),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16,
                ShadowDepth = 3,
                Direction = 270,
                Opacity = 0.25,
            },
        };

        // Text in the theme's color.
        card.SetValue(TextElement.ForegroundProperty, Palette.Text);
        Content = card;

        // Runs once the window handle exists.
        SourceInitialized += (_, _) => WindowHelpers.ExcludeFromCapture(this);
        // Placed on Loaded, the first point where ActualWidth and ActualHeight hold the measured
        // size.
        Loaded += (_, _) => Place();
        KeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Escape) return;
            e.Handled = true;
            WindowClosing.CloseSafely(this);
        };
        // The window closes when its focus leaves it for good. A code link's ask is
        // the one dialog here: the window owns it for its whole life, so stepping away for one
        // keeps the window open instead (the flags).
        Activated += (_, _) => _wasActive = true;
        Deactivated += (_, _) =>
        {
            if (!_wasActive || _list.IsAsking) return;
            // The check is deferred until focus settles, then closes only if the panel is still
            // inactive, no ask is up and it owns no window.
            Dispatcher.BeginInvoke(() =>
            {
                if (!IsActive && !_list.IsAsking && OwnedWindows.Count == 0) WindowClosing.CloseSafely(this);
            });
        };
        // A replaced panel that closes late must not clear its successor.
        Closed += (_, _) => { if (s_current == this) s_current = null; };
    }

    private void Place()
    {
        // Sizing to content is switched off so the size set by PlaceAt isn't recomputed from the
        // content.
        SizeToContent = SizeToContent.Manual;
        // Beside the region, on the side and edge with the most room left — the same clamping
        // the measurement label uses.
        double scale = _monitor.Scale;
        int Px(double dips) => (int)Math.Round(dips * scale);
        // Rounded up so the last partial pixel isn't cut off: 362 dips at scale 1.25 is 452.5,
        // giving 453 pixels.
        var panelSize = new Size(
            (int)Math.Ceiling(ActualWidth * scale),
            (int)Math.Ceiling(ActualHeight * scale));
        // The window is its card's own size plus the shadow every side — inset back out so the
        // card lands at the gap.
        var origin = PanelPlacement.Place(_anchor, panelSize, _monitor.WorkArea,
            Px(GapDips) - Px(ShadowDips), 0);

        var rect = new Rectangle(origin, panelSize);
        WindowHelpers.PlaceAt(this, rect, true);
        PlacedBounds = rect;
        // Shown now it's placed.
        Opacity = 1;
        if (TakesFocus && !WindowHelpers.PresentsOffScreen)
        {
            Activate();
            WindowHelpers.TakeForeground(WindowHelpers.Handle(this));
        }
        // Raised only after PlacedBounds is set, so handlers can read it.
        Placed?.Invoke();
    }
}
