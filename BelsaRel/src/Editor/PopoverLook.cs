using Avalonia.Controls;
using Avalonia.Controls.Documents;
using BelsaRel.Foundation;

namespace BelsaRel.Editor;

/// The shared look of the editor's pop-overs, with panel, border and text colours taken from the palette.
internal static class PopoverLook {
    /// Gives a pop-over's panel its background, border, corners, padding and default text colour.
    public static void Apply(Border panel) {
        panel.Background = Palette.Panel;
        panel.BorderBrush = Palette.PanelBorder;
        panel.BorderThickness = new Avalonia.Thickness(1);
        panel.CornerRadius = new Avalonia.CornerRadius(10);
        panel.Padding = new Avalonia.Thickness(14);
        // A zero margin stops the panel from carrying any margin of its own.
        panel.Margin = new Avalonia.Thickness(0);
        // Text inside the panel inherits this colour unless it sets its own.
        TextElement.SetForeground(panel, Palette.Text);
    }

    /// <summary>A small secondary label above the controls next to it.</summary>
    public static TextBlock Label(string text, double top = 0) => new() {
        Text = text, FontSize = 12, Foreground = Palette.SecondaryText,
        Margin = new Avalonia.Thickness(0, top, 0, 4), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
    };
}
