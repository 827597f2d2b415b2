/*
 * Builds the preferences group that switches settings sync through a shared folder on and off,
 * shows the folder and the engine's status, and passes the user's folder choice to the sync
 * engine. One local Refresh routine redraws the switch and both rows from engine state, and engine
 * status events reach it through the UI dispatcher while the switch is in the visual tree. Engine
 * work that may block runs through Task.Run.
 */
using System;
using System.Threading.Tasks;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using BelsaRel.SettingsKit;
using BelsaRel.SettingsSync;
using BelsaRel.Styling;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace BelsaRel.Settings;

internal static class SettingsSyncGroup
{
    /// <summary>The settings-sync group, or null when no sync engine is available.</summary>
    public static Control? Build(Func<Window?> owner)
    {
        var engine = AppSettingsSync.Engine;
        // Returning null lets the caller leave the whole group out.
        if (engine == null) return null;

        var toggle = SettingsUi.Switch(engine.Enabled);
        // Set only while Refresh writes the switch, so the IsCheckedChanged handler can tell those
        // writes from the user's clicks.
        var showing = false;
        var folderRow = SettingsUi.Row(SettingsSyncTexts.Folder, "",
            SettingsUi.Button(SettingsSyncTexts.Choose, () => _ = ChooseAsync(owner(), toggle)));
        var path = folderRow.Sub;
        path.TextWrapping = TextWrapping.NoWrap;
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        var statusRow = SettingsUi.Row(null, "",
            SettingsUi.Button(SettingsSyncTexts.SyncNow, () => Task.Run(engine.SyncNow)));
        var status = statusRow.Sub;
        // "Synced" and "Couldn't read the shared folder" are what the group reports now;
        // announce them without moving focus from wherever the user is.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);

        void Refresh()
        {
            showing = true;
            toggle.IsChecked = engine.Enabled;
            showing = false;
            folderRow.IsVisible = statusRow.IsVisible = engine.Enabled;
            path.Text = engine.Folder is { } folder
                ? SettingsSyncFolders.Display(folder)
                : "";
            // The row text is trimmed with an ellipsis, so the tooltip carries the full folder
            // path.
            ToolTip.SetTip(path, engine.Folder);
            status.Text = StatusText(engine.Status);
        }
        Refresh();
        // Refresh touches controls, so status events are posted to the UI thread rather than run
        // where the engine raises them.
        var changed = new Action(() => Dispatcher.UIThread.Post(Refresh));

        // Subscribing on attach and unsubscribing on detach means the engine stops calling Refresh
        // once the page leaves the tree; each attach also redraws and asks the engine to check
        // soon.
        toggle.AttachedToVisualTree += (_, _) =>
        {
            engine.StatusChanged += changed;
            Refresh();
            engine.CheckSoon();
        };
        toggle.DetachedFromVisualTree += (_, _) => engine.StatusChanged -= changed;

        toggle.IsCheckedChanged += async (_, _) =>
        {
            // Also skips the switch being put back to the engine's state by ChooseAsync.
            if (showing || toggle.IsChecked == engine.Enabled) return;

            if (toggle.IsChecked == true)
            {
                // After a cancelled pick ChooseAsync resets the switch to engine.Enabled, so sync
                // stays off.
                await ChooseAsync(owner(), toggle);
            }
            else
            {
                await Task.Run(engine.TurnOff);
            }
            Refresh();
        };

        return SettingsUi.Group(SettingsSyncTexts.Group, [
            SettingsUi.Row(SettingsSyncTexts.Toggle, control: toggle),
            folderRow,
            statusRow,
        ], [SettingsSyncTexts.Explanation]);
    }

    /// <summary>
    /// Synced without a LastSynced time, like any other kind, gives an empty status line.
    /// </summary>
    public static string StatusText(SyncStatus status) => status.Kind switch
    {
        SyncStatusKind.Waiting => SettingsSyncTexts.Waiting,
        SyncStatusKind.Invalid => SettingsSyncTexts.Invalid,
        SyncStatusKind.Synced when status.LastSynced is { } last
            => SettingsSyncTexts.LastSyncedAt(last, DateTimeOffset.Now),
        _ => "",
    };

    /// <summary>
    /// Picks the folder and — when it already holds settings — what to do about it. Cancelling
    /// the picker puts the switch back to the engine's current state.
    /// </summary>
    private static async Task ChooseAsync(Window? owner, ToggleButton toggle)
    {
        var engine = AppSettingsSync.Engine;
        if (engine == null) return;

        string? folder = null;
        try
        {
            // With no owner window the picker is skipped and folder stays null, handled like a
            // cancelled pick.
            if (owner != null)
            {
                var start = await owner.StorageProvider.TryGetFolderFromPathAsync(
                    engine.Folder ?? SettingsSyncFolders.Suggested());
                var picked = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = SettingsSyncTexts.Toggle,
                    AllowMultiple = false,
                    SuggestedStartLocation = start,
                });
                // A folder with no local path also counts as cancelled.
                folder = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
            }
        }
        catch (Exception ex)
        {
            // Picker failures are logged and then treated as a cancel.
            App.Log(ex);
        }

        if (folder == null)
        {
            toggle.IsChecked = engine.Enabled;
            return;
        }

        // A folder without an existing settings file is used as is.
        var choice = FolderAnswer.Use;
        if (engine.FolderHasFile(folder))
        {
            var asked = await MessageDialog.AskAsync(
                owner,
                string.Format(SettingsSyncTexts.AlreadyInFolder, "Capture"),
                "",
                MessageBoxImage.Question,
                (SettingsSyncTexts.UseFolderSettings, MessageBoxResult.Yes),
                (SettingsSyncTexts.UseThisComputersSettings, MessageBoxResult.No),
                (Strings.Dialog_Cancel, MessageBoxResult.Cancel));

            // Cancel, or closing the dialog any other way, maps to Stay.
            choice = asked switch
            {
                MessageBoxResult.Yes => FolderAnswer.Theirs,
                MessageBoxResult.No => FolderAnswer.Use,
                _ => FolderAnswer.Stay,
            };
        }

        await Task.Run(() => engine.Answer(folder, choice));
        toggle.IsChecked = engine.Enabled;
    }
}
