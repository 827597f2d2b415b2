using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BelsaRel.Resources;

namespace BelsaRel.Editor;

/// The Save GIF pop-over: how long the screen showed, whether the picture (when there is
/// one) sits on in every frame or just for the first few, whether the GIF loops, and Save.
internal sealed class GifPanel : Border {
    public GifPanel() {
        // The duration runs from 0.5 to 5 seconds in 0.5 steps and starts at 1.5.
        _duration = new Slider { Minimum = 0.5, Maximum = 5, TickFrequency = 0.5, IsSnapToTickEnabled = true, Value = 1.5, Width = 150, VerticalAlignment = VerticalAlignment.Center };
        _seconds = new TextBlock { FontSize = 12, Width = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // The shared group name makes the two choices exclusive.
        _withoutWith = new RadioButton { Content = Strings.Editor_GifWithoutWith, GroupName = "GifShow", IsChecked = true };
        _firstAdded = new RadioButton { Content = Strings.Editor_GifFirstAdded, GroupName = "GifShow" };
        _loop = new CheckBox { Content = Strings.Editor_GifLoop, IsChecked = true, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        PopoverLook.Apply(this);

        _duration.ValueChanged += (_, _) => ShowSeconds();
        // This fills in the label once, before the slider is first moved.
        ShowSeconds();

        var save = Ui.AccentButton(Strings.Common_SaveAs);
        save.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        save.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        // The values are read at click time. An unset loop box counts as no loop.
        save.Click += (_, _) => Save?.Invoke(Seconds, FirstAdded, _loop.IsChecked == true);

        var stack = new StackPanel { Width = 290 };
        stack.Children.Add(PopoverLook.Label(Strings.Editor_GifDuration));
        stack.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { _duration, _seconds } });
        stack.Children.Add(new Border { Height = 8 });
        stack.Children.Add(_withoutWith);
        stack.Children.Add(_firstAdded);
        stack.Children.Add(_loop);
        stack.Children.Add(save);
        Child = stack;
    }

    /// How long the capture is shown, in seconds, in 0.5s steps.
    public double Seconds => Math.Round(_duration.Value * 2) / 2;   
    /// <summary>
    /// A hidden choice counts as false, even if it was left checked from an earlier opening.
    /// </summary>
    public bool FirstAdded => _firstAdded.IsVisible && _firstAdded.IsChecked == true;
    public event Action<double, bool, bool>? Save; // seconds, picture in the first frames only, loop

    /// Reset every time the panel opens: the picture question only exists when there is a picture.
    public void Prepare(bool hasPicture) {
        _firstAdded.IsVisible = hasPicture;
        // Without a picture, the visible choice is selected so the group isn't left on the hidden
        // one.
        if (!hasPicture) _withoutWith.IsChecked = true;
    }

    /// <summary>
    /// "0.#" shows 1.5 or 2, with no trailing zero, using the user's decimal separator.
    /// </summary>
    private void ShowSeconds() => _seconds.Text = string.Format(Strings.Editor_GifSeconds, Seconds.ToString("0.#", CultureInfo.CurrentCulture));

    private readonly Slider _duration;
    private readonly TextBlock _seconds;
    private readonly RadioButton _withoutWith, _firstAdded;
    private readonly CheckBox _loop;
}
