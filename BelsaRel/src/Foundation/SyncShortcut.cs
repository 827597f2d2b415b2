/*
 * Converts a keyboard shortcut to and from a JSON object holding a key name, a list of modifier
 * names and display text. An absent shortcut writes an empty object. TryRead counts that object,
 * or one with neither key nor modifiers, as a successful read of no shortcut.
 */
using System.Text.Json.Nodes;
using Avalonia.Input;

namespace BelsaRel.Foundation;

internal static class SyncShortcut
{
    /// <summary>
    /// Fixed order and spelling of modifier names; ToJson writes them in this order and TryRead
    /// matches them case-sensitively.
    /// </summary>
    private static readonly (string Name, KeyModifiers Modifier)[] s_modifiers =
    [
        ("control", KeyModifiers.Control),
        ("alt", KeyModifiers.Alt),
        ("shift", KeyModifiers.Shift),
        ("meta", KeyModifiers.Meta)
    ];

    public static JsonObject ToJson((KeyModifiers Modifiers, Key Key, string Display)? shortcut) {
        if (shortcut is not (var modifiers, var key, var display))
        {
            return [];
        }
        var mods = new JsonArray();
        foreach (var (name, modifier) in s_modifiers)
        {
            if (modifiers.HasFlag(modifier))
            {
                mods.Add(name);
            }
        }
        return new JsonObject
        {
            ["key_code"] = key.ToString(),
            ["modifiers"] = mods,
            ["display"] = display,
        };
    }

    public static bool TryRead(JsonNode node, out (KeyModifiers Modifiers, Key Key)? shortcut) {
        shortcut = null;
        if (node is not JsonObject obj)
        {
            return false;
        }
        if (obj.Count == 0 || (obj["key_code"] == null && obj["modifiers"] == null))
        {
            return true;
        }
        // Numeric strings are refused because Enum.TryParse would accept them as raw enum values;
        // Key.None is refused too.
        if (obj["key_code"] is not JsonValue keyNode || !keyNode.TryGetValue<string>(out var keyName) || int.TryParse(keyName, out _) || !Enum.TryParse(keyName, ignoreCase: false, out Key key) || key == Key.None)
        {
            return false;
        }
        var modifiers = KeyModifiers.None;
        // A missing modifiers entry means no modifiers, but any other non-array value or unknown
        // name fails the whole read; repeated names just OR the same flag again.
        if (obj["modifiers"] is JsonArray modifierArray)
        {
            foreach (var item in modifierArray)
            {
                if (item is not JsonValue value || !value.TryGetValue<string>(out var name))
                {
                    return false;
                }
                var index = Array.FindIndex(s_modifiers, x => x.Name == name);
                if (index < 0)
                {
                    return false;
                }
                modifiers |= s_modifiers[index].Modifier;
            }
        }
        else if (obj["modifiers"] != null)
        {
            return false;
        }
        // The display text is not read back.
        shortcut = (modifiers, key);
        return true;
    }
}
