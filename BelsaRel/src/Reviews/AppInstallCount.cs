using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BelsaRel.Foundation;
using Avalonia.Threading;

namespace BelsaRel.Reviews;

/// <summary>
/// How many installations per language and day, recorded once per installation. The user can
/// switch it off in the preferences.
/// </summary>
public static class AppInstallCount
{
    /// <summary>The id, worked out once.</summary>
    private static string? s_id;

    /// <summary>The id this installation reports under.</summary>
    public static string Id => s_id ??= BelsaRel.Core.InstallationId.For(
        "belsarel",
        () => AppReviews.Installation.Number,
        MachineIdFiles);

    internal static IReadOnlyList<string>? MachineIdFiles { get; set; }

    public static Uri ReviewAddress => BelsaRel.Core.InstallationId.ReviewAddress("belsarel", AppReviews.Language, Id);
    public static Uri IdeaAddress => BelsaRel.Core.InstallationId.IdeaAddress("capture", AppReviews.Language, Id);

    /// <summary>Test runs and the headless render do not count, nor does a run with the opt-out variable set.</summary>
    public static bool CountsHere
    {
        get
        {
            var disabled = Environment.GetEnvironmentVariable("BELSAREL_NO_INSTALL_COUNT");
            // Any non-empty value except "0" opts out; an unset variable, an empty value or "0"
            // still counts.
            if (disabled is { Length: > 0 } and not "0") return false;
            // The xunit and testhost prefixes match in any case; Avalonia.Headless must match case
            // exactly.
            return !AppDomain.CurrentDomain.GetAssemblies().Any(a =>
            {
                var name = a.GetName().Name;
                return name != null && (name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("Avalonia.Headless", StringComparison.Ordinal));
            });
        }
    }

    /// <summary>What is reported — the id, the product, the platform, the version and the OS release.</summary>
    public static BelsaRel.Core.InstallCountRequest Request() => BelsaRel.Core.InstallCountRequest.From(
        Id, "belsarel", "linux", AppReviews.Version, BelsaRel.Core.OsRelease.Current());

    public static BelsaRel.Core.IInstallCountTransport Transport { get; set; } = new BelsaRel.Core.HttpInstallCountTransport();

    /// <summary>Starts the counter once per process, where counting applies.</summary>
    public static void Start()
    {
        // Starts at most once per process, because s_counter stays set after the first start.
        if (s_counter != null || !CountsHere) return;
        var preferences = Preferences.Shared;
        s_counter = new BelsaRel.Core.InstallCounter(
            Transport,
            Request,
            () => preferences.CountInstallation,
            () => preferences.InstallCountDay,
            day => Dispatcher.UIThread.Post(() => preferences.InstallCountDay = day));

        // Never unsubscribed, so it lives as long as the shared preferences. s_counter is already
        // assigned before this can run.
        preferences.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(Preferences.CountInstallation)) s_counter!.SwitchChanged();
        };
        s_counter.Start();
    }

    private static BelsaRel.Core.InstallCounter? s_counter;
}
