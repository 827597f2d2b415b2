/*
 * Passes the installation count's switch, install id and last sent day straight through to the
 * shared preferences, with nothing cached here.
 */
using BelsaRel.Foundation;

namespace BelsaRel.Direct;

/// <summary>The installation count's settings, kept in the app's preferences.</summary>
internal sealed class InstallCountSettings : IInstallCountSettings
{
    public bool Enabled => Preferences.Shared.CountInstallation;

    /// <summary>
    /// This is the same InstallId preference the review settings use, so the count and the review
    /// carry one id.
    /// </summary>
    public string Install
    {
        get => Preferences.Shared.InstallId;
        set => Preferences.Shared.InstallId = value;
    }

    public string LastSentDay
    {
        get => Preferences.Shared.LastInstallCount;
        set => Preferences.Shared.LastInstallCount = value;
    }
}
