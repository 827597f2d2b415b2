/*
 * Parses Wi-Fi network payloads into name, password, security type and hidden flag. TryParse
 * checks the prefix, then Fields splits the rest on semicolons that are not backslash-escaped.
 * Each value has its surrounding quotes stripped and is then unescaped before it is assigned by
 * its single-letter key. Unknown keys are ignored, a repeated key overwrites the earlier value,
 * and missing fields default to empty strings and false.
 */
using System.Text;

namespace BelsaRel.Core;

// The de-facto WIFI payload format: WIFI:S:<ssid>;T:<WPA|nopass|...>;P:<psk>;H:<true|false>;;
public sealed record WifiCode(string Name, string Password, string Security, bool Hidden)
{
    /// <summary>
    /// A password counts only when it is non-empty and the type is not nopass, whatever letter case
    /// the type uses.
    /// </summary>
    public bool HasPassword => Password.Length > 0 && !Security.Equals("nopass", StringComparison.OrdinalIgnoreCase);

    public static WifiCode? TryParse(string text)
    {
        var value = text.Trim();
        if (!value.StartsWith("WIFI:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string? name = null;
        var password = "";
        var security = "";
        var hidden = false;
        // For example, "WIFI:S:Home;T:WPA;P:a\;b;;" yields the fields S:Home, T:WPA and P:a\;b,
        // and the password decodes to a;b.
        foreach (var field in Fields(value["WIFI:".Length..]))
        {
            var colon = field.IndexOf(':');
            // Skips fields with no colon or with an empty key.
            if (colon <= 0)
            {
                continue;
            }

            var key = field[..colon];
            // Quotes are removed before escapes are decoded, so "\"My Net\"" becomes My Net.
            var fieldValue = Unescape(Unquoted(field[(colon + 1)..]));
            switch (key.ToUpperInvariant())
            {
                case "S":
                    name = fieldValue;
                    break;
                case "P":
                    password = fieldValue;
                    break;
                case "T":
                    security = fieldValue;
                    break;
                case "H":
                    hidden = fieldValue.Equals("true", StringComparison.OrdinalIgnoreCase);
                    break;
            }
        }

        // Any text with the prefix returns a record, even one with no recognised fields.
        return new WifiCode(name ?? "", password, security, hidden);
    }

    // Splits on unescaped ';'; backslash escapes are kept verbatim until field values are decoded.
    private static IEnumerable<string> Fields(string body)
    {
        var field = new StringBuilder();
        for (var i = 0; i < body.Length; i++)
        {
            var ch = body[i];
            // The escaped character is copied together with its backslash, so an escaped semicolon
            // does not end the field; a lone backslash at the end falls through and is kept.
            if (ch == '\\' && i + 1 < body.Length)
            {
                field.Append(ch).Append(body[++i]);
            }
            else if (ch == ';')
            {
                // Empty fields, such as the one before the closing ";;", are dropped.
                if (field.Length > 0)
                {
                    yield return field.ToString();
                }

                field.Clear();
            }
            else
            {
                field.Append(ch);
            }
        }

        // Emits a last field that has no closing semicolon.
        if (field.Length > 0)
        {
            yield return field.ToString();
        }
    }

    private static string Unescape(string value)
    {
        var result = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // Drops the backslash and keeps the character after it; a trailing lone backslash
            // stays as is.
            if (value[i] == '\\' && i + 1 < value.Length)
            {
                i++;
            }

            result.Append(value[i]);
        }

        return result.ToString();
    }

    // SSID/password fields are sometimes double-quoted; the quotes are not part of the value.
    private static string Unquoted(string value) =>
        value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;
}
