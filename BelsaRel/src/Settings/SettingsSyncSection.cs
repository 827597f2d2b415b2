using System.Globalization;
using System.IO;
using System.Windows;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using MessageBox = BelsaRel.Foundation.MessageDialog;

namespace BelsaRel.Settings;

/// <summary>
/// The General page's "Cloud sync" section: a switch, the folder, a Choose button (kept with the folder so the
/// two don't drift apart), the status line, Sync now.
/// </summary>
internal static class SettingsSyncSection
{
    /// <summary>The section, or nothing when the sync service is not there.</summary>
    public static UIElement[] Section(Window? owner)
    {
        var engine = SettingsSyncService.Engine;
        var state = SettingsSyncService.State;
        if (engine is null || state is null) return [];   // no cloud service, or it never started: nothing to show

        return Section(engine, state,
            current => ChooseFolder(owner, current),
            () => AskUseFolderSettings(owner),
            owner);
    }

    /// <summary>The section, with the side effects passed in, so the rules are covered without WPF or a dialog.</summary>
    internal static UIElement[] Section(SettingsSyncEngine engine, ISettingsSyncState state,
        Func<string?, string?> chooseFolder, Func<bool?> useFolderSettings, Window? owner)
    {
        var keep = new CheckBox();
        keep.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");

        // Left empty here; Load fills it.
        var path = SettingsKit.Secondary("", 0, 2);
        path.TextTrimming = TextTrimming.CharacterEllipsis;   // no reading the empty left end of a long path
        path.TextWrapping = TextWrapping.NoWrap;

        var choose = SettingsKit.Button(Strings.SettingsSync_Choose, () => { });   // its click is wired up below
        var folderRow = SettingsKit.Row(Strings.SettingsSync_Folder, null, choose);
        ((StackPanel)folderRow.Children[0]).Children.Add(path);

        var status = SettingsKit.Secondary("", 0, 0);
        status.TextWrapping = TextWrapping.Wrap;
        var syncNow = SettingsKit.Button(Strings.SettingsSync_SyncNow, engine.SyncNow);

        // "State ......... Sync now", and the row goes when nothing is being kept.
        var statusRow = SettingsKit.Row("", null, syncNow);
        // The row's first cell normally holds its label. It is emptied and given the status line,
        // which then stands where the label would.
        var stateCell = (StackPanel)statusRow.Children[0];
        stateCell.Children.Clear();
        stateCell.Children.Add(status);

        void Load()
        {
            keep.IsChecked = state.Enabled;
            path.Text = state.Folder is { Length: > 0 } folder ? ShortPath(folder) : Strings.SettingsSync_NoFolder;
            path.ToolTip = state.Folder is { Length: > 0 } ? state.Folder : null;

            // `now` is passed in, so StatusText itself never reads the clock.
            status.Text = state.Enabled ? StatusText(engine.Status, state.LastSynced, DateTime.Now) : "";
            // Only CannotRead, while on, is drawn in the caution colour.
            status.SetResourceReference(TextBlock.ForegroundProperty,
                state.Enabled && engine.Status == SettingsSyncStatus.CannotRead ? "SystemFillColorCautionBrush" : "TextFillColorSecondaryBrush");

            syncNow.IsEnabled = state.Enabled;
            statusRow.Visibility = state.Enabled ? Visibility.Visible : Visibility.Collapsed;
        }

        // Only a folder that already holds settings asks what to do with them.
        void EnableAt(string folder)
        {
            // A folder with no settings in it asks nothing and is enabled with true.
            var useFolderSetting = true;
            if (engine.FolderHasSettings(folder))
            {
                if (useFolderSettings() is not { } use) return;   // dialog dismissed: nothing was changed
                useFolderSetting = use;
            }

            engine.Enable(folder, useFolderSetting);
        }

        choose.Click += (_, _) =>
        {
            // Cancel returns before Load, since nothing changed.
            if (chooseFolder(state.Folder) is not { } picked) return;
            if (!state.Enabled) state.Folder = picked;   // off: the folder is only remembered
            else if (!SameFolder(picked, state.Folder)) EnableAt(picked);   // switches folder without switching off first
            Load();   // same folder as now: nothing to do, but the display tells you which one it is
        };

        keep.Click += (_, _) =>
        {
            if (keep.IsChecked ?? false)
            {
                // A folder that is already chosen and exists is used as it stands - one click, no choosing
                // again. Only no folder, or one that is gone, goes to the dialog.
                string? kept = state.Folder is { Length: > 0 } chosen && Directory.Exists(chosen) ? chosen : null;
                kept ??= chooseFolder(state.Folder);

                // No folder picked: nothing is enabled, and the Load below undoes the tick.
                if (kept is not null) EnableAt(kept);
            }
            else engine.Disable();

            // Click has already flipped the switch. Reloading sets it back to what the state
            // holds, so a cancelled folder dialog or a dismissed question leaves it off again.
            Load();
        };

        Load();

        // A change may be raised off the window's thread, so it is brought onto the dispatcher. The engine lives
        // for the whole process, so the handler is taken off again when the window closes.
        Action changed = () =>
        {
            if (keep.Dispatcher.CheckAccess()) Load();
            else keep.Dispatcher.BeginInvoke(Load);
        };
        engine.StatusChanged += changed;
        if (owner is not null) owner.Closed += (_, _) => engine.StatusChanged -= changed;

        return
        [
            SettingsKit.Header(Strings.SettingsSync_Section),
            SettingsKit.Card(
                SettingsKit.Row(Strings.SettingsSync_Keep, null, keep),
                folderRow,
                statusRow),
            SettingsKit.Footer(Strings.SettingsSync_Note)
        ];
    }

    /// <summary>The status line, for one status and last synced time.</summary>
    internal static string StatusText(SettingsSyncStatus status, DateTimeOffset? lastSynced, DateTime now)
    {
        switch (status)
        {
            case SettingsSyncStatus.WaitingForFolder:
                return Strings.SettingsSync_Waiting;

            case SettingsSyncStatus.CannotRead:
                return Strings.SettingsSync_CannotRead;

            // Synced with no recorded time falls through to the empty line.
            case SettingsSyncStatus.Synced when lastSynced is { } instant:
                // The instant is turned into local time before its date is compared with the local
                // `now`. 23:30 UTC on the 1st at UTC+2 is 01:30 on the 2nd, and so reads as today
                // on the 2nd.
                var localTime = instant.ToLocalTime().DateTime;
                var time = localTime.ToString("t", CultureInfo.CurrentCulture);
                return localTime.Date == now.Date
                    ? string.Format(Strings.SettingsSync_LastSyncedToday, time)
                    : string.Format(Strings.SettingsSync_LastSyncedOn, localTime.ToString("d", CultureInfo.CurrentCulture), time);

            default:
                return "";
        }
    }

    /// <summary>A path with the profile folder taken out of the front of it, when that is what it starts with.</summary>
    internal static string ShortPath(string folder, string? profile = null)
    {
        // Whatever the profile is written as, drive letter and all, so a folder that is not in it stays
        // whole instead of losing three of its leading letters.
        profile = (profile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).TrimEnd('\\');
        // Only a path longer than three characters loses its trailing backslash, so a drive root
        // such as "C:\" stays whole rather than becoming "C:", which names the drive's current
        // folder instead. "D:\Sync\" becomes "D:\Sync".
        var trimmed = folder.Length > 3 ? folder.TrimEnd('\\') : folder;

        // The backslash added to the profile keeps a neighbouring folder from matching. With
        // profile "C:\Users\me", "C:\Users\me\OneDrive\Sync" shows as "OneDrive\Sync", while
        // "C:\Users\meg\Sync" stays whole. An empty profile would match every path starting with a
        // backslash, hence the length check.
        return profile.Length > 0 && trimmed.StartsWith(profile + "\\", StringComparison.OrdinalIgnoreCase)
            ? trimmed[(profile.Length + 1)..]
            : trimmed;
    }

    // 'Backup\' and 'Backup' are the same folder, but GetFullPath keeps whichever was written, so the trailing
    // slash is dropped before comparing. A path that can't be resolved is not the same folder.
    private static bool SameFolder(string a, string? b)
    {
        if (b is null) return false;
        try
        {
            // Both sides are trimmed the same way, so "C:\" compares equal to "C:\" even though
            // each becomes "C:".
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Picks a folder. Opens on the folder already kept so a changed mind isn't a walk through the tree, or on
    /// a cloud folder when there is one; otherwise the dialog opens on its own place. `null` is cancel.
    /// </summary>
    private static string? ChooseFolder(Window? owner, string? current)
    {
        var dialog = new OpenFolderDialog
        {
            Title = Strings.SettingsSync_ChooseFolderTitle
        };
        // A kept folder is used only if it still exists. Otherwise the first cloud folder found is
        // used, and when there is none, no initial folder is set.
        var initial = current is { Length: > 0 } && Directory.Exists(current) ? current : CloudFolder();
        if (initial is not null) dialog.InitialDirectory = initial;
        // ShowDialog can return false or null; both count as cancel.
        return dialog.ShowDialog(owner) != true ? null : dialog.FolderName;
    }

    /// <summary>
    /// OneDrive, then iCloud, then Dropbox, in that order, or <c>null</c> when none of their folders is there.
    /// </summary>
    private static string? CloudFolder()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The environment variables may be unset or empty; such entries are skipped by the filter.
        return new[]
            {
                Environment.GetEnvironmentVariable("OneDrive"),
                Environment.GetEnvironmentVariable("OneDriveConsumer"),
                Environment.GetEnvironmentVariable("OneDriveCommercial"),
                Path.Combine(userProfile, "iCloudDrive"),
                Path.Combine(userProfile, "Dropbox")
            }
            .FirstOrDefault(folder => folder is { Length: > 0 } && Directory.Exists(folder));
    }

    /// <summary>
    /// The question, worded about this settings folder rather than a plain OK/Cancel, which reads as 'save?'.
    /// </summary>
    internal static bool? AskUseFolderSettings(Window? owner)
    {
        // Yes is only a second distinct result here. OK means take the folder's settings (true),
        // Yes means keep this machine's (false).
        return MessageBox.Ask(owner,
            string.Format(Strings.SettingsSync_AskTitle, "BelsaRel Capture"), "",
            MessageBoxImage.None, MessageBoxResult.OK,
            (Strings.SettingsSync_UseFolder, MessageBoxResult.OK),
            (Strings.SettingsSync_UseThis, MessageBoxResult.Yes)) switch
        {
            MessageBoxResult.OK => true,
            MessageBoxResult.Yes => false,
            _ => null    // Cancel or Esc
        };
    }

}
