using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelsaRel.Core;

/// <summary>Where the syncing stands, which the window shows without digging into a path.</summary>
public enum SettingsSyncStatus { Off, Synced, WaitingForFolder, CannotRead }

/// <summary>The per-device part of the syncing: where the folder is and what was read from it last.
/// What goes into the file itself is <see cref="SettingsFile"/>.</summary>
public interface ISettingsSyncState
{
    /// <summary>
    /// While false, Read, Write and LocalChanged do nothing.
    /// </summary>
    bool Enabled { get; set; }
    /// <summary>
    /// Null or empty counts as no folder chosen.
    /// </summary>
    string? Folder { get; set; }
    /// <summary>This computer's own identifier, kept in every file it writes.</summary>
    string? SyncId { get; set; }
    /// <summary>What this computer last wrote or read its settings at.</summary>
    DateTimeOffset? LastModified { get; set; }
    /// <summary>
    /// Set after every successful read or write, even when nothing was taken in. It is this
    /// computer's clock, not a file stamp.
    /// </summary>
    DateTimeOffset? LastSynced { get; set; }
}

/// <summary>What the syncing needs from the settings it syncs. The app's own path and version are passed in,
/// so nothing here knows which app it is running in.</summary>
public interface ISyncedSettings
{
    /// <summary>The settings that are shared, and what this computer keeps about itself now.</summary>
    (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> OwnSystem) Export();

    /// <summary>Takes what another computer wrote.</summary>
    void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system);
}
