using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Documents;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Settings;

/// <summary>The "Buy me a coffee" link at the foot of the settings sidebar: a cup glyph and the link, which opens the donation page.</summary>
public sealed class CoffeeLink : TextBlock
{
    /// <summary>The donation page, on the program's website.</summary>
    public static string Address => Core.Website.Home + "/coffee";

    public CoffeeLink()
    {
        FontSize = 13;
        TextWrapping = TextWrapping.Wrap;
        var cup = new Run("\uEC32 ") { FontFamily = SettingsPanel.IconFont };
        var link = new Hyperlink(new Run(Strings.Settings_BuyCoffee)) { TextDecorations = null, ToolTip = Address };
        link.SetResourceReference(TextElement.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        cup.SetResourceReference(TextElement.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        link.Click += (_, _) => Open();
        link.MouseEnter += (_, _) => link.TextDecorations = System.Windows.TextDecorations.Underline;
        link.MouseLeave += (_, _) => link.TextDecorations = null;
        Inlines.Add(cup);
        Inlines.Add(link);
    }

    private static void Open()
    {
        // Only the shell opens an address in the default browser.
        try { Process.Start(new ProcessStartInfo(Address) { UseShellExecute = true }); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Write("Settings: the coffee page did not open (" + exception.GetType().Name + ")");
        }
    }
}
