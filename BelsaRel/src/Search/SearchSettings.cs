using System.Windows;
using System.Windows.Controls;
using BelsaRel.Settings;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using System.Windows.Automation;

namespace BelsaRel.Search;

/// <summary>The settings window's "Capture search" section. It holds one card with the switch for searchable text, a note below the card, and a
/// right-aligned button that clears the search index.</summary>
internal static class SearchSettings
{
    /// <summary>
    /// The elements are returned in display order: spacer, card, note, then the clear button.
    /// </summary>
    public static UIElement[] Section(Window owner, CaptureSearch search)
    {
        var toggle = Switch(search);
        var clear = SettingsKit.Button(Strings.Settings_ClearSearchIndex, () => AskToClear(owner, search));
        AutomationName(clear, Strings.Settings_ClearSearchIndex);
        return [
            SettingsKit.Spacer(),
            SettingsKit.Card(SettingsKit.Row(Strings.Settings_SearchableText, null, toggle, null)),
            SettingsKit.Footer(Strings.Settings_SearchableTextNote),
            SettingsKit.RightAligned(clear)];
    }

    internal static CheckBox Switch(CaptureSearch search)
    {
        var toggle = SettingsKit.Switch("SearchableText");
        // Setting IsChecked from code raises no Click, so only a user switching it off deletes the
        // index.
        toggle.Click += (_, _) => { if (toggle.IsChecked == false) { search.DeleteIndex(); } };   // turning it off deletes what was indexed
        return toggle;
    }

    /// <summary>Asks before clearing the search index, and clears it only when the user confirms.</summary>
    internal static void AskToClear(Window owner, CaptureSearch search)
    {
        // Any result other than OK, including Cancel or closing the dialog, leaves the index
        // untouched.
        if (MessageDialog.Ask(owner, Strings.Settings_ClearSearchIndexTitle, Strings.Settings_ClearSearchIndexMessage, MessageBoxImage.Question, MessageBoxResult.Cancel,
            (Strings.Settings_ClearIndex, MessageBoxResult.OK), (Strings.Dialog_Cancel, MessageBoxResult.Cancel)) == MessageBoxResult.OK)
        {
            search.ClearIndex();
        }
    }

    private static void AutomationName(FrameworkElement element, string name) => System.Windows.Automation.AutomationProperties.SetName(element, name);
}
