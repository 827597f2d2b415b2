using System.Collections.Concurrent;
using System.ComponentModel;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace BelsaRel.Editor;

/// <summary>A window that shows nothing but the captures that look like what the user typed.</summary>
internal sealed class CaptureSearchWindow : Window
{
	/// <summary>How large each preview is asked for.</summary>
	public static readonly Size ThumbnailSize = new(212, 132);

	/// <summary>The most results that are built at all. A window of every capture anyone has ever
	/// taken would bury the three they were looking for.</summary>
	public const int MaxShown = 120;

	static CaptureSearchWindow? s_open;

	readonly ICaptureSearchSource _source;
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

	readonly Dictionary<RecentFile, Task<Bitmap?>> _thumbnails = [];
	int _search;
	/// <summary>What is on screen, compared the next time it is asked.</summary>
	string? _shown = "\0";
	/// <summary>The query that was last fetched, to tell new words from a new one.</summary>
	string? _lastQuery;

	public CaptureSearchWindow(ICaptureSearchSource source, bool inline = false)
	{
		_source = source;
		_inline = inline;
		Title = Strings.Search_WindowTitle;
		Width = 760;
		Height = 580;
		MinWidth = 480;
		MinHeight = 360;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		Background = Palette.Panel;
		Foreground = Palette.Text;

		_field = new TextBox { PlaceholderText = Strings.Search_Placeholder, InnerLeftContent = new TextBlock { Text = Icons.Search, FontFamily = Icons.Regular, FontSize = 16, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) }, FontSize = 14, MinHeight = 34, VerticalContentAlignment = VerticalAlignment.Center };
		_field.Classes.Add("clearButton");
		AutomationProperties.SetName(_field, Strings.Search_Placeholder);
		_field.TextChanged += (_, _) =>
		{
			if (_inline)
			{
				SearchAsync();
				return;
			}

			// Restarting means a search runs only once typing pauses for 150 ms; inline mode
			// searches on every change instead.
			_typing.Stop();
			_typing.Start();
		};
		// Tunnel, so these keys are seen before the TextBox handles them itself.
		_field.AddHandler(KeyDownEvent, (_, e) =>
		{
			// Down walks down into the first result; Up from the first row is the reverse.
			if (e.Key == Key.Down)
			{
				var first = Tiles.FirstOrDefault();
				if (first is not null)
				{
					first.Focus(NavigationMethod.Directional);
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
					_source.Open(first.Hit.File);
					e.Handled = true;
				}
			}
		}, RoutingStrategies.Tunnel);

		// Both timers stop themselves, so each pause gives exactly one search.
		_typing.Tick += (_, _) => { _typing.Stop(); SearchAsync(); };
		_changes.Tick += (_, _) => { _changes.Stop(); SearchAsync(); };

		_count = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
		_count.Classes.Add("secondary");
		_count.Foreground = Palette.SecondaryText;
		_reading = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Foreground = Palette.SecondaryText };
		AutomationProperties.SetLiveSetting(_reading, AutomationLiveSetting.Polite);
		_message = new TextBlock { FontSize = 14, Foreground = Palette.SecondaryText, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24) };

		var status = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(2, 10, 2, 6) };
		Grid.SetColumn(_reading, 1);
		status.Children.Add(_count);
		status.Children.Add(_reading);

		_results = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 0) };
		_scroller = new ScrollViewer { Content = _results, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

		_notice = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 2, 0), IsVisible = false, Text = Strings.Search_NeedsTesseract, Foreground = Brushes.DarkOrange };

		var toolbar = new StackPanel();
		toolbar.Children.Add(_field);
		toolbar.Children.Add(_notice);
		toolbar.Children.Add(status);
		DockPanel.SetDock(toolbar, Dock.Top);

		var body = new DockPanel { Margin = new Thickness(16, 16, 10, 8) };
		body.Children.Add(toolbar);
		body.Children.Add(new Grid { Children = { _scroller, _message } });
		Content = body;

		// Escape empties the field first; with the words gone there is nothing left to take back, so
		// it closes.
		AddHandler(KeyDownEvent, (_, e) =>
		{
			if (e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None)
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
		}, RoutingStrategies.Tunnel);

		// Posted so ScheduleRefresh, which touches timers and controls, runs on the UI thread
		// whichever thread raises these events.
		Action changed = () => Dispatcher.UIThread.Post(ScheduleRefresh);
		var setting = new PropertyChangedEventHandler((_, e) => { if (e.PropertyName is nameof(Preferences.SearchCaptures) or nameof(Preferences.SaveFolder)) Dispatcher.UIThread.Post(ScheduleRefresh); });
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
		Opened += (_, _) => _field.Focus();

		SearchAsync();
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
		s_open = new CaptureSearchWindow(AppCaptureSearchSource.Shared);
		if (owner is not null)
		{
			s_open.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
		// Cleared on close so the next call builds a new window rather than presenting a closed
		// one.
		s_open.Closed += (_, _) => s_open = null;
		if (owner is not null)
		{
			s_open.Show(owner);
		}
		else
		{
			s_open.Show();
		}
		s_open.Activate();
	}

	internal TextBox Field => _field;
	internal TextBlock Message => _message;
	internal TextBlock CountText => _count;
	internal TextBlock ReadingText => _reading;
	internal TextBlock Notice => _notice;
	internal IEnumerable<ResultTile> Tiles => _results.Children.OfType<ResultTile>();

	void ScheduleRefresh()
	{
		if (_inline)
		{
			SearchAsync();
			return;
		}

		_changes.Stop();
		_changes.Start();
	}

	static IReadOnlyList<System.Globalization.CultureInfo> Cultures()
	{
		var cultures = new List<System.Globalization.CultureInfo>();
		// Distinct drops repeats when the app language and current culture match; the order stays
		// app language, current culture, invariant.
		cultures.AddRange(new[] { AppLanguage.Current, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.CultureInfo.InvariantCulture }.Distinct());
		return cultures;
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
			_notice.IsVisible = false;
			Show([], 0, query, Strings.Search_Off);
			return;
		}

		_field.IsEnabled = true;
		_notice.IsVisible = !await _source.CanReadAsync();

		var files = await _source.ListAsync();
		var cultures = Cultures();
		var hits = _inline
			? CaptureSearch.Search(files, _source.EntryOf, query, cultures)
			: await Task.Run(() => CaptureSearch.Search(files, _source.EntryOf, query, cultures));
		if (search != _search)
		{
			return; // Typed again under this one; show their answer instead.
		}

		// No captures at all wins over no matches.
		string? message = files.Count == 0 ? Strings.Search_NoCaptures : hits.Count == 0 ? string.Format(Strings.Search_NoResults, query.Trim()) : null;
		Show(hits, hits.Count, query, message);
	}

	void UpdateReading()
	{
		int pending = _source.IsOn ? _source.Pending : 0;
		_reading.Text = pending > 0 ? string.Format(pending == 1 ? Strings.Search_ReadingOne : Strings.Search_ReadingOther, pending) : "";
		_reading.IsVisible = pending > 0;
	}

	void Show(IReadOnlyList<SearchHit> hits, int count, string? query, string? message)
	{
		_message.Text = message ?? "";
		_message.IsVisible = message is not null;
		// Message and count are set before the comparison below, so they update even when the
		// tiles are kept.
		_count.Text = count > 0 ? string.Format(count == 1 ? Strings.Search_CountOne : Strings.Search_CountOther, count) : "";

		// The same words usually give the same captures, so rebuilding them is pointless; but a read
		// that finishes can change what a result shows, and that has to be shown.
		bool waiting = _source.Pending > 0;
		// The key holds everything a tile shows, including the date-only note that depends on
		// pending reads, so tiles rebuild when a read finishes even if the words didn't change.
		// Only the first MaxShown hits count, matching what is built.
		string rendered = string.Join('\n', hits.Take(MaxShown).Select(h => $"{h.File.Path}|{h.File.Date.Ticks}|{h.Boxes.Count}|{h.Excerpt?.Text}|{DateOnlyNote(h, waiting)}"));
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
			var tile = new ResultTile(hit, DateOnlyNote(hit, waiting), Thumbnail, _source) { Margin = new Thickness(0, 0, 6, 6) };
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
			_scroller.Offset = default; // New words, new answer; its old scroll position would mislead.
		}
		_lastQuery = query;
	}

	/// <summary>Whether an image found only by its date gets a note that nothing was read from it:
	/// it was read and has no text, or it has not been read and nothing is waiting to be.</summary>
	static bool DateOnlyNote(SearchHit hit, bool waiting)
	{
		if (hit.FoundByDateOnly && hit.File.Kind == RecentFile.Kinds.Image)
		{
			// With no entry yet, the note waits while reads are pending, since this image may
			// still be read.
			return hit.Entry is { HasText: false } || (hit.Entry is null && !waiting);
		}
		return false;
	}

	Task<Bitmap?> Thumbnail(RecentFile file, PixelSize size)
	{
		if (!_thumbnails.TryGetValue(file, out var pending))
		{
			pending = _source.ThumbnailAsync(file, size);
			_thumbnails[file] = pending;
		}
		return pending;
	}

	void MoveFocus(ResultTile tile, KeyEventArgs e)
	{
		var tiles = Tiles.ToList();
		int index = tiles.IndexOf(tile);
		// Bounds leave out the margin, so the right margin is added back. A 700-wide panel with
		// 212-wide tiles gives (700 + 1) / 218 = 3 columns. The Max calls keep it at least 1 and
		// avoid dividing by zero before layout.
		int columns = Math.Max(1, (int)((_results.Bounds.Width + 1) / Math.Max(1, tile.Bounds.Width + tile.Margin.Right)));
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
			tiles[target].Focus(NavigationMethod.Directional);
		}
	}
}
