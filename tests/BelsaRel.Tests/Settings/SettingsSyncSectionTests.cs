/*
 * Checks the text the settings-sync section shows: the status line for each sync state and
 * last-sync time, and how a sync folder inside the user's profile is shortened.
 */
using BelsaRel.Core;
using BelsaRel.Resources;
using BelsaRel.Settings;

namespace BelsaRel.Tests.Settings;

public class SettingsSyncSectionTests
{
    [Fact]
    public void The_status_line_names_waiting_unreadable_and_when_it_last_synced()
    {
        var now = new DateTime(2026, 3, 2, 15, 0, 0);
        Assert.Equal(Strings.SettingsSync_Waiting, SettingsSyncSection.StatusText(SettingsSyncStatus.WaitingForFolder, null, now));
        // Cannot read is reported even when a last sync time is known.
        Assert.Equal(Strings.SettingsSync_CannotRead, SettingsSyncSection.StatusText(SettingsSyncStatus.CannotRead, DateTimeOffset.Now, now));
        // Synced with no time yet, and off, say nothing.
        Assert.Equal("", SettingsSyncSection.StatusText(SettingsSyncStatus.Synced, null, now));
        Assert.Equal("", SettingsSyncSection.StatusText(SettingsSyncStatus.Off, DateTimeOffset.Now, now));

        // The instant is read in local time: the same local day says today, another gives the date.
        var synced = new DateTimeOffset(new DateTime(2026, 3, 2, 9, 30, 0, DateTimeKind.Local));
        // The expected texts use the same short time and date formats, so the checks hold in any
        // culture.
        var time = synced.ToLocalTime().DateTime.ToString("t");
        Assert.Equal(string.Format(Strings.SettingsSync_LastSyncedToday, time), SettingsSyncSection.StatusText(SettingsSyncStatus.Synced, synced, now));
        Assert.Equal(string.Format(Strings.SettingsSync_LastSyncedOn, synced.ToLocalTime().DateTime.ToString("d"), time),
                     SettingsSyncSection.StatusText(SettingsSyncStatus.Synced, synced, now.AddDays(1)));
    }

    [Theory]
    [InlineData(@"C:\Users\me\OneDrive\Sync", @"OneDrive\Sync")]
    [InlineData(@"C:\Users\me\OneDrive\Sync\", @"OneDrive\Sync")]
    [InlineData(@"c:\users\ME\Sync", "Sync")]
    [InlineData(@"C:\Users\meg\Sync", @"C:\Users\meg\Sync")]
    [InlineData(@"D:\Sync\", @"D:\Sync")]
    [InlineData(@"C:\", @"C:\")]
    public void A_folder_in_the_profile_is_shown_without_it(string folder, string shown)
    {
        // The profile is matched without regard to case and only up to a folder boundary, so the
        // meg folder keeps its full path; a trailing backslash is dropped, except from a drive
        // root.
        Assert.Equal(shown, SettingsSyncSection.ShortPath(folder, @"C:\Users\me\"));
    }
}
