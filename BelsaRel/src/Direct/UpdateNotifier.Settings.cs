using System.Globalization;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using BelsaRel.Settings;

namespace BelsaRel.Direct;

public sealed partial class UpdateNotifier
{
    /// <summary>The General page's updates: the automatic-check switch, the version with what a check found, "What's new" and "Check now" or "Update now".</summary>
    public UIElement[] SettingsSection()
    {
        var status = SettingsKit.Secondary("", 0, 2);
        var whatsNew = SettingsKit.Button(Strings.Update_WhatsNew, () => ThisPC.Open(Website.Url(Website.Page.WhatsNew, CultureInfo.CurrentUICulture)));
        var action = SettingsKit.Button(Strings.Update_CheckNow, async () =>
        {
            if (Available is { } update) Offer(update);
            else await AskAsync();
        });
        void Refresh()
        {
            var update = Available;
            status.Text = _checking ? Strings.Update_Checking : _error ?? (update is null ? Strings.Update_UpToDate : Strings.Update_Available);
            action.Content = update is null ? Strings.Update_CheckNow : Strings.Update_Now;
            action.IsEnabled = !_checking;
        }
        Refresh();
        // Subscribed only while shown, so a closed settings window is not kept alive by the notifier.
        status.Loaded += (_, _) => { Changed -= Refresh; Changed += Refresh; Refresh(); };
        status.Unloaded += (_, _) => Changed -= Refresh;

        var row = SettingsKit.Row(VersionText.Format(CurrentVersion), null, SettingsKit.Buttons(whatsNew, action));
        ((System.Windows.Controls.StackPanel)row.Children[0]).Children.Add(status);
        return
        [
            SettingsKit.Header(Strings.Update_Section),
            SettingsKit.Card(SettingsKit.SwitchRow(Strings.Update_CheckAutomatically, nameof(Preferences.CheckForUpdates)), row),
            SettingsKit.Footer(Strings.Update_Note),
        ];
    }
}
