using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace BelsaRel.Direct;

/// <summary>
/// Five stars to rate with: a click sets the rating, the arrow keys and 1 to 5 change it, and
/// the stars up to the one under the pointer light up as a preview. 0 is no rating.
/// </summary>
public sealed class StarRating : UserControl
{
    private static readonly Brush Lit = new SolidColorBrush(Color.FromRgb(245, 180, 0));
    private static readonly Brush Unlit = new SolidColorBrush(Color.FromArgb(150, 128, 128, 128));

    private readonly TextBlock[] _stars = new TextBlock[5];
    private int _value;

    /// <summary>The star under the pointer, or 0.</summary>
    private int _hover;

    public StarRating()
    {
        Focusable = true;
        IsTabStop = true;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Background = Brushes.Transparent };
        for (int i = 0; i < _stars.Length; i++)
        {
            int stars = i + 1;
            var star = new TextBlock { FontSize = 28, Padding = new Thickness(0, 0, 6, 0), Cursor = Cursors.Hand };
            star.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
            star.MouseEnter += (_, _) => { _hover = stars; Show(); };
            star.MouseLeftButtonUp += (_, _) => { Value = stars; Focus(); };
            _stars[i] = star;
            row.Children.Add(star);
        }
        row.MouseLeave += (_, _) => { _hover = 0; Show(); };
        Content = row;
        Show();
    }

    /// <summary>The rating, 0 to 5.</summary>
    public int Value
    {
        get => _value;
        set
        {
            _value = Math.Clamp(value, 0, _stars.Length);
            Show();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        int? value = e.Key switch
        {
            Key.Right or Key.Up => Value + 1,
            Key.Left or Key.Down => Value - 1,
            Key.Home => 1,
            Key.End => _stars.Length,
            >= Key.D1 and <= Key.D5 => e.Key - Key.D0,
            >= Key.NumPad1 and <= Key.NumPad5 => e.Key - Key.NumPad0,
            _ => null,
        };
        if (value is { } v)
        {
            Value = Math.Max(1, v);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    private void Show()
    {
        int shown = _hover > 0 && IsEnabled ? _hover : _value;
        for (int i = 0; i < _stars.Length; i++)
        {
            bool lit = i < shown;
            // Segoe's filled and outlined star.
            _stars[i].Text = lit ? "\uE735" : "\uE734";
            _stars[i].Foreground = lit ? Lit : Unlit;
        }
        AutomationProperties.SetItemStatus(this, $"{_value}/{_stars.Length}");
    }
}
