/*
 * Builds the popover that lists the codes found in a capture and lets the user copy a code's text,
 * copy a Wi-Fi password or open a web link. The constructor makes one row per code through Row,
 * which wires each button to CopyContent, CopyPassword or OpenAsync. All three go through the
 * injected CodeActions for the clipboard, notices, confirmation and opening. The panel never hides
 * itself: it raises CloseRequested from the close button, from Escape or after a confirmed open,
 * and Owner is passed to the open confirmation.
 */
using BelsaRel.Core;
using BelsaRel.Editor;
using BelsaRel.Foundation;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelsaRel.Capturing;

internal sealed class CodesPanel : Border
{
    /// <summary>
    /// Handles the clipboard, notices, confirmation and opening; when the caller passes none it is
    /// CodeActions.Desktop.
    /// </summary>
    private readonly CodeActions _actions;

    public CodesPanel(IReadOnlyList<FoundCode> codes, CodeActions? actions = null)
    {
        _actions = actions ?? CodeActions.Desktop;

        PopoverLook.Apply(this);
        Padding = new Thickness(14, 8, 8, 14);

        // With one code the title already names its kind, so the rows skip their own kind line and
        // no separators are drawn.
        var single = codes.Count == 1;
        Title = new TextBlock { Text = TitleOf(codes), FontSize = 14, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
            Children = { new TextBlock { Text = GlyphOf(codes), FontFamily = Icons.Regular, FontSize = 18, Foreground = Palette.Accent, VerticalAlignment = VerticalAlignment.Center }, Title } };
        // A lone linear code that is not Wi-Fi also shows its format name beside the title; with
        // several codes each row shows it instead.
        if (single && codes[0].IsLinear && codes[0].Wifi is null) header.Children.Add(Secondary(codes[0].FormatName));

        CloseButton = Ui.IconButton("\uF36A", BelsaRel.Resources.Strings.Common_Close);
        CloseButton.Width = CloseButton.Height = 28;
        CloseButton.Click += (_, _) => CloseRequested?.Invoke();
        // CloseButton is docked right and the header, as the last child, fills the rest of the
        // width, so a long title is trimmed instead of pushing the button out.
        var header_row = new DockPanel { Margin = new Thickness(0, 0, 0, 6), Children = { CloseButton, header } };
        DockPanel.SetDock(CloseButton, Dock.Right);

        var rows = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 24, 0) };
        var rows_list = new List<CodeRow>();
        foreach (var code in codes)
        {
            // A one-pixel rule goes before every row except the first, and only when there are
            // several codes.
            if (!single && rows_list.Count > 0) rows.Children.Add(new Border { Height = 1, Background = Palette.PanelBorder });
            var (control, row) = Row(code, showKind: !single);
            rows_list.Add(row);
            rows.Children.Add(control);
        }
        Rows = rows_list;

        // The fixed width with horizontal scrolling disabled makes long content wrap; once the
        // rows pass 380 pixels, the list scrolls vertically.
        Child = new StackPanel
        {
            Width = 330,
            Children = { header_row, new ScrollViewer { Content = rows, MaxHeight = 380, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } },
        };

        // Escape closes the panel.
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            CloseRequested?.Invoke();
            // Marked handled so the key does not go on to parent controls.
            e.Handled = true;
        };
    }

    public Window? Owner { get; set; }
    public TextBlock Title { get; }
    public Button CloseButton { get; }
    public IReadOnlyList<CodeRow> Rows { get; }

    /// <summary>True while the open box is up -- a second pointer going in must not put up a second one.</summary>
    public bool IsConfirming { get; private set; }

    public event Action? CloseRequested;

    /// <summary>
    /// Exposes each row's content block and its buttons; a button is null when Row did not create
    /// it for that code.
    /// </summary>
    internal sealed record CodeRow(FoundCode Code, SelectableTextBlock Content, Button? Copy, Button? Open, Button? CopyPassword);

    /// <summary>
    /// Wi-Fi is checked first, so a QR code holding a network reads as a Wi-Fi network; other
    /// non-linear formats get the matrix-code string with their format name filled in.
    /// </summary>
    public static string KindOf(FoundCode code) =>
        code.Wifi is not null ? BelsaRel.Resources.Strings.Codes_WifiNetwork
        : code.Format == FoundCodeFormat.QRCode ? BelsaRel.Resources.Strings.Codes_QrCode
        : code.IsLinear ? BelsaRel.Resources.Strings.Codes_Barcode
        : string.Format(System.Globalization.CultureInfo.CurrentCulture, BelsaRel.Resources.Strings.Codes_MatrixCode, code.FormatName);

    public static string TitleOf(IReadOnlyList<FoundCode> codes) => codes.Count == 1
        ? KindOf(codes[0])
        : string.Format(System.Globalization.CultureInfo.CurrentCulture,
            codes.Count == 1 ? BelsaRel.Resources.Strings.Codes_FoundOne : BelsaRel.Resources.Strings.Codes_FoundOther, codes.Count);

    /// <summary>
    /// Several codes always get the generic glyph; a single code is matched by Wi-Fi, then link,
    /// then linear.
    /// </summary>
    private static string GlyphOf(IReadOnlyList<FoundCode> codes) =>
        codes.Count != 1 ? "\uF635"
        : codes[0].Wifi is not null ? "\uF8AD"
        : codes[0].IsLink ? "\uF4E5"
        : codes[0].IsLinear ? "\uF1E4"
        : "\uF635";

    private static TextBlock Secondary(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = Palette.SecondaryText,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
    };

    private static string Preview(string text)
    {
        // Line breaks become spaces and anything past 90 characters is cut, so a 100-character
        // text shows its first 90 characters followed by an ellipsis.
        var single = text.Replace("\r\n", " ").Replace("\n", " ");
        return single.Length > 90 ? single[..90] + "…" : single;
    }

    /// <summary>
    /// A Wi-Fi code shows its network name, notes for a hidden network or a missing password, and a
    /// copy-password button only when it has a password; any other code gets Copy and, for links,
    /// Open.
    /// </summary>
    private (Control Control, CodeRow Row) Row(FoundCode code, bool showKind)
    {
        var wifi = code.Wifi;
        var column = new StackPanel { Spacing = 4 };
        if (showKind)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { new TextBlock { Text = KindOf(code), FontSize = 12, FontWeight = FontWeight.SemiBold } } };
            if (code.IsLinear && wifi is null) line.Children.Add(Secondary(code.FormatName));
            column.Children.Add(line);
        }

        var content = new SelectableTextBlock
        {
            Text = wifi?.Name ?? code.Text, FontSize = 13, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxLines = 6, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(content, BelsaRel.Resources.Strings.Codes_Content);
        if (wifi is not null)
        {
            var label = Secondary(BelsaRel.Resources.Strings.Codes_Network);
            label.Margin = new Thickness(0, 0, 8, 0);
            var name = new DockPanel { LastChildFill = true,
                Children = { label, content } };
            DockPanel.SetDock(name.Children[0], Dock.Left);
            // A network with an empty name gets no name line, but its content block still goes
            // into the CodeRow.
            if (wifi.Name.Length > 0) column.Children.Add(name);
            if (wifi.Hidden) column.Children.Add(Secondary(BelsaRel.Resources.Strings.Codes_HiddenNetwork));
            if (!wifi.HasPassword) column.Children.Add(Secondary(BelsaRel.Resources.Strings.Codes_NoPassword));
        }
        else column.Children.Add(content);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) };
        Button? copy = null, open = null, copyPassword = null;
        if (wifi is null)
        {
            copy = TextButton(BelsaRel.Resources.Strings.Common_Copy);
            copy.Click += (_, _) => CopyContent(code);
            actions.Children.Add(copy);
            if (code.IsLink)
            {
                open = TextButton(BelsaRel.Resources.Strings.Codes_Open);
                // The text is trimmed before OpenAsync checks that it is a web link.
                open.Click += async (_, _) => await OpenAsync(code.Text.Trim());
                actions.Children.Add(open);
            }
        }
        else if (wifi.HasPassword)
        {
            copyPassword = TextButton(BelsaRel.Resources.Strings.Codes_CopyPassword);
            copyPassword.Click += (_, _) => CopyPassword(wifi.Password);
            actions.Children.Add(copyPassword);
        }

        // A Wi-Fi code without a password has no buttons, so no empty action strip is added.
        if (actions.Children.Count > 0) column.Children.Add(actions);

        return (column, new CodeRow(code, content, copy, open, copyPassword));
    }

    private static Button TextButton(string title) => new() { Content = title, MinWidth = 72, Padding = new Thickness(12, 4, 12, 5), HorizontalContentAlignment = HorizontalAlignment.Center };

    private void Copy(string text, string done, string? detail)
    {
        // The notice only appears when the copy reports success.
        if (_actions.Copy(text)) _actions.Notify(done, detail);
    }

    /// <summary>Copies the network's password.</summary>
    public void CopyPassword(string password)
    {
        if (_actions.CopyPassword(password)) _actions.Notify(BelsaRel.Resources.Strings.Codes_PasswordCopied, null);
    }

    /// <summary>
    /// byItself changes the notice for a lone QR code, through ToastOf; the notice's detail is the
    /// shortened preview of the text.
    /// </summary>
    public void CopyContent(FoundCode code, bool byItself = false) => Copy(code.Text, ToastOf(code, byItself), Preview(code.Text));

    /// <summary>
    /// Links come first, so a QR code holding a link still reports a copied link.
    /// </summary>
    public static string ToastOf(FoundCode code, bool byItself) =>
        code.IsLink ? BelsaRel.Resources.Strings.Capture_LinkCopied
        : byItself && code.Format == FoundCodeFormat.QRCode ? BelsaRel.Resources.Strings.Capture_QrCodeCopied
        : BelsaRel.Resources.Strings.Codes_CodeCopied;

    /// <summary>Whether the capture holds exactly one code and that code is not a Wi-Fi network.</summary>
    public static bool CopiesByItself(IReadOnlyList<FoundCode>? codes) =>
        codes is [{ Wifi: null }];

    public async Task OpenAsync(string address)
    {
        // Addresses that are not web links are ignored, and a call made while a confirmation is
        // pending returns without asking again.
        if (IsConfirming || !CaptureTextResult.IsWebLink(address)) return;
        IsConfirming = true;
        bool confirmed;
        try { confirmed = await _actions.ConfirmOpen(Owner, address); }
        finally { IsConfirming = false; }
        if (!confirmed) return;
        _actions.Open(address);
        // The panel asks to close only after the user confirms and the address is opened; a
        // declined confirmation leaves the panel up.
        CloseRequested?.Invoke();
    }
}
