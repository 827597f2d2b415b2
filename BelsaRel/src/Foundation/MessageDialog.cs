/*
 * Shows a modal message window built in code and returns the MessageBoxResult of the button
 * pressed. The public Show overload turns a MessageBoxButton set into choices with localized
 * labels, while Ask takes caller-labelled choices. Both hand a finished dialog to the private
 * Show, which chooses owner or topmost placement, plays the icon's sound and blocks in ShowDialog.
 * The constructor sets a dismiss result before any button exists, so closing by Escape or the
 * title bar returns it, and a button click overwrites it. When the thread-static Answer is set,
 * both entry points return its reply without building a window.
 */
namespace BelsaRel.Foundation;

using System;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelsaRel.Resources;

/// <summary>A themed stand-in for <see cref="MessageBox" />. The signature mirrors
/// <see cref="MessageBox" />, and the system sound follows the icon shown, like the real thing.</summary>
public sealed class MessageDialog : Window
{
    /// <summary>
    /// Holds the dismiss choice until a click replaces it, so the private Show returns whatever is
    /// left here when ShowDialog comes back.
    /// </summary>
    MessageBoxResult _result;

    /// <summary>Test seam: when set, it answers in place of showing a dialog.</summary>
    [ThreadStatic] internal static Func<string, MessageBoxResult>? Answer;

    /// <summary>
    /// Passes no owner and no preferred default, so the constructor makes the first button the
    /// default.
    /// </summary>
    public static MessageBoxResult Show(string message, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        => Show(null, message, caption, buttons, image, MessageBoxResult.None);

    public static MessageBoxResult Show(Window? owner, string message, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        // The hook sees only the message text, not the caption, buttons or icon.
        if (Answer is { } answer) { return answer(message); }
        // Pairs each result with its label, and this order becomes the button order. For example,
        // YesNo gives the Yes pair, then the No pair.
        var choices = Choices(buttons).Select(c => (Label(c), c)).ToArray();
        return Show(owner, new MessageDialog(null, message, caption, choices, image, defaultResult), image);
    }

    /// <summary>A confirmation with a heading of its own and caller-named buttons. When no default
    /// among the buttons is given, the first button is the default.</summary>
    public static MessageBoxResult Ask(Window? owner, string? heading, string message,
        MessageBoxImage image, MessageBoxResult defaultResult,
        params (string Label, MessageBoxResult Choice)[] buttons)
    {
        // Here the hook gets the heading instead of the message, and the ! treats it as non-null.
        if (Answer is { } answer) { return answer(heading!); }
        // Passes the generic caption, which the constructor shortens for the title.
        return Show(owner, new MessageDialog(heading, message, "BelsaRel Capture", buttons, image, defaultResult), image);
    }

    static MessageBoxResult Show(Window? owner, MessageDialog dialog, MessageBoxImage image)
    {
        // A null or hidden owner can't centre the dialog, so only a visible owner is attached.
        if (owner is { IsVisible: true })
        {
            // Centred over the window that asked, and kept above it.
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            // No owner to sit above, so stay on top and reachable from the taskbar.
            dialog.Topmost = true;
            dialog.ShowInTaskbar = true;
        }
        // The sound plays before the window shows. MessageBoxImage.None yields null, so nothing
        // plays.
        Sound(image)?.Play();
        dialog.ShowDialog();
        return dialog._result;
    }

    MessageDialog(string? heading, string message, string caption,
        (string Label, MessageBoxResult Choice)[] buttons, MessageBoxImage image,
        MessageBoxResult defaultResult)
    {
        // Applies the application's implicit Window style so the dialog follows the theme.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = caption == "BelsaRel Capture" ? "Capture" : caption;   // the old generic caption names the app, not the dialog
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var choices = buttons.Select(b => b.Choice).ToArray();
        // Picks Cancel if offered, otherwise No, otherwise Cancel for several buttons, otherwise
        // OK. For example, YesNo gives No and a lone OK gives OK. Ask with Yes and Retry gives
        // Cancel, which no button carries.
        var dismiss = choices.Contains(MessageBoxResult.Cancel) ? MessageBoxResult.Cancel
                    : choices.Contains(MessageBoxResult.No) ? MessageBoxResult.No
                    : choices.Length > 1 ? MessageBoxResult.Cancel
                    : MessageBoxResult.OK;
        _result = dismiss;
        // A default that isn't among the buttons falls back to the first one, which requires at
        // least one button.
        if (!choices.Contains(defaultResult)) { defaultResult = choices[0]; }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 22, 24, 22) };
        // Only the four named images return a glyph; any other shows no icon.
        if (Glyph(image) is (var glyph, var brush))
        {
            var icon = new TextBlock
            {
                Text = glyph, FontSize = 28, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 16, 0),
                FontFamily = (FontFamily)Application.Current.FindResource("IconFont"),
            };
            // A resource reference rather than a fixed brush lets the colour follow theme changes.
            icon.SetResourceReference(TextBlock.ForegroundProperty, brush);
            row.Children.Add(icon);
        }
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (heading != null)
        {
            // The heading keeps an 8-unit gap below it only when a message follows.
            texts.Children.Add(new TextBlock
            {
                Text = heading,
                TextWrapping = TextWrapping.Wrap, MaxWidth = 420, MinWidth = 240,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, message.Length > 0 ? 8 : 0),
            });
        }
        // With no heading the message always shows, even when empty. Under a heading it shows only
        // when non-empty.
        if (heading == null || message.Length > 0)
        {
            texts.Children.Add(new TextBlock
            {
                Text = message, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420, MinWidth = 240, FontSize = 14,
            });
        }
        row.Children.Add(texts);

        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach ((string label, MessageBoxResult choice) in buttons)
        {
            var button = new Button
            {
                Content = label, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0),
                IsDefault = choice == defaultResult, IsCancel = choice == dismiss,
            };
            // The default button gets the accent style unless it is also the dismiss button among
            // several, so a default of Cancel stays plain. A single button is always accented when
            // the style resource exists.
            if (choice == defaultResult && (choice != dismiss || choices.Length == 1)
                && Application.Current.TryFindResource("AccentButtonStyle") is Style accent)
            {
                button.Style = accent;
            }
            // Stores the choice before closing so the private Show returns it.
            button.Click += (_, _) => { _result = choice; WindowClosing.CloseSafely(this); };
            buttonRow.Children.Add(button);
        }

        var buttonsArea = new Border
        {
            Child = buttonRow, Padding = new Thickness(24, 16, 24, 16),
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
        };
        // The buttons are added first and docked to the bottom, so the text row fills the
        // remaining space.
        DockPanel.SetDock(buttonsArea, Dock.Bottom);
        var panel = new DockPanel { LastChildFill = true };
        panel.Children.Add(buttonsArea);
        panel.Children.Add(row);
        Content = panel;
        KeyDown += (_, e) =>
        {
            // When dismiss matches a button, that button's IsCancel answers Escape. When it
            // matches none, as with Yes and Retry, Escape closes here and _result keeps the
            // dismiss value.
            if (e.Key == Key.Escape && !choices.Contains(dismiss))   // no button answers Escape, so close here
            { WindowClosing.CloseSafely(this); e.Handled = true; return; }
            // Ctrl+C copies the dialog's text, like a standard message box
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Caption, heading and message, with a blank line between each.
                string copied = string.Join(Environment.NewLine + Environment.NewLine, new[] { caption, heading, message }.Where(t => !string.IsNullOrEmpty(t)));
                // A clipboard failure is ignored, and the key still counts as handled.
                try { Clipboard.SetText(copied); } catch { }
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Values other than the three multi-button sets fall back to a single OK.
    /// </summary>
    static MessageBoxResult[] Choices(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
        MessageBoxButton.YesNo => new[] { MessageBoxResult.Yes, MessageBoxResult.No },
        MessageBoxButton.YesNoCancel => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel },
        _ => new[] { MessageBoxResult.OK },
    };

    /// <summary>
    /// Any result other than Yes, No or Cancel gets the OK label.
    /// </summary>
    static string Label(MessageBoxResult choice) => choice switch
    {
        MessageBoxResult.Yes => Strings.Dialog_Yes,
        MessageBoxResult.No => Strings.Dialog_No,
        MessageBoxResult.Cancel => Strings.Dialog_Cancel,
        _ => Strings.Dialog_OK,
    };

    /// <summary>
    /// Returns the glyph text and the resource key of its brush, or null when no icon is shown.
    /// </summary>
    static (string Glyph, string Brush)? Glyph(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Error => ("\uEA39", "SystemFillColorCriticalBrush"),
        MessageBoxImage.Warning => ("\uE7BA", "SystemFillColorCautionBrush"),
        MessageBoxImage.Information => ("\uE946", "AccentTextFillColorPrimaryBrush"),
        MessageBoxImage.Question => ("\uE9CE", "AccentTextFillColorPrimaryBrush"),
        _ => null,
    };

    /// <summary>
    /// Uses the same icon-to-sound pairing as the standard message box, and any other image plays
    /// nothing.
    /// </summary>
    static SystemSound? Sound(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Error => SystemSounds.Hand,
        MessageBoxImage.Warning => SystemSounds.Exclamation,
        MessageBoxImage.Information => SystemSounds.Asterisk,
        MessageBoxImage.Question => SystemSounds.Question,
        _ => null,
    };
}
