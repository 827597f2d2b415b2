/*
 * Groups popups that open above their buttons and keeps only one open through button clicks. Add
 * wires each button to toggle its popup, closing every other popup first, and each popup's close
 * invokes the constructor's callback. Dismiss closes only popups the mouse is not over, while
 * CloseAll and CloseFor close unconditionally.
 */
namespace BelsaRel.Editor;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Palette = BelsaRel.Foundation.Palette;

sealed class Popovers(Action closed)
{
    readonly List<(Popup Popup, FrameworkElement Panel, ButtonBase Button)> _items = [];

    public Popup Add(ButtonBase button, FrameworkElement panel)
    {
        var popup = new Popup
        {
            Child = panel,
            PlacementTarget = button,
            Placement = PlacementMode.Top,
            HorizontalOffset = -10,
            StaysOpen = true,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
        };

        // Raised for every close, including those from CloseAll, so one click can invoke the
        // callback for another popup.
        popup.Closed += (_, _) => closed();

        button.Click += (_, _) =>
        {
            // Read before CloseAll; reading after would always yield true, so clicking an open
            // popup's button would reopen it instead of closing it.
            var open = !popup.IsOpen;

            CloseAll();

            popup.IsOpen = open;
        };

        _items.Add((popup, panel, button));

        return popup;
    }

    public void Dismiss()
    {
        // Unlike `Popup.StaysOpen = false`, This doesn't put every ComboBox
        // into expanded mode on close.

        foreach (var (popup, panel, button) in _items)
            if (popup.IsOpen && !panel.IsMouseOver && !button.IsMouseOver)
                popup.IsOpen = false;
    }

    public bool CloseAll()
    {
        // Lets callers know whether any popup was actually closed.
        var wasOpen = false;

        foreach (var (popup, _, _) in _items)
            if (popup.IsOpen)
            {
                popup.IsOpen = false;

                wasOpen = true;
            }

        return wasOpen;
    }

    public void CloseFor(ButtonBase button)
    {
        // Matches by reference, so every popup added with this exact button is closed.
        foreach (var (popup, _, trigger) in _items)
            if (ReferenceEquals(trigger, button))
                popup.IsOpen = false;
    }

    public static Border Panel(UIElement child, double padding = 14)
        => new()
        {
            Child = child,
            Background = Palette.Panel,
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new(1),
            CornerRadius = new(10),
            Padding = new(padding),
            Margin = new(10),
            Effect = new DropShadowEffect
            {
                BlurRadius = 16,
                ShadowDepth = 3,
                Direction = 270,
                Opacity = 0.25,
            },
        };
}
