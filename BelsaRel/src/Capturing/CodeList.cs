using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using WpfControl = System.Windows.Controls.Control;
using Brushes = System.Windows.Media.Brushes;

namespace BelsaRel.Capturing;

/// <summary>The list of recognized codes — one row each, every action in reach. The
/// popup flyout and the small window below share it.</summary>
/// <param name="rightRoom">Space kept free at the top right — the small window puts its close mark
/// there, and a URL wrapped under it could be mistaken for it.</param>
internal sealed class CodeList : StackPanel
{
    /// <summary>A single row's text wraps here, so a long network name or URL doesn't stretch the list
    /// sideways. The width comes from the text, never the window.</summary>
    public const double ListWidth = 320;

    private readonly CodeActions _actions;
    private readonly Func<Window?> _owner;

    /// <summary>True while an ask (like "Open this link?") is up. The small window closes when it loses
    /// focus; the ask owns the focus meanwhile, so the window waits instead of vanishing behind it.</summary>
    public bool IsAsking { get; private set; }

    /// <param name="owner">The window an ask is modal to — Show passes it once the window exists.</param>
    public CodeList(IReadOnlyList<FoundCode> codes, CodeActions actions,
        Func<Window?> owner, double rightRoom = 0)
    {
        _actions = actions;
        _owner = owner;
        Width = ListWidth;

        var rows = new StackPanel();
        for (int i = 0; i < codes.Count; i++)
        {
            // The divider goes only between rows, so a single code gets none and no row starts
            // with a line.
            if (i > 0) rows.Children.Add(new System.Windows.Controls.Border
            {
                Height = 1,
                Background = Palette.PanelBorder,
                Margin = new System.Windows.Thickness(0, 10, 0, 10),
            });
            // Only a lone code's row keeps clear of the close mark; with several codes the heading
            // is the top line and carries that room instead.
            rows.Children.Add(Row(codes[i], i == 0 && codes.Count == 1 ? rightRoom : 0));
        }

        // The count heading appears only for two or more codes, so one code opens straight on its
        // row.
        if (codes.Count > 1) Children.Add(new TextBlock
        {
            Text = string.Format(codes.Count == 1 ? Strings.Codes_FoundOne : Strings.Codes_FoundOther, codes.Count),
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(0, 0, rightRoom, 10),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        });

        // The list grows with its rows, then scrolls — low and long still fits.
        Children.Add(new System.Windows.Controls.ScrollViewer
        {
            Content = rows,
            MaxHeight = 448,
            Margin = new System.Windows.Thickness(-4),
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            Focusable = false,
        });
    }

    /// <summary>What the code is, in a word. Linear codes keep their real name as detail — "Barcode
    /// (Code 128)" reads no better than the name alone.</summary>
    public static string KindOf(FoundCode code)
    {
        // Wi-Fi is checked first, so a Wi-Fi QR code reads as a network rather than as a QR code.
        if (code.Content is CodeContent.WiFi) return Strings.Codes_WiFiNetwork;
        if (code.Format == ZXing.BarcodeFormat.QR_CODE) return Strings.Codes_QrCode;
        return CodeFormats.IsLinear(code.Format)
            ? Strings.Codes_Barcode
            : string.Format(Strings.Codes_FormatCode, CodeFormats.Name(code.Format));
    }

    private FrameworkElement Row(FoundCode code, double rightRoom)
    {
        var row = new StackPanel();
        var kind = new TextBlock
        {
            FontSize = 13,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, rightRoom, 6),
        };
        kind.Inlines.Add(new System.Windows.Documents.Run(KindOf(code)));
        // Linear codes add their format name as grey detail after the kind; Wi-Fi is left out
        // because its kind already says what it is.
        if (CodeFormats.IsLinear(code.Format) && code.Content is not CodeContent.WiFi)
            kind.Inlines.Add(new System.Windows.Documents.Run("  " + CodeFormats.Name(code.Format))
                {
                    FontWeight = System.Windows.FontWeights.Normal,
                    Foreground = Palette.SecondaryText,
                });
        row.Children.Add(kind);

        var actions = new WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 10, 0, 0),
        };

        switch (code.Content)
        {
            case CodeContent.WiFi wifi:
                var net = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 13 };
                net.Inlines.Add(new System.Windows.Documents.Run(Strings.Codes_Network) { Foreground = Palette.SecondaryText });
                net.Inlines.Add(new System.Windows.Documents.Run("  "));
                net.Inlines.Add(new System.Windows.Documents.Run(wifi.Network.Name) { FontWeight = System.Windows.FontWeights.SemiBold });
                row.Children.Add(net);
                if (wifi.Network.Hidden)
                    row.Children.Add(Note(Strings.Codes_HiddenNetwork));
                // Without a password the row gets a note instead of a button, and can end up with
                // no action at all.
                if (wifi.Network.HasPassword)
                {
                    actions.Children.Add(ActionButton(Strings.Codes_CopyPassword,
                        () => CopyPassword(wifi.Network)));
                }
                else row.Children.Add(Note(Strings.Codes_NoPassword));
                break;
            case CodeContent.WebAddress web:
                row.Children.Add(ContentText(code.Text));
                actions.Children.Add(ActionButton(Strings.Common_Copy, () => Copy(code)));
                actions.Children.Add(ActionButton(Strings.Codes_Open, () => Open(web.Address)));
                break;
            default:
                row.Children.Add(ContentText(code.Text));
                actions.Children.Add(ActionButton(Strings.Common_Copy, () => Copy(code)));
                break;
        }
        // The button strip is added only when it holds a button, so a row with no action leaves no
        // empty gap below it.
        if (actions.Children.Count > 0) row.Children.Add(actions);
        return row;
    }

    private static TextBlock Note(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Palette.SecondaryText,
        TextWrapping = System.Windows.TextWrapping.Wrap,
        Margin = new System.Windows.Thickness(0, 4, 0, 0),
    };

    /// <summary>The code itself, on at most four lines — a longer text scrolls, so the buttons
    /// below it stay on the card.</summary>
    private static System.Windows.Controls.TextBox ContentText(string text)
    {
        // Assigning an empty style keeps any app-wide implicit TextBox style off this box, so only
        // the settings here apply.
        var box = new System.Windows.Controls.TextBox
        {
            Text = text,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = false,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            MaxLines = 4,
            BorderThickness = new System.Windows.Thickness(0),
            Background = Brushes.Transparent,
            Padding = new System.Windows.Thickness(0),
            FontSize = 13,
            Foreground = Palette.Text,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            MinHeight = 0,
            Style = new System.Windows.Style(typeof(System.Windows.Controls.TextBox)),
        };
        // The read-only box has no visible label, so screen readers get this name for it.
        AutomationProperties.SetName(box, Strings.Codes_Content);
        return box;
    }

    private static System.Windows.Controls.Button ActionButton(string title, Action action)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = title,
            MinWidth = 72,
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
        };
        button.Click += (_, _) => action();
        return button;
    }

    private void Copy(FoundCode code)
    {
        try
        {
            _actions.CopyText(code.Text, false);
        }
        catch (Exception ex)
        {
            _actions.Report(_owner(), ex);
            // A failed copy is reported and gets no "copied" confirmation.
            return;
        }
        _actions.Confirm(code.Content is CodeContent.WebAddress
            ? Strings.Capture_LinkCopied
            : Strings.Codes_CodeCopied,
            Preview(code.Text));
    }

    private void CopyPassword(WifiNetwork network)
    {
        try
        {
            // A null password copies as an empty string. The flag here is true, and false for a
            // plain code.
            _actions.CopyText(network.Password ?? "", true);
        }
        catch (Exception ex)
        {
            _actions.Report(_owner(), ex);
            return;
        }
        // The confirmation names the network only when the name isn't empty.
        _actions.Confirm(Strings.Codes_PasswordCopied,
            network.Name.Length > 0 ? network.Name : null);
    }

    private void Open(Uri address)
    {
        // The panel's focus-loss check reads this while the ask is up. The finally clears it even
        // if the ask throws, so the panel isn't held open afterwards.
        IsAsking = true;
        bool open;
        try
        {
            open = _actions.AskToOpen(_owner(), address);
        }
        finally
        {
            IsAsking = false;
        }
        // A declined ask launches nothing and reports nothing.
        if (!open) return;
        try
        {
            _actions.Launch(address);
        }
        catch (Exception ex)
        {
            _actions.Report(_owner(), ex);
        }
    }

    /// <summary>One line of a code's text — a row can hold several lines, a toast is gone in seconds.</summary>
    public static string Preview(string text)
    {
        // "\r\n" is replaced first; replacing "\n" first would leave a stray "\r" before each
        // space. A lone "\r" is kept.
        string flat = text.Replace("\r\n", " ").Replace("\n", " ");
        // 100 characters become the first 90 plus "…", 91 in all; 90 or fewer pass through
        // unchanged.
        return flat.Length <= 90 ? flat : flat[..90] + "…";
    }
}
