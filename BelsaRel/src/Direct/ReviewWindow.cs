/*
 * Runs a review form as one shared window. ShowSingle opens it from the reviewer's saved draft,
 * and the constructor lays out rating, name and text inputs with a live length counter. SendAsync
 * checks the form locally and then hands it to the reviewer. The outcome either swaps the form for
 * a thank-you panel and sets _done, or shows an error in the status line and focuses the input at
 * fault. On close the static slot is cleared and the form is kept as a draft unless _done is set,
 * while SettingsRow offers a button that follows Preferences.ReviewSent.
 */
using System.Globalization;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using BelsaRel.Foundation;
using BelsaRel.Recording;
using BelsaRel.Resources;
using BelsaRel.Settings;

namespace BelsaRel.Direct;

/// <summary>
/// One simple form: rating, name, text. What the writer typed is kept as a
/// draft when the window closes without a successful send.
/// </summary>
public sealed class ReviewWindow : Window {
	/// <summary>
	/// The open review window, or null; the Closed handler clears it.
	/// </summary>
	static ReviewWindow? s_shared;

	/// <summary>Shows the single review window, unless a review was already sent.</summary>
	public static void ShowSingle() {
		if (!WindowClosing.CanShow(ref s_shared, ShowSingle)) return;
		// The ReviewSent check applies only when no window exists, so a window that is still open,
		// for example one showing thanks, is presented again rather than suppressed.
		if (s_shared is null && Preferences.Shared.ReviewSent) return;
		s_shared ??= new(DirectApp.Reviews, UpdateNotifier.CurrentVersion, ThisPC.WindowsVersion);
		s_shared.Present();
	}

	readonly Reviewer _reviewer;
	readonly Version _app;
	readonly Version _windows;

	readonly StarRating _rating = new();
	readonly TextBox _name = new() { FontSize = 14, Padding = new Thickness(10, 6, 10, 6) };
	readonly TextBox _text = new() {
		FontSize = 14, Padding = new Thickness(10, 8, 10, 8), Height = 144,
		AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		VerticalContentAlignment = VerticalAlignment.Top
	};
	readonly TextBlock _count = SettingsKit.Secondary("", bottom: 6);
	readonly TextBlock _status = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
	readonly Spinner _spinner = new(16) { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), Visibility = Visibility.Collapsed };
	readonly Button _send = new() { Content = Strings.Review_Send, MinWidth = 96, IsDefault = true };
	readonly Button _cancel = new() { Content = Strings.Common_Cancel, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };

	/// <summary>True while the request is in flight.</summary>
	bool _sending;

	/// <summary>True once the review was accepted.</summary>
	bool _done;

	internal ReviewWindow(Reviewer reviewer, Version app, Version windows) {
		SetResourceReference(StyleProperty, typeof(Window));
		Title = Strings.Review_WindowTitle;
		Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		_reviewer = reviewer; _app = app; _windows = windows;

		var draft = reviewer.Draft;
		// A stored rating outside 1 to 5, such as 0 or 7, becomes 0, meaning no stars, and this
		// also makes Loaded focus the rating.
		_rating.Value = draft?.Rating is >= 1 and <= 5 ? draft.Rating : 0;
		_name.Text = draft?.Name ?? "";
		_text.Text = draft?.Text ?? "";
		_text.TextChanged += (_, _) => Count();
		SpellCheck.SetIsEnabled(_text, true);

		if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent) _send.Style = accent;
		// Repeated clicks or Enter presses cannot send twice, because SendAsync returns at once
		// while _sending or _done is set.
		_send.Click += async (_, _) => await SendAsync();
		_cancel.Click += (_, _) => this.CloseSafely();
		// Assertive makes screen readers announce status changes, such as errors, at once.
		AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Assertive);

		// The draft text was set before the TextChanged handler was attached, so the counter must
		// be filled once by hand.
		Count();

		var form = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
		form.Children.Add(Heading(Strings.Review_Heading));
		form.Children.Add(Caption(Strings.Review_Rating, _rating, 18));
		form.Children.Add(_rating);
		form.Children.Add(Caption(Strings.Review_Name, _name));
		form.Children.Add(_name);
		form.Children.Add(Caption(Strings.Review_Text, _text));
		form.Children.Add(_text);

		var limits = new DockPanel();
		DockPanel.SetDock(_count, Dock.Right);
		limits.Children.Add(_count);
		limits.Children.Add(SettingsKit.Secondary(string.Format(CultureInfo.CurrentCulture,
			Strings.Review_TextLimits, ReviewRules.MinLength, ReviewRules.MaxLength), bottom: 6));
		form.Children.Add(limits);

		var note = SettingsKit.Secondary(Strings.Review_Note, bottom: 14);
		note.TextWrapping = TextWrapping.Wrap;
		form.Children.Add(note);
		form.Children.Add(_status);
		Compose(form, _spinner, _send, _cancel);

		Loaded += (_, _) =>
			(_rating.Value == 0 ? (UIElement)_rating : string.IsNullOrEmpty(_name.Text) ? _name : _text).Focus();
		Closed += (_, _) => {
			// The slot is cleared only if it still points at this window, so a newer window is not
			// forgotten.
			if (s_shared == this) s_shared = null;
			// Runs on every close, whether by Cancel, Esc or the title bar; KeepDraft itself skips
			// saving after a successful send.
			KeepDraft();
		};
	}

	/// <summary>A settings row with heading, note and a button that opens the review window.</summary>
	public static Grid SettingsRow() {
		var button = new Button { MinWidth = 80 };
		button.Click += (_, _) => ShowSingle();
		// The label tracks the setting, so the "Sent" state cannot be lost.
		void Refresh() {
			button.Content = Preferences.Shared.ReviewSent ? Strings.Review_Sent : Strings.Review_Write;
			button.IsEnabled = !Preferences.Shared.ReviewSent;
		}
		Refresh();
		// Subscribed only while the button is loaded, so a closed page is not kept alive.
		void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
			// Refresh is queued on the button's dispatcher instead of running inline, so the UI
			// update happens on the button's thread whichever thread raised the change.
			if (e.PropertyName == nameof(Preferences.ReviewSent)) button.Dispatcher.BeginInvoke(Refresh);
		}
		button.Loaded += (_, _) => Preferences.Shared.PropertyChanged += OnChanged;
		button.Unloaded += (_, _) => Preferences.Shared.PropertyChanged -= OnChanged;
		return SettingsKit.Row(Strings.Review_Heading, Strings.Review_SettingsDetail, button);
	}

	/// <summary>What is currently on the form, whether it may be sent or not.</summary>
	ReviewDraft Current() => new(_rating.Value, _name.Text, _text.Text);

	/// <summary>
	/// Validates the form and sends it. Problems are shown, never thrown, so the
	/// typed text stays on the form.
	/// </summary>
	internal async Task SendAsync() {
		// Ignores calls while a request is in flight or after the review was accepted.
		if (_sending || _done) return;
		var draft = Current();
		// Local problems always name a known field, so no field name is passed.
		if (ReviewRules.Problem(draft) is { } problem) { Problem(problem, ""); return; }
		Busy(true);
		Status(Strings.Review_Sending, false);
		ReviewOutcome outcome;
		try {
			// The default token means the request cannot be cancelled from this window.
			outcome = await _reviewer.SendAsync(draft, _app, _windows, AppLanguage.Code, default);
		} catch (Exception) {
			// Any failure Send itself could not map to an outcome keeps the text.
			outcome = new ReviewOutcome.TryLater();
		} finally {
			// Inputs are enabled again before the outcome is handled, so Problem can move focus
			// into a field; a disabled element cannot take focus.
			Busy(false);
		}
		switch (outcome) {
			case ReviewOutcome.Sent: Thank(Strings.Review_ThanksText); break;
			case ReviewOutcome.AlreadySent: Thank(Strings.Review_AlreadyText); break;
			case ReviewOutcome.Invalid invalid: Problem(invalid.Part, invalid.Field); break;
			case ReviewOutcome.TryLater: Status(Strings.Review_ErrorTryLater, true); break;
			// Covers any outcome type not listed above.
			default: Status(Strings.Update_ErrorServer, true); break;
		}
	}

	void Problem(ReviewField part, string field) {
		// Picks the message and the input to focus; for an unknown part the service's field name
		// is shown and nothing is focused.
		var (error, focus) = part switch {
			ReviewField.Rating => (Strings.Review_ErrorRating, (UIElement)_rating),
			ReviewField.Name => (string.Format(CultureInfo.CurrentCulture,
				Strings.Review_ErrorName, ReviewRules.ForbiddenInName, ReviewRules.MaxName), _name),
			ReviewField.Text => (string.Format(CultureInfo.CurrentCulture,
				Strings.Review_ErrorText, ReviewRules.MinLength, ReviewRules.MaxLength), _text),
			// The service may reject a field this build does not know.
			_ => (string.Format(CultureInfo.CurrentCulture, Strings.Review_ErrorField, field), null),
		};
		Status(error, true);
		focus?.Focus();
	}

	void Status(string text, bool error) {
		_status.Text = text;
		// Resource references let the color follow the current theme.
		_status.SetResourceReference(TextBlock.ForegroundProperty, error ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
		_status.Visibility = Visibility.Visible;
	}

	void Busy(bool busy) {
		_sending = busy;
		// Disables every input and Send together; Cancel stays enabled so the window can still be
		// closed.
		_rating.IsEnabled = _name.IsEnabled = _text.IsEnabled = _send.IsEnabled = !busy;
		_spinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
	}

	void Count() {
		// Counts the text after ReviewRules.CleanText, using ReviewRules.Length. With a MaxLength
		// of 1000, 1001 shows "1001/1000" in the critical color.
		var n = ReviewRules.Length(ReviewRules.CleanText(_text.Text));
		_count.Text = string.Create(CultureInfo.CurrentCulture, $"{n}/{ReviewRules.MaxLength}");
		_count.SetResourceReference(TextBlock.ForegroundProperty,
			n <= ReviewRules.MaxLength ? "TextFillColorSecondaryBrush" : "SystemFillColorCriticalBrush");
	}

	void Thank(string text) {
		// Set first, so a later close skips saving the draft and SendAsync ignores further calls.
		_done = true;
		var thanks = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
		thanks.Children.Add(Heading(Strings.Review_ThanksTitle));
		thanks.Children.Add(new TextBlock { Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(52, 4, 0, 0) });
		var close = new Button { Content = Strings.Common_Close, MinWidth = 96, IsDefault = true, IsCancel = true };
		if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent) close.Style = accent;
		close.Click += (_, _) => this.CloseSafely();
		// Replaces the whole form with the thank-you panel.
		Compose(thanks, close);
		// Close is both default and cancel, so Enter or Esc closes the window.
		close.Focus();
	}

	/// <summary>Keeps what the writer typed unless the review was sent.</summary>
	void KeepDraft() { if (!_done) _reviewer.Keep(Current()); }

	/// <summary>Puts a draft on the form.</summary>
	internal void Fill(ReviewDraft draft) {
		_rating.Value = draft.Rating;
		_name.Text = draft.Name;
		_text.Text = draft.Text;
	}

	/// <summary>
	/// Empty while the status line is hidden, even if it still holds old text.
	/// </summary>
	internal string StatusText => _status.Visibility == Visibility.Visible ? _status.Text : "";

	internal string CountText => _count.Text;

	internal bool Thanked => _done;

	/// <summary>
	/// Builds the layout: buttons right-aligned in a footer docked at the bottom, and the body in a
	/// scroll viewer filling the rest; it replaces any earlier content.
	/// </summary>
	void Compose(UIElement body, params UIElement[] buttons) {
		var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		foreach (var b in buttons) row.Children.Add(b);
		var footer = new Border {
			Child = row, Padding = new Thickness(24, 16, 24, 16),
			Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))
		};
		var root = new DockPanel { LastChildFill = true };
		DockPanel.SetDock(footer, Dock.Bottom);
		root.Children.Add(footer);
		// Focusable is false so Tab moves straight into the body's inputs rather than stopping on
		// the scroll viewer.
		root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
		Content = root;
	}

	static Grid Heading(string text) {
		var grid = new Grid();
		grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new());
		// Logo in the fixed first column, with the heading text wrapping in the second.
		grid.Children.Add(new Image { Source = AppIcons.Logo(40), Width = 40, Height = 40, Margin = new Thickness(0, 0, 12, 0) });
		var label = new TextBlock { Text = text, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(label, 1);
		grid.Children.Add(label);
		return grid;
	}

	static TextBlock Caption(string text, FrameworkElement input, double top = 14) {
		var label = new TextBlock { Text = text, FontSize = 14, Margin = new Thickness(0, top, 0, 6) };
		// Links the input to its visible label and also gives it the same name for automation
		// clients.
		AutomationProperties.SetLabeledBy(input, label);
		AutomationProperties.SetName(input, text);
		return label;
	}
}
