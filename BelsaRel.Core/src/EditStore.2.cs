using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelsaRel.Core;

/// <summary>
/// Réouverture du montage : l'original non modifié plus le montage, lié au fichier au lieu
/// d'occuper un slot d'historique. L'original est stocké tel qu'encodé.
/// </summary>
public sealed class EditStore
{
    /// <summary>
    /// EditFor ignores records with a higher version.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>Durée de conservation d'un enregistrement dont le fichier a disparu ou changé.</summary>
    public static readonly TimeSpan KeepsOrphansFor = TimeSpan.FromDays(30);

    /// <param name="Original">Octets encodés de l'original non modifié.</param>
    /// <param name="Scale">Facteur d'affichage : les annotations sont en pixels originaux.</param>
    /// <param name="Captured">Moment de la prise de vue.</param>
    /// <param name="State">État sérialisé de l'annotateur, version comprise.</param>
    public sealed record Edit(byte[] Original, double Scale, DateTime Captured, string State);

    public EditStore(string folder) => Folder = folder;

    public string Folder { get; }

    /// <summary>
    /// The key is the lowercase hex SHA-256 of the file bytes, 64 characters. It is also the
    /// record's folder name.
    /// </summary>
    public static string Key(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private string Record(string key) => Path.Combine(Folder, key);

    private string Original(string key) => Path.Combine(Record(key), "original");

    private string Annotations(string key) => Path.Combine(Record(key), "edit.json");

    /// <summary>Montage du dernier enregistrement de cette empreinte, <c>null</c> s'il
    /// est absent, illisible ou d'une version non comprise.</summary>
    public Edit EditFor(string key)
    {
        try
        {
            // Any read or parse failure ends in the catch and returns null.
            if (JsonNode.Parse(File.ReadAllText(Annotations(key))) is not JsonObject text) return null;
            if ((int?)text["version"] is not <= CurrentVersion) return null;
            if (OriginalData(key) is not { } original || text["state"] is not { } state) return null;
            // A missing scale becomes 1.0, and a missing capture time becomes now.
            return new Edit(original, (double?)text["scale"] ?? 1.0,
                (DateTime?)text["captured"] ?? DateTime.Now, state.ToJsonString());
        }
        catch { return null; }
    }

    public byte[] OriginalData(string key)
    {
        try { return File.ReadAllBytes(Original(key)); }
        catch { return null; }
    }

    /// <summary>Remplace le montage lié à <paramref name="filePath"/>. Le nom appartient à
    /// l'empreinte de son contenu ; s'il change, l'état antérieur et l'original sont amenés
    /// avec lui, aucun déplacement ne laissant d'enregistrement orphelin.</summary>
    /// <param name="originalData">Octets déjà encodés de l'original ; à défaut,
    /// <paramref name="encodeOriginal"/> les fournit. Inutiles quand l'enregistrement
    /// précédent est repris.</param>
    public void Keep(
        Func<byte[]> encodeOriginal, byte[] originalData, double scale, DateTime captured,
        bool isUnedited, string state, byte[] fileData, string filePath, string previousKey,
        DateTime? now = null)
    {
        var key = Key(fileData);
        // This is set only when the file's content hash has changed since the previous save.
        var old = previousKey is not null && previousKey != key ? Record(previousKey) : null;
        // Unedited: the previous record is deleted and nothing is written.
        if (isUnedited)
        {
            // Sans montage, l'état antérieur n'a plus lieu d'être.
            if (old is not null) TryDelete(old);
            return;
        }
        // Every exception is swallowed, so Keep never throws. A record left without edit.json is
        // judged later by its folder creation time.
        try
        {
            Directory.CreateDirectory(Folder);
            // The moved record brings its original with it. Any record already at the new key is
            // deleted first, because Directory.Move fails when the destination exists.
            if (old is not null && File.Exists(Original(previousKey)))
            {
                TryDelete(Record(key));
                Directory.Move(old, Record(key));
            }
            else if (!File.Exists(Original(key)))
            {
                // The original is written only when absent and never overwritten. encodeOriginal
                // is called only when originalData is null.
                Directory.CreateDirectory(Record(key));
                WriteAtomically(Original(key), originalData ?? encodeOriginal());
            }
            var document = new JsonObject
            {
                ["version"] = CurrentVersion, ["scale"] = scale, ["captured"] = captured,
                ["state"] = JsonNode.Parse(state), ["path"] = filePath, ["saved"] = now ?? DateTime.Now,
            };
            // The annotations are always rewritten. Their "saved" time drives TidyUp.
            WriteAtomically(Annotations(key), Encoding.UTF8.GetBytes(document.ToJsonString()));
        }
        catch { }
    }

    public void RemoveAll() => TryDelete(Folder);

    public void TidyUp(DateTime? now = null)
    {
        var at = now ?? DateTime.Now;
        if (!Directory.Exists(Folder)) return;
        foreach (var record in Directory.EnumerateDirectories(Folder))
        {
            var key = Path.GetFileName(record);
            try
            {
                // A record is kept for 30 days after its last save. After that it stays only while
                // its file exists with the same hash. An unreadable or incomplete edit.json falls
                // back to the folder creation time.
                if (JsonNode.Parse(File.ReadAllText(Annotations(key))) is JsonObject text
                    && (DateTime?)text["saved"] is { } saved
                    && (string)text["path"] is { } filePath)
                {
                    if (at - saved <= KeepsOrphansFor) continue;
                    if (File.Exists(filePath) && Key(File.ReadAllBytes(filePath)) == key) continue;
                }
                else if (at - Directory.GetCreationTime(record) <= KeepsOrphansFor) continue;
            }
            catch { if (at - Directory.GetCreationTime(record) <= KeepsOrphansFor) continue; }
            TryDelete(record);
        }
    }

    private static void WriteAtomically(string path, byte[] data)
    {
        // Staging beside the target means an interrupted write never leaves the target
        // half-written.
        var staged = path + ".tmp";
        File.WriteAllBytes(staged, data);
        File.Move(staged, path, true);
    }

    private static void TryDelete(string path)
    {
        // Deletes recursively. Failures are ignored.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }
}
