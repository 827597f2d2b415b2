/*
 * Builds the controls of a recording bar: a rounded capsule, thin dividers, bar text, icon buttons
 * and toggles, a crimson record button, and segmented toggles held in a shared well. Each factory
 * returns a new, fully styled control, and callers nest them, for example passing a row of buttons
 * to Capsule. Icon buttons and icon toggles both go through Glyph, which gives them the same size,
 * transparency and icon font. Every click handler calls the caller's Action and ignores the sender
 * and event arguments.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Recording;

/// <summary>Recording-bar chrome shared by every desktop.</summary>
internal static class RecordingStyles
{
    /// <summary>
    /// Only the resting background of RedButton uses this color; the hover and pressed shades are
    /// separate literals, so changing it leaves those shades unchanged.
    /// </summary>
    public static readonly Color RedColor = Color.FromRgb(232, 17, 35);
    /// <summary>The bar itself: a lifted, rounded plane with a soft shadow.</summary>
    public static Border Capsule(Control child) => new()
    {
        Child = child,
        Background = Palette.Panel,
        BorderBrush = Palette.PanelBorder,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(22),
        Height = 44,
        Padding = new Thickness(10, 0),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        BoxShadow = BoxShadows.Parse("0 3 14 0 #4D000000"),
    };
    public static Rectangle Divider() => new()
    {
        Width = 1, Height = 20, Margin = new Thickness(7, 0),
        // A 1px rule a touch darker than the bar.
        Fill = new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80)),
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// The "tnum" feature asks for tabular figures, so every digit has the same width and changing
    /// numbers do not make the text grow or shrink.
    /// </summary>
    public static TextBlock BarText(string text = "", double size = 13, FontWeight weight = FontWeight.Normal) => new()
    {
        Text = text, Foreground = Palette.Text, FontSize = size, FontWeight = weight,
        VerticalAlignment = VerticalAlignment.Center,
        FontFeatures = FontFeatureCollection.Parse("tnum"),
    };
    public static Button GlyphButton(string glyph, string toolTip, Action click)
    {
        var button = new Button { Content = glyph };
        Glyph(button);
        ToolTip.SetTip(button, toolTip);
        // The action runs on every Click, with no check of the button's state.
        button.Click += (_, _) => click();
        return button;
    }
    public static ToggleButton GlyphToggle(string glyph, string toolTip, Action<bool> changed)
    {
        var toggle = new ToggleButton { Content = glyph, Margin = new Thickness(1, 0) };
        // Glyph takes a Button, and ToggleButton derives from Button, so toggles get the same
        // size, font and cursor as plain glyph buttons.
        Glyph(toggle); ToolTip.SetTip(toggle, toolTip);
        // IsChecked is a nullable bool, so comparing with true maps an indeterminate null to
        // false. Click is raised after the toggle has flipped, so the action receives the new
        // state.
        toggle.Click += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }
    /// <summary>
    /// s.Is&lt;Button&gt;() also matches ToggleButton, so this style sets the icon font
    /// on the presenter inside both kinds of button without touching the button's own font.
    /// </summary>
    static Style GlyphStyle => new(s => s.Is<Button>().Template().OfType<ContentPresenter>())
    {
        Setters = { new Setter(ContentPresenter.FontFamilyProperty, Icons.Regular),
                    new Setter(ContentPresenter.FontSizeProperty, 15d) },
    };
    static void Glyph(Button button)
    {
        // GlyphStyle builds a new Style on each read, so each button gets its own instance, and
        // adding it to the button limits the selector to that button's own template.
        button.Styles.Add(GlyphStyle);
        // The size is fixed at 34 by 30 with zero padding, so the 15-point glyph sits centered
        // rather than being pushed aside by the theme's default padding.
        button.Width = 34; button.Height = 30; button.Padding = new Thickness(0);
        button.Background = Brushes.Transparent; button.BorderThickness = new Thickness(0);
        button.Foreground = Palette.Text; button.HorizontalContentAlignment = HorizontalAlignment.Center; button.VerticalContentAlignment = VerticalAlignment.Center; button.VerticalAlignment = VerticalAlignment.Center;
        // Buttons that cannot take focus leave keyboard focus where it was when clicked.
        button.Cursor = new Cursor(StandardCursorType.Hand); button.Focusable = false;
    }
    /// <summary>The record button: a crimson button with the filled glyph and a label.</summary>
    public static Button RedButton(string filledGlyph, double glyphSize, string label, string toolTip, Action click)
    {
        var content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        content.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = filledGlyph, FontFamily = Icons.FilledFont, FontSize = glyphSize, Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        });
        content.Children.Add(new Avalonia.Controls.TextBlock
        {
            Text = label, Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The resting background comes from RedColor, while the resources below replace the
        // theme's hover and pressed brushes for this button only.
        var crimson = new SolidColorBrush(RedColor);
        var button = new Button
        {
            Content = content,
            Background = crimson,
            Padding = new Thickness(14, 5),
            Margin = new Thickness(6, 0, 2, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = false,
            // Brighter red on hover, darker red while pressed, white text throughout.
            Resources =
            {
                ["ButtonBackgroundPointerOver"] = new SolidColorBrush(Color.FromRgb(240, 60, 75)),
                ["ButtonBackgroundPressed"] = new SolidColorBrush(Color.FromRgb(196, 14, 30)),
                ["ButtonForegroundPointerOver"] = Brushes.White,
                ["ButtonForegroundPressed"] = Brushes.White,
            },
        };
        ToolTip.SetTip(button, toolTip);
        button.Click += (_, _) => click();
        return button;
    }
    /// <summary>
    /// One neutral, rounded well holding connected toggle segments side by side.
    /// </summary>
    public static Border SegmentWell(params ToggleButton[] segments)
    {
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        // Segments keep their argument order; with no segments the well is just its padded
        // background.
        foreach (var segment in segments) row.Children.Add(segment);
        return new Border
        {
            Child = row,
            Background = new SolidColorBrush(Color.FromArgb(0x1C, 0x80, 0x80, 0x80)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
    public static ToggleButton Segment(string text, string toolTip, Action click)
    {
        var segment = new ToggleButton
        {
            Content = text,
            FontSize = 12.5, FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(12, 4), MinWidth = 52,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = Palette.Text, CornerRadius = new CornerRadius(4),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand), Focusable = false,
        };
        ToolTip.SetTip(segment, toolTip);
        // Nothing here unchecks sibling segments: a click flips only this toggle, and keeping one
        // segment selected is left to the caller's action.
        segment.Click += (_, _) => click();
        return segment;
    }
}
