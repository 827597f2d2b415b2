using System.Windows.Controls;

namespace BelsaRel.Foundation;

/// <summary>
/// A themed dialog with a heading, a text and caller-named buttons that does not block: Present
/// shows it and gives the index of the button pressed once it closes.
/// </summary>
public sealed class AlertDialog : Window
{
    private readonly TaskCompletionSource<int> _answer = new();

    /// <summary>
    /// <paramref name="primary"/> is the accented button Enter presses; <paramref name="cancel"/> the
    /// one Escape presses, and its index is also the answer when the dialog is closed otherwise.
    /// </summary>
    public AlertDialog(string title, string text, string[] buttons, int primary = 0, int cancel = -1)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // It has no owner, so it stays on top and reachable from the taskbar.
        Topmost = true;

        var texts = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };
        texts.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, MinWidth = 240, Margin = new Thickness(0, 0, 0, 8) });
        texts.Children.Add(new TextBlock { Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, MinWidth = 240 });

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        int answer = cancel;
        for (int i = 0; i < buttons.Length; i++)
        {
            int index = i;
            var button = new Button { Content = buttons[i], MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), IsDefault = i == primary, IsCancel = i == cancel };
            if (i == primary && Application.Current?.TryFindResource("AccentButtonStyle") is Style accent) button.Style = accent;
            button.Click += (_, _) => { answer = index; WindowClosing.CloseSafely(this); };
            row.Children.Add(button);
        }
        var footer = new Border
        {
            Child = row, Padding = new Thickness(24, 16, 24, 16),
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        var panel = new DockPanel { LastChildFill = true };
        panel.Children.Add(footer);
        panel.Children.Add(texts);
        Content = panel;

        Closed += (_, _) => _answer.TrySetResult(answer);
    }

    /// <summary>Shows the dialog in front and gives the index of the button pressed.</summary>
    public Task<int> Present()
    {
        WindowHelpers.Present(this);
        return _answer.Task;
    }
}
