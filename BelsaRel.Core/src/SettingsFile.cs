using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelsaRel.Core;

/// <summary>
/// A settings document shared by the application's versions for different
/// systems: one JSON file with a section of settings every system shares
/// and a section per system, read and written by each of them. Whatever a
/// version does not know is kept and written back.
/// </summary>
/// <param name="Root">The document's own object.</param>
/// <param name="Modified">When the document was last saved, to the second,
/// in UTC.</param>
public sealed record SettingsFile(JsonObject Root, DateTimeOffset Modified)
{
    /// <summary>The document's format version this member writes and
    /// reads: a document with any other format is not read.</summary>
    public const int Format = 1;

    /// <summary>
    /// The folder the settings documents live in.
    /// </summary>
    public const string Folder = "BelsaRel Settings";

    /// <summary>
    /// The name this system's section goes by under <c>system_settings</c>.
    /// </summary>
    public const string ThisSystem = "windows";

    /// <summary>
    /// Where the application's document lives inside the given folder.
    /// </summary>
    public static string PathFor(string folder, string appId)
        => Path.Combine(folder, Folder, appId + ".json");

    /// <summary>
    /// The document, or null for anything that is not one: not JSON, not
    /// an object, not format 1, not naming the same application, without a
    /// readable <c>modified</c> date, or with sections that are not objects.
    /// </summary>
    public static SettingsFile? Parse(string json, string appId)
    {
        JsonNode? node;
        try
        {
            // Comments and a comma after the last member are accepted.
            node = JsonNode.Parse(json, null, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (JsonException)
        {
            return null;
        }
        if (node is not JsonObject root)
            return null;
        // With Format at 1, only format 1 is read. A fraction or a value out of int range fails
        // TryGetValue.
        if (root["format"] is not JsonValue format || !format.TryGetValue<int>(out var version) || version < 1 || version > Format)
            return null;
        // The kind is checked first because GetValue<string> throws on a non-string node.
        if (root["app"] is not { } named || named.GetValueKind() != JsonValueKind.String || root["app"]!.GetValue<string>() != appId)
            return null;
        // A date without an offset is taken as UTC; one with an offset is converted to UTC.
        if (root["modified"] is not { } moment || moment.GetValueKind() != JsonValueKind.String
            || !DateTimeOffset.TryParse(root["modified"]!.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var modified))
            return null;

        // The sections, when present, must be objects.
        if (root["settings"] is { } shared && shared is not JsonObject)
            return null;

        if (root["system_settings"] is { } systems && systems is not JsonObject)
            return null;

        // Truncated so Modified equals what Date writes back.
        return new SettingsFile(root, Whole(modified));
    }

    /// <summary>
    /// The section shared by every system, name by name.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> Shared
        => Values(Root["settings"] as JsonObject);

    /// <summary>
    /// This system's own section, name by name.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement> OwnSystem
        => Values((Root["system_settings"] as JsonObject)?[ThisSystem] as JsonObject);

    /// <summary>
    /// The document's text with the given shared and own system values
    /// applied over an existing document, whose other sections and keys are
    /// kept as given.
    /// </summary>
    public static string Write(JsonObject? existing, string appId, string version,
        string syncId, DateTimeOffset modified,
        IDictionary<string, JsonNode?> shared, IDictionary<string, JsonNode?> system)
    {
        // Cloned so the caller's document is left unchanged; a JsonNode can only have one parent.
        var root = existing?.DeepClone() as JsonObject ?? [];
        root["format"] = Format;
        root["app"] = appId;
        root["modified"] = Date(modified);
        // writer is replaced as a whole, dropping any keys it had.
        root["writer"] = new JsonObject { ["system"] = ThisSystem, ["version"] = version, ["sync_id"] = syncId };

        var settings = root["settings"] as JsonObject ?? [];
        root["settings"] = settings;
        // Each value is cloned for the same one-parent rule; a null value is written as JSON null.
        foreach (var (key, value) in shared)
            settings[key] = value?.DeepClone();

        var systems = root["system_settings"] as JsonObject ?? [];
        root["system_settings"] = systems;
        // All three system sections always exist as objects; a non-object value under these names
        // is replaced.
        foreach (var name in new[] { "mac", ThisSystem, "linux" })
            if (systems[name] is not JsonObject)
                systems[name] = new JsonObject();
        var own = (JsonObject)systems[ThisSystem]!;
        foreach (var (key, value) in system)
            own[key] = value?.DeepClone();

        // Non-ASCII text is written unescaped, and line endings become "\n" with a final newline,
        // so every system writes the same text.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
            .ReplaceLineEndings("\n") + "\n";
    }

    /// <summary>
    /// A date in the form the document writes: second precision, UTC.
    /// </summary>
    public static string Date(DateTimeOffset moment)
        => Whole(moment).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// A moment to the second, in UTC, as a document read back holds it.
    /// </summary>
    public static DateTimeOffset Whole(DateTimeOffset moment)
    {
        var utc = moment.ToUniversalTime();
        // Truncates rather than rounds. For example, 12:00:00.9 becomes 12:00:00.
        return new DateTimeOffset(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
    }

    /// <summary>
    /// A section as name-to-value entries.
    /// </summary>
    private static Dictionary<string, JsonElement> Values(JsonObject? section)
    {
        // Keys are compared case-sensitively.
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (section is null)
            return values;
        foreach (var (key, node) in section)
        {
            // A null value is kept as a JSON null.
            values[key] = node is null
                ? JsonDocument.Parse("null").RootElement.Clone()
                : JsonDocument.Parse(node.ToJsonString(null)).RootElement.Clone();
        }
        return values;
    }
}
