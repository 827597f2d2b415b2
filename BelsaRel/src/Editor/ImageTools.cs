using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Editor;

/// The image menu — orientation and canvas size — beside a direct Add picture button:
/// both the opened image's change and additions to it.
internal sealed class ImageTools
{
    /// <summary>
    /// The text of these two keys appears as the gesture hint beside the rotate menu items; the
    /// MenuItem only displays that text and does not bind the key.
    /// </summary>
    public static readonly HotKey RotateLeftKey = new(ModifierKeys.Control, Key.L);
    public static readonly HotKey RotateRightKey = new(ModifierKeys.Control, Key.R);

    private readonly EditorDocument _document;
    private readonly ImageActions _actions;
    private readonly ContextMenu _menu;
    /// <summary>
    /// Both popups have StaysOpen set to true, so they close only through Close, Dismiss, Applied
    /// or the callbacks of the add panel, never by themselves on an outside click.
    /// </summary>
    private readonly Popup _canvasPopup;
    private readonly CanvasSizePanel _canvasPanel;
    private readonly Popup _addPopup;
    private readonly AddPicturePanel _addPanel;

    public ImageTools(EditorDocument document, ImageActions actions)
    {
        _document = document;
        _actions = actions;

        // The button content is an icon glyph followed by a smaller arrow glyph in a horizontal
        // stack; SetResourceReference looks up the font on each resource change, so the glyphs
        // follow a swapped IconFont resource.
        var icon = new TextBlock { Text = "\uE7AD", FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        var arrow = new TextBlock { Text = "\uE70D", FontSize = 8, Margin = new Thickness(3, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        arrow.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        var group = new StackPanel { Orientation = Orientation.Horizontal };
        group.Children.Add(icon);
        group.Children.Add(arrow);
        ImageButton = Ui.IconButton(group, Strings.Editor_ImageMenu);
        ImageButton.Width = 46;

        // The menu opens under the button, and each item calls into ImageActions; the two rotate
        // items show their hotkey text.
        _menu = new ContextMenu { PlacementTarget = ImageButton, Placement = PlacementMode.Bottom };
        _menu.Items.Add(Item(Strings.Editor_RotateLeft, () => actions.Orient(ImageOrientation.RotateLeft), RotateLeftKey.ToString()));
        _menu.Items.Add(Item(Strings.Editor_RotateRight, () => actions.Orient(ImageOrientation.RotateRight), RotateRightKey.ToString()));
        _menu.Items.Add(new Separator());
        _menu.Items.Add(Item(Strings.Editor_FlipHorizontal, () => actions.Orient(ImageOrientation.FlipHorizontal)));
        _menu.Items.Add(Item(Strings.Editor_FlipVertical, () => actions.Orient(ImageOrientation.FlipVertical)));
        _menu.Items.Add(new Separator());
        _menu.Items.Add(Item(Strings.Editor_CanvasSize, OpenCanvasSize));
        AutomationProperties.SetName(_menu, Strings.Editor_ImageMenu);
        // Close runs before the menu opens, so the context menu, the canvas popup and the add
        // popup are never open together.
        ImageButton.Click += (_, _) =>
        {
            Close();
            _menu.IsOpen = true;
        };

        // The Closed handler runs on every close path: after Applied, from Dismiss and from Close.
        // Each time it closes the colour palette, calls CancelCanvasSize on the document and
        // returns focus to the canvas.
        _canvasPanel = new CanvasSizePanel(document);
        _canvasPopup = BelowButton(ImageButton, _canvasPanel);
        _canvasPanel.Applied += () => _canvasPopup.IsOpen = false;
        _canvasPopup.Opened += (_, _) => _canvasPanel.FocusFirst();
        _canvasPopup.Closed += (_, _) =>
        {
            _canvasPanel.ClosePalette();
            _document.CancelCanvasSize();
            actions.FocusCanvas();
        };

        AddPictureButton = Ui.IconButton(Icons.AddPicture(), Strings.Editor_AddPicture);
        // The lambdas read _addPopup when they are invoked, not when they are created, so it is
        // already assigned on the next line by the time any of them runs. Each one closes the
        // popup before it starts its action.
        _addPanel = new AddPicturePanel(
            () => { _addPopup.IsOpen = false; actions.NewCapture(); },
            () => { _addPopup.IsOpen = false; actions.FromFile(); },
            file => { _addPopup.IsOpen = false; actions.AddRecent(file); });
        _addPopup = BelowButton(AddPictureButton, _addPanel);
        _addPopup.Closed += (_, _) => actions.FocusCanvas();
        AddPictureButton.Click += (_, _) =>
        {
            // The state is read before Close, because Close sets IsOpen to false; this makes the
            // button a toggle, so a click while the popup is open only closes it.
            bool open = !_addPopup.IsOpen;
            Close();
            if (!open)
            {
                return;
            }
            // The panel is refilled with the shared recent captures and the button's scale on
            // every open, so it reflects the list as it is at that moment.
            _addPanel.Fill(RecentCaptures.Shared.Files, BelsaRel.Foundation.WindowHelpers.Scale(AddPictureButton));
            _addPopup.IsOpen = true;
        };
    }

    public Button ImageButton { get; }
    public Button AddPictureButton { get; }

    /// <summary>
    /// Only the two Popup objects are exposed; the ContextMenu is not among them.
    /// </summary>
    public IEnumerable<UIElement> Popups => [_canvasPopup, _addPopup];

    /// <summary>
    /// The gesture is only display text and is left unset when null; the click simply invokes the
    /// action.
    /// </summary>
    private static MenuItem Item(string header, Action action, string? gesture = null)
    {
        var item = new MenuItem { Header = header };
        if (gesture != null)
        {
            item.InputGestureText = gesture;
        }
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// The popup is shifted 10 left, which matches the 10-unit outer Margin of CanvasSizePanel, and
    /// sits below the button.
    /// </summary>
    private static Popup BelowButton(ButtonBase button, FrameworkElement panel) => new()
    {
        Child = panel,
        PlacementTarget = button,
        Placement = PlacementMode.Bottom,
        HorizontalOffset = -10,
        StaysOpen = true,
        AllowsTransparency = true,
        PopupAnimation = PopupAnimation.Fade
    };

    /// <summary>
    /// Nothing happens while the text tool is active. Reset puts all four fields back to 0 without
    /// triggering a preview. The popup opening is queued on the dispatcher at Input priority, so it
    /// happens after the current handler, such as the menu item's click, has returned.
    /// </summary>
    public void OpenCanvasSize()
    {
        if (_document.Tool == Tool.Text)
        {
            return;
        }
        Close();
        _actions.Prepare();
        _canvasPanel.Reset();
        ImageButton.Dispatcher.InvokeAsync(() => _canvasPopup.IsOpen = true, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Both buttons are disabled while the text tool is active, and any open menu or popup is
    /// closed with them.
    /// </summary>
    public void Refresh()
    {
        bool enabled = _document.Tool != Tool.Text;
        ImageButton.IsEnabled = AddPictureButton.IsEnabled = enabled;
        if (!enabled)
        {
            Close();
        }
    }

    /// <summary>
    /// Each popup closes unless the pointer is over its own panel or its own button; the button is
    /// excluded because its Click handler does its own toggling. For the canvas popup,
    /// IsMouseOverAny also counts the open colour palette.
    /// </summary>
    public void Dismiss()
    {
        if (_canvasPopup.IsOpen && !_canvasPanel.IsMouseOverAny && !ImageButton.IsMouseOver)
        {
            _canvasPopup.IsOpen = false;
        }
        if (_addPopup.IsOpen && !_addPanel.IsMouseOver && !AddPictureButton.IsMouseOver)
        {
            _addPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Returns true if any of the three was open before the call, and false when nothing changed.
    /// </summary>
    public bool Close()
    {
        bool wasOpen = _menu.IsOpen || _canvasPopup.IsOpen || _addPopup.IsOpen;
        _menu.IsOpen = false;
        _canvasPopup.IsOpen = false;
        _addPopup.IsOpen = false;
        return wasOpen;
    }
}

/// Four sides of added canvas, one value at a time or all together, and the colour that
/// shows through where there was no picture — transparent stays transparent.
internal sealed class CanvasSizePanel : Border
{
    private readonly EditorDocument _document;
    private readonly TextBox _top, _bottom, _left, _right;
    private readonly CheckBox _same;
    private readonly RadioButton _transparent, _colored;
    private readonly Button _well;
    private readonly Border _swatch;
    private readonly Popup _palettePopup;
    private readonly ColorPalettePanel _palette;
    /// <summary>
    /// The chosen colour is kept even while Transparent is selected; Fill then reports null
    /// instead.
    /// </summary>
    private Color _fill = Colors.White;
    /// <summary>
    /// This is set while the code itself writes to the boxes, so the TextChanged handlers neither
    /// copy text to the other fields nor preview.
    /// </summary>
    private bool _syncing;

    public event Action? Applied;

    public CanvasSizePanel(EditorDocument document)
    {
        _document = document;
        Background = Palette.Panel;
        BorderBrush = Palette.PanelBorder;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(14);
        Margin = new Thickness(10);
        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = 0.25 };
        SetValue(TextElement.ForegroundProperty, Palette.Text);

        _top = Field(Strings.Editor_CanvasTop);
        _bottom = Field(Strings.Editor_CanvasBottom);
        _left = Field(Strings.Editor_CanvasLeft);
        _right = Field(Strings.Editor_CanvasRight);

        // Two pairs of opposite sides.
        var grid = new Grid();
        // The columns are: label, a 76-wide field, an 18-wide gap, label, a 76-wide field. Row 0
        // holds top and bottom, and row 1 holds left and right.
        foreach (GridLength width in new[] { GridLength.Auto, new GridLength(76), new GridLength(18), GridLength.Auto, new GridLength(76) })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        Place(grid, Label(Strings.Editor_CanvasTop, _top), 0, 0);
        Place(grid, _top, 0, 1);
        Place(grid, Label(Strings.Editor_CanvasBottom, _bottom), 0, 3);
        Place(grid, _bottom, 0, 4);
        Place(grid, Label(Strings.Editor_CanvasLeft, _left), 1, 0);
        Place(grid, _left, 1, 1);
        Place(grid, Label(Strings.Editor_CanvasRight, _right), 1, 3);
        Place(grid, _right, 1, 4);

        _same = new CheckBox { Content = Strings.Editor_CanvasSame, Margin = new Thickness(0, 10, 0, 0), MinWidth = 0 };
        // Click is used instead of Checked, so this runs only on user toggles. Checking copies the
        // top value to all fields; unchecking keeps the current values and just previews them.
        _same.Click += (_, _) =>
        {
            if (_same.IsChecked == true)
            {
                CopyToAll(_top.Text); // Checking it adopts top.
            }
            Preview();
        };

        // The group name is unique per panel instance, so these two radio buttons never group with
        // radio buttons from another instance.
        string group = "CanvasFill" + Guid.NewGuid().ToString("N");
        _transparent = new RadioButton { Content = Strings.Editor_CanvasTransparent, GroupName = group, IsChecked = true, MinWidth = 0, Margin = new Thickness(10, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        _colored = new RadioButton { Content = Strings.Editor_CanvasColor, GroupName = group, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
        // Only Checked is handled: switching the choice fires one Preview from the newly checked
        // button.
        _transparent.Checked += (_, _) => Preview();
        _colored.Checked += (_, _) => Preview();
        _swatch = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            BorderBrush = Color.FromArgb(0x5a, 0x80, 0x80, 0x80).Brush(),
            Background = _fill.Brush()
        };
        _well = Ui.IconButton(_swatch, Strings.Editor_CanvasColor);
        _well.Margin = new Thickness(4, 0, 0, 0);
        // The palette reads the current colour through the getter. When a colour is picked, it is
        // stored, shown in the swatch, switches to Coloured and previews.
        _palette = new ColorPalettePanel(document, () => _fill, color =>
        {
            _fill = color;
            _swatch.Background = color.Brush();
            _colored.IsChecked = true;
            Preview();
        });
        _palettePopup = new Popup
        {
            Child = _palette,
            PlacementTarget = _well,
            Placement = PlacementMode.Bottom,
            HorizontalOffset = -10,
            StaysOpen = true,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade
        };
        // Pressing the well selects Coloured first, which previews through Checked if it was not
        // already selected, then syncs the palette and toggles it.
        _well.Click += (_, _) =>
        {
            _colored.IsChecked = true;
            _palette.Sync();
            _palettePopup.IsOpen = !_palettePopup.IsOpen;
        };

        var fill = new StackPanel { Orientation = Orientation.Horizontal };
        fill.Margin = new Thickness(0, 12, 0, 0);
        fill.Children.Add(new TextBlock { Text = Strings.Editor_CanvasFill, VerticalAlignment = VerticalAlignment.Center });
        fill.Children.Add(_transparent);
        fill.Children.Add(_colored);
        fill.Children.Add(_well);
        // The palette popup lives inside the panel's content, but it is positioned relative to the
        // well.
        fill.Children.Add(_palettePopup);

        var apply = Ui.AccentButton(Strings.Editor_Apply);
        apply.HorizontalAlignment = HorizontalAlignment.Right;
        apply.Margin = new Thickness(0, 14, 0, 0);
        apply.Click += (_, _) => Apply();

        var content = new StackPanel();
        content.Children.Add(grid);
        content.Children.Add(_same);
        content.Children.Add(fill);
        content.Children.Add(apply);
        Child = content;

        // The palette popup also stays open by itself, so a press anywhere else in this panel
        // closes it.
        PreviewMouseDown += (_, _) =>
        {
            if (_palettePopup.IsOpen && !_palette.IsMouseOver && !_well.IsMouseOver)
            {
                _palettePopup.IsOpen = false;
            }
        };
    }

    public bool IsMouseOverAny => IsMouseOver || (_palettePopup.IsOpen && _palette.IsMouseOver);

    public void ClosePalette() => _palettePopup.IsOpen = false;

    /// <summary>
    /// All four fields are set to 0 under _syncing, so no preview or copying happens; the Same
    /// checkbox and the fill choice keep their state.
    /// </summary>
    public void Reset()
    {
        _syncing = true;
        try
        {
            foreach (var box in Fields)
            {
                box.Text = "0";
            }
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// The field gets both logical and keyboard focus and its text is selected, so typing replaces
    /// the 0.
    /// </summary>
    public void FocusFirst()
    {
        _top.Focus();
        Keyboard.Focus(_top);
        _top.SelectAll();
    }

    /// <summary>
    /// A new array is built on each access.
    /// </summary>
    private TextBox[] Fields => new[] { _top, _bottom, _left, _right };

    /// <summary>
    /// Each field is parsed and clamped, and the combined insets are clamped again through Clamped.
    /// </summary>
    public CanvasInsets Insets => new CanvasInsets(Read(_top), Read(_bottom), Read(_left), Read(_right)).Clamped;

    public Color? Fill => _colored.IsChecked == true ? _fill : null;

    /// <summary>
    /// Parsing uses the current culture and NumberStyles.Number, which allows a sign, decimal and
    /// thousands separators, and surrounding spaces. Text that does not parse, including empty
    /// text, gives 0. For example, "007" reads as 7 and "abc" reads as 0.
    /// </summary>
    private static double Read(TextBox box) =>
        double.TryParse(box.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out double value)
        ? CanvasInsets.Clamp(value)
        : 0;

    /// <summary>
    /// The preview is skipped while the code is writing to the boxes; otherwise every change
    /// previews the insets and the fill in the document.
    /// </summary>
    private void Preview()
    {
        if (_syncing)
        {
            return;
        }
        _document.PreviewCanvasSize(Insets, Fill);
    }

    /// <summary>
    /// Applied is raised last, and ImageTools closes the popup in response.
    /// </summary>
    private void Apply()
    {
        foreach (var box in Fields)
        {
            // Normalizing changes the text outside _syncing, so it previews again and, when Same
            // is checked, copies to the other fields.
            Normalize(box); // Leaving 007 in the box while applying 7 would lie about what is shown.
        }
        _document.PreviewCanvasSize(Insets, Fill); // Re-read the final colour choice and recopy.
        _document.ApplyCanvasSize();
        Applied?.Invoke();
    }

    /// <summary>
    /// Only boxes whose text differs are written, so boxes that already match raise no TextChanged.
    /// </summary>
    private void CopyToAll(string text)
    {
        _syncing = true;
        try
        {
            foreach (var box in Fields)
            {
                if (box.Text != text)
                {
                    box.Text = text;
                }
            }
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// The box is rewritten with the parsed and clamped value, so "007" becomes "7" and unparsable
    /// text becomes "0". This runs outside _syncing, so the change goes through the usual
    /// TextChanged path.
    /// </summary>
    private static void Normalize(TextBox box)
    {
        string text = Read(box).ToString(System.Globalization.CultureInfo.CurrentCulture);
        if (box.Text != text)
        {
            box.Text = text;
        }
    }

    private TextBox Field(string name)
    {
        var box = new TextBox { Width = 72, Text = "0", TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 0, 3) };
        AutomationProperties.SetName(box, name); // The row's left label is purely visual.
        // User edits copy to all fields when Same is checked, and then preview.
        box.TextChanged += (_, _) =>
        {
            if (_syncing)
            {
                return; // Our own copying.
            }
            if (_same.IsChecked == true)
            {
                CopyToAll(box.Text);
            }
            Preview();
        };
        box.LostKeyboardFocus += (_, _) => Normalize(box);
        // Up and Down step by 1, and PageUp and PageDown by 10; Enter applies directly. The
        // handled keys are marked so the TextBox does not process them too.
        box.PreviewKeyDown += (_, e) =>
        {
            int steps = e.Key switch
            {
                Key.Up => 1,
                Key.Down => -1,
                Key.PageUp => 10,
                Key.PageDown => -10,
                _ => 0
            };
            if (steps != 0)
            {
                Step(box, steps);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                Apply();
                e.Handled = true;
            }
        };
        box.PreviewMouseWheel += (_, e) =>
        {
            // Math.Sign turns any wheel delta into a single step: a delta of 120 gives +1 and a
            // delta of -240 gives -1.
            Step(box, Math.Sign(e.Delta));
            e.Handled = true;
        };
        return box;
    }

    /// <summary>
    /// The box's value is stepped through CanvasInsets.Stepped. Setting Text goes through
    /// TextChanged, so stepping also copies and previews, and the text is reselected for the next
    /// step.
    /// </summary>
    private static void Step(TextBox box, int steps)
    {
        box.Text = CanvasInsets.Stepped(Read(box), steps).ToString(System.Globalization.CultureInfo.CurrentCulture);
        box.SelectAll();
    }

    private static TextBlock Label(string text, TextBox target)
    {
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        // Clicking the visual label moves focus to its field.
        label.MouseLeftButtonDown += (_, _) => target.Focus();
        return label;
    }

    /// <summary>
    /// This puts the element in the given row and column of the grid and adds it.
    /// </summary>
    private static void Place(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}
