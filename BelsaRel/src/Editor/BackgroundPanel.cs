/*
 * Builds the side panel that edits the document's background (fill, padding, corner radius,
 * shadow, aspect) and its edge effects (torn sides, fade, perspective tilt and amount). Each
 * control writes straight into the document through UpdateBackground or UpdateEdges as the user
 * acts. Refresh works the other way: it copies the document's current state into the controls,
 * raising _syncing so that handlers which fire on programmatic changes do not write the values
 * back. Slider drags are wrapped in the document's BeginChange and EndChange calls.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Editor;

/// <summary>
/// The right-hand panel that dresses the screenshot up for sharing: the
/// backgrounds, the corners and shadow around it, and the torn edges, the
/// sides a screenshot is sometimes cut back and the 3D tilt it is shown at.
/// </summary>
internal sealed class BackgroundPanel : Border
{
    private readonly EditorDocument _document;
    private readonly CheckBox _enabled;
    private readonly Slider _padding;
    private readonly TextBlock _paddingValue = Value();
    private readonly Slider _cornerRadius;
    private readonly TextBlock _cornerRadiusValue = Value();
    private readonly CheckBox _shadow;
    private readonly ToggleButton[] _aspects;
    private readonly CheckBox _torn;
    private readonly FrameworkElement _tornSides;
    private readonly ToggleButton[] _tornChoices;
    private readonly CheckBox _fade;
    private readonly ComboBox _perspective;
    private readonly FrameworkElement _amounts;
    private readonly ToggleButton[] _amountChoices;
    private readonly StackPanel _options = new StackPanel();
    /// <summary>
    /// Each fill is paired with its chip so that Refresh can ring the chosen one. Swatch adds an
    /// entry for every chip it builds.
    /// </summary>
    private readonly List<(BackgroundFill Fill, Border Swatch)> _swatches = [];
    /// <summary>
    /// True only while Refresh runs. The slider and combo box handlers check it because their
    /// change events also fire when Refresh sets values in code.
    /// </summary>
    private bool _syncing;

    public BackgroundPanel(EditorDocument document)
    {
        _document = document;
        Width = 252;
        Background = Palette.Panel;
        BorderBrush = Palette.PanelBorder;
        BorderThickness = new Thickness(1, 0, 0, 0);

        _enabled = new CheckBox
        {
            Content = new TextBlock { Text = Strings.Editor_Background, FontSize = 14, FontWeight = FontWeights.SemiBold },
            Focusable = false,
            MinWidth = 0,
            Margin = new Thickness(0, 0, 0, 14),
        };
        // Click is raised only by the user, not when Refresh sets IsChecked, so the check box
        // handlers need no _syncing guard.
        _enabled.Click += (_, _) => _document.SetBackgroundEnabled(_enabled.IsChecked == true);

        var swatches = new UniformGrid { Columns = 4, Margin = new Thickness(-3, 0, -3, 12) };
        // A gradient chip passes its preset's index to GradientFill, so the chips follow the order
        // of GradientPreset.All. The solid colours come after them.
        for (var gradient = 0; gradient < GradientPreset.All.Length; gradient++)
        {
            swatches.Children.Add(Swatch(new GradientFill(gradient), GradientPreset.All[gradient].SwatchBrush()));
        }

        foreach (var color in GradientPreset.Solids)
        {
            swatches.Children.Add(Swatch(new SolidFill(color), ColorMath.Brush(color)));
        }

        // Padding runs from 0 to 240 and corner radius from 0 to 40. MakeSlider passes each value
        // through Geo.Round before it reaches the document.
        _padding = MakeSlider(240, value => _document.UpdateBackground(background => background with { Padding = value }));
        _cornerRadius = MakeSlider(40, value => _document.UpdateBackground(background => background with { CornerRadius = value }));

        _shadow = new CheckBox { Content = Strings.Editor_BackgroundShadow, Focusable = false, MinWidth = 0, Margin = new Thickness(0, 4, 0, 14) };
        _shadow.Click += (_, _) => _document.UpdateBackground(background => background with { Shadow = _shadow.IsChecked == true });

        var aspects = Ui.Segmented(BackgroundAspects.All.Select(BackgroundAspects.Title), out _aspects, minWidth: 52);
        aspects.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        for (var index = 0; index < _aspects.Length; index++)
        {
            // The value is copied into a local on each pass, so each click handler keeps its own
            // aspect. Button i matches BackgroundAspects.All[i] because the buttons are built from
            // that same sequence.
            var value = BackgroundAspects.All[index];
            _aspects[index].Click += (_, _) => _document.UpdateBackground(background => background with { Aspect = value });
        }

        _options.Children.Add(swatches);
        _options.Children.Add(Header(Strings.Editor_Padding, _paddingValue));
        _options.Children.Add(_padding);
        _options.Children.Add(Header(Strings.Editor_CornerRadius, _cornerRadiusValue));
        _options.Children.Add(_cornerRadius);
        _options.Children.Add(_shadow);
        _options.Children.Add(new TextBlock { Text = Strings.Editor_AspectRatio, FontSize = 12, Foreground = Palette.SecondaryText, Margin = new Thickness(0, 0, 0, 6) });
        _options.Children.Add(aspects);

        _torn = new CheckBox { Content = Strings.Editor_TornEdge, Focusable = false, MinWidth = 0 };
        // Checking the box keeps any sides already chosen and falls back to Bottom. Unchecking
        // sets Torn to null, which Refresh reads as off and uses to hide the side choices.
        _torn.Click += (_, _) => _document.UpdateEdges(edges =>
            edges with { Torn = _torn.IsChecked == true ? edges.Torn ?? TornSides.Bottom : null });

        var sides = Ui.TextSegmented([Strings.Overlays_Bottom, Strings.Overlays_Right, Strings.Editor_EdgeAllSides], out _tornChoices, compact: true);
        sides.Margin = new Thickness(0, 6, 0, 0);
        AutomationProperties.SetName(sides, Strings.Editor_TornEdge);
        for (var index = 0; index < _tornChoices.Length; index++)
        {
            // The button index is cast straight to TornSides. The button order (bottom, right, all
            // sides) must therefore match the enum's underlying values 0, 1 and 2.
            var on = (TornSides)index;
            _tornChoices[index].Click += (_, _) => _document.UpdateEdges(edges => edges with { Torn = on });
        }
        _tornSides = sides;

        _fade = new CheckBox { Content = Strings.Editor_FadeEdges, Focusable = false, MinWidth = 0, Margin = new Thickness(0, 12, 0, 12) };
        _fade.Click += (_, _) =>
        {
            var on = _fade.IsChecked == true;
            _document.UpdateEdges(edges => edges with { Fade = on });
        };

        _perspective = new ComboBox { Focusable = false, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Index 0 stands for no tilt, index 1 for left and index 2 for right. Both the switch
        // below and the one in Refresh depend on this order.
        _perspective.Items.Add(Strings.Settings_CountdownOff);
        _perspective.Items.Add(Strings.Editor_TiltLeft);
        _perspective.Items.Add(Strings.Editor_TiltRight);
        AutomationProperties.SetName(_perspective, Strings.Editor_Perspective);
        _perspective.SelectionChanged += (_, _) =>
        {
            // A SelectedIndex of -1 means nothing is selected, so there is no tilt to write.
            if (_syncing || _perspective.SelectedIndex < 0)
            {
                return;
            }

            var tilt = _perspective.SelectedIndex switch
            {
                1 => (Tilt?)Tilt.Left,
                2 => Tilt.Right,
                _ => null,
            };
            // Re-picking the current tilt causes no document update.
            if (tilt != _document.State.Edges.Perspective)
            {
                _document.UpdateEdges(edges => edges with { Perspective = tilt });
            }
        };

        _amounts = Ui.TextSegmented([Strings.Camera_Small, Strings.Camera_Medium], out _amountChoices, compact: true);
        _amounts.Margin = new Thickness(0, 6, 0, 0);
        AutomationProperties.SetName(_amounts, Strings.Editor_Perspective);
        for (var index = 0; index < _amountChoices.Length; index++)
        {
            // As with the torn sides, the button index is cast to TiltAmount, so small and medium
            // must be values 0 and 1.
            var amount = (TiltAmount)index;
            _amountChoices[index].Click += (_, _) => _document.UpdateEdges(edges => edges with { PerspectiveAmount = amount });
        }

        var edges = new StackPanel();
        edges.Children.Add(new Border { Height = 1, Background = Palette.PanelBorder, Margin = new Thickness(0, 16, 0, 14) });
        edges.Children.Add(new TextBlock { Text = Strings.Editor_EdgeEffects, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        edges.Children.Add(_torn);
        edges.Children.Add(_tornSides);
        edges.Children.Add(_fade);
        edges.Children.Add(new TextBlock { Text = Strings.Editor_Perspective, FontSize = 12, Foreground = Palette.SecondaryText, Margin = new Thickness(0, 0, 0, 6) });
        edges.Children.Add(_perspective);
        edges.Children.Add(_amounts);

        var content = new StackPanel { Margin = new Thickness(16) };
        content.Children.Add(_enabled);
        content.Children.Add(_options);
        content.Children.Add(edges);

        Child = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    }

    /// <summary>Brings the panel's controls in line with the document's background and edges.</summary>
    public void Refresh()
    {
        // The controls are set from the document here, so their own change handlers must not
        // write the same values back.
        _syncing = true;
        // The finally block clears _syncing even if a step throws. Without it, every later slider
        // and combo box change would be ignored.
        try
        {
            var background = _document.State.Background;
            var edges = _document.State.Edges;
            _enabled.IsChecked = background.IsEnabled;
            // The background's own options only apply while it is on.
            _options.IsEnabled = background.IsEnabled;
            // While the background is off, its options are both disabled and drawn at half
            // opacity.
            _options.Opacity = background.IsEnabled ? 1 : 0.5;
            _padding.Value = background.Padding;
            // The label shows the value after Geo.Round, the same rounding the slider handler
            // applies when it writes.
            _paddingValue.Text = Geo.Round(background.Padding).ToString();
            _cornerRadius.Value = background.CornerRadius;
            _cornerRadiusValue.Text = Geo.Round(background.CornerRadius).ToString();
            _shadow.IsChecked = background.Shadow;
            for (var index = 0; index < _aspects.Length; index++)
            {
                _aspects[index].IsChecked = BackgroundAspects.All[index] == background.Aspect;
            }

            // The chosen fill's chip gets an accent ring.
            foreach (var (fill, swatch) in _swatches)
            {
                // Matching uses fill.Equals, so the ring goes on every chip whose fill equals the
                // document's current fill.
                swatch.BorderBrush = fill.Equals(background.Fill) ? Palette.Accent : Brushes.Transparent;
            }

            _torn.IsChecked = edges.Torn != null;
            _tornSides.Visibility = edges.Torn != null ? Visibility.Visible : Visibility.Collapsed;
            for (var index = 0; index < _tornChoices.Length; index++)
            {
                // When Torn is null, no index matches, so no side button is checked.
                _tornChoices[index].IsChecked = edges.Torn == (TornSides)index;
            }

            _fade.IsChecked = edges.Fade;
            // Setting SelectedIndex here raises SelectionChanged. The handler returns early
            // because _syncing is set.
            _perspective.SelectedIndex = edges.Perspective switch
            {
                Tilt.Left => 1,
                Tilt.Right => 2,
                _ => 0,
            };
            // Without a tilt, the amount buttons are hidden, but PerspectiveAmount stays unchanged
            // and still checks its button.
            _amounts.Visibility = edges.Perspective != null ? Visibility.Visible : Visibility.Collapsed;
            for (var index = 0; index < _amountChoices.Length; index++)
            {
                _amountChoices[index].IsChecked = edges.PerspectiveAmount == (TiltAmount)index;
            }
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// The outer border is the 2-pixel ring, transparent until Refresh gives it the accent brush.
    /// The inner border shows the fill's brush with a faint grey outline.
    /// </summary>
    private Border Swatch(BackgroundFill fill, Brush brush)
    {
        var chip = new Border
        {
            Child = new Border
            {
                Height = 34,
                CornerRadius = new CornerRadius(7),
                Background = brush,
                BorderBrush = ColorMath.Brush(Color.FromArgb(40, 128, 128, 128)),
                BorderThickness = new Thickness(1),
            },
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent,
            Padding = new Thickness(1.5),
            Margin = new Thickness(1, 1, 1, 3),
            Cursor = Cursors.Hand,
        };
        chip.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the event handled stops the mouse-up from bubbling to parent elements.
            e.Handled = true;
            _document.UpdateBackground(background => background with { Fill = fill });
        };
        _swatches.Add((fill, chip));
        return chip;
    }

    private Slider MakeSlider(double maximum, Action<double> set)
    {
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = maximum,
            Focusable = false,
            Margin = new Thickness(0, 2, 0, 10),
            LargeChange = 8,
            SmallChange = 1,
        };
        // ValueChanged also fires when Refresh sets Value, so the write to the document is skipped
        // while _syncing is set.
        slider.ValueChanged += (_, e) =>
        {
            if (!_syncing)
            {
                set(Geo.Round(e.NewValue));
            }
        };
        // Each slider captures its own flag. The flag records whether this slider's drag opened
        // the document's change, so only that drag closes it.
        var ownsChange = false;
        slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) =>
        {
            // If the document is already in a change, the drag neither begins a second one nor
            // ends the outer one.
            ownsChange = !_document.IsChanging;
            if (ownsChange)
            {
                _document.BeginChange();
            }
        }), handledEventsToo: true);
        slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) =>
        {
            if (ownsChange)
            {
                _document.EndChange();
            }

            // The flag is cleared after every drag, so a stale true cannot lead to an extra
            // EndChange.
            ownsChange = false;
        }), handledEventsToo: true);
        return slider;
    }

    private static FrameworkElement Header(string title, TextBlock value)
    {
        var row = new DockPanel();
        // The value is docked right and added first, so the title, added last, fills the rest of
        // the row on the left.
        DockPanel.SetDock(value, Dock.Right);
        row.Children.Add(value);
        row.Children.Add(new TextBlock { Text = title, FontSize = 12, Foreground = Palette.SecondaryText });
        return row;
    }

    /// <summary>
    /// Shared style for the small right-aligned readouts next to the padding and corner radius
    /// headers.
    /// </summary>
    private static TextBlock Value() => new()
    {
        FontSize = 12,
        Foreground = Palette.SecondaryText,
        Opacity = 0.8,
        TextAlignment = TextAlignment.Right,
    };
}
