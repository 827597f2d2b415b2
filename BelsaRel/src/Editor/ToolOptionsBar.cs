/*
 * Builds the fixed-height strip of WPF controls that shows and edits the editor document's
 * settings for the current style tool. The constructor stacks two layers in one Grid cell. One
 * holds the quick-style swatches plus a right-docked group of per-tool options. The other holds a
 * hint line with the cut seam and selection controls. Control events write straight into
 * EditorDocument or QuickStyleStore. Refresh reads the document back to set visibility, check
 * states and cached button contents, while _syncing stops those programmatic updates from being
 * written back. Preview renders a sample annotation into a 72-pixel bitmap for each swatch.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using static System.Math;

namespace BelsaRel.Editor;

/// <summary>The strip under the canvas that shows the chosen tool's options, or a hint for the
/// tools that have none.</summary>
sealed class ToolOptionsBar : Border
{
    /// <summary>
    /// The bar's height, which is also passed to Ui.Segmented for the magnification buttons;
    /// because it is fixed, the swatch row never scrolls vertically.
    /// </summary>
    public const double BarHeight = 40;

    readonly EditorDocument _document;
    readonly QuickStyleStore _store;
    readonly Popovers _popovers;
    readonly DockPanel _content = new();
    /// <summary>
    /// The hint layer. It is visible only when Refresh finds a hint, and the options layer needs
    /// there to be no hint, so the two never show at once.
    /// </summary>
    readonly FrameworkElement _hint;
    readonly ContentControl _hintIcon = new()
    {
        Focusable = false,
        Foreground = Palette.SecondaryText,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 8, 0),
    };
    readonly TextBlock _hintText = Ui.Caption("");
    readonly FrameworkElement _seam;
    /// <summary>
    /// One toggle per CutSeam value; index i stands for (CutSeam)i both when the clicks are wired
    /// and when Refresh sets the check marks.
    /// </summary>
    readonly ToggleButton[] _seams;
    readonly FrameworkElement _selectionOptions;
    readonly Button _selectionFillButton;
    readonly ContextMenu _selectionFillMenu;
    readonly MenuItem _smartFill;
    readonly MenuItem _solidFill;
    /// <summary>
    /// The fill mode last drawn into the fill button; it starts null, so the first Refresh always
    /// redraws the button's content.
    /// </summary>
    SelectionFill? _shownSelectionFill;
    /// <summary>
    /// Set when Remove is clicked with nothing selected; Refresh clears it as soon as the tool is
    /// not Selection or a selection exists.
    /// </summary>
    bool _showsRemoveHint;
    /// <summary>
    /// The hint text last applied, so the text, tooltip and icon are reset only when the hint
    /// changes.
    /// </summary>
    string? _shownHint;
    readonly StackPanel _swatches = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    readonly Button _add;
    /// <summary>
    /// Every swatch cell now in the row, paired with the style it applies; Refresh walks it to draw
    /// the accent ring, and Rebuild clears and refills it.
    /// </summary>
    readonly List<(QuickStyle Style, Border Cell)> _shown = [];
    (Tool Tool, QuickStyle[] Saved)? _shownRow;

    const double SwatchSize = 24;

    readonly FrameworkElement _textStyles;
    readonly ToggleButton _plainText;
    readonly ToggleButton _filledText;
    readonly Button _arrowButton;
    readonly ToggleButton[] _arrowStyles;
    readonly CheckBox _dashed;
    readonly CheckBox _border;
    readonly ScrollViewer _styles;
    readonly FrameworkElement _fill;
    readonly FrameworkElement _magnify;
    readonly ToggleButton[] _magnifications;
    readonly ToggleButton _round;
    readonly ToggleButton _roundedSquare;
    readonly FrameworkElement _stamp;
    readonly Button _stampButton;
    /// <summary>
    /// Filled once by StampPanel during construction; Refresh checks the cell whose entry matches
    /// the document's stamp.
    /// </summary>
    readonly List<(StampEntry Entry, ToggleButton Cell)> _stampChoices = [];
    readonly TextBox _keyLabel;
    /// <summary>
    /// This field and _shownArrow and _shownFill cache what the stamp, arrow and fill buttons last
    /// showed, so their content is rebuilt only on change.
    /// </summary>
    StampEntry? _shownStamp;
    readonly Button _fillButton;
    readonly ColorPalettePanel _fillPalette;
    readonly Slider _fillOpacity;
    readonly TextBlock _fillPercent = Ui.Caption("");
    ArrowStyle? _shownArrow;
    System.Windows.Media.Color? _shownFill;
    /// <summary>
    /// True only while Refresh copies document values into controls; the opacity slider and the key
    /// label test it so those copies do not flow back into the document.
    /// </summary>
    bool _syncing;

    public ToolOptionsBar(EditorDocument document, QuickStyleStore store, Action focusCanvas)
    {
        _document = document;
        _store = store;
        _popovers = new Popovers(focusCanvas);
        BorderBrush = Palette.PanelBorder;
        BorderThickness = new Thickness(0, 1, 0, 0);
        Padding = new Thickness(14, 0, 14, 0);
        Height = BarHeight;

        _add = Ui.IconButton("\uE710", Strings.Editor_QuickStyleSave);
        _add.Width = 28;
        _add.Height = 28;
        _add.FontSize = 12;
        // Saves the current style of the style tool; Refresh disables this button while the store
        // already holds that style.
        _add.Click += (_, _) => _store.Add(_document.StyleTool, _document.CurrentStyle(_document.StyleTool));
        var swatchRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        swatchRow.Children.Add(_swatches);
        swatchRow.Children.Add(_add);
        AutomationProperties.SetName(swatchRow, Strings.Editor_QuickStyles);
        var styles = new ScrollViewer
        {
            Content = swatchRow,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Margin = new Thickness(0, 0, 14, 0),
        };
        _styles = styles;
        // The strip has a fixed height, so there is no vertical scrolling; a wheel turns into
        // horizontal scrolling instead, which lets the saved styles grow without losing anything.
        styles.PreviewMouseWheel += (_, e) =>
        {
            // Wheel-down gives a negative Delta, so the offset grows and the row moves right; one
            // common notch of -120 scrolls by 40.
            styles.ScrollToHorizontalOffset(styles.HorizontalOffset - e.Delta / 3.0);
            e.Handled = true;
        };

        _plainText = Ui.Toggle(Icons.PlainText(), Strings.Editor_PlainTextTooltip);
        _plainText.Click += (_, _) => _document.SetTextStyle(TextStyle.Plain);
        _filledText = Ui.Toggle(Icons.FilledText(), Strings.Editor_FilledTextTooltip);
        _filledText.Click += (_, _) => _document.SetTextStyle(TextStyle.Filled);
        foreach (var toggle in new[] { _plainText, _filledText })
        {
            toggle.Width = 32;
            toggle.Height = 26;
        }
        _textStyles = new Border
        {
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            Background = ColorMath.Brush(System.Windows.Media.Color.FromArgb(28, 128, 128, 128)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { _plainText, _filledText } },
        };

        // The Tapered picture shown here lasts until the first Refresh that reaches the options,
        // because _shownArrow starts null.
        _arrowButton = Ui.IconButton(ArrowButtonContent(ArrowStyle.Tapered), Strings.Editor_ArrowStyle);
        _arrowButton.Width = 46;
        // The popover ties the button to its panel; the returned element is placed right after the
        // button in the tool row. ArrowStylePanel also fills _arrowStyles.
        var arrowPicker = _popovers.Add(_arrowButton, ArrowStylePanel(out _arrowStyles));

        _dashed = new CheckBox
        {
            Content = Strings.Editor_Dashed,
            Focusable = false,
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // An unset checkbox state is treated as unchecked.
        _dashed.Click += (_, _) => _document.SetDashed(_dashed.IsChecked ?? false);
        _border = new CheckBox
        {
            Content = Strings.Editor_PictureBorder,
            Focusable = false,
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _border.Click += (_, _) => _document.SetPictureBorder(_border.IsChecked ?? false);

        // The fill colour lives behind the one control.
        _fillButton = Ui.IconButton(Icons.FillSwatch(null, 0.3), Strings.Editor_Fill);
        _fillButton.Width = 30;
        _fillPalette = new ColorPalettePanel(document, true);
        var fillPicker = _popovers.Add(_fillButton, _fillPalette);
        // The slider runs 0 to 100 and starts at 72; a value of 37.6 is rounded to 38 and sent as
        // 0.38. The last argument hands the slider the _syncing flag.
        _fillOpacity = Ui.UndoSlider(document, 0, 100, 72,
            value => _document.SetFillOpacity(Geo.Round(value) / 100.0), () => _syncing);
        _fillOpacity.LargeChange = 10;
        _fillOpacity.ToolTip = Strings.Editor_FillOpacity;
        AutomationProperties.SetName(_fillOpacity, Strings.Editor_FillOpacity);
        _fillPercent.MinWidth = 34;
        _fillPercent.TextAlignment = TextAlignment.Right;
        // Tabular digits, a minimum width and right alignment keep the percent label from jiggling
        // as the number changes.
        Typography.SetNumeralAlignment(_fillPercent, FontNumeralAlignment.Tabular);
        var fillLabel = Ui.Caption(Strings.Editor_Fill);
        fillLabel.Margin = new Thickness(0, 0, 2, 0);
        _fillOpacity.Margin = new Thickness(6, 0, 0, 0);
        _fill = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { fillLabel, _fillButton, fillPicker, _fillOpacity, _fillPercent },
        };

        // The magnification is the thing being changed, so it keeps its buttons; the loupe's shape
        // is a second, quieter choice coming after it.
        var magnifyPicker = Ui.Segmented(
            Annotation.Magnifications.Select(Annotation.MagnificationTitle), out _magnifications, BarHeight);
        for (var i = 0; i < _magnifications.Length; i++)
        {
            // Copied into a local per pass, because a lambda that captured the for loop's i would
            // see its final value on every button.
            var value = Annotation.Magnifications[i];
            _magnifications[i].ToolTip = Strings.Editor_Magnification;
            _magnifications[i].Click += (_, _) => _document.SetMagnification(value);
        }
        AutomationProperties.SetName(magnifyPicker, Strings.Editor_Magnification);
        _round = Ui.Toggle(Icons.Loupe(LoupeShape.Circle), Strings.Editor_LoupeRound);
        _round.Click += (_, _) => _document.SetLoupeShape(LoupeShape.Circle);
        _roundedSquare = Ui.Toggle(Icons.Loupe(LoupeShape.RoundedSquare), Strings.Editor_LoupeRoundedSquare);
        _roundedSquare.Click += (_, _) => _document.SetLoupeShape(LoupeShape.RoundedSquare);
        foreach (var toggle in new[] { _round, _roundedSquare })
        {
            toggle.Width = 32;
            toggle.Height = 26;
        }
        var shapePicker = new Border
        {
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            Background = ColorMath.Brush(System.Windows.Media.Color.FromArgb(28, 128, 128, 128)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { _round, _roundedSquare } },
        };
        AutomationProperties.SetName(shapePicker, Strings.Editor_LoupeShape);
        _magnify = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { magnifyPicker, shapePicker } };

        // One control stands for the current mark, so the choice does not spread the row out; the
        // full picture of marks is one click away in its panel.
        _stampButton = Ui.IconButton(StampButtonContent(_document.Stamp), Strings.Editor_ToolStamp);
        _stampButton.Width = 46;
        // StampPanel builds the stamp grid and records each stamp cell in _stampChoices.
        var stampPicker = _popovers.Add(_stampButton, StampPanel());
        _keyLabel = new TextBox
        {
            Width = 90,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = Strings.Editor_KeyLabel,
        };
        AutomationProperties.SetName(_keyLabel, Strings.Editor_KeyLabel);
        // Typing writes the label into the document, but text set by Refresh is skipped through
        // _syncing.
        _keyLabel.TextChanged += (_, _) => { if (!_syncing) _document.SetStampText(_keyLabel.Text); };
        _keyLabel.KeyDown += (_, e) =>
        {
            // Enter or Escape hands the keyboard back to the canvas.
            if (e.Key is not (System.Windows.Input.Key.Enter or System.Windows.Input.Key.Escape)) return;
            // Marked handled so Enter and Escape act only as the way back to the canvas.
            e.Handled = true;
            focusCanvas();
        };
        _stamp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { _stampButton, stampPicker, _keyLabel } };

        var toolPart = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Every part gets the same left gap except the arrow popover element, which still joins
        // the row after the arrow button.
        foreach (var part in new FrameworkElement[] { _stamp, _magnify, _textStyles, _arrowButton, _dashed, _fill, _border })
            part.Margin = new Thickness(12, 0, 0, 0);
        foreach (var part in new UIElement[] { _stamp, _magnify, _textStyles, _arrowButton, arrowPicker, _dashed, _fill, _border })
            toolPart.Children.Add(part);
        // The options group docks right, and the swatch scroller, added last, fills whatever width
        // is left.
        DockPanel.SetDock(toolPart, Dock.Right);
        _content.Children.Add(toolPart);
        _content.Children.Add(styles);

        var seamPicker = Ui.TextSegmented([Strings.Editor_ArrowStraight, Strings.Editor_SeamZigzag], out _seams, false);
        seamPicker.ToolTip = Strings.Editor_Seam;
        seamPicker.Margin = new Thickness(0, 0, 14, 0);
        AutomationProperties.SetName(seamPicker, Strings.Editor_Seam);
        for (var i = 0; i < _seams.Length; i++)
        {
            // Same per-pass copy as for the magnifications, so each seam button sets its own
            // value.
            var seam = (CutSeam)i;
            _seams[i].Click += (_, _) => _document.CutSeam = seam;
        }
        _seam = seamPicker;

        _selectionFillButton = Ui.IconButton(SelectionFillContent(SelectionFill.Smart), Strings.Editor_SelectionFill);
        // NaN makes the width automatic, so the button grows to fit its label and chevron.
        _selectionFillButton.Width = double.NaN;
        _selectionFillButton.Padding = new Thickness(8, 0, 6, 0);
        // The automation ids come from the public constants further down.
        AutomationProperties.SetAutomationId(_selectionFillButton, SelectionFillMenuId);
        _smartFill = new MenuItem { Header = Strings.Editor_SmartFill };
        _smartFill.Click += (_, _) => ChooseSelectionFill(SelectionFill.Smart);
        _solidFill = new MenuItem { Header = Strings.Editor_SolidFill };
        _solidFill.Click += (_, _) => ChooseSelectionFill(SelectionFill.Solid);
        _selectionFillMenu = new ContextMenu
        {
            PlacementTarget = _selectionFillButton,
            Placement = PlacementMode.Top,
            MinWidth = 200,
        };
        _selectionFillMenu.Items.Add(_smartFill);
        _selectionFillMenu.Items.Add(_solidFill);
        _selectionFillMenu.Closed += (_, _) => focusCanvas();
        _selectionFillButton.ContextMenu = _selectionFillMenu;
        // Left click also opens the menu. Open popovers are closed first so only one floating
        // panel shows, and the target and placement are set again before each opening.
        _selectionFillButton.Click += (_, _) =>
        {
            _popovers.CloseAll();
            _selectionFillMenu.PlacementTarget = _selectionFillButton;
            _selectionFillMenu.Placement = PlacementMode.Top;
            _selectionFillMenu.IsOpen = true;
        };

        var removeSelection = Ui.TextButton(Strings.Editor_SelectionRemove, Strings.Editor_RemoveHint);
        AutomationProperties.SetName(removeSelection, Strings.Editor_SelectionRemove);
        AutomationProperties.SetAutomationId(removeSelection, SelectionRemoveId);
        removeSelection.Margin = new Thickness(10, 0, 0, 0);
        removeSelection.VerticalAlignment = VerticalAlignment.Center;
        removeSelection.Click += (_, _) =>
        {
            // With a selection, the pixels are deleted and focus goes back to the canvas. Without
            // one, the flag makes Refresh show the remove hint in place of the selection hint.
            if (_document.PixelSelection.HasValue)
            {
                _document.DeleteSelectedPixels();
                focusCanvas();
            }
            else
            {
                _showsRemoveHint = true;
                Refresh();
            }
        };

        var selectionFillLabel = Ui.Caption(Strings.Editor_SelectionFill);
        selectionFillLabel.Margin = new Thickness(0, 0, 2, 0);
        _selectionOptions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0),
            Children = { selectionFillLabel, _selectionFillButton, removeSelection },
        };

        // A long hint is cut with an ellipsis; Refresh puts the full text in the tooltip.
        _hintText.TextTrimming = TextTrimming.CharacterEllipsis;
        // The seam picker, selection options and icon dock left, and the hint text fills the rest;
        // collapsed children take no room.
        _hint = new DockPanel
        {
            Children = { _seam, _selectionOptions, _hintIcon, _hintText },
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(_seam, Dock.Left);
        DockPanel.SetDock(_selectionOptions, Dock.Left);
        DockPanel.SetDock(_hintIcon, Dock.Left);

        // Both layers share the one Grid cell; Refresh decides which, if either, is visible.
        Child = new Grid { Children = { _content, _hint } };

        // The bar stops listening to the store when it goes away rather than be held alive by it.
        Loaded += (_, _) =>
        {
            _store.Changed -= OnStoreChanged;
            _store.Changed += OnStoreChanged;
        };
        Unloaded += (_, _) => _store.Changed -= OnStoreChanged;
    }

    /// <summary>
    /// Clearing the cached row makes Refresh rebuild the swatches even if the saved list compares
    /// equal.
    /// </summary>
    void OnStoreChanged()
    {
        _shownRow = null;
        Refresh();
    }

    /// <summary>Dismisses the open picker.</summary>
    public void DismissPopup() => _popovers.Dismiss();

    /// <summary>Closes the pickers and the selection fill menu; the return says whether there was
    /// anything to put away.</summary>
    public bool ClosePopup()
    {
        // Both kinds of floating panel are closed every time; the result is true if either of them
        // was open.
        var closedPicker = _popovers.CloseAll();
        if (_selectionFillMenu.IsOpen)
        {
            _selectionFillMenu.IsOpen = false;
            closedPicker = true;
        }
        return closedPicker;
    }

    public void Refresh()
    {
        // The eyedropper counts as a state above the tool: while picking a colour, its hint
        // replaces any tool's hint or options.
        var picking = _document.IsPickingColor;
        var tool = _document.StyleTool;

        // The warning that there is nothing to remove lasts only while nothing is selected.
        if (!(tool == Tool.Selection && !_document.PixelSelection.HasValue))
            _showsRemoveHint = false;

        // The eyedropper check runs before any tool check. For example, picking a colour with the
        // Eraser active shows the eyedropper hint, and only the Selection tool can show the remove
        // hint.
        var hint = picking ? Strings.Editor_EyedropperHint
            : tool == Tool.Eraser ? Strings.Editor_EraserHint
            : tool == Tool.CutOut ? Strings.Editor_CutOutHint
                : tool == Tool.Selection ? (_showsRemoveHint ? Strings.Editor_RemoveHint : Strings.Editor_SelectionHint)
            : null;

        // The seam check marks are updated even while the picker is hidden, so they are right when
        // it reappears.
        Show(_seam, !picking && tool == Tool.CutOut);
        for (var i = 0; i < _seams.Length; i++) _seams[i].IsChecked = i == (int)_document.CutSeam;
        var isSelection = !picking && tool == Tool.Selection;
        Show(_selectionOptions, isSelection);
        // Leaving the Selection tool also shuts its fill menu.
        if (!isSelection) _selectionFillMenu.IsOpen = false;
        if (_shownSelectionFill != _document.SelectionFill)
        {
            _shownSelectionFill = _document.SelectionFill;
            _selectionFillButton.Content = SelectionFillContent(_document.SelectionFill);
        }
        // The menu's check marks follow the document every time, while the button content is
        // rebuilt only on change.
        _smartFill.IsChecked = _document.SelectionFill == SelectionFill.Smart;
        _solidFill.IsChecked = _document.SelectionFill == SelectionFill.Solid;

        // Options show only when there is no hint and the chosen tool takes a style.
        var showOptions = hint == null && _document.Tool != Tool.None && ToolInfo.UsesStyle(tool);
        _hint.Visibility = hint == null ? Visibility.Collapsed : Visibility.Visible;
        if (hint != null && hint != _shownHint)
        {
            _shownHint = hint;
            _hintText.Text = hint;
            _hintText.ToolTip = hint;
            _hintIcon.Content = picking ? Icons.Eyedropper() : Icons.ForTool(tool);
        }
        _content.Visibility = showOptions ? Visibility.Visible : Visibility.Collapsed;
        // The early return leaves the option caches as they were, so hidden controls are brought
        // up to date on the next Refresh that shows them.
        if (!showOptions)
        {
            // With no options showing, no picker stays open.
            _popovers.CloseAll();
            return;
        }

        // An option belongs to one tool, so the others lose theirs.
        Show(_textStyles, ToolInfo.UsesTextStyle(tool));
        Show(_magnify, tool == Tool.Magnify);
        Show(_stamp, tool == Tool.Stamp);
        // The label box sits inside the stamp group, so it can appear only when the Stamp tool is
        // active and its stamp is a key cap.
        Show(_keyLabel, _document.Stamp.IsKeyCap);
        // A popover whose button is being hidden is closed, so no panel is left floating without
        // its control.
        if (tool != Tool.Stamp) _popovers.CloseFor(_stampButton);
        Show(_arrowButton, tool == Tool.Arrow);
        Show(_dashed, ToolInfo.UsesDash(tool));
        Show(_fill, ToolInfo.UsesFill(tool));
        Show(_border, tool == Tool.Picture);
        // A picture takes no quick styles, so its swatch row is hidden.
        Show(_styles, tool != Tool.Picture);
        if (tool != Tool.Arrow) _popovers.CloseFor(_arrowButton);
        if (!ToolInfo.UsesFill(tool)) _popovers.CloseFor(_fillButton);

        // The finally block resets _syncing even if an assignment throws, so user edits are never
        // silently ignored afterwards.
        _syncing = true;
        try
        {
            _plainText.IsChecked = _document.TextStyle == TextStyle.Plain;
            _filledText.IsChecked = _document.TextStyle == TextStyle.Filled;
            // Arrow cell i is checked when i equals the numeric value of the document's arrow
            // style.
            for (var i = 0; i < _arrowStyles.Length; i++) _arrowStyles[i].IsChecked = i == (int)_document.ArrowStyle;
            _dashed.IsChecked = _document.Dashed;
            // This reflects the selected annotation, not a document setting: it is unchecked when
            // nothing is selected or when the selection is not a picture.
            _border.IsChecked = _document.SelectedAnnotation?.Shape is PictureShape { Border: true };
            // A fill opacity of 0.384 becomes 38 on the slider.
            _fillOpacity.Value = Geo.Round(_document.FillOpacity * 100);
            for (var i = 0; i < _magnifications.Length; i++)
                _magnifications[i].IsChecked = Abs(Annotation.Magnifications[i] - _document.Magnification) < 0.001;
            _round.IsChecked = _document.LoupeShape == LoupeShape.Circle;
            _roundedSquare.IsChecked = _document.LoupeShape == LoupeShape.RoundedSquare;
            // The key cap's label can change elsewhere too, so the box follows the stamp.
            if (_document.Stamp.IsKeyCap && _keyLabel.Text != _document.Stamp.Text)
                _keyLabel.Text = _document.Stamp.Text ?? "";
        }
        finally
        {
            _syncing = false;
        }
        if (_shownStamp != _document.Stamp)
        {
            _shownStamp = _document.Stamp;
            _stampButton.Content = StampButtonContent(_document.Stamp);
            AutomationProperties.SetName(_stampButton, _document.Stamp.Title);
        }
        foreach (var (entry, cell) in _stampChoices) cell.IsChecked = entry == _document.Stamp;
        // The slider is dimmed to half opacity when there is no fill colour.
        _fillOpacity.Opacity = _document.FillColor == null ? 0.5 : 1;
        _fillPercent.Text = string.Format(Strings.QuickAccess_PinOpacityPercent, Geo.Round(_document.FillOpacity * 100));
        if (_shownArrow != _document.ArrowStyle)
        {
            _shownArrow = _document.ArrowStyle;
            _arrowButton.Content = ArrowButtonContent(_document.ArrowStyle);
        }
        // The fill swatch is redrawn when the colour changes, or when the button has lost its
        // content.
        if (_shownFill != _document.FillColor || _fillButton.Content == null)
        {
            _shownFill = _document.FillColor;
            _fillButton.Content = Icons.FillSwatch(_document.FillColor, 1);
        }
        _fillPalette.Sync();

        // The row is rebuilt when the tool changes, when the store has cleared _shownRow, or when
        // the saved styles differ element by element. Otherwise the existing cells and their
        // rendered previews are kept.
        var saved = _store.Saved(tool).ToArray();
        if (_shownRow is not { } shownRow || shownRow.Tool != tool || !shownRow.Saved.SequenceEqual(saved))
            Rebuild(tool, saved);

        var current = _document.CurrentStyle(tool);
        var accent = ColorMath.Brush(WindowHelpers.AccentColor);
        // Every cell keeps its two-unit border; only its colour changes, so marking the current
        // style never shifts the row.
        foreach (var (style, cell) in _shown) cell.BorderBrush = style == current ? accent : Brushes.Transparent;
        _add.IsEnabled = !_store.Contains(tool, current);
    }

    static void Show(UIElement element, bool shown) =>
        element.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Built-in styles come first, then a separator only if any saved styles exist, then the saved
    /// ones, which are the only removable cells. Swatch refills _shown along the way.
    /// </summary>
    void Rebuild(Tool tool, QuickStyle[] saved)
    {
        _shownRow = (tool, saved);
        _shown.Clear();
        _swatches.Children.Clear();
        foreach (var style in QuickStyle.BuiltIn(tool)) _swatches.Children.Add(Swatch(tool, style, false));
        if (saved.Length > 0) _swatches.Children.Add(Ui.Separator());
        foreach (var style in saved) _swatches.Children.Add(Swatch(tool, style, true));
    }

    /// <summary>
    /// A fixed-size face shows the style's preview on a backdrop that contrasts with it, inside a
    /// cell whose border serves as the selection ring.
    /// </summary>
    Border Swatch(Tool tool, QuickStyle style, bool removable)
    {
        var face = new Border
        {
            Width = SwatchSize,
            Height = SwatchSize,
            CornerRadius = new CornerRadius(5),
            Background = Backdrop(style),
            BorderBrush = ColorMath.Brush(System.Windows.Media.Color.FromArgb(38, 128, 128, 128)),
            BorderThickness = new Thickness(1),
            Child = new Image
            {
                Source = Preview(tool, style),
                Stretch = System.Windows.Media.Stretch.Uniform,
            },
        };
        RenderOptions.SetBitmapScalingMode(face, System.Windows.Media.BitmapScalingMode.HighQuality);
        var cell = new Border
        {
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent,
            Padding = new Thickness(1),
            Margin = new Thickness(1, 0, 1, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = Strings.Editor_QuickStyle,
            VerticalAlignment = VerticalAlignment.Center,
            Child = face,
        };
        AutomationProperties.SetName(cell, Strings.Editor_QuickStyle);
        cell.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // The click is marked handled before the style is applied to the document.
            _document.ApplyQuickStyle(style);
        };
        if (removable)
        {
            var remove = new MenuItem { Header = Strings.Editor_QuickStyleRemove };
            // Removing the style changes the store, and the store's Changed event then rebuilds
            // the row.
            remove.Click += (_, _) => _store.Remove(tool, style);
            cell.ContextMenu = new ContextMenu { Items = { remove } };
        }
        _shown.Add((style, cell));
        return cell;
    }

    /// <summary>A dark backdrop behind light colours and a light one behind the rest, so the
    /// swatch's colour stays readable.</summary>
    static Brush Backdrop(QuickStyle style)
    {
        var c = style.Color;
        // Weighted luma of the colour, from 0 to 1. White gives 1.0 and yellow (255,255,0) about
        // 0.89, so both get the dark backdrop; pure red gives about 0.30 and gets the light one.
        var luminance = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;
        return ColorMath.Brush(luminance > 0.7
            ? System.Windows.Media.Color.FromRgb(77, 77, 77)
            : System.Windows.Media.Color.FromRgb(230, 230, 230));
    }

    /// <summary>A picture of what the style does for a given tool, drawn from the same marker the
    /// style would create and rendered through the same routine the canvas uses.</summary>
    public static BitmapSource Preview(Tool tool, QuickStyle style)
    {
        // Each tool gets a sample shape laid out in a 60-unit square; any tool not listed falls
        // back to a plain rectangle.
        AnnotationShape shape = tool switch
        {
            Tool.Arrow => new ArrowShape(new System.Windows.Point(10, 50), new System.Windows.Point(50, 10)),
            Tool.Line => new LineShape(new System.Windows.Point(10, 50), new System.Windows.Point(50, 10)),
            Tool.FilledRectangle => new BoxShape(BoxKind.FilledRectangle, new System.Windows.Rect(8, 14, 44, 32)),
            Tool.Ellipse => new BoxShape(BoxKind.Ellipse, new System.Windows.Rect(8, 14, 44, 32)),
            Tool.Text => new TextShape(new System.Windows.Point(0, 0), "Aa"),
            Tool.Counter => new CounterShape(new System.Windows.Point(30, 30), 1),
            Tool.Highlighter => new StrokeShape(true, [new System.Windows.Point(10, 34), new System.Windows.Point(50, 26)]),
            Tool.Pencil => new StrokeShape(false, [new System.Windows.Point(8, 40), new System.Windows.Point(20, 22), new System.Windows.Point(32, 38), new System.Windows.Point(44, 20), new System.Windows.Point(52, 28)]),
            Tool.Callout => new CalloutShape(new System.Windows.Rect(6, 8, 48, 30), new System.Windows.Point(16, 54), ""),
            Tool.Magnify => new MagnifyShape(new System.Windows.Rect(18, 18, 24, 24), new System.Windows.Point(30, 30)),
            Tool.Stamp => new StampShape(new System.Windows.Rect(6, 6, 48, 48), "checkmark", null),
            _ => new BoxShape(BoxKind.Rectangle, new System.Windows.Rect(8, 14, 44, 32)),
        };
        var annotation = style.Sample(shape, 1);
        // The Magnify sample always uses a magnification of 1.5, whatever the style holds.
        if (tool == Tool.Magnify) annotation = annotation with { Magnification = 1.5 };

        // Text and counters are measured and centred in a square large enough to hold them.
        const double square = 60;
        // For example, text whose bounds are 80 by 30 gives max(88, 38) = 88, which is above 60,
        // so size is 88 and the later scale is 72/88, about 0.82. Every other shape uses 60, which
        // scales by 1.2.
        var size = (shape is TextShape or CounterShape)
            ? Max(Max(annotation.Bounds.Width + 8, annotation.Bounds.Height + 8), square)
            : square;
        if (shape is TextShape or CounterShape)
        {
            var footprint = annotation.Bounds;
            // This moves the bounds' centre to the centre of the square; bounds with X = 0 and
            // width 80 have centre 40, so in an 88 square they move right by 4.
            annotation = annotation.Translated(new System.Windows.Vector(
                size / 2 - (footprint.X + footprint.Width / 2), size / 2 - (footprint.Y + footprint.Height / 2)));
        }

        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            Renderer.Draw(context, annotation);
        }
        // The shadow goes on the finished visual rather than into the drawing.
        if (annotation.Shadow && tool != Tool.Highlighter)
            drawing.Effect = new DropShadowEffect { Color = System.Windows.Media.Colors.Black, Direction = 270, ShadowDepth = 1, BlurRadius = 4, Opacity = 0.35 };
        const int side = 72;
        var scale = side / size;
        var scaled = new ContainerVisual { Transform = new ScaleTransform(scale, scale) };
        scaled.Children.Add(drawing);

        // At 96 dpi, 72 pixels equal 72 units. Freezing makes the bitmap immutable and shareable,
        // so the same preview can sit in an Image.
        var bitmap = new RenderTargetBitmap(side, side, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(scaled);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The stamp the document currently holds, which is what every new stamp gets.</summary>
    static FrameworkElement StampButtonContent(StampEntry entry)
    {
        // A small chevron glyph from the IconFont resource follows the 18-unit stamp icon.
        var badge = new TextBlock
        {
            Text = "\uE70D",
            FontSize = 8,
            Margin = new Thickness(3, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        badge.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { StampIcon(entry, 18), badge },
        };
    }

    /// <summary>The whole stamp set, one toggle per stamp, six to a row.</summary>
    FrameworkElement StampPanel()
    {
        // Stamps.Entries is laid out six to a row in stamp-set order; the check marks come from
        // Refresh through _stampChoices.
        var grid = new UniformGrid { Columns = 6 };
        foreach (var entry in Stamps.Entries)
        {
            var cell = Ui.Toggle(StampIcon(entry, 26), entry.Title);
            cell.Width = 38;
            cell.Height = 38;
            cell.Margin = new Thickness(1);
            cell.Click += (_, _) =>
            {
                // Picking a stamp also closes the panel; the button picture and check marks change
                // on the next Refresh.
                _document.SetStamp(entry);
                _popovers.CloseAll();
            };
            _stampChoices.Add((entry, cell));
            grid.Children.Add(cell);
        }
        return Popovers.Panel(grid, 8);
    }

    /// <summary>The marker, drawn as the canvas draws it. A key cap is a plate rather than the
    /// mark itself, so it keeps its aspect ratio and its label.</summary>
    static FrameworkElement StampIcon(StampEntry entry, double side)
    {
        // The mark uses the text colour when Palette.Text is a solid brush, and black otherwise.
        var ink = Palette.Text is System.Windows.Media.SolidColorBrush solid ? solid.Color : System.Windows.Media.Colors.Black;
        var group = new DrawingGroup();
        using (var context = group.Open())
        {
            // A transparent square spanning the full side fixes the drawing's bounds, so the
            // DrawingImage keeps the mark where it was drawn rather than cropping to the mark
            // itself.
            context.DrawRectangle(Brushes.Transparent, null, new System.Windows.Rect(0, 0, side, side));
            if (entry.IsKeyCap)
            {
                var height = side;
                // The panel cell is square, so a plate that would be wider than the cell is scaled
                // down to fit rather than left to be cropped by the image.
                var width = Stamps.KeyCapWidth(entry.Text ?? "", height);
                if (width > side)
                {
                    // Suppose a label measures 40 wide in a 26-unit cell: the height becomes
                    // Floor(26 * 26 / 40) = 16, and the width is measured again at that height so
                    // the plate keeps its proportions.
                    height = Floor(height * side / width);
                    width = Stamps.KeyCapWidth(entry.Text ?? "", height);
                }
                // The plate is centred in the square along both axes.
                Renderer.DrawStamp(context, new System.Windows.Rect((side - width) / 2, (side - height) / 2, width, height),
                    entry.Symbol, entry.Text, ink);
            }
            else
                Renderer.DrawStamp(context, new System.Windows.Rect(0, 0, side, side), entry.Symbol, null, ink);
        }
        // Both the drawing and its image are frozen, since neither changes after it is built.
        group.Freeze();
        var drawing = new DrawingImage(group);
        drawing.Freeze();
        return new Image { Source = drawing, Width = side, Height = side };
    }

    static FrameworkElement SelectionFillContent(SelectionFill fill)
    {
        var chevron = new TextBlock
        {
            Text = "\uE70D",
            FontSize = 8,
            Margin = new Thickness(5, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        chevron.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new TextBlock
                {
                    // Smart gets the smart-fill label, and every other value gets the solid-fill
                    // label.
                    Text = fill == SelectionFill.Smart ? Strings.Editor_SmartFill : Strings.Editor_SolidFill,
                    FontFamily = TextMetrics.Family,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                chevron,
            },
        };
    }

    void ChooseSelectionFill(SelectionFill fill)
    {
        // The choice goes to the document and also to the shared preferences; Refresh picks up the
        // new button label and check marks.
        _document.SelectionFill = fill;
        Preferences.Shared.SelectionFill = fill;
    }

    /// <summary>
    /// Automation ids set on the selection fill button and the Remove button.
    /// </summary>
    public const string SelectionFillMenuId = "SelectionFillMenu";
    public const string SelectionRemoveId = "SelectionRemove";

    /// <summary>The arrow currently chosen, with a chevron marking it as a picker rather than a
    /// plain action.</summary>
    static FrameworkElement ArrowButtonContent(ArrowStyle style)
    {
        var chevron = new TextBlock
        {
            Text = "\uE70D",
            FontSize = 8,
            Margin = new Thickness(3, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        chevron.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        // The chevron marks the button as one that opens a picker.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { Icons.Arrow(style), chevron },
        };
    }

    /// <summary>All four arrow styles with their names, each drawn the way it will be drawn.</summary>
    FrameworkElement ArrowStylePanel(out ToggleButton[] styles)
    {
        var column = new StackPanel();
        var cells = new List<ToggleButton>();
        // Enum.GetValues lists the values in numeric order, and that order sets each cell's index
        // in the styles array that Refresh matches against (int)ArrowStyle. Plain is no arrow to pick.
        foreach (var style in Enum.GetValues<ArrowStyle>().Where(s => s != ArrowStyle.Plain))
        {
            // Any value not listed here, including Tapered, gets the tapered label.
            var name = style switch
            {
                ArrowStyle.Straight => Strings.Editor_ArrowStraight,
                ArrowStyle.Double => Strings.Editor_ArrowDouble,
                ArrowStyle.Curved => Strings.Editor_ArrowCurved,
                _ => Strings.Editor_ArrowTapered,
            };
            var icon = Icons.Arrow(style);
            icon.Margin = new Thickness(0, 0, 10, 0);
            var label = new TextBlock
            {
                Text = name,
                FontFamily = TextMetrics.Family,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A fixed inner width of 140 inside a 156-wide cell keeps the icons and labels lined
            // up from row to row.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Width = 140, Children = { icon, label } };
            var cell = Ui.Toggle(row, name);
            // The name is in the cell already, so a second tooltip would say it twice.
            cell.ToolTip = null;
            cell.Width = 156;
            cell.Height = 32;
            cell.Click += (_, _) =>
            {
                // Picking a style sets it on the document and closes the panel; the button picture
                // follows on the next Refresh.
                _document.SetArrowStyle(style);
                _popovers.CloseAll();
            };
            cells.Add(cell);
            column.Children.Add(cell);
        }
        styles = cells.ToArray();
        return Popovers.Panel(column, 5);
    }
}
