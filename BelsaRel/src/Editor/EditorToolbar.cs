/*
 * Builds the editor's top strip: one toggle per tool in ToolInfo.All order, with the image
 * controls and separators placed between them, plus a trailing group of undo, redo, smart redact,
 * simplify, background and the caller-supplied recent toggle. Clicks write straight into the
 * EditorDocument or call the caller's callbacks, and the buttons do not update themselves, so the
 * owner calls Refresh after document changes to bring checked and enabled states back in line. A
 * private panel centers the tool group and pins the trailing group to the right edge, pushing the
 * tools left when the two would overlap.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Editor;

/// <summary>
/// The editor's toolbar: the tool buttons centered, with undo, redo, smart redact, simplify, background and
/// recent trailing on the right.
/// </summary>
internal sealed class EditorToolbar : Border
{
    /// <summary>Smart redact's shortcut.</summary>
    public static readonly HotKey SmartRedactKey = new(ModifierKeys.Control | ModifierKeys.Shift, Key.R);

    private readonly EditorDocument _document;
    private readonly ImageTools _image;
    private readonly Button _undo;
    private readonly Button _redo;
    private readonly Button _smartRedact;
    private readonly Button _simplify;
    private readonly ToggleButton _background;
    private readonly ToggleButton _recent;
    /// <summary>
    /// Maps each tool to its button so Refresh can check the current tool's button and uncheck the
    /// rest.
    /// </summary>
    private readonly Dictionary<Tool, ToggleButton> _tools = new();

    public EditorToolbar(EditorDocument document, ToggleButton recent,
        System.Action smartRedact, System.Action simplify, ImageActions image)
    {
        _recent = recent;
        _document = document;
        _image = new ImageTools(document, image);
        BorderBrush = Palette.PanelBorder;
        BorderThickness = new(0, 0, 0, 1);
        Padding = new(8, 7, 8, 7);

        StackPanel tools = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var tool in ToolInfo.All)
        {
            var button = Ui.Toggle(Icons.ForTool(tool), string.Format(Strings.Editor_ToolTooltip, ToolInfo.Title(tool), ToolInfo.Shortcut(tool)));
            button.Width = 32;
            // Forcing IsChecked back to true means clicking the already active tool leaves it
            // checked instead of toggling it off; the previously active button is unchecked only
            // when Refresh runs.
            button.Click += (_, _) => { document.Tool = tool; button.IsChecked = true; };
            _tools[tool] = button;
            tools.Children.Add(button);
            if (tool is Tool.CutOut)
            {
                // Image sits right after Cut out: the image button, Add Picture, then the popups.
                tools.Children.Add(_image.ImageButton);
                tools.Children.Add(_image.AddPictureButton);
                foreach (var popup in _image.Popups) tools.Children.Add(popup);
            }

            // Separators follow Callout, CutOut and Blur; for CutOut it lands after the image
            // controls added just above.
            if (tool is Tool.Callout or Tool.CutOut or Tool.Blur) tools.Children.Add(Ui.Separator());
        }

        _undo = Ui.IconButton("\uE7A7", Strings.Editor_UndoTooltip);
        _undo.Click += (_, _) => document.Undo();
        _redo = Ui.IconButton("\uE7A6", Strings.Editor_RedoTooltip);
        _redo.Click += (_, _) => document.Redo();
        _smartRedact = Ui.IconButton(Icons.SmartRedact(), string.Format(Strings.Editor_ToolTooltip, Strings.Editor_SmartRedact, SmartRedactKey));
        AutomationProperties.SetName(_smartRedact, Strings.Editor_SmartRedactCommand);
        _smartRedact.Click += (_, _) => smartRedact();
        _simplify = Ui.IconButton(Icons.Simplify(), Strings.Editor_SimplifyTooltip);
        AutomationProperties.SetName(_simplify, Strings.Editor_Simplify);
        _simplify.Click += (_, _) => simplify();

        _background = Ui.Toggle(Icons.Background(), Strings.Editor_Background);
        // Flips the document flag rather than reading the toggle's own IsChecked, so the document
        // stays the source of truth and Refresh later sets the checked state to match.
        _background.Click += (_, _) => _document.ShowsBackgroundPanel = !_document.ShowsBackgroundPanel;

        var trailing = new StackPanel { Orientation = Orientation.Horizontal };
        trailing.Children.Add(_undo);
        trailing.Children.Add(_redo);
        trailing.Children.Add(Ui.Separator());
        trailing.Children.Add(_smartRedact);
        trailing.Children.Add(_simplify);
        trailing.Children.Add(Ui.Separator());
        trailing.Children.Add(_background);
        trailing.Children.Add(_recent);

        Child = new ToolbarLayout(tools, trailing);
    }

    private sealed class ToolbarLayout : Panel
    {
        private const double Gap = 8;

        public ToolbarLayout(UIElement tools, UIElement trailing)
        {
            Children.Add(tools);
            Children.Add(trailing);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Infinite width lets each group report its full natural width, while its height stays
            // bounded by the toolbar's.
            var childSize = new Size(double.PositiveInfinity, availableSize.Height);
            foreach (UIElement child in InternalChildren) child.Measure(childSize);

            var middle = InternalChildren[0].DesiredSize;
            var end = InternalChildren[1].DesiredSize;
            // Desired width is both groups plus Gap, capped at the available width; an infinite
            // available width is replaced by double.MaxValue so the returned size stays finite.
            return new(Math.Min(middle.Width + Gap + end.Width,
                    double.IsInfinity(availableSize.Width) ? double.MaxValue : availableSize.Width),
                Math.Max(middle.Height, end.Height));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var middle = InternalChildren[0];
            var end = InternalChildren[1];
            var endWidth = end.DesiredSize.Width;
            var middleWidth = middle.DesiredSize.Width;
            // The trailing group is right-aligned; if it is wider than the panel, endLeft goes
            // negative.
            var endLeft = finalSize.Width - endWidth;
            end.Arrange(new(endLeft,
                (finalSize.Height - end.DesiredSize.Height) / 2, endWidth, end.DesiredSize.Height));

            // Example: width 800, tools 400 wide, trailing 300 wide gives endLeft 500 and a
            // centered left of 200; the tools' right edge 600 passes 500 minus Gap (492), so the
            // next line moves them to 92.
            var middleLeft = Math.Round((finalSize.Width - middleWidth) / 2);
            if (middleLeft + middleWidth > endLeft - Gap) middleLeft = endLeft - Gap - middleWidth;
            // Clamping at zero keeps the tools from starting left of the panel, even though they
            // may then overlap the trailing group.
            middleLeft = Math.Max(0, middleLeft);
            middle.Arrange(new(middleLeft,
                (finalSize.Height - middle.DesiredSize.Height) / 2, middleWidth, middle.DesiredSize.Height));
            return finalSize;
        }
    }

    /// <summary>The Recent button's toggle state.</summary>
    public void SetRecentShown(bool shown) => _recent.IsChecked = shown;

    /// <summary>Dismisses the image tools' popup.</summary>
    public void DismissPopup() => _image.Dismiss();

    /// <summary>Closes the image tools' popup; the result tells whether one was closed.</summary>
    public bool ClosePopup() => _image.Close();

    /// <summary>Opens the canvas size setting.</summary>
    public void OpenCanvasSize() => _image.OpenCanvasSize();

    /// <summary>Brings the buttons in line with the document's state.</summary>
    public void Refresh()
    {
        // Exactly one tool button ends up checked, the one matching the document's current tool.
        foreach (var (tool, button) in _tools) button.IsChecked = tool == _document.Tool;
        _undo.IsEnabled = _document.CanUndo;
        _redo.IsEnabled = _document.CanRedo;
        var cropping = _document.Tool is Tool.Crop;
        // While cropping, background is disabled and shown unchecked whatever the document flag
        // says.
        _background.IsEnabled = !cropping;
        _background.IsChecked = _document.ShowsBackgroundPanel && !cropping;
        // Smart redact and simplify are disabled during crop and while a simplify is already in
        // progress.
        _smartRedact.IsEnabled = _simplify.IsEnabled = !cropping && !_document.IsSimplifying;
        _image.Refresh();
    }
}
