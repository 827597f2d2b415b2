/*
 * Maps the app's Preferences and saved quick-style cards to and from a JSON settings document
 * split into a shared section and a platform section. Static tables of Setting records pair each
 * document key with a Preferences property and a getter and setter that convert values. Export
 * walks the tables, the styled tools and every capture action to build two dictionaries, and
 * Import feeds document elements back through the same setters. The constructor listens to
 * Preferences and the style store, so a local edit sets Unwritten and raises Changed, while a flag
 * set during Import silences those reports. Invalid or unknown values are skipped, leaving the
 * local value in place.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BelsaRel.Core;
using BelsaRel.Editor;

namespace BelsaRel.Foundation;

/// <summary>
/// Keeps an <see cref="ISyncedSettings"/> document in step with the app's
/// <see cref="Preferences"/>.
/// </summary>
internal sealed class SyncedSettings : ISyncedSettings
{
    /// <summary>
    /// Export reads these preferences, and every Setting.Set call writes to them during Import; the
    /// constructor subscribes to both this object and the style store.
    /// </summary>
    private readonly Preferences _preferences;
    private readonly QuickStyleStore _styles;
    /// <summary>
    /// True only inside Import; OnChanged checks it so that values applied from the document are
    /// not reported back as local edits.
    /// </summary>
    private bool _importing;

    /// <summary>The cards the editor keeps per tool, as one object keyed
    /// by tool.</summary>
    public const string QuickStylesKey = "editor.quick_styles";

    /// <summary>
    /// Each entry's Key is the document key and its Property the Preferences property name. The
    /// Property values also feed SyncedProperties, so a setting added here is both written and
    /// watched. Order only decides the order of writes and applies.
    /// </summary>
    private static readonly Setting[] SharedSettings =
    [
        Flag("general.play_sounds", nameof(Preferences.PlaySounds), p => p.PlaySounds, (p, v) => p.PlaySounds = v),

        // After-capture actions.
        Flag("after_capture.show_quick_access", nameof(Preferences.ShowQuickAccess),
            p => p.ShowQuickAccess, (p, v) => p.ShowQuickAccess = v),
        Flag("after_capture.copy_to_clipboard", nameof(Preferences.CopyToClipboard),
            p => p.CopyToClipboard, (p, v) => p.CopyToClipboard = v),
        Flag("after_capture.save_to_folder", nameof(Preferences.SaveToDisk),
            p => p.SaveToDisk, (p, v) => p.SaveToDisk = v),
        Flag("after_capture.open_editor", nameof(Preferences.OpenEditor),
            p => p.OpenEditor, (p, v) => p.OpenEditor = v),

        // Saving.
        Choice("saving.file_format", nameof(Preferences.ImageFormat),
            p => p.ImageFormat, (p, v) => p.ImageFormat = v),

        // The editor.
        Flag("editor.close_after_export", nameof(Preferences.CloseEditorAfterExport),
            p => p.CloseEditorAfterExport, (p, v) => p.CloseEditorAfterExport = v),
        Flag("editor.keep_annotations_editable", nameof(Preferences.KeepAnnotationsEditable),
            p => p.KeepAnnotationsEditable, (p, v) => p.KeepAnnotationsEditable = v),
        Flag("editor.show_recent", nameof(Preferences.EditorShowsRecent),
            p => p.EditorShowsRecent, (p, v) => p.EditorShowsRecent = v),
        Flag("editor.keep_recent", nameof(Preferences.KeepRecentEditable),
            p => p.KeepRecentEditable, (p, v) => p.KeepRecentEditable = v),
        Choice("editor.selection_fill", nameof(Preferences.SelectionFill),
            p => p.SelectionFill, (p, v) => p.SelectionFill = v),
        Flag("editor.searchable_text", nameof(Preferences.SearchableText),
            p => p.SearchableText, (p, v) => p.SearchableText = v),

        // Capture.
        Number("screenshots.self_timer", nameof(Preferences.CaptureTimer),
            p => p.CaptureTimer, (p, v) => p.CaptureTimer = v,
            n => CaptureTimer.Choices.Contains(n)),
        Flag("screenshots.window_shadow", nameof(Preferences.WindowShadow),
            p => p.WindowShadow, (p, v) => p.WindowShadow = v),
        Flag("screenshots.area.show_magnifier", nameof(Preferences.ShowMagnifier),
            p => p.ShowMagnifier, (p, v) => p.ShowMagnifier = v),
        Flag("screenshots.area.show_crosshair", nameof(Preferences.ShowCrosshair),
            p => p.ShowCrosshair, (p, v) => p.ShowCrosshair = v),
        Flag("screenshots.fullscreen.show_cursor", nameof(Preferences.ShowCursor),
            p => p.ShowCursor, (p, v) => p.ShowCursor = v),
        Flag("screenshots.scrolling.auto_scroll_immediately", nameof(Preferences.AutoScrollImmediately),
            p => p.AutoScrollImmediately, (p, v) => p.AutoScrollImmediately = v),
        Flag("screenshots.text.keep_line_breaks", nameof(Preferences.OcrKeepLineBreaks),
            p => p.OcrKeepLineBreaks, (p, v) => p.OcrKeepLineBreaks = v),

        // Quick access.
        Choice("quick_access.corner", nameof(Preferences.QuickAccessCorner),
            p => p.QuickAccessCorner, (p, v) => p.QuickAccessCorner = v),
        Flag("quick_access.auto_close", nameof(Preferences.QuickAccessAutoClose),
            p => p.QuickAccessAutoClose, (p, v) => p.QuickAccessAutoClose = v),
        Number("quick_access.close_after", nameof(Preferences.QuickAccessCloseAfter),
            p => p.QuickAccessCloseAfter, (p, v) => p.QuickAccessCloseAfter = v,
            n => n is >= 3 and <= 60),

        // What a capture looks like, and what a recording produces.
        // Stored by the animation's id; an id this build cannot read is
        // ignored.
        new Setting("capture.animation", nameof(Preferences.CaptureAnimation),
            p => JsonValue.Create(CaptureMotion.Id(p.CaptureAnimation)),
            (p, value) =>
            {
                // An id that is not a string, or that CaptureMotion.FromId does not recognise,
                // leaves the current animation as it is.
                if (value.ValueKind == JsonValueKind.String &&
                    CaptureMotion.FromId(value.GetString()) is { } animation)
                    p.CaptureAnimation = animation;
            }),
        Choice("recording.format", nameof(Preferences.RecordingFormat),
            p => p.RecordingFormat, (p, v) => p.RecordingFormat = v),
        Number("recording.fps", nameof(Preferences.RecordingFps),
            p => p.RecordingFps, (p, v) => p.RecordingFps = v,
            n => n is 0 or 30 or 60),
        Choice("recording.quality", nameof(Preferences.RecordingQuality),
            p => p.RecordingQuality, (p, v) => p.RecordingQuality = v),
        Number("recording.countdown", nameof(Preferences.RecordingCountdown),
            p => p.RecordingCountdown, (p, v) => p.RecordingCountdown = v,
            n => n is 0 or 3 or 5),
        Flag("recording.windows_alone", nameof(Preferences.RecordWindowsAlone),
            p => p.RecordWindowsAlone, (p, v) => p.RecordWindowsAlone = v),
        Flag("recording.show_cursor", nameof(Preferences.RecordShowCursor),
            p => p.RecordShowCursor, (p, v) => p.RecordShowCursor = v),
        Flag("recording.system_audio", nameof(Preferences.RecordSystemAudio),
            p => p.RecordSystemAudio, (p, v) => p.RecordSystemAudio = v),
        Flag("recording.microphone", nameof(Preferences.RecordMicrophone),
            p => p.RecordMicrophone, (p, v) => p.RecordMicrophone = v),
        // GIF only.
        Number("recording.gif.fps", nameof(Preferences.GifFps),
            p => p.GifFps, (p, v) => p.GifFps = v,
            n => n is 10 or 15 or 20 or 25),
        Number("recording.gif.max_width", nameof(Preferences.GifMaxWidth),
            p => p.GifMaxWidth, (p, v) => p.GifMaxWidth = v,
            n => n is 600 or 800 or 1000 or 1280),
        Flag("recording.highlight_clicks", nameof(Preferences.RecordHighlightClicks),
            p => p.RecordHighlightClicks, (p, v) => p.RecordHighlightClicks = v),
        Flag("recording.keystrokes.show", nameof(Preferences.RecordShowKeystrokes),
            p => p.RecordShowKeystrokes, (p, v) => p.RecordShowKeystrokes = v),
        Choice("recording.keystrokes.mode", nameof(Preferences.KeystrokeMode),
            p => p.KeystrokeMode, (p, v) => p.KeystrokeMode = v),
        Choice("recording.keystrokes.position", nameof(Preferences.KeystrokePosition),
            p => p.KeystrokePosition, (p, v) => p.KeystrokePosition = v),
        Flag("recording.camera.show", nameof(Preferences.RecordShowCamera),
            p => p.RecordShowCamera, (p, v) => p.RecordShowCamera = v),
        Choice("recording.camera.shape", nameof(Preferences.CameraShape),
            p => p.CameraShape, (p, v) => p.CameraShape = v),
        Choice("recording.camera.size", nameof(Preferences.CameraSize),
            p => p.CameraSize, (p, v) => p.CameraSize = v),
        Flag("recording.camera.mirrored", nameof(Preferences.CameraMirrored),
            p => p.CameraMirrored, (p, v) => p.CameraMirrored = v),

        // Updates.
        Flag("updates.check_automatically", nameof(Preferences.CheckForUpdates),
            p => p.CheckForUpdates, (p, v) => p.CheckForUpdates = v),
    ];

    // Settings kept in the document's system section, next to the shortcuts.
    private static readonly Setting[] WindowsSettings =
    [
        // Follow the system itself: say so, rather than saving the
        // resolved language as if the user had chosen it.
        new("general.language", nameof(Preferences.Language),
            p => JsonValue.Create(p.Language ?? "system"),
            (p, value) =>
            {
                // Language returns null for values to ignore and the empty string for "system",
                // which becomes a null preference; Export turns null back into "system", so the
                // choice round-trips without storing a resolved language.
                if (Language(value) is { } language) p.Language = language.Length == 0 ? null : language;
            }),
    ];

    // Only tools that use a style have cards.
    private static readonly Tool[] StyledTools = ToolInfo.All.Where(ToolInfo.UsesStyle).ToArray();

    /// <summary>
    /// Names of the Preferences properties whose PropertyChanged marks the document stale;
    /// "Shortcuts" is added by hand because shortcuts are in neither Setting table. A change to any
    /// other property is not reported.
    /// </summary>
    private static readonly HashSet<string> SyncedProperties = new(
        SharedSettings.Concat(WindowsSettings).Select(s => s.Property).Concat(["Shortcuts"]));

    /// <summary>
    /// Raised after Unwritten becomes true for a local preference or style change; not raised for
    /// changes made while Import runs.
    /// </summary>
    public event Action? Changed;

    /// <summary>A local change has no matching document yet.</summary>
    public bool Unwritten { get; private set; }

    /// <summary>
    /// Only subscribes here; nothing is read until Export or Import runs.
    /// </summary>
    public SyncedSettings(Preferences preferences, QuickStyleStore styles)
    {
        _preferences = preferences;
        _styles = styles;

        // A PropertyChanged with a null name, or one naming an unsynced property, is ignored.
        preferences.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is { } property && SyncedProperties.Contains(property))
                OnChanged();
        };
        // Style store changes go straight to OnChanged, since the single quick_styles key covers
        // every card.
        styles.Changed += OnChanged;
    }

    private void OnChanged()
    {
        // Changes made while importing come from the document itself.
        if (_importing) return;
        // Set before Changed fires, so a handler already sees the pending state.
        Unwritten = true;
        Changed?.Invoke();
    }

    // Writes every synced setting: the shared section, and this
    // platform's own section with the shortcuts.
    public (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> OwnSystem) Export()
    {
        // The document is about to hold what the install holds now —
        // even an install with nothing to export.
        Unwritten = false;

        // Ordinal comparison keeps keys exactly as the tables spell them.
        var shared = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach (var setting in SharedSettings) shared[setting.Key] = setting.Get(_preferences);

        // A tool's saved cards, when there are any.
        var quickStyles = new JsonObject();
        // A tool with no saved cards gets no property at all; Import reads a missing tool as an
        // empty list, so both forms mean the same thing after a round trip.
        foreach (var tool in StyledTools)
        {
            var saved = _styles.Saved(tool);
            if (saved is { Count: > 0 })
                quickStyles[ToolName(tool)] = new JsonArray(
                    saved.Select(style => (JsonNode?)StyleJson(style)).ToArray());
        }
        // Written even when no tool has cards, as an empty object, so importing this document
        // elsewhere clears cards there rather than keeping them.
        shared[QuickStylesKey] = quickStyles;

        var system = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        // The language goes to the platform section rather than the shared one.
        foreach (var setting in WindowsSettings) system[setting.Key] = setting.Get(_preferences);
        // One key per capture action; an unassigned action writes an
        // empty object.
        foreach (CaptureAction action in Enum.GetValues<CaptureAction>())
            system[ShortcutKey(action)] = ShortcutJson(_preferences.ShortcutFor(action));

        return (shared, system);
    }

    // Applies another install's choices without reporting them back as
    // local changes. A key the document lacks, or holds a value this
    // build cannot use for, keeps what this install has.
    public void Import(
        IReadOnlyDictionary<string, JsonElement> shared,
        IReadOnlyDictionary<string, JsonElement> system)
    {
        // Set before any setter runs, so the PropertyChanged and style events those setters
        // trigger reach OnChanged's early return; finally clears it even if applying a value
        // throws, so later local edits are reported again.
        _importing = true;
        try
        {
            foreach (var setting in SharedSettings)
                if (shared.TryGetValue(setting.Key, out var value)) setting.Set(_preferences, value);
            // System-section settings are applied the same way. Quick styles are then replaced per
            // tool only when quick_styles is an object: a missing tool is emptied, a non-array
            // entry leaves that tool's cards alone, and cards that Style rejects are dropped while
            // the rest are kept.
            foreach (var setting in WindowsSettings)
                if (system.TryGetValue(setting.Key, out var value)) setting.Set(_preferences, value);

            // A tool the document holds no cards for is left with none.
            if (shared.TryGetValue(QuickStylesKey, out var stylesJson) &&
                stylesJson.ValueKind == JsonValueKind.Object)
                foreach (var tool in StyledTools)
                    if (!stylesJson.TryGetProperty(ToolName(tool), out var list))
                        _styles.Replace(tool, []);
                    else if (list.ValueKind == JsonValueKind.Array)
                        _styles.Replace(tool, list.EnumerateArray().Select(Style).OfType<QuickStyle>());

            // Works on a copy so that every action is decided before Preferences.Shortcuts is
            // assigned once; an action with no key in the document keeps its current hotkey.
            var shortcuts = new Dictionary<CaptureAction, HotKey>(_preferences.Shortcuts);
            foreach (CaptureAction action in Enum.GetValues<CaptureAction>())
            {
                if (!system.TryGetValue(ShortcutKey(action), out var value)) continue;
                // Shortcut returns null for unusable JSON, which skips the action, and (null,
                // true) for an empty object, which removes the action's hotkey. For example, {}
                // unassigns, while {"key_code": 0} is ignored.
                if (Shortcut(value) is not (var assigned, _)) continue;
                if (assigned is { } hotKey) shortcuts[action] = hotKey;
                else shortcuts.Remove(action);
            }
            // Same compares contents regardless of order, so the property is assigned only when at
            // least one action actually changed.
            if (!Same(shortcuts, _preferences.Shortcuts)) _preferences.Shortcuts = shortcuts;

            // The document already holds what was just applied.
            Unwritten = false;
        }
        finally
        {
            _importing = false;
        }
    }

    // ------------------- the document's keys -------------------

    internal static IEnumerable<string> SharedKeys => SharedSettings.Select(s => s.Key).Append(QuickStylesKey);
    /// <summary>
    /// These are every key Export can write: SharedKeys for the shared section, and WindowsKeys for
    /// the platform section with one shortcut key per CaptureAction value.
    /// </summary>
    internal static IEnumerable<string> WindowsKeys =>
        WindowsSettings.Select(s => s.Key).Concat(Enum.GetValues<CaptureAction>().Select(ShortcutKey));

    /// <summary>
    /// Listed actions keep fixed names (Record maps to "shortcuts.record_screen", not
    /// "shortcuts.record"); any other value falls back to its enum name in snake_case.
    /// </summary>
    internal static string ShortcutKey(CaptureAction action) => "shortcuts." + action switch
    {
        CaptureAction.Area => "capture_area",
        CaptureAction.Fullscreen => "capture_fullscreen",
        CaptureAction.Window => "capture_window",
        CaptureAction.Scrolling => "capture_scrolling",
        CaptureAction.Text => "capture_text",
        CaptureAction.Record => "record_screen",
        CaptureAction.AreaCopy => "capture_area_copy",
        CaptureAction.FullscreenCopy => "capture_fullscreen_copy",
        CaptureAction.WindowCopy => "capture_window_copy",
        // Every action has its own key; a new one brings its own rather
        // than inheriting another's.
        _ => SnakeCase(action.ToString()),
    };

    /// <summary>
    /// Names a tool's property in the quick_styles object; Import looks tools up by the same name,
    /// so renaming an enum member changes the key.
    /// </summary>
    internal static string ToolName(Tool tool) => SnakeCase(tool.ToString());

    // ------------------- value-level settings -------------------

    private static Setting Flag(
        string key, string property,
        Func<Preferences, bool> get, Action<Preferences, bool> set) => new(key, property,
            p => JsonValue.Create(get(p)),
            (p, value) => { if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) set(p, value.GetBoolean()); });

    private static Setting Number(
        string key, string property,
        Func<Preferences, int> get, Action<Preferences, int> set, Func<int, bool> allowed) => new(key, property,
            p => JsonValue.Create(get(p)),
            (p, value) =>
            {
                // The value must be an integral JSON number below one million in magnitude, which
                // keeps the int cast in range, and must pass the per-setting allowed check. For
                // recording.countdown, 3 or 3.0 is applied, while 3.5 or 4 leaves the preference
                // unchanged.
                if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) &&
                    number == Math.Round(number) && Math.Abs(number) < 1_000_000 && allowed((int)number))
                    set(p, (int)number);
            });

    // Persisted under the enum's own name in snake_case, matched back
    // without regard to case or underscores; a name this build does not
    // know is ignored.
    private static Setting Choice<T>(
        string key, string property,
        Func<Preferences, T> get, Action<Preferences, T> set) where T : struct, Enum => new(key, property,
            p => JsonValue.Create(SnakeCase(get(p).ToString())),
            (p, value) => { if (Parse<T>(value) is { } choice) set(p, choice); });

    /// <summary>
    /// Compares the Plain forms of the string and of each enum name, so a member called AreaCopy
    /// matches "area_copy", "AreaCopy" or "AREACOPY"; a non-string or an unmatched name gives null.
    /// </summary>
    private static T? Parse<T>(JsonElement value) where T : struct, Enum
    {
        if (value.ValueKind != JsonValueKind.String) return null;
        var name = Plain(value.GetString()!);
        foreach (var choice in Enum.GetValues<T>())
            if (Plain(choice.ToString()) == name) return choice;
        return null;
    }

    // "system" means following the system and comes back as the empty
    // string; anything else must be a known language code.
    private static string? Language(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String) return null;
        var name = value.GetString()!;
        if (string.Equals(name, "system", StringComparison.OrdinalIgnoreCase)) return "";
        // Returns the code as AppLanguage.Languages spells it, so a document value that differs
        // only in case is normalised before it reaches Preferences.
        foreach (var (code, _) in AppLanguage.Languages)
            if (string.Equals(code, name, StringComparison.OrdinalIgnoreCase)) return code;
        return null;
    }

    // CamelCase names in snake_case: "AreaCopy" becomes "area_copy".
    internal static string SnakeCase(string name)
    {
        // The extra capacity leaves room for a few underscores without regrowing.
        var builder = new StringBuilder(name.Length + 4);
        foreach (var c in name)
        {
            // Each uppercase letter after the first starts a new word, so consecutive capitals
            // split letter by letter: "GIF" would give "g_i_f". Plain strips the underscores
            // again, so such names still parse back.
            if (char.IsUpper(c) && builder.Length > 0) builder.Append('_');
            builder.Append(char.ToLowerInvariant(c));
        }
        return builder.ToString();
    }

    // What Parse matches on: no underscores, no cases.
    private static string Plain(string name) => name.Replace("_", "").ToLowerInvariant();

    // ------------------- the quick styles object -------------------

    // One card as JSON; the optional fields are written only when set.
    internal static JsonObject StyleJson(QuickStyle style)
    {
        // Color is written without alpha (see Hex). Size and shadow are always present, and Style
        // requires color and size.
        var json = new JsonObject
        {
            ["color"] = Hex(style.Color),
            ["size"] = style.Size,
            ["shadow"] = style.Shadow,
        };
        // Optional fields are written only when they have a value, so Style reads a missing one
        // back as null.
        if (style.TextStyle is { } textStyle) json["text_style"] = SnakeCase(textStyle.ToString());
        if (style.ArrowStyle is { } arrowStyle) json["arrow_style"] = SnakeCase(arrowStyle.ToString());
        if (style.Dashed is { } dashed) json["dashed"] = dashed;
        if (style.FillColor is { } fillColor) json["fill_color"] = Hex(fillColor);
        if (style.FillOpacity is { } fillOpacity) json["fill_opacity"] = fillOpacity;
        return json;
    }

    /// <summary>
    /// Returns null, dropping the card, when the value is not an object, when color is missing or
    /// not a hex color, when size is missing or not a finite number, or when fill_color is present,
    /// not null and not a hex color.
    /// </summary>
    private static QuickStyle? Style(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return null;
        if (!value.TryGetProperty("color", out var color) ||
            ColorFrom(color) is not { } stroke) return null;
        if (!value.TryGetProperty("size", out var size) ||
            size.ValueKind != JsonValueKind.Number || !size.TryGetDouble(out var width) ||
            !double.IsFinite(width)) return null;
        // An explicit JSON null fill_color means no fill, the same as a missing one.
        Color? fill = null;
        if (value.TryGetProperty("fill_color", out var fillColor) &&
            fillColor.ValueKind != JsonValueKind.Null)
        {
            if (ColorFrom(fillColor) is not { } parsed) return null;
            fill = parsed;
        }
        // Size is clamped to 1..30 (0.5 becomes 1, 45 becomes 30), and a missing or non-boolean
        // shadow defaults to true. A text_style or arrow_style that is not a string or not a known
        // name becomes null rather than rejecting the card. fill_opacity is clamped to 0..1.
        return new QuickStyle(stroke, Math.Clamp(width, 1, 30), Bool(value, "shadow") ?? true)
        {
            TextStyle = Text(value, "text_style") is { } text ? Parse<TextStyle>(text) : null,
            ArrowStyle = Text(value, "arrow_style") is { } arrow ? Parse<ArrowStyle>(arrow) : null,
            Dashed = Bool(value, "dashed"),
            FillColor = fill,
            FillOpacity = value.TryGetProperty("fill_opacity", out var fillOpacity) &&
                fillOpacity.ValueKind == JsonValueKind.Number && fillOpacity.TryGetDouble(out var opacity) &&
                double.IsFinite(opacity) ? Math.Clamp(opacity, 0, 1) : null,
        };

        // Yields null for a missing key or for any value other than true or false.
        static bool? Bool(JsonElement json, string name) =>
            json.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean() : null;

        static JsonElement? Text(JsonElement json, string name) =>
            json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value : null;
    }

    // Colors are written as #RRGGBB; both #RRGGBB and #AARRGGBB are read
    // back.
    private static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Accepts "#" plus six or eight hex digits. "#FF8000" parses to 0x00FF8000 and gains full
    /// alpha as 0xFFFF8000, giving A=FF, R=FF, G=80, B=00; "#80FF0000" keeps its alpha of 0x80.
    /// </summary>
    private static Color? ColorFrom(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String) return null;
        var hex = value.GetString()!;
        // The digit check runs before uint.Parse, so the parse cannot fail, and eight digits at
        // most still fit a uint.
        if (hex.Length is not (7 or 9) || hex[0] != '#' || !hex[1..].All(char.IsAsciiHexDigit)) return null;
        var argb = uint.Parse(hex[1..], System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture);
        if (hex.Length == 7) argb |= 0xFF000000;
        return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }

    // An unassigned shortcut is an empty object.
    internal static JsonObject ShortcutJson(HotKey? shortcut)
    {
        if (shortcut is not { } hotKey) return new();

        // Modifiers are written in a fixed order (control, alt, shift, windows), and these are the
        // only names Shortcut accepts back.
        var modifiers = new JsonArray();
        if (hotKey.Modifiers.HasFlag(ModifierKeys.Control)) modifiers.Add("control");
        if (hotKey.Modifiers.HasFlag(ModifierKeys.Alt)) modifiers.Add("alt");
        if (hotKey.Modifiers.HasFlag(ModifierKeys.Shift)) modifiers.Add("shift");
        if (hotKey.Modifiers.HasFlag(ModifierKeys.Windows)) modifiers.Add("windows");

        // key_code is the virtual-key value; display is the readable form.
        return new()
        {
            ["key_code"] = KeyInterop.VirtualKeyFromKey(hotKey.Key),
            ["modifiers"] = modifiers,
            ["display"] = hotKey.ToString(),
        };
    }

    // An empty object unassigns the action; anything that is not a usable
    // combination gives null and leaves the action as it is.
    internal static (HotKey? Value, bool Successful)? Shortcut(JsonElement value)
    {
        // A non-object is unusable and gives null; an object with no properties at all is the
        // unassigned form.
        if (value.ValueKind != JsonValueKind.Object) return null;
        if (!value.EnumerateObject().Any()) return (null, true);

        // key_code must be an int from 1 to 254 inclusive.
        if (!value.TryGetProperty("key_code", out var keyCode) ||
            keyCode.ValueKind != JsonValueKind.Number ||
            !keyCode.TryGetInt32(out var virtualKey) || virtualKey is <= 0 or > 254) return null;

        var modifiers = ModifierKeys.None;
        // A missing modifiers property means no modifiers. A modifiers value that is not an array,
        // holds a non-string or names anything unknown rejects the whole shortcut. Repeated names
        // just OR into the same flag.
        if (value.TryGetProperty("modifiers", out var list))
        {
            if (list.ValueKind != JsonValueKind.Array) return null;
            foreach (var name in list.EnumerateArray())
            {
                if (name.ValueKind != JsonValueKind.String) return null;
                var modifier = name.GetString() switch
                {
                    "control" => ModifierKeys.Control,
                    "alt" => ModifierKeys.Alt,
                    "shift" => ModifierKeys.Shift,
                    "windows" => ModifierKeys.Windows,
                    _ => (ModifierKeys?)null,
                };
                if (modifier is not { } known) return null;
                modifiers |= known;
            }
        }

        // Key.None means WPF has no Key for this virtual-key value; HotKey.IsValid then decides
        // whether the combination is usable.
        var key = KeyInterop.KeyFromVirtualKey(virtualKey);
        if (key == Key.None) return null;
        if (new HotKey(modifiers, key) is not { IsValid: true } hotKey) return null;
        return (hotKey, true);
    }

    /// <summary>
    /// Equal counts, plus every entry of a being found with an equal value in b, means the two maps
    /// hold the same pairs whatever their order.
    /// </summary>
    private static bool Same(Dictionary<CaptureAction, HotKey> a, Dictionary<CaptureAction, HotKey> b) =>
        a.Count == b.Count && a.All(entry => b.TryGetValue(entry.Key, out var other) && other == entry.Value);

    // One synced key: the preference it mirrors, and how to move its value
    // between the document and Preferences in both directions. Shortcuts
    // are handled apart.
    private sealed record Setting(string Key, string Property, Func<Preferences, JsonNode?> Get, Action<Preferences, JsonElement> Set);
}
