using System.ComponentModel;
using System.IO;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Search;

/// <summary>A window that shows nothing but the captures that look like what the user typed.</summary>
internal sealed class SearchCapturesWindow : Window
{
	/// <summary>How large each preview is asked for: the tile's picture, in device-independent pixels.</summary>
	public static readonly Size ThumbnailSize = new(216, 136);

	/// <summary>The most results that are built at all. A window of every capture anyone has ever
	/// taken would bury the three they were looking for.</summary>
	public const int MaxShown = 120;

	static SearchCapturesWindow? s_open;

	readonly CaptureSearch _source;
	readonly SearchActions _actions;
	readonly bool _inline;

	readonly TextBox _field;
	readonly TextBlock _message;
	readonly TextBlock _count;
	readonly TextBlock _reading;
	readonly TextBlock _notice;
	readonly WrapPanel _results;
	readonly ScrollViewer _scroller;
	readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(150) };
	readonly DispatcherTimer _changes = new() { Interval = TimeSpan.FromMilliseconds(600) };

	readonly Dictionary<RecentFile, Task<BitmapSource?>> _thumbnails = [];
	int _search;
	/// <summary>What is on screen, compared the next time it is asked.</summary>
	string? _shown = "\0";
	/// <summary>The query that was last fetched, to tell new words from a new one.</summary>
	string? _lastQuery;

	public SearchCapturesWindow(CaptureSearch source, SearchActions actions, bool inline = false)
	{
		_source = source;
		_actions = actions;
		_inline = inline;
		Title = Strings.Search_Title;
		Width = 760;
		Height = 580;
		MinWidth = 480;
		MinHeight = 360;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		Background = Palette.Panel;
		Foreground = Palette.Text;

		// WPF's TextBox has no placeholder or inner content: the glyph and the placeholder are laid over it.
		_field = new TextBox { FontSize = 14, MinHeight = 34, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(30, 0, 0, 0) };
		var glyph = new TextBlock { Text = "\uE721", FontSize = 16, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), IsHitTestVisible = false };
		glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
		var placeholder = new TextBlock { Text = Strings.Search_Placeholder, FontSize = 14, Foreground = Palette.SecondaryText, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(34, 0, 0, 0), IsHitTestVisible = false };
		AutomationProperties.SetName(_field, Strings.Search_Placeholder);
		_field.TextChanged += (_, _) =>
		{
			placeholder.Visibility = _field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
			if (_inline)
			{
				_ = SearchAsync();
				return;
			}

			// Restarting means a search runs only once typing pauses for 150 ms; inline mode
			// searches on every change instead.
			_typing.Stop();
			_typing.Start();
		};
		// Preview, so these keys are seen before the TextBox handles them itself.
		_field.PreviewKeyDown += (_, e) =>
		{
			// Down walks down into the first result; Up from the first row is the reverse.
			if (e.Key == Key.Down)
			{
				var first = Tiles.FirstOrDefault();
				if (first is not null)
				{
					first.Focus();
					e.Handled = true;
				}

				return;
			}

			// Return opens what it is pointing at, so the words you typed turn into the capture
			// itself rather than a list you have to go and dig it out of.
			if (e.Key == Key.Enter)
			{
				// Return opens the first result even though focus is still in the field.
				var first = Tiles.FirstOrDefault();
				if (first is not null)
				{
					Open(first.Result.Item.File);
					e.Handled = true;
				}
			}
		};

		// Both timers stop themselves, so each pause gives exactly one search.
		_typing.Tick += (_, _) => { _typing.Stop(); _ = SearchAsync(); };
		_changes.Tick += (_, _) => { _changes.Stop(); _ = SearchAsync(); };

		_count = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
		_count.Foreground = Palette.SecondaryText;
		_reading = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Foreground = Palette.SecondaryText };
		AutomationProperties.SetLiveSetting(_reading, AutomationLiveSetting.Polite);
		_message = new TextBlock { FontSize = 14, Foreground = Palette.SecondaryText, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24) };

		var status = new Grid { Margin = new Thickness(2, 10, 2, 6) };
		status.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Grid.SetColumn(_reading, 1);
		status.Children.Add(_count);
		status.Children.Add(_reading);

		_results = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 0) };
		_scroller = new ScrollViewer { Content = _results, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

		_notice = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 2, 0), Visibility = Visibility.Collapsed, Text = Strings.Capturing_NoOcrLanguage, Foreground = Brushes.DarkOrange };

		var box = new Grid();
		box.Children.Add(_field);
		box.Children.Add(glyph);
		box.Children.Add(placeholder);
		var toolbar = new StackPanel();
		toolbar.Children.Add(_notice);
		toolbar.Children.Add(status);
		DockPanel.SetDock(toolbar, Dock.Top);

		var body = new DockPanel { Margin = new Thickness(16, 16, 10, 8) };
		body.Children.Add(toolbar);
		body.Children.Add(new Grid { Children = { _scroller, _message } });
		// The body sits in a plain grid: the title bar moves the window background to it, margin included.
		CompactTitleBar.Apply(this, new Grid { Children = { body } }, box);

		// Escape empties the field first; with the words gone there is nothing left to take back, so
		// it closes.
		PreviewKeyDown += (_, e) =>
		{
			if (e.Key != Key.Escape || Keyboard.Modifiers != ModifierKeys.None)
			{
				return;
			}

			e.Handled = true;
			if (!string.IsNullOrEmpty(_field.Text))
			{
				// Clearing raises TextChanged, which runs a fresh search for the empty field.
				_field.Text = "";
			}
			else
			{
				Close();
			}
		};

		// Posted so ScheduleRefresh, which touches timers and controls, runs on the UI thread
		// whichever thread raises these events.
		Action changed = () => Dispatcher.BeginInvoke(ScheduleRefresh);
		var setting = new PropertyChangedEventHandler((_, e) => { if (e.PropertyName is nameof(Preferences.SearchableText) or nameof(Preferences.SaveFolder)) Dispatcher.BeginInvoke(ScheduleRefresh); });
		_source.Changed += changed;
		Preferences.Shared.PropertyChanged += setting;
		// Preferences.Shared outlives the window; unsubscribing keeps it from holding the window
		// or refreshing it after closing.
		Closed += (_, _) =>
		{
			_source.Changed -= changed;
			Preferences.Shared.PropertyChanged -= setting;
			_typing.Stop();
			_changes.Stop();
		};
		Loaded += (_, _) => _field.Focus();

		_ = SearchAsync();
	}

	/// <summary>Shows the single search window, or brings an open one forward.</summary>
	public static void ShowSingle(Window? owner = null)
	{
		if (s_open is { } open)
		{
			open.Present();
			open._field.Focus();
			return;
		}
		s_open = new SearchCapturesWindow(CaptureSearch.Shared, SearchActions.App);
		if (owner is not null)
		{
			s_open.Owner = owner;
			s_open.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
		// Cleared on close so the next call builds a new window rather than presenting a closed
		// one.
		s_open.Closed += (_, _) => s_open = null;
		s_open.Show();
		s_open.Activate();
	}

	internal TextBox Field => _field;
	internal TextBlock Message => _message;
	internal TextBlock CountText => _count;
	internal TextBlock ReadingText => _reading;
	internal TextBlock Notice => _notice;
	internal IEnumerable<SearchTile> Tiles => _results.Children.OfType<SearchTile>();

	/// <summary>Opens the capture in the editor.</summary>
	public void Open(RecentFile file) => _actions.Open(file);

	/// <summary>Shows the capture's file in Explorer.</summary>
	public void Reveal(RecentFile file) => _actions.Reveal(file);

	/// <summary>Copies the capture to the clipboard.</summary>
	public void Copy(RecentFile file) => _actions.Copy(file);

	/// <summary>Moves the capture's file to the recycle bin; its record leaves the index, which refreshes the results.</summary>
	public void Recycle(RecentFile file)
	{
		_actions.Recycle(file);
		_source.Forget(file);
	}

	void ScheduleRefresh()
	{
		if (_inline)
		{
			_ = SearchAsync();
			return;
		}

		_changes.Stop();
		_changes.Start();
	}

	internal async Task SearchAsync()
	{
		// Every call takes a new number, and after the awaits below only the newest call may draw,
		// so a slow earlier search can't cover up a newer answer.
		int search = ++_search;
		string query = _field.Text ?? "";
		UpdateReading();

		if (!_source.IsOn)
		{
			_field.IsEnabled = false;
			_notice.Visibility = Visibility.Collapsed;
			Show([], 0, query, Strings.Search_Off);
			return;
		}

		_field.IsEnabled = true;
		_notice.Visibility = await Task.Run(CaptureTextReader.HasLanguage) ? Visibility.Collapsed : Visibility.Visible;

		// A folder that can't be read lists as no captures.
		var items = await Task.Run(_source.List) ?? [];
		var hits = _inline
			? _source.Search(items, query)
			: await Task.Run(() => _source.Search(items, query));
		if (search != _search)
		{
			return; // Typed again under this one; show their answer instead.
		}

		// No captures at all wins over no matches.
		string? message = items.Count == 0 ? Strings.Search_NoCaptures : hits.Count == 0 ? Strings.Search_NothingFound : null;
		Show(hits, hits.Count, query, message);
	}

	void UpdateReading()
	{
		int pending = _source.IsOn ? _source.Remaining : 0;
		_reading.Text = pending > 0 ? string.Format(pending == 1 ? Strings.Search_ReadingOne : Strings.Search_ReadingOther, pending) : "";
		_reading.Visibility = pending > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	void Show(IReadOnlyList<SearchResult> hits, int count, string? query, string? message)
	{
		_message.Text = message ?? "";
		_message.Visibility = message is not null ? Visibility.Visible : Visibility.Collapsed;
		// Message and count are set before the comparison below, so they update even when the
		// tiles are kept.
		_count.Text = count > 0 ? string.Format(count == 1 ? Strings.Search_CountOne : Strings.Search_CountOther, count) : "";

		// The same words usually give the same captures, so rebuilding them is pointless; but a read
		// that finishes can change what a result shows, and that has to be shown.
		// The key holds everything a tile shows, including the date-only note, so tiles rebuild when
		// a read finishes even if the words didn't change. Only the first MaxShown hits count,
		// matching what is built.
		string rendered = string.Join('\n', hits.Take(MaxShown).Select(h => $"{h.Item.Id}|{h.Item.File.Date.Ticks}|{h.Highlights.Count}|{h.DateOnly}"));
		if (rendered == _shown)
		{
			return;
		}

		_shown = rendered;
		// Checked before Clear, because clearing removes the focused tile; focus then goes back to
		// the field instead of being lost.
		bool focused = Tiles.Any(t => t.IsFocused);
		_results.Children.Clear();
		foreach (var hit in hits.Take(MaxShown))
		{
			var tile = new SearchTile(hit, this) { Margin = new Thickness(0, 0, 6, 6) };
			tile.KeyDown += (_, e) => MoveFocus(tile, e);
			_results.Children.Add(tile);
		}

		if (focused)
		{
			_field.Focus();
		}
		// Only new words reset scrolling; refreshes from new captures or settings keep the user's
		// place. _lastQuery moves only when tiles were rebuilt.
		if (!string.Equals(query, _lastQuery, StringComparison.Ordinal))
		{
			_scroller.ScrollToTop(); // New words, new answer; its old scroll position would mislead.
		}
		_lastQuery = query;
	}

	/// <summary>A capture's preview at the screen's scale, made off the app's thread once per capture.</summary>
	internal Task<BitmapSource?> ThumbnailAsync(CaptureItem item, double scale)
	{
		if (!_thumbnails.TryGetValue(item.File, out var pending))
		{
			int width = (int)Math.Ceiling(ThumbnailSize.Width * scale), height = (int)Math.Ceiling(ThumbnailSize.Height * scale);
			pending = Task.Run(() =>
			{
				try
				{
					var picture = _actions.Thumbnail(item, width, height);
					// Made on a pool thread, so it is frozen to be shown on the app's.
					if (picture is { IsFrozen: false, CanFreeze: true })
					{
						picture.Freeze();
					}
					return picture;
				}
				catch (Exception)
				{
					return null;
				}
			});
			_thumbnails[item.File] = pending;
		}
		return pending;
	}

	/// <summary>A picture's bytes decoded to fit within the size, frozen; null when there are none or they can't be decoded.</summary>
	public static BitmapSource? Decode(byte[]? bytes, int width, int height)
	{
		if (bytes is null)
		{
			return null;
		}
		try
		{
			var frame = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
			var scale = Math.Min(1, Math.Min(width / (double)frame.PixelWidth, height / (double)frame.PixelHeight));
			BitmapSource shown = scale < 1 ? new TransformedBitmap(frame, new ScaleTransform(scale, scale)) : frame;
			shown.Freeze();
			return shown;
		}
		catch (Exception)
		{
			return null;
		}
	}

	void MoveFocus(SearchTile tile, KeyEventArgs e)
	{
		var tiles = Tiles.ToList();
		int index = tiles.IndexOf(tile);
		// ActualWidth leaves out the margin, so the right margin is added back. A 700-wide panel
		// with 226-wide tiles gives (700 + 1) / 232 = 3 columns. The Max calls keep it at least 1
		// and avoid dividing by zero before layout.
		int columns = Math.Max(1, (int)((_results.ActualWidth + 1) / Math.Max(1, tile.ActualWidth + tile.Margin.Right)));
		int target = e.Key switch
		{
			Key.Right => index + 1,
			Key.Left => index - 1,
			Key.Down => index + columns,
			Key.Up => index - columns,
			_ => int.MinValue,
		};
		if (target == int.MinValue)
		{
			return;
		}

		e.Handled = true;
		// Up or Left off the top returns to the field; a target past the last tile is swallowed
		// and focus stays put.
		if (target < 0)
		{
			_field.Focus();
		}
		else if (target < tiles.Count)
		{
			tiles[target].Focus();
		}
	}
}
