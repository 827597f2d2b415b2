using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Media;

using BelsaRel.Foundation;

namespace BelsaRel.Editor;

/// <summary>
/// Per-tool user presets saved from the customize card. Up to twelve styles follow the
/// fixed built-ins and keep the order in which they were saved.
/// </summary>
internal sealed class QuickStyleStore {
  public const int Limit = 12;

  private static readonly Lazy<QuickStyleStore> s_shared =
    new(() => new QuickStyleStore(Path.Combine(AppInfo.SettingsFolder, "quick-styles.json")));

  /// <summary>
  /// Process-wide saved style list. Card instances are recreated for each editor, while
  /// the user's saved presets must persist across those UI instances.
  /// </summary>
  public static QuickStyleStore Shared => s_shared.Value;

  private readonly string _path;
  private readonly Dictionary<Tool, List<QuickStyle>> _saved;

  public QuickStyleStore(string path) {
    _path = path;
    _saved = Load(path);
  }

  /// <summary>Raised after a successful in-memory change. Callers refresh their own view.</summary>
  public event Action? Changed;

  /// <summary>The saved list only; built-in entries are always shown, then these.</summary>
  public IReadOnlyList<QuickStyle> Saved(Tool tool)
    => _saved.TryGetValue(tool, out var list) ? list : [];

  /// <summary>Built-ins and saved entries alike — the add button disables on either.</summary>
  public bool Contains(Tool tool, QuickStyle style)
    => QuickStyle.BuiltIn(tool).Contains(style) || Saved(tool).Contains(style);

  /// <summary>Appends <paramref name="style"/> unless it is already listed.</summary>
  public void Add(Tool tool, QuickStyle style) {
    if (!ToolInfo.UsesStyle(tool) || Contains(tool, style)) return;
    Change(tool, [.. Saved(tool), style]);
  }

  public void Remove(Tool tool, QuickStyle style) {
    // Only saved entries can be removed; built-ins never match here.
    if (!Saved(tool).Contains(style)) return;
    Change(tool, [.. Saved(tool).Where(s => s != style)]);
  }

  /// <summary>
  /// Applies a card's current order, including drag handle reordering. Duplicates keep the
  /// first instance so the mutable card data cannot weaken the stable-key contract.
  /// </summary>
  public void Replace(Tool tool, IEnumerable<QuickStyle> styles) {
    if (!ToolInfo.UsesStyle(tool)) return;
    // Styles are normalized with For(tool) before Distinct, so entries that differ only in fields
    // For changes count as duplicates, and the first one wins.
    var next = styles.Select(s => s.For(tool)).Distinct().ToList();
    // When more than Limit remain, the oldest are dropped and the newest kept; for example, 14
    // entries skip the first 2 and keep the last 12.
    if (next.Count > Limit) next = [.. next.Skip(next.Count - Limit)];
    // An unchanged order skips both the file write and the Changed event.
    if (next.SequenceEqual(Saved(tool))) return;
    Change(tool, next);
  }

  private void Change(Tool tool, List<QuickStyle> styles) {
    if (styles.Count > Limit) styles = [.. styles.Skip(styles.Count - Limit)];
    // An empty list drops the tool, so it is left out of the file entirely.
    if (styles.Count == 0) _saved.Remove(tool);
    else _saved[tool] = styles;
    Save();
    Changed?.Invoke();
  }

  // -- persistence ----------------------------------------------------------

  /// <summary>Corrupt entries are skipped and fields are validated before entering the UI.</summary>
  private static Dictionary<Tool, List<QuickStyle>> Load(string path) {
    var result = new Dictionary<Tool, List<QuickStyle>>();
    try {
      if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root)
        return result;
      foreach (var (name, node) in root) {
        // Unknown storage names fall back to Tool.Crop, so their entries are kept only if Crop
        // passes UsesStyle.
        var tool = ToolInfo.All.FirstOrDefault(t => ToolInfo.StorageName(t) == name, Tool.Crop);
        if (!ToolInfo.UsesStyle(tool) || node is not JsonArray array) continue;
        var styles = array.OfType<JsonObject>().Select(Read).OfType<QuickStyle>()
          .Select(s => s.For(tool)).Distinct().ToList();
        if (styles.Count > Limit) styles = [.. styles.Skip(styles.Count - Limit)];
        if (styles.Count > 0) result[tool] = styles;
      }
    } catch {
      // Any failure outside Read discards everything loaded so far rather than keeping a partial
      // set.
      result.Clear();
    }
    return result;
  }

  /// <summary>JSON failures keep the in-memory choice; atomic replace avoids half-written files.</summary>
  private void Save() {
    try {
      var root = new JsonObject();
      // Sorting by tool keeps the file's key order stable between saves.
      foreach (var (tool, styles) in _saved.OrderBy(entry => entry.Key))
        root[ToolInfo.StorageName(tool)] = new JsonArray(
          styles.Select(s => (JsonNode)Write(s)).ToArray());
      Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
      var tmp = _path + ".tmp";
      File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
      // Writing to a temporary file and then moving it means a failed write leaves the previous
      // file intact.
      File.Move(tmp, _path, overwrite: true);
    } catch {
      // Unable to persist; the in-memory list still works for this session.
    }
  }

  private static JsonObject Write(QuickStyle style) {
    var json = new JsonObject {
      ["color"] = EditorStateJson.Color(style.Color),
      ["size"] = style.Size,
      ["shadow"] = style.Shadow,
    };
    if (style.TextStyle is { } textStyle)
      json["textStyle"] = textStyle.ToString().ToLowerInvariant();
    if (style.ArrowStyle is { } arrowStyle)
      json["arrowStyle"] = EditorStateJson.Name(arrowStyle);
    if (style.Dashed is { } dashed)
      json["dashed"] = dashed;
    if (style.FillColor is { } fillColor)
      json["fillColor"] = EditorStateJson.Color(fillColor);
    if (style.FillOpacity is { } fillOpacity)
      json["fillOpacity"] = fillOpacity;
    return json;
  }

  private static QuickStyle? Read(JsonObject json) {
    try {
      // Color and size are required; a missing one rejects the entry.
      if (json["color"]?.GetValue<string>() is not { } color || json["size"] is not { } sizeNode) return null;
      var size = sizeNode.GetValue<double>();
      return new QuickStyle(EditorStateJson.Color(color),
        Math.Clamp(size, SizePresets.Minimum, SizePresets.Maximum),
        json["shadow"]?.GetValue<bool>() ?? true) {
        TextStyle = json["textStyle"]?.GetValue<string>() is { } textStyle
          ? (Enum.TryParse<TextStyle>(textStyle, true, out var parsed) && Enum.IsDefined(parsed) ? parsed : TextStyle.Outline)
          : null,
        ArrowStyle = json["arrowStyle"] is { } arrowNode
          ? EditorStateJson.ParseArrowStyle(arrowNode) : null,
        Dashed = json["dashed"]?.GetValue<bool>(),
        FillColor = json["fillColor"]?.GetValue<string>() is { } fillColor
          ? EditorStateJson.Color(fillColor) : null,
        FillOpacity = json["fillOpacity"]?.GetValue<double>() is { } fillOpacity
          ? Math.Clamp(fillOpacity, 0, 1) : null,
      };
    } catch {
      return null;
    }
  }
}
