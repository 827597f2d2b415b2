/*
 * Builds one search result as a Button whose content is a bordered stack: the thumbnail, the date,
 * and an optional date-only note. The thumbnail grid layers a tinted rounded backdrop, the picture
 * with its HighlightLayer centered over it, and, for unsaved captures, a badge. Every action
 * (open, reveal, copy, recycle) is handed to the owning SearchCapturesWindow with the capture's
 * file. Focus and pointer events repaint the frame through Paint, and the picture is fetched
 * asynchronously once the tile has loaded.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Search;

/// <summary>One thumbnail of the search window: the picture with the matched words highlighted, the capture's date below it, and a note when the match
/// was made on the date alone. Double-click or Enter opens the capture in the editor. The context menu can also show it in Explorer, copy it or move it
/// to the recycle bin. A capture that was never saved carries NotSavedBadge instead of offering Explorer and the recycle bin.</summary>
internal sealed class SearchTile : Button
{
    private readonly Border _back;

    public SearchResult Result { get; }

    public HighlightLayer Highlights { get; }

    public Image Picture { get; }

    public TextBlock Note { get; }

    public SearchTile(SearchResult result, SearchCapturesWindow window)
    {
        Result = result;
        var file = result.Item.File;
        var unsaved = file.UnsavedKey is not null;   // a capture that exists only in the editor
        Focusable = true;   // Enter and double-click open the tile
        // Swapping in a template that is only a ContentPresenter drops the button's own chrome, so
        // _back's frame and background are the only visible state.
        Template = new ControlTemplate(typeof(Button))
        {
            VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
        };
        RenderOptions.SetBitmapScalingMode(Picture = new Image { Stretch = System.Windows.Media.Stretch.Uniform, MaxWidth = SearchCapturesWindow.ThumbnailSize.Width, MaxHeight = SearchCapturesWindow.ThumbnailSize.Height }, BitmapScalingMode.HighQuality);
        Highlights = new HighlightLayer(result.Highlights);
        // This grid has no set size, so it takes the picture's size. The highlight layer shares
        // its cell and gets the same ActualWidth and ActualHeight, so its normalized boxes line up
        // with the drawn image rather than with the whole tile.
        var canvas = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        canvas.Children.Add(Picture);
        canvas.Children.Add(Highlights);
        var tile = new Grid { Width = SearchCapturesWindow.ThumbnailSize.Width, Height = SearchCapturesWindow.ThumbnailSize.Height, ClipToBounds = true };
        tile.Children.Add(new Border { CornerRadius = new System.Windows.CornerRadius(6), Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x10, 0x80, 0x80, 0x80)) });
        tile.Children.Add(canvas);
        if (unsaved)
        {
            tile.Children.Add(NotSavedBadge());
        }

        // The clip rounds the corners at the same radius of 6 as the backdrop, so a picture or
        // highlight that reaches the edge cannot square them off.
        tile.Clip = new RectangleGeometry(new Rect(0, 0, SearchCapturesWindow.ThumbnailSize.Width, SearchCapturesWindow.ThumbnailSize.Height), 6, 6);
        var content = new StackPanel { Width = SearchCapturesWindow.ThumbnailSize.Width };
        content.Children.Add(tile);
        var date = new TextBlock { Text = file.Date.ToString("g"), FontSize = 12, Margin = new Thickness(2, 6, 2, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        date.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        content.Children.Add(date);
        if (result.DateOnly)
        {
            Note = new TextBlock { Text = Strings.Search_DateOnly, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 2, 0) };
            Note.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
            content.Children.Add(Note);
        }

        _back = new Border
        {
            Child = content,
            Padding = new Thickness(5),
            CornerRadius = new System.Windows.CornerRadius(8),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent
        };
        Content = _back;
        MouseEnter += (_, _) => Paint();
        MouseLeave += (_, _) => Paint();
        GotFocus += (_, _) => Paint();
        LostFocus += (_, _) => Paint();
        // Only the left button opens the capture. Marking the event handled stops further handling
        // of the same double-click.
        MouseDoubleClick += (_, e) => { if (e.ChangedButton != MouseButton.Left) return; e.Handled = true; window.Open(file); };
        // Enter is caught in the tunneling preview phase, so the Button's own key handling never
        // sees it.
        PreviewKeyDown += (_, e) => { if (e.Key != Key.Enter) return; e.Handled = true; window.Open(file); };
        // An unsaved capture has no file name, so its accessible name and tooltip use the
        // not-saved label with the date instead.
        var name = unsaved ? $"{Strings.Editor_NotSaved}, {file.Date:g}" : Path.GetFileName(file.Path);
        ToolTip = unsaved ? $"{Strings.Editor_NotSaved}\n{file.Date:g}" : $"{name}\n{file.Date:g}";
        AutomationProperties.SetName(this, name);
        // The help text prefers the highlighted-words hint whenever any word matched. The
        // date-only hint is used only when nothing is highlighted.
        if (result.Highlights.Count > 0) { AutomationProperties.SetHelpText(this, Strings.Search_Highlighted); }
        else if (result.DateOnly) { AutomationProperties.SetHelpText(this, Strings.Search_DateOnly); }

        ContextMenu = new ContextMenu();
        ContextMenu.Items.Add(Item(Strings.Search_OpenInEditor, () => window.Open(file)));
        // Showing in Explorer and moving to the recycle bin are offered only for saved captures,
        // which are identified by their Path.
        if (!unsaved) { ContextMenu.Items.Add(Item(Strings.Settings_ShowInExplorer, () => window.Reveal(file))); }
        ContextMenu.Items.Add(Item(Strings.Editor_RecentCopy, () => window.Copy(file)));
        if (!unsaved)
        {
            ContextMenu.Items.Add(new Separator());
            ContextMenu.Items.Add(Item(Strings.Editor_MoveToRecycleBin, () => window.Recycle(file)));
        }

        Loaded += async (_, _) =>
        {
            // Loaded can fire again when the tile re-enters the visual tree. A tile that already
            // has a picture keeps it instead of fetching a second one.
            if (Picture.Source is not null) { return; }

            Picture.Source = await window.ThumbnailAsync(result.Item, this.Scale());
        };
    }

    private static MenuItem Item(string title, Action action)
    {
        var item = new MenuItem { Header = title };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>Keyboard focus paints the tile's frame in the accent color; the pointer over the tile paints its background. Otherwise both stay
    /// transparent.</summary>
    private void Paint()
    {
        // SetResourceReference keeps the brush in step with theme changes. The transparent case
        // assigns a plain value, which replaces that reference until the next Paint.
        if (IsFocused) { _back.SetResourceReference(Border.BorderBrushProperty, "AccentFillColorDefaultBrush"); }
        else { _back.BorderBrush = Brushes.Transparent; }

        if (IsMouseOver) { _back.SetResourceReference(Border.BackgroundProperty, "SubtleFillColorSecondaryBrush"); }
        else { _back.Background = Brushes.Transparent; }
    }

    /// <summary>
    /// Selection is simply keyboard focus, and no separate selected state is stored.
    /// </summary>
    internal bool IsSelected => IsFocused;

    /// <summary>The label in the thumbnail's lower left corner for a capture that was never saved.</summary>
    internal static System.Windows.Controls.Border NotSavedBadge()
    {
        var badge = new System.Windows.Controls.Border
        {
            Child = new TextBlock { Text = Strings.Editor_NotSaved, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x99, 0, 0, 0)),
            CornerRadius = new System.Windows.CornerRadius(9),
            Padding = new Thickness(7, 2, 7, 3),
            Margin = new Thickness(5),
            MaxWidth = 206,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            IsHitTestVisible = false,
        };
        // Foreground and font size are set as inherited TextElement values on the border, so the
        // TextBlock inside picks them up.
        badge.SetValue(TextElement.ForegroundProperty, Brushes.White);
        badge.SetValue(TextElement.FontSizeProperty, 11d);
        return badge;
    }
}
