/*
 * Builds a fixed-width panel of GIF options: a duration slider with a live seconds readout, a
 * choice between two before-and-after modes, a loop box and a save button. The duration and loop
 * values live in static fields shared by every sheet. They change only when save is clicked, and
 * Prepare copies them back into the controls. Options reads the controls into a
 * BeforeAfterGifOptions, and the save button hands that value to the callback from the
 * constructor.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Editor;

/// <summary>
/// The options for a before-and-after GIF, with a button that saves it.
/// The last saved duration and loop setting are kept for the next time.
/// </summary>
internal sealed class BeforeAfterGifSheet : StackPanel
{
    /// <summary>
    /// Static, so a value saved from one sheet is what the next Prepare shows, on any instance.
    /// </summary>
    private static double s_seconds = 1.5;
    private static bool s_loop = true;

    private readonly Slider _duration;
    private readonly TextBlock _durationValue;
    private readonly RadioButton _withoutWith;
    private readonly RadioButton _firstAdded;
    private readonly CheckBox _loop;

    public BeforeAfterGifSheet(Action<BeforeAfterGifOptions> save)
    {
        Width = 268;
        SetValue(TextElement.ForegroundProperty, Palette.Text);

        _durationValue = new TextBlock
        {
            FontSize = 12,
            Foreground = Palette.SecondaryText,
            TextAlignment = TextAlignment.Right,
        };
        // Tabular digits keep every numeral the same width, so the readout does not jitter while
        // the slider moves.
        Typography.SetNumeralAlignment(_durationValue, FontNumeralAlignment.Tabular);
        var durationLabel = new DockPanel();
        // The value is docked right and added first, so the title added after it fills the space
        // left over.
        DockPanel.SetDock(_durationValue, Dock.Right);
        durationLabel.Children.Add(_durationValue);
        durationLabel.Children.Add(new TextBlock
        {
            Text = Strings.Editor_GifDuration,
            FontSize = 12,
            Foreground = Palette.SecondaryText,
        });

        _duration = new Slider
        {
            Minimum = 0.5,
            Maximum = 5,
            TickFrequency = 0.1,
            IsSnapToTickEnabled = true,
            SmallChange = 0.1,
            LargeChange = 0.5,
            Value = s_seconds,
            Margin = new Thickness(0, 2, 0, 12),
        };
        // The name a screen reader announces when the slider takes the focus.
        AutomationProperties.SetName(_duration, Strings.Editor_GifDuration);
        // The slider snaps to steps of 0.1 between 0.5 and 5, so a drag to 1.53 lands on 1.5.
        _duration.ValueChanged += (_, _) => ShowDuration();
        // Fills the readout once here, because ValueChanged does not fire for the initial value.
        ShowDuration();

        // The group name is unique to this instance, so radio buttons from another sheet never
        // join this group.
        var group = "BeforeAfterGif" + Guid.NewGuid().ToString("N");
        _withoutWith = Choice(Strings.Editor_GifWithoutWith, group);
        _firstAdded = Choice(Strings.Editor_GifFirstAdded, group);
        _withoutWith.IsChecked = true;

        _loop = new CheckBox
        {
            Content = Strings.Editor_GifLoop,
            IsChecked = s_loop,
            MinWidth = 0,
            Margin = new Thickness(0, 6, 0, 14),
        };

        var saveButton = new Button
        {
            Content = Strings.Editor_GifSave,
            MinWidth = 96,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        saveButton.SetResourceReference(StyleProperty, "AccentButtonStyle");
        saveButton.Click += (_, _) =>
        {
            // Options is read once, so the remembered values and the callback receive the same
            // clamped result.
            var options = Options;
            s_seconds = options.FrameSeconds;
            s_loop = options.Loop;
            save(options);
        };

        // The order of the children is the top-to-bottom order on screen.
        Children.Add(durationLabel);
        Children.Add(_duration);
        Children.Add(_withoutWith);
        Children.Add(_firstAdded);
        Children.Add(_loop);
        Children.Add(saveButton);
    }

    private static RadioButton Choice(string title, string group) => new()
    {
        // The title wraps: this sheet must keep its width in every
        // language, or it scrolls sideways.
        Content = new TextBlock
        {
            Text = title,
            TextWrapping = TextWrapping.Wrap
        },
        GroupName = group,
        MinWidth = 0,
        Margin = new Thickness(0, 0, 0, 6),
    };

    /// <summary>Shows the slider's value as a number of seconds.</summary>
    private void ShowDuration() => _durationValue.Text = string.Format(
        Strings.Editor_GifSeconds,
        BeforeAfterGifOptions.SecondsText(_duration.Value, CultureInfo.CurrentCulture));

    /// <summary>
    /// Offers the added picture only when there is one, and opens with the
    /// duration and loop setting last saved.
    /// </summary>
    public void Prepare(bool hasAddedPicture)
    {
        _firstAdded.Visibility =
            hasAddedPicture ? Visibility.Visible : Visibility.Collapsed;
        // A hidden choice must not stay checked, so the other mode is checked in its place.
        if (!hasAddedPicture)
        {
            _withoutWith.IsChecked = true;
        }

        _duration.Value = s_seconds;
        _loop.IsChecked = s_loop;
    }

    public bool OffersAddedPicture => _firstAdded.Visibility == Visibility.Visible;

    /// <summary>
    /// The added-picture mode is picked only while it is offered and checked. In every other case
    /// the result is WithoutWith.
    /// </summary>
    public BeforeAfterGifOptions Options => new(
        BeforeAfterGifOptions.ClampSeconds(_duration.Value),
        OffersAddedPicture && _firstAdded.IsChecked == true
            ? BeforeAfterShow.FirstAdded
            : BeforeAfterShow.WithoutWith,
        _loop.IsChecked == true);
}
