using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Editor;

/// <summary>
/// Smart redact, laid over the canvas while it runs: reads the text of the picture, lists what it
/// found that is better not shared (addresses, numbers, links, paths, keys) with a search of its
/// own for anything else, and covers the chosen items in one undoable step with the cover picked.
/// </summary>
internal sealed class SmartRedactPanel : Border
{
    private readonly EditorDocument _document;
    private readonly Action _close;
    private readonly StackPanel _body = new();
    private readonly Button _redact;
    private readonly ToggleButton[] _covers;
    private readonly FrameworkElement _coverChoice;
    private readonly TextBox _find;
    private readonly StackPanel _findRows = new();
    private readonly List<(RedactionMatch Match, CheckBox Check)> _rows = [];
    private readonly List<(RedactionMatch Match, CheckBox Check)> _findMatches = [];
    private RedactionStyle _cover;
    private IReadOnlyList<OcrLine> _lines = [];

    public SmartRedactPanel(EditorDocument document, Action close)
    {
        _document = document;
        _close = close;
        Width = 320;
        Margin = new Thickness(16);
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        Background = Palette.Panel;
        BorderBrush = Palette.PanelBorder;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(18, 16, 18, 16);
        Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Direction = 270, Opacity = 0.25 };

        _body.Children.Add(Ui.Caption(Strings.Editor_ReadingText));
        _find = new TextBox { MinWidth = 200, VerticalContentAlignment = VerticalAlignment.Center };
        System.Windows.Automation.AutomationProperties.SetName(_find, Strings.Editor_RedactFindText);
        _find.TextChanged += (_, _) => FindText();

        _coverChoice = Ui.Segmented([Strings.Editor_ToolPixelate, Strings.Editor_ToolBlur, Strings.Editor_RedactBlackBar], out _covers, 84);
        _coverChoice.HorizontalAlignment = HorizontalAlignment.Left;
        for (var i = 0; i < _covers.Length; i++)
        {
            // The buttons follow RedactionStyle's order: pixelate, blur, black bar.
            var style = (RedactionStyle)i;
            _covers[i].Click += (_, _) => SetCover(style);
        }
        SetCover(RedactionStyle.Pixelate);

        var cancel = Ui.TextButton(Strings.Dialog_Cancel);
        cancel.Click += (_, _) => _close();
        _redact = Ui.AccentButton(Strings.Editor_Redact);
        // Stays off until the text is read and something is chosen.
        _redact.IsEnabled = false;
        _redact.Click += (_, _) => Redact();

        Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = Strings.Editor_SmartRedact, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Palette.Text },
                new TextBlock
                {
                    Text = Strings.Editor_SmartRedactPrivacy, FontSize = 12, Foreground = Palette.SecondaryText,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12),
                },
                _body,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 14, 0, 0),
                    Children = { cancel, _redact },
                },
            },
        };

        // Escape closes with nothing covered; Enter covers what is chosen.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; _close(); }
            else if (e.Key == Key.Enter && _redact.IsEnabled) { e.Handled = true; Redact(); }
        };
    }

    /// <summary>Reads the picture's text, then lists what was found in it.</summary>
    public async void Start()
    {
        _lines = await _document.ReadLinesAsync();
        _body.Children.Clear();
        // With no text there is nothing to list or search, so only Cancel is left.
        if (_lines.Count == 0)
        {
            _body.Children.Add(Ui.Caption(Strings.Editor_NoTextFound));
            return;
        }

        IReadOnlyList<RedactionMatch> found = SmartRedact.Matches(_lines, null, _document.Scale);
        // Listed by kind in SmartRedact's order, each found item ticked.
        StackPanel list = new();
        foreach (RedactionMatch match in found.OrderBy(m => Array.IndexOf(SmartRedact.Kinds, m.Kind)))
        {
            CheckBox check = Row(match);
            _rows.Add((match, check));
            list.Children.Add(check);
        }
        if (found.Count > 0)
        {
            _body.Children.Add(new ScrollViewer
            {
                Content = list,
                MaxHeight = 260,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Focusable = false,
            });
        }
        else
        {
            _body.Children.Add(Ui.Caption(Strings.Editor_NoTextFound));
        }

        _body.Children.Add(new TextBlock
        {
            Text = Strings.Editor_RedactFindText, FontSize = 12, Foreground = Palette.SecondaryText,
            Margin = new Thickness(0, 12, 0, 4),
        });
        _body.Children.Add(_find);
        _body.Children.Add(_findRows);
        _coverChoice.Margin = new Thickness(0, 12, 0, 0);
        _body.Children.Add(_coverChoice);
        UpdateRedact();
        _find.Focus();
    }

    private CheckBox Row(RedactionMatch match)
    {
        CheckBox check = new()
        {
            Content = new TextBlock { Text = match.Text, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 250 },
            IsChecked = true,
            MinWidth = 0,
            Margin = new Thickness(0, 2, 0, 2),
            ToolTip = match.Text,
        };
        check.Click += (_, _) => UpdateRedact();
        return check;
    }

    /// <summary>Searches every line for the typed text; its hits are listed under the box, ticked.</summary>
    private void FindText()
    {
        _findMatches.Clear();
        _findRows.Children.Clear();
        string query = _find.Text;
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Only the query's own hits are kept: the found items are listed above already.
            foreach (RedactionMatch match in SmartRedact.Matches(_lines, query, _document.Scale)
                         .Where(m => m.Kind == Core.RedactionKind.Custom))
            {
                CheckBox check = Row(match);
                _findMatches.Add((match, check));
                _findRows.Children.Add(check);
            }
        }
        UpdateRedact();
    }

    private void SetCover(RedactionStyle style)
    {
        _cover = style;
        for (var i = 0; i < _covers.Length; i++) _covers[i].IsChecked = i == (int)style;
    }

    private List<RedactionMatch> Chosen() => _rows.Concat(_findMatches)
        .Where(row => row.Check.IsChecked == true).Select(row => row.Match).ToList();

    private void UpdateRedact() => _redact.IsEnabled = Chosen().Count > 0;

    private void Redact()
    {
        _document.Redact(Chosen(), _cover);
        _close();
    }
}
