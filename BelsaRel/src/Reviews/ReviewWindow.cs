/*
 * Runs a single-instance review form. ShowSingle either brings the open window forward or, unless
 * a review was already sent, creates one and clears the static reference when it closes. The
 * constructor builds the star row, name and text boxes, counter, status line and button bar, then
 * restores any saved draft. Every input change runs Validate, which enables Send only when
 * ReviewRules finds no invalid field. SendAsync locks the inputs during the request and then
 * either swaps in a thanks panel or shows an error, while Closing keeps the draft unless the
 * review was sent or is being sent.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Reviews;

/// <summary>Form the user fills in to rate the app: stars, a name and a text.</summary>
public sealed class ReviewWindow : Window
{
    /// <summary>
    /// The one open form. The Closed handler resets it, so the next ShowSingle call builds a fresh
    /// window.
    /// </summary>
    private static ReviewWindow? s_open;
    static readonly Color StarColor = Color.FromRgb(245, 180, 0);

    readonly Button[] _stars = new Button[5];
    readonly TextBox _name;
    readonly TextBox _text;
    readonly TextBlock _counter;
    readonly TextBlock _status;
    readonly Button _send;
    /// <summary>
    /// _rating is the clicked value from 1 to 5, with 0 meaning no rating yet. _hover is the star
    /// under the pointer, or 0, and takes precedence over _rating when drawing.
    /// </summary>
    int _rating, _hover;
    /// <summary>
    /// True only while SendAsync waits for the result. It blocks a second send, keeps Send disabled
    /// in Validate and stops Closing from overwriting the draft.
    /// </summary>
    bool _sending;

    /// <summary>Opens the form unless one is already open or a review has already been sent.</summary>
    public static void ShowSingle()
    {
        // An open window is presented before the Sent check, so an existing form is shown again
        // rather than left hidden.
        if (s_open is { } open)
        {
            WindowHelpers.Present(open);
            return;
        }
        if (AppReviews.Sent)
            return;
        s_open = new ReviewWindow();
        // Subscribing before Show ensures the static reference is cleared however the window
        // closes.
        s_open.Closed += (_, _) => s_open = null;
        s_open.Show();
        s_open.Activate();
    }

    ReviewWindow()
    {
        Settings.WindowKit.Prepare(this);
        Settings.WindowKit.CloseOnEscape(this);
        Title = Strings.Review_WindowTitle;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var body = new StackPanel { Margin = new Thickness(28, 24, 28, 20), Spacing = 6 };
        body.Children.Add(new TextBlock
            {
                Text = string.Format(Strings.Review_Heading, "Capture"),
                FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
            });

        body.Children.Add(Label(Strings.Review_RatingLabel));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(-6, 0, 0, 8) };
        for (var i = 0; i < 5; i++)
        {
            // Copies the loop index so each lambda captures its own value from 1 to 5 rather than
            // the shared loop variable.
            var value = i + 1;
            var star = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 2),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(star, string.Format(Strings.Review_Stars, value));
            AutomationProperties.SetName(star, string.Format(Strings.Review_Stars, value));
            star.Click += (_, _) => { _rating = value; UpdateStars(); Validate(); };
            star.PointerEntered += (_, _) => { _hover = value; UpdateStars(); };
            // The check keeps an exit from one star from wiping out a hover that a neighbouring
            // star has already set.
            star.PointerExited += (_, _) => { if (_hover == value) { _hover = 0; UpdateStars(); } };
            _stars[i] = star;
            row.Children.Add(star);
        }
        body.Children.Add(row);

        body.Children.Add(Label(Strings.Review_NameLabel));
        _name = new TextBox { PlaceholderText = Strings.Review_NameHint, AcceptsReturn = false, MaxLength = 80, Margin = new Thickness(0, 0, 0, 8) };
        AutomationProperties.SetName(_name, Strings.Review_NameLabel);
        _name.TextChanged += (_, _) => Validate();
        body.Children.Add(_name);

        body.Children.Add(Label(Strings.Review_TextLabel));
        _text = new TextBox { PlaceholderText = Strings.Review_TextHint, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150 };
        AutomationProperties.SetName(_text, Strings.Review_TextLabel);
        // The inner ScrollViewer only exists once the template is applied, so its right padding of
        // 24 is set here rather than at construction.
        _text.TemplateApplied += (_, e) =>
        {
            if (e.NameScope.Find<ScrollViewer>("PART_ScrollViewer") is { } scroll)
                scroll.Padding = new Thickness(0, 0, 24, 0);
        };
        _text.TextChanged += (_, _) => Validate();
        body.Children.Add(_text);

        _counter = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right, FontSize = 12, Opacity = .7 };
        body.Children.Add(_counter);

        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };
        body.Children.Add(_status);

        body.Children.Add(new TextBlock
        {
            Text = Strings.Review_Note,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Opacity = .7,
            Margin = new Thickness(0, 10, 0, 0),
        });

        var cancel = new Button { Content = Strings.Dialog_Cancel, MinWidth = 96, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        // With IsDefault false, pressing Enter never triggers Send. In the text box, which accepts
        // returns, Enter just starts a new line.
        _send = new Button { Content = Strings.Review_Send, MinWidth = 120, IsDefault = false, HorizontalContentAlignment = HorizontalAlignment.Center };
        _send.Classes.Add("accent");
        _send.Click += async (_, _) => await SendAsync();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        actions.Children.Add(cancel);
        actions.Children.Add(_send);
        var bar = new Border { Child = actions, Padding = new Thickness(28, 14, 28, 14), Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)) };

        var dock = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        dock.Children.Add(bar);
        dock.Children.Add(body);
        Content = dock;

        // The draft survives a failed send and a mistaken press of Escape.
        var draft = AppReviews.Draft;
        // The draft is applied before UpdateStars and Validate, so the restored rating is drawn
        // and Send starts in the right state.
        if (draft is not null)
        {
            _rating = draft.Rating;
            _name.Text = draft.Name;
            _text.Text = draft.Text;
        }
        UpdateStars();
        Validate();

        Closing += (_, _) =>
        {
            // Nothing is saved while a send is in progress or after a review counts as sent.
            if (!AppReviews.Sent && !_sending)
                AppReviews.Draft = CurrentDraft();
        };
        // Focus goes to the first star when no rating is chosen yet, otherwise to the name box.
        Opened += (_, _) => (_rating == 0 ? (InputElement)_stars[0] : _name).Focus();
    }

    static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 2) };

    private ReviewDraft CurrentDraft() => new(_rating, _name.Text ?? "", _text.Text ?? "");

    /// <summary>Renders the filled icon for lit stars and the outline for the rest; <c>_hover</c> previews the
    /// rating the next click would leave behind.</summary>
    void UpdateStars()
    {
        // Example: with a rating of 2 and the pointer on star 4, four stars light up. When the
        // pointer leaves, _hover drops to 0 and two are lit again.
        var shown = _hover > 0 ? _hover : _rating;
        for (var i = 0; i < 5; i++)
        {
            // Stars are counted from zero, so star i is lit when i is below the shown value. A
            // value of 0 leaves all five as outlines.
            var lit = i < shown;
            _stars[i].Content = new TextBlock
            {
                Text = lit ? "\uF719" : "\uF710",
                FontFamily = lit ? Icons.FilledFont : Icons.Regular,
                FontSize = 28,
                Foreground = lit ? new SolidColorBrush(StarColor) : new SolidColorBrush(Color.FromArgb(150, 128, 128, 128)),
            };
        }
    }

    /// <summary>Counts the cleaned text rather than the characters in the box, so what is counted and what
    /// is validated are the same number.</summary>
    void Validate()
    {
        // The limit of 800 is shown in the counter text. For example, 812 cleaned characters turn
        // the counter red at full opacity, and dropping back to 800 restores the default colour
        // and .7 opacity.
        var count = ReviewRules.Length(ReviewRules.CleanText(_text.Text ?? ""));
        _counter.Text = string.Format(Strings.Review_Counter, count, 800);
        var over = count > 800;
        if (over)
            _counter.Foreground = new SolidColorBrush(Color.FromRgb(196, 43, 28));
        else
            _counter.ClearValue(ForegroundProperty);
        _counter.Opacity = over ? 1 : .7;
        _send.IsEnabled = !_sending && ReviewRules.InvalidField(CurrentDraft()) is null;
    }

    async Task SendAsync()
    {
        // This repeats the button's own guard, so a click that arrives while a send is running or
        // while the draft is invalid does nothing.
        if (_sending || ReviewRules.InvalidField(CurrentDraft()) is not null)
            return;
        _sending = true;
        _send.Content = Strings.Review_Sending;
        SetInputsEnabled(false);
        // Runs after _sending is set, so Send is disabled for the whole request.
        Validate();

        ReviewResult result;
        try { result = await AppReviews.SendAsync(CurrentDraft()); }
        catch (Exception ex) { App.Log(ex); result = new ReviewResult(ReviewOutcome.Unreachable, null); }

        // Inputs are re-enabled before the outcome is handled, so a Rejected or failed send leaves
        // everything editable.
        _sending = false;
        _send.Content = Strings.Review_Send;
        SetInputsEnabled(true);
        Validate();

        switch (result.Outcome)
        {
            case ReviewOutcome.Ok:
                ShowThanks(Strings.Review_ThanksText);
                break;
            case ReviewOutcome.AlreadyReviewed:
                ShowThanks(Strings.Review_AlreadyText);
                break;
            case ReviewOutcome.Rejected:
                // The field name reported back is turned into the matching label, so the error
                // names the field to fix.
                ShowStatus(string.Format(Strings.Review_Invalid, FieldLabel(result.Field)), true);
                break;
            default:
                // Anything else leaves the form open, with what was written still in it, to try again later.
                ShowStatus(Strings.Review_TryLater, true);
                break;
        }
    }

    void SetInputsEnabled(bool enabled)
    {
        foreach (var star in _stars)
            star.IsEnabled = enabled;
        _name.IsEnabled = enabled;
        _text.IsEnabled = enabled;
    }

    /// <summary>
    /// An empty or null field is reported as the text field. Unknown names are shown as they came.
    /// </summary>
    static string FieldLabel(string? field) => field switch
    {
        "rating" => Strings.Review_RatingLabel,
        "name" => Strings.Review_NameLabel,
        "text" or "" or null => Strings.Review_TextLabel,
        _ => field,
    };

    void ShowStatus(string text, bool error)
    {
        _status.Text = text;
        if (error)
            _status.Foreground = new SolidColorBrush(Color.FromRgb(196, 43, 28));
        else
            _status.ClearValue(ForegroundProperty);
        _status.IsVisible = true;
    }

    /// <summary>After a successful send the form is replaced by a confirmation.</summary>
    void ShowThanks(string text)
    {
        // The button is both default and cancel, so Enter and Escape both close the confirmation.
        var close = new Button
        {
            Content = Strings.Dialog_OK,
            MinWidth = 96,
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        close.Classes.Add("accent");
        close.Click += (_, _) => Close();
        var panel = new StackPanel { Margin = new Thickness(28, 28, 28, 24), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "\uF299", FontFamily = Icons.FilledFont, FontSize = 40, Foreground = new SolidColorBrush(Palette.Success), HorizontalAlignment = HorizontalAlignment.Left });
        panel.Children.Add(new TextBlock { Text = Strings.Review_ThanksTitle, FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(close);
        // Replacing Content discards the form controls. Because SizeToContent is Height, the
        // window's height follows the smaller panel.
        Content = panel;
        Opened += (_, _) => close.Focus();
        // Focus is set now and again on any later Opened event, so the close button holds focus in
        // either case.
        close.Focus();
    }
}
