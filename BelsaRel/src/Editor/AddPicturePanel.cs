/*
 * Builds a rounded, shadowed panel with two fixed action rows (new capture and open file) above a
 * heading and a grid of recent-capture thumbnails. The constructor wires each row's Click straight
 * to its callback, while the grid stays empty until Fill is called. Fill rebuilds the grid from
 * scratch on every call, and each thumbnail button hands its RecentFile to the addRecent callback.
 * Thumbnail images load asynchronously after their buttons are added, so the buttons appear first
 * and their pictures fill in later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Editor;

/// <summary>
/// Panel a brand-new editor opens with, offering what to edit: start a fresh
/// capture, open an image from disk, or reopen something recently captured.
/// </summary>
internal sealed class AddPicturePanel : Border
{
    /// <summary>
    /// Caps how many thumbnails Fill shows, and also sets the grid width: 8 / 2 gives 4 columns, so
    /// a full set forms two rows of four.
    /// </summary>
    private const int RecentCount = 8;

    private readonly Action<RecentFile> _addRecent;
    private readonly TextBlock _recentHeading;
    private readonly UniformGrid _recent;

    public AddPicturePanel(Action newCapture, Action fromFile, Action<RecentFile> addRecent)
    {
        _addRecent = addRecent;

        Background = Palette.Panel;
        BorderBrush = Palette.PanelBorder;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(6);
        Margin = new Thickness(10);
        Effect = new System.Windows.Media.Effects.DropShadowEffect {
            BlurRadius = 16,
            ShadowDepth = 3,
            Direction = 270,
            Opacity = 0.25,
        };
        // Setting the inherited TextBlock foreground here makes every descendant TextBlock use
        // Palette.Text unless it sets its own.
        SetValue(TextBlock.ForegroundProperty, Palette.Text);

        _recentHeading = Ui.Caption(Strings.Editor_AddFromRecent);
        _recentHeading.Margin = new Thickness(8, 10, 8, 6);
        _recent = new UniformGrid {
            Columns = RecentCount / 2,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        StackPanel stack = new();
        stack.Children.Add(Row("\xE722", Strings.Editor_AddNewCapture, newCapture));
        stack.Children.Add(Row("\xE8E5", Strings.Editor_AddFromFile, fromFile));
        stack.Children.Add(_recentHeading);
        stack.Children.Add(_recent);
        Child = stack;
    }

    private static Button Row(string glyph, string title, Action action)
    {
        TextBlock icon = new() {
            Text = glyph,
            FontSize = 15,
            Width = 20,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference resolves "IconFont" from the element's resources at runtime and
        // follows later changes to that resource.
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        TextBlock label = new() {
            Text = title,
            FontFamily = TextMetrics.Family,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        StackPanel content = new() { Orientation = Orientation.Horizontal, Width = 380 };
        content.Children.Add(icon);
        content.Children.Add(label);

        Button button = Ui.IconButton(content, title);
        button.ToolTip = null;
        button.Width = 396;
        button.Height = 32;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Shows the newest recent captures as thumbnail buttons; the heading and
    /// grid are hidden when there are none.
    /// </summary>
    public void Fill(IEnumerable<RecentFile> recent, double scale)
    {
        _recent.Children.Clear();
        // Only Captured entries count, and the first eight are taken in the order given, so the
        // caller's ordering decides which appear.
        List<RecentFile> files = recent.Where(f => f.Kind == RecentFile.Kinds.Captured).Take(RecentCount).ToList();

        // The chained assignment sets both visibilities at once, so an empty list collapses the
        // heading together with the grid.
        _recentHeading.Visibility = _recent.Visibility = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (RecentFile file in files)
        {
            Image picture = new() {
                Stretch = Stretch.Uniform,
                Width = 88,
                Height = 56,
            };
            RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);

            string name = Path.GetFileNameWithoutExtension(file.Path);
            Button button = Ui.IconButton(picture, name);
            button.Width = 96;
            button.Height = 64;
            button.Margin = new Thickness(1);
            // Each foreach iteration has its own file variable, so every button reports its own
            // entry.
            button.Click += (_, _) => _addRecent(file);
            _recent.Children.Add(button);

            // Load is async void and is not awaited, so Fill returns before any thumbnail has
            // loaded.
            Load(picture, file, scale);
        }
    }

    private static async void Load(Image picture, RecentFile file, double scale)
    {
        try
        {
            // The await resumes on the calling context, so when Fill runs on the UI thread, Source
            // is also set there.
            picture.Source = await RecentCaptures.Shared.ThumbnailAsync(file, scale);
        }
        catch
        {
            // a missing/unreadable file leaves the thumbnail blank
        }
    }
}
