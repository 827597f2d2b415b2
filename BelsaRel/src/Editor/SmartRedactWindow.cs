/*
 * Shows the text read from a picture as sensitive items grouped by kind, and returns the areas the
 * user picks to cover. The constructor lays out the window with a waiting message and starts
 * LoadAsync without awaiting it. Once the text arrives, LoadAsync replaces that message with one
 * checkbox row per kind, a search row and the cover choice. Every checkbox click or search edit
 * calls UpdateRedact, which enables Redact only while Chosen yields at least one match. Redact
 * closes with the Choice result, while Cancel and Escape close with no result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Primitives = Avalonia.Controls.Primitives;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Editor;

/// <summary>
/// What smart redaction chose: the boxes to cover, and the kind of cover to lay over each.
/// </summary>
internal sealed record RedactChoice(IReadOnlyList<Rect> Boxes, BoxKind Cover);

/// <summary>
/// Reads the text of the picture, lists the sensitive items found in it by kind, lets the user add a
/// search term and pick a cover, and closes with a <see cref="RedactChoice"/>, or with nothing when
/// cancelled.
/// </summary>
internal sealed class SmartRedactWindow : Window
{
    /// <summary>
    /// The order of this table sets the order of the rows. The names are functions, so each label
    /// string is read only when its row is built.
    /// </summary>
    private static readonly (SensitiveKind kind, Func<string> name)[] Kinds =
    {
        (SensitiveKind.Email, () => Strings.Editor_RedactEmails),
        (SensitiveKind.Phone, () => Strings.Editor_RedactPhones),
        (SensitiveKind.Web, () => Strings.Editor_RedactWeb),
        (SensitiveKind.Ip, () => Strings.Editor_RedactIps),
        (SensitiveKind.Iban, () => Strings.Editor_RedactIbans),
        (SensitiveKind.Card, () => Strings.Editor_RedactCards),
    };

    private readonly StackPanel _body;
    private readonly Button _redact;
    private readonly Dictionary<SensitiveKind, CheckBox> _checks = new();
    private readonly TextBox _find;
    private readonly CheckBox _findCheck;
    private readonly Primitives.ToggleButton[] _covers;
    private readonly Control _coverChoice;
    /// <summary>
    /// Index into _covers: 0 is pixelate, 1 is blur and 2 is black bar. This follows the order
    /// passed to Ui.Segmented and must match the switch in Choice.
    /// </summary>
    private int _cover;
    /// <summary>
    /// Stays empty until the reading task completes, so searches before then find nothing.
    /// </summary>
    private IReadOnlyList<OcrLine> _lines = Array.Empty<OcrLine>();
    private IReadOnlyList<SensitiveMatch> _found = Array.Empty<SensitiveMatch>();
    /// <summary>
    /// Only the Term matches for the current search text, kept apart from _found so the search row
    /// can be switched on and off on its own.
    /// </summary>
    private IReadOnlyList<SensitiveMatch> _findMatches = Array.Empty<SensitiveMatch>();

    public SmartRedactWindow(Task<IReadOnlyList<OcrLine>> reading)
    {
        Title = Strings.Editor_SmartRedact;
        Width = 400;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Palette.Panel;
        TextElement.SetForeground(this, Palette.Text);

        _body = new StackPanel { Spacing = 8 };
        _body.Children.Add(new TextBlock { Text = Strings.Editor_ReadingText, FontSize = 13, Margin = new Thickness(0, 8) });
        _find = new TextBox { MinWidth = 240 };
        // Starts checked so search hits count as soon as they exist. Its content shows the hit
        // count.
        _findCheck = new CheckBox { IsChecked = true, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };

        _coverChoice = Ui.Segmented(new[]
        {
            Strings.Editor_ToolPixelate, Strings.Editor_ToolBlur, Strings.Editor_RedactBlackBar,
        }, out _covers, 104);
        _coverChoice.HorizontalAlignment = HorizontalAlignment.Left;
        for (var i = 0; i < _covers.Length; i++)
        {
            // A copy is taken on each pass because a for loop shares one variable across
            // iterations. Capturing i directly would give every button the index 3.
            var index = i;
            _covers[i].Click += (_, _) => SetCover(index);
        }
        // Pixelate is selected until the user picks another cover.
        SetCover(0);

        var cancel = Ui.TextButton(Strings.Dialog_Cancel);
        cancel.Click += (_, _) => Close();
        _redact = Ui.AccentButton(Strings.Editor_Redact);
        // Stays off until loading finds something to cover. If reading fails, it stays off for
        // good.
        _redact.IsEnabled = false;
        _redact.IsDefault = true;
        _redact.Click += (_, _) => Close(Choice());

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, _redact },
        };

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = Strings.Editor_SmartRedact, FontSize = 17, FontWeight = FontWeight.SemiBold },
                new TextBlock
                {
                    Text = Strings.Editor_SmartRedactIntro, FontSize = 12, Foreground = Palette.SecondaryText,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
                _body,
                buttons,
            },
        };

        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
            {
                return;
            }
            e.Handled = true;
            Close();
        };

        // Not awaited, so the window can open while reading goes on. LoadAsync shows read failures
        // in the body instead of throwing them.
        LoadAsync(reading);
    }

    private void SetCover(int index)
    {
        _cover = index;
        for (var i = 0; i < _covers.Length; i++)
        {
            _covers[i].IsChecked = i == index;
        }
    }

    private async Task LoadAsync(Task<IReadOnlyList<OcrLine>> reading)
    {
        try
        {
            _lines = await reading;
        }
        catch (Exception error)
        {
            _body.Children.Clear();
            _body.Children.Add(new TextBlock { Text = error.Message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 13 });
            return;
        }

        _found = SensitiveText.Find(_lines, null);
        _body.Children.Clear();
        // Tests the lines rather than the matches. Text with no sensitive items still gets rows,
        // each showing a zero count and disabled.
        if (_lines.Count == 0)
        {
            _body.Children.Add(new TextBlock { Text = Strings.Editor_NoTextFound, FontSize = 13 });
            return;
        }

        foreach (var (kind, name) in Kinds)
        {
            var count = _found.Count(m => m.Kind == kind);
            // A kind with matches starts checked. For example, three emails give a checked,
            // enabled box with the counter 3, while a kind with none is unchecked and cannot be
            // toggled.
            var check = new CheckBox { Content = name(), IsChecked = count > 0, IsEnabled = count > 0, MinWidth = 0 };
            check.Click += (_, _) => UpdateRedact();
            _checks[kind] = check;
            var counter = new TextBlock
            {
                Text = count.ToString(CultureInfo.CurrentCulture), Foreground = Palette.SecondaryText,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0),
            };
            // The counter is docked right and added first, so the checkbox, as the last child,
            // fills the rest of the row.
            DockPanel.SetDock(counter, Dock.Right);
            var row = new DockPanel();
            row.Children.Add(counter);
            row.Children.Add(check);
            _body.Children.Add(row);
        }

        _find.PlaceholderText = Strings.Editor_RedactFind;
        _find.TextChanged += (_, _) =>
        {
            // This is recomputed on every edit. Blank or whitespace-only text clears the hits, and
            // only Term matches are kept so kind matches are not counted here.
            _findMatches = string.IsNullOrWhiteSpace(_find.Text)
                ? Array.Empty<SensitiveMatch>()
                : SensitiveText.Find(_lines, _find.Text)
                    .Where(m => m.Kind == SensitiveKind.Term).ToList();
            _findCheck.Content = _findMatches.Count.ToString(CultureInfo.CurrentCulture);
            UpdateRedact();
        };
        _findCheck.Content = "0";
        _findCheck.Click += (_, _) => UpdateRedact();
        // WithDock puts the checkbox on the right, so the search box, added last, takes the
        // remaining width.
        _body.Children.Add(new DockPanel
        {
            Margin = new Thickness(0, 4, 0, 0),
            Children = { WithDock(_findCheck, Dock.Right), _find },
        });

        _coverChoice.Margin = new Thickness(0, 8, 0, 0);
        _body.Children.Add(_coverChoice);

        // Sets the first enabled state from the kinds checked by default.
        UpdateRedact();
        _find.Focus();
    }

    private static Control WithDock(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        control.Margin = new Thickness(8, 0, 0, 0);
        return control;
    }

    private IEnumerable<SensitiveMatch> Chosen()
    {
        // Kinds without a checkbox, such as Term, fail TryGetValue and are left out here.
        var kindMatches = _found.Where(m => _checks.TryGetValue(m.Kind, out var check) && check.IsChecked == true);
        // Concat does not remove duplicates, so an area found both by kind and by search is listed
        // twice.
        return kindMatches.Concat(_findCheck.IsChecked == true ? _findMatches : Array.Empty<SensitiveMatch>());
    }

    private void UpdateRedact()
    {
        _redact.IsEnabled = Chosen().Any();
    }

    /// <summary>
    /// Converts each match box to an Avalonia Rect. Cover index 1 gives blur, 2 gives a filled
    /// rectangle, and any other value gives pixelate.
    /// </summary>
    private RedactChoice Choice() => new(
        Chosen().Select(m => new Rect(m.Box.X, m.Box.Y, m.Box.Width, m.Box.Height)).ToList(),
        _cover switch { 1 => BoxKind.Blur, 2 => BoxKind.FilledRectangle, _ => BoxKind.Pixelate });
}
