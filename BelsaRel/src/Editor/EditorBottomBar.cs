/*
 * Builds the editor's bottom toolbar. One slot is shared by a style row (color, eyedropper, size
 * presets, size slider, shadow) and a crop row; a trailing group holds the canvas size label, a
 * drag-out handle and the share, pin, more, copy and save buttons. Control events call straight
 * into EditorDocument or EditorActions. Refresh copies the document's state back into every
 * control, then calls FitSizeLabel, which hides the size label when the bar is too narrow.
 * ClosePopup and DismissPopup close the color popover and the GIF export popup.
 */
using System; using System.Windows; using System.Windows.Automation; using System.Windows.Documents; using System.Windows.Input; using System.Windows.Media; using System.Windows.Controls; using System.Windows.Shapes; using System.Windows.Controls.Primitives; using BelsaRel.Resources; using BelsaRel.Foundation; using BelsaRel.Core;
namespace BelsaRel.Editor;
internal sealed class EditorBottomBar : Border
{
    private readonly EditorDocument _document;
    private readonly StackPanel _style;
    private readonly StackPanel _crop;
    private readonly StackPanel _trailing;
    private readonly Button _colorButton;
    private readonly Ellipse _colorDot;
    private readonly ColorPalettePanel _palette;
    private readonly Popovers _popovers;
    private readonly ToggleButton _eyedropper;
    /// <summary>
    /// One toggle per size preset, in the same order as SizePresets.Values, so index i of one
    /// matches index i of the other.
    /// </summary>
    private readonly ToggleButton[] _sizes;
    /// <summary>
    /// Kept as a field so Refresh can enable or disable the whole segmented preset group together
    /// with the slider.
    /// </summary>
    private readonly FrameworkElement _sizePresets;
    private readonly Slider _sizeSlider;
    private readonly CheckBox _shadow;
    private readonly TextBlock _cropSize;
    private readonly TextBlock _sizeLabel;
    private readonly Button _more;
    private readonly ContextMenu _moreMenu;
    private readonly BeforeAfterGifSheet _gifSheet;
    private readonly Popup _gifPopup;
    /// <summary>
    /// True only while Refresh writes document values into the controls. The slider reads it
    /// through a callback, so those writes can be told apart from user input.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Pointer position, relative to the drag handle, when the left button went down. The move
    /// handler measures the drag distance from this point.
    /// </summary>
    private Point _dragStart;
    public EditorBottomBar(EditorDocument document, EditorActions actions)
    {
        _style = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _crop = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _cropSize = Ui.Caption("");
        _sizeLabel = Ui.Caption("");
        _document = document;
        // The popover manager is given FocusCanvas, and every popover registered with it below
        // belongs to this one instance.
        _popovers = new Popovers(actions.FocusCanvas);
        BorderBrush = Palette.PanelBorder;
        BorderThickness = new Thickness(0, 1, 0, 0);
        Padding = new Thickness(14, 0, 14, 0);
        Height = 52;
        _colorDot = new Ellipse { Width = 20, Height = 20, StrokeThickness = 1, Stroke = ColorMath.Brush(Color.FromArgb(64, 128, 128, 128)) };
        _colorButton = Ui.IconButton(_colorDot, Strings.Editor_ColorTooltip);
        _palette = new ColorPalettePanel(document, false);
        // The color palette is registered as a popover anchored to the color button. The returned
        // popup is placed in the style row so it sits in the visual tree.
        Popup colorPopup = _popovers.Add(_colorButton, _palette);
        _eyedropper = Ui.Toggle(Icons.Eyedropper(), string.Format(Strings.Editor_ToolTooltip, Strings.Editor_Eyedropper, HotKey.KeyName(Key.I)));
        AutomationProperties.SetName(_eyedropper, Strings.Editor_Eyedropper);
        _eyedropper.Margin = new Thickness(2, 0, 0, 0);
        // Toggles picking mode on the document rather than setting IsChecked here; Refresh later
        // mirrors IsPickingColor back into the toggle. Focus then returns to the canvas.
        _eyedropper.Click += (_, _) => { document.IsPickingColor = !document.IsPickingColor; actions.FocusCanvas(); };
        Border presets = Ui.Segmented([Strings.Editor_SizeSmall, Strings.Editor_SizeMedium, Strings.Editor_SizeLarge, Strings.Editor_SizeExtraLarge], out _sizes, 32);
        for (int i = 0; i < _sizes.Length; i++)
        {
            // The value is copied into a local inside the loop so each click handler captures its
            // own preset. Capturing i would give every handler the final loop value.
            double size = SizePresets.Values[i];
            _sizes[i].ToolTip = Strings.Editor_SizeTooltip;
            _sizes[i].Click += (_, _) => document.SetSize(size);
        }
        presets.Margin = new Thickness(10, 0, 8, 0);
        _sizeSlider = Ui.UndoSlider(document, SizePresets.Minimum, SizePresets.Maximum, 72,
        value => _document.SetSize(SizePresets.Clamp(value)), () => _syncing);
        _sizeSlider.LargeChange = 3;
        _sizeSlider.ToolTip = Strings.Editor_SizeTooltip;
        _sizeSlider.Margin = new Thickness(0, 0, 12, 0);
        AutomationProperties.SetName(_sizeSlider, Strings.Editor_SizeTooltip);
        _shadow = new CheckBox { Content = Strings.Editor_AnnotationShadow, Focusable = false, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, ToolTip = Strings.Editor_AnnotationShadowTooltip };
        // Only a user click writes to the document. Refresh sets IsChecked directly, and that does
        // not raise Click.
        _shadow.Click += (_, _) => document.SetShadow(_shadow.IsChecked == true);
        _style.Children.Add(_colorButton);
        _style.Children.Add(colorPopup);
        _style.Children.Add(_eyedropper);
        _style.Children.Add(presets);
        _sizePresets = presets;
        _style.Children.Add(_sizeSlider);
        _style.Children.Add(_shadow);
        Button reset = Ui.TextButton(Strings.Editor_CropReset);
        // Reset sets the crop draft back to the full image rectangle. Cancel and Apply hand the
        // decision to the document.
        reset.Click += (_, _) => document.CropDraft = document.ImageRect;
        Button cancel = Ui.TextButton(Strings.Editor_CropCancel, Strings.Editor_CropCancelTooltip);
        cancel.Click += (_, _) => document.CancelCrop();
        Button apply = Ui.AccentButton(Strings.Editor_CropApply, Strings.Editor_CropApplyTooltip);
        apply.Click += (_, _) => document.ApplyCrop();
        _cropSize.Margin = new Thickness(0, 0, 8, 0);
        Typography.SetNumeralAlignment(_cropSize, FontNumeralAlignment.Tabular);
        Typography.SetNumeralAlignment(_sizeLabel, FontNumeralAlignment.Tabular);
        _crop.Children.Add(_cropSize);
        _crop.Children.Add(reset);
        _crop.Children.Add(cancel);
        _crop.Children.Add(apply);
        Button pin = Ui.IconButton("\uE718", Strings.Editor_PinTooltip);
        pin.Click += (_, _) => actions.Pin();
        Button share = Ui.IconButton("\uE72D", Strings.Common_Share);
        share.Click += (_, _) => actions.Share();
        Button copy = Ui.TextButton(Strings.Editor_Copy, Strings.Editor_CopyTooltip);
        copy.Margin = new Thickness(6, 0, 0, 0);
        copy.Click += (_, _) => actions.Copy();
        Button save = Ui.AccentButton(Strings.Editor_Save, Strings.Editor_SaveTooltip);
        save.Click += (_, _) => actions.Save();
        MenuItem saveAs = new() { Header = Strings.Editor_SaveAsMenu,
                                  InputGestureText = new HotKey(ModifierKeys.Control | ModifierKeys.Shift, Key.S).ToString() };
        saveAs.Click += (_, _) => actions.SaveAs();
        // Save as is offered twice: from the save button's context menu and from the more menu
        // below. Both items show the same Ctrl+Shift+S gesture text.
        save.ContextMenu = new ContextMenu { Items = { saveAs } };
        _more = Ui.IconButton("\uE712", Strings.Editor_MoreTooltip);
        MenuItem saveAsItem = new() { Header = Strings.Editor_SaveAsMenu,
                                      InputGestureText = saveAs.InputGestureText };
        saveAsItem.Click += (_, _) => actions.SaveAs();
        MenuItem gifItem = new() { Header = Strings.Editor_ExportGif };
        gifItem.Click += (_, _) => ShowGifSheet();
        MenuItem codesItem = new() { Header = Strings.Codes_ReadCodes };
        codesItem.Click += (_, _) => actions.ReadCodes();
        _moreMenu = new ContextMenu { PlacementTarget = _more, Placement = PlacementMode.Top,
                                      Items = { saveAsItem, new Separator(), codesItem, gifItem } };
        _more.ContextMenu = _moreMenu;
        // A left click closes any open popover or GIF popup, then opens the more menu above the
        // button. Placement is set again on every click before the menu opens.
        _more.Click += (_, _) => { ClosePopup(); _moreMenu.PlacementTarget = _more;
                                   _moreMenu.Placement = PlacementMode.Top; _moreMenu.IsOpen = true; };
        // The GIF popup stays open on outside clicks (StaysOpen). It is closed only by
        // DismissPopup, ClosePopup or an export, and closing it returns focus to the canvas.
        _gifPopup = new Popup { PlacementTarget = _more, Placement = PlacementMode.Top, HorizontalOffset = -10,
                                StaysOpen = true, AllowsTransparency = true,
                                PopupAnimation = PopupAnimation.Fade };
        _gifPopup.Closed += (_, _) => actions.FocusCanvas();
        // Choosing export closes the popup first and then passes the selected options to
        // ExportGif.
        _gifSheet = new BeforeAfterGifSheet(options =>
                                                { _gifPopup.IsOpen = false; actions.ExportGif(options); });
        _gifPopup.Child = Popovers.Panel(_gifSheet, 14);
        _sizeLabel.Margin = new Thickness(0, 0, 12, 0);
        StackPanel right = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(_sizeLabel);
        right.Children.Add(DragHandle(actions));
        right.Children.Add(share);
        right.Children.Add(pin);
        right.Children.Add(_more);
        right.Children.Add(copy);
        right.Children.Add(save);
        _trailing = right;
        DockPanel row = new();
        // The trailing group docks right and is added first, so the grid holding the style and
        // crop rows takes whatever width is left.
        DockPanel.SetDock(_trailing, Dock.Right);
        row.Children.Add(_trailing);
        // Both rows share one grid cell; Refresh collapses one of them, so only one shows at a
        // time.
        row.Children.Add(new Grid { Children = { _style, _crop } });
        Child = row;
        // Resizing can change whether the size label fits, so it is measured again on every size
        // change.
        SizeChanged += (_, _) => FitSizeLabel();
    }
    public void Refresh()
    {
        bool cropping = _document.Tool == Tool.Crop;
        _style.Visibility = cropping ? Visibility.Collapsed : Visibility.Visible;
        _crop.Visibility = cropping ? Visibility.Visible : Visibility.Collapsed;
        Annotation? selected = _document.SelectedAnnotation;
        // With an annotation selected, both styled and sized come from its UsesStyle. With no
        // selection, they come from the current tool's info.
        bool styled = selected?.UsesStyle ?? ToolInfo.UsesStyle(_document.Tool);
        bool sized = selected?.UsesStyle ?? ToolInfo.UsesSize(_document.Tool);
        // Popovers are closed when cropping or when style does not apply, so the palette cannot
        // stay open over a disabled or hidden row.
        if (cropping || !styled)
        {
            _popovers.CloseAll();
        }
        // The style row stays enabled if either group applies. Color, eyedropper and shadow follow
        // styled; presets and slider follow sized.
        _style.IsEnabled = styled || sized;
        _colorButton.IsEnabled = _eyedropper.IsEnabled = _shadow.IsEnabled = styled;
        _sizePresets.IsEnabled = _sizeSlider.IsEnabled = sized;
        _colorDot.Fill = ColorMath.Brush(_document.Color);
        _eyedropper.IsChecked = _document.IsPickingColor;
        // The finally block clears _syncing even if a write throws, so later slider input is never
        // mistaken for a programmatic update.
        _syncing = true;
        try
        {
            // At most one preset toggle is checked. If current is outside 0 to _sizes.Length - 1,
            // no toggle is checked, but the slider still shows the exact size.
            int current = SizePresets.IndexOf(_document.Size);
            for (int i = 0; i < _sizes.Length; i++)
            {
                _sizes[i].IsChecked = i == current;
            }
            _sizeSlider.Value = _document.Size;
            _shadow.IsChecked = _document.Shadow;
        }
        finally
        {
            _syncing = false;
        }
        _palette.Sync();
        // The crop caption is empty whenever there is no crop draft.
        _cropSize.Text = _document.CropDraft is { } crop
            ? string.Format(Strings.Editor_SizePixels, Geo.Round(crop.Width), Geo.Round(crop.Height))
            : "";
        // The size label shows the size of the composed canvas, built from the image size, state
        // and scale, not just the raw image size.
        Size size = Composition.Make(_document.ImageSize, _document.State, _document.Scale, false).CanvasSize;
        _sizeLabel.Text = string.Format(Strings.Editor_SizePixels, Geo.Round(size.Width), Geo.Round(size.Height));
        FitSizeLabel();
    }
    /// <summary>
    /// The size label is shown only if the visible row plus the trailing group fits. Before the
    /// first layout pass (ActualWidth of 0), nothing is changed.
    /// </summary>
    private void FitSizeLabel()
    {
        if (ActualWidth <= 0)
        {
            return;
        }
        Size infinite = new(double.PositiveInfinity, double.PositiveInfinity);
        StackPanel primary = _style.Visibility == Visibility.Visible ? _style : _crop;
        primary.Measure(infinite);
        // The label is made visible before the trailing group is measured, so its width is counted
        // even if an earlier pass collapsed it.
        _sizeLabel.Visibility = Visibility.Visible;
        _trailing.Measure(infinite);
        // Needed width is the primary row, the trailing group, 14 + 14 padding and a 12 margin.
        // For example, 400 + 300 + 28 + 12 = 740; at an ActualWidth of 720 the label collapses.
        double needed = primary.DesiredSize.Width + _trailing.DesiredSize.Width
                        + Padding.Left + Padding.Right + 12;
        _sizeLabel.Visibility = ActualWidth >= needed ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Closes the palette popover through Popovers.Dismiss. The GIF popup closes only when the
    /// pointer is over neither the popup nor the more button, so clicks on those do not close it at
    /// once.
    /// </summary>
    public void DismissPopup()
    {
        _popovers.Dismiss();
        if (_gifPopup.IsOpen && !_gifPopup.Child.IsMouseOver && !_more.IsMouseOver) {
            _gifPopup.IsOpen = false;
        }
    }
    /// <summary>
    /// Returns true if anything was closed: any popover, or the GIF popup.
    /// </summary>
    public bool ClosePopup()
    {
        bool closed = _popovers.CloseAll();
        if (_gifPopup.IsOpen)
        {
            _gifPopup.IsOpen = false;
            closed = true;
        }
        return closed;
    }
    /// <summary>
    /// The GIF popup is added to the trailing group the first time the sheet is shown. The Parent
    /// check keeps it from being added a second time.
    /// </summary>
    private void ShowGifSheet()
    {
        _popovers.CloseAll();
        if (_gifPopup.Parent == null)
        {
            _trailing.Children.Add(_gifPopup);
        }
        // Prepare is told whether a picture was added, before the popup opens.
        _gifSheet.Prepare(_document.HasAddedPicture);
        _gifPopup.IsOpen = true;
    }
    /// <summary>
    /// Builds a small dashed picture tile that the user can drag out of the editor. The drag starts
    /// only after the pointer moves past the system drag threshold.
    /// </summary>
    private FrameworkElement DragHandle(EditorActions actions)
    {
        Rectangle frame = new()
        {
            RadiusX = 6, RadiusY = 6, StrokeThickness = 1,
            StrokeDashArray = [3, 2], Stroke = Palette.SecondaryText, Opacity = 0.6
        };
        Grid icon = new() { Width = 30, Height = 26, Background = Brushes.Transparent, Children = { frame, Icons.Picture() } };
        ContentControl handle = new() { Content = icon, Focusable = false, Cursor = Cursors.Hand,
                                        ToolTip = Strings.Editor_DragOutTooltip, Margin = new Thickness(0, 0, 4, 0),
                                        VerticalAlignment = VerticalAlignment.Center };
        // Capturing the mouse on press keeps move events coming to the handle even after the
        // pointer leaves it. Marking the event handled stops the press from going any further.
        handle.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _dragStart = e.GetPosition(handle);
            handle.CaptureMouse();
            e.Handled = true;
        };
        // A release alone never goes through the drag loop, so only a real drag gesture starts one.
        handle.PreviewMouseMove += (_, e) =>
        {
            if (!handle.IsMouseCaptured)
            {
                return;
            }
            Vector moved = e.GetPosition(handle) - _dragStart;
            // Both axes must stay under the system minimum drag distance for the move to be
            // ignored. Moving past either one starts the drag.
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            // Capture is released before DragOut, so the drag loop gets the mouse, and a later
            // move cannot start a second drag.
            handle.ReleaseMouseCapture();
            actions.DragOut(handle);
        };
        // A press and release without movement only ends the capture.
        handle.PreviewMouseLeftButtonUp += (_, _) => handle.ReleaseMouseCapture();
        return handle;
    }
}
