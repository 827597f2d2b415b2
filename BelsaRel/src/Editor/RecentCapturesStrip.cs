/*
 * Shows the shared list of recent captures as a sideways-scrolling row of thumbnail tiles, with a
 * centred message when the folder can't be reached or holds nothing. The row rebuilds whenever the
 * shared list raises Changed, but only while the strip is loaded. Each rebuild records every file
 * with its tile, so setting Current can move the accent border without rebuilding. Thumbnails fill
 * in later, after their tiles are already in the row.
 */
using System.IO;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Editor;

/// <summary>
/// The row of recent captures along the bottom of the editor: one tile per capture, the one shown
/// in the window marked. A click opens a tile's capture; its menu reveals, copies or recycles it.
/// </summary>
internal sealed class RecentCapturesStrip : Border
{
    /// <summary>
    /// Supplied by the owner; a click only hands the tile's file to it.
    /// </summary>
    private readonly Action<RecentFile> _open;
    private readonly StackPanel _tiles = new() { Orientation = Orientation.Horizontal };
    private readonly ScrollViewer _scroller;
    private readonly TextBlock _message;
    /// <summary>
    /// Filled in the same order as the tiles, so Mark can recolour borders without searching the
    /// panel.
    /// </summary>
    private readonly List<(RecentFile File, Border Tile)> _shown = [];
    /// <summary>
    /// Null while nothing is shown, and then no tile is marked.
    /// </summary>
    private string _current;

    public RecentCapturesStrip(Action<RecentFile> open)
    {
        _open = open;
        Background = Palette.Panel;
        BorderBrush = Palette.PanelBorder;
        BorderThickness = new Thickness(0, 1, 0, 0);
        // 1 + 12 + 72 + 12 = 97, the strip height the window sizes itself with.
        Padding = new Thickness(12, 12, 12, 12);
        Height = RecentCaptures.ThumbnailSize.Height + 25;
        AutomationProperties.SetName(this, Strings.Editor_RecentCaptures);

        _scroller = new ScrollViewer
        {
            Content = _tiles,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        // The wheel scrolls the row sideways: there is nothing to scroll up or down.
        _scroller.PreviewMouseWheel += (_, e) =>
        {
            // Delta is positive when the wheel turns away from the user, so a notch of 120 moves
            // the offset 120 to the left.
            _scroller.ScrollToHorizontalOffset(_scroller.HorizontalOffset - e.Delta);
            e.Handled = true;
        };
        _message = new TextBlock
        {
            FontSize = 13,
            Foreground = Palette.SecondaryText,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Child = new Grid { Children = { _scroller, _message } };

        // Subscribing here rather than in the constructor means only a strip in the visual tree
        // listens to the shared list. Rebuilding at once catches changes made while it wasn't
        // listening.
        Loaded += (_, _) =>
        {
            RecentCaptures.Shared.Changed += Rebuild;
            Rebuild();
        };
        // Without this, the shared list would keep an unloaded strip alive and keep rebuilding it.
        Unloaded += (_, _) => RecentCaptures.Shared.Changed -= Rebuild;
    }

    /// <summary>The path (or unsaved record folder) of the capture shown in the window, marked in the row.</summary>
    public string Current
    {
        get => _current;
        set
        {
            // Only the borders change here; the tiles stay as they are.
            _current = value;
            Mark();
        }
    }

    private void Rebuild()
    {
        RecentCaptures recents = RecentCaptures.Shared;
        // Both collections are emptied together, so no stale pair survives a rebuild.
        _tiles.Children.Clear();
        _shown.Clear();
        // The window's scale goes to each thumbnail so it is made at device pixels.
        double scale = WindowHelpers.Scale(this);
        foreach (RecentFile file in recents.Files)
        {
            Border tile = Tile(file, scale);
            _shown.Add((file, tile));
            _tiles.Children.Add(tile);
        }
        // A folder that can't be reached outranks an empty one; with files present the text is
        // empty and the message collapses.
        _message.Text = !recents.IsAccessible ? Strings.Editor_RecentNoFolder
            : recents.Files.Count == 0 ? Strings.Editor_RecentEmpty : "";
        _message.Visibility = _message.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // New tiles start with transparent borders, so the current one must be marked again.
        Mark();
    }

    private void Mark()
    {
        foreach (var (file, tile) in _shown)
            tile.BorderBrush = IsCurrent(file) ? Palette.Accent : Brushes.Transparent;
    }

    private bool IsCurrent(RecentFile file)
    {
        if (_current == null) return false;
        try
        {
            // Full paths are compared ignoring case, so a relative path or one differing only in
            // letter case still matches.
            return string.Equals(Path.GetFullPath(file.Path), Path.GetFullPath(_current), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that can't be resolved counts as not current rather than throwing.
            return false;
        }
    }

    private Border Tile(RecentFile file, double scale)
    {
        Size size = RecentCaptures.ThumbnailSize;
        Image picture = new() { Stretch = Stretch.Uniform, Width = size.Width, Height = size.Height };
        RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
        Grid face = new() { Children = { picture } };
        // A recording or a GIF carries a play mark, so it is not taken for a picture.
        if (file.Kind != RecentFile.Kinds.Image)
        {
            TextBlock play = new()
            {
                Text = "\uE768",
                FontSize = 18,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = 0.6 },
            };
            play.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
            face.Children.Add(play);
        }

        // An unsaved capture has no file name, so it is labelled by its date in the short general
        // format.
        string name = file.IsUnsaved
            ? file.Date.ToString("g")
            : Path.GetFileName(file.Path);
        Border tile = new()
        {
            Child = face,
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, -2, 8, -2),
            Cursor = Cursors.Hand,
            ToolTip = name,
            Focusable = false,
        };
        AutomationProperties.SetName(tile, name);
        tile.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the event handled keeps the click from reaching anything under the tile.
            e.Handled = true;
            _open(file);
        };

        ContextMenu menu = new();
        // Reveal is offered only for saved captures; copy and recycle are offered for every one.
        if (!file.IsUnsaved) menu.Items.Add(Item(Strings.Settings_ShowInExplorer, () => RecentCaptures.Reveal(file)));
        menu.Items.Add(Item(Strings.Editor_RecentCopy, () => RecentCaptures.Copy(file)));
        menu.Items.Add(Item(Strings.Editor_MoveToRecycleBin, () => RecentCaptures.Shared.MoveToRecycleBin(file)));
        tile.ContextMenu = menu;

        // Started without waiting, so the tile is returned before its picture exists.
        Load(picture, file, scale);
        return tile;
    }

    private static MenuItem Item(string header, Action click)
    {
        MenuItem item = new() { Header = header };
        // Ignores the click's arguments and just runs the given action.
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>Not awaited by the row: the tile is there at once, its picture once it is made.</summary>
    private static async void Load(Image picture, RecentFile file, double scale)
    {
        try
        {
            // Any failure while making the thumbnail is caught here; otherwise it would escape
            // this async void method unobserved.
            picture.Source = await RecentCaptures.Shared.ThumbnailAsync(file, scale);
        }
        catch
        {
            // an unreadable file leaves its tile blank
        }
    }
}
