using System.Text;

namespace BelsaRel.Core;

/// <summary>
/// A Wi-Fi network, as read from a scanned code.
/// </summary>
/// <param name="Name">The network's name, the same as in the Wi-Fi list.</param>
/// <param name="Password">The password; <c>null</c> for an open network.</param>
/// <param name="Security">The security type as the code names it, such as "WPA", "WEP" or "nopass".</param>
/// <param name="Hidden">Whether the network does not broadcast its name.</param>
public sealed record WifiNetwork(string Name, string? Password, string Security, bool Hidden)
{
    public bool HasPassword => !string.IsNullOrEmpty(Password);

    /// <summary>
    /// The code's text as a network, or <c>null</c> if it is not one.
    ///
    /// The text is <c>WIFI:</c> followed by fields: <c>S</c> for the name,
    /// <c>P</c> for the password, <c>T</c> for the security type, <c>H</c>
    /// for hidden. The first of each field counts. A field may have quotes
    /// around it, which are taken off, and a backslash escapes the
    /// character after it.
    /// </summary>
    public static WifiNetwork? Parse(string text)
    {
        var rest = text.Trim();

        if (!rest.StartsWith("WIFI:", StringComparison.OrdinalIgnoreCase))
            return null;
        // The prefix is matched ignoring case, so "wifi:" is read too; the slice drops its five
        // characters.
        rest = rest[5..];

        string? name = null, password = null, security = null;
        bool hidden = false;

        foreach (var field in Fields(rest))
        {
            var split = field.IndexOf(':');
            // A field with no colon, or with nothing before it, has no key and is skipped.
            if (split <= 0)
                continue;

            var key = field[..split].Trim().ToUpperInvariant();
            // Only the first colon splits, so colons later in the value, such as in a password,
            // stay in it.
            var value = Unescape(field[(split + 1)..]);

            switch (key)
            {
                // `??=` keeps the first S, P and T; later duplicates are ignored.
                case "S": name ??= value; break;
                case "P": password ??= value; break;
                case "T": security ??= value; break;
                // H is assigned every time it appears, so the last H decides; any value but "true"
                // means not hidden.
                case "H": hidden = value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase); break;
            }
        }

        security ??= "";
        // An empty password counts as none, and "nopass" drops any password that was given.
        if (security.Equals("nopass", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(password))
            password = null;

        // A code without S gives an empty name, never null.
        return new WifiNetwork(name ?? "", password, security, hidden);
    }

    /// <summary>
    /// The non-empty fields between the <c>;</c>s. An escaped character,
    /// <c>\;</c> included, is kept with its backslash and does not split.
    /// </summary>
    private static IEnumerable<string> Fields(string text)
    {
        var field = new StringBuilder();

        for (var i = 0; i < text.Length; i++)
        {
            // A backslash as the last character has nothing to escape and is kept as an ordinary
            // character.
            if (text[i] == '\\' && i + 1 < text.Length)
            {
                // The backslash is kept so Unescape can still tell an escaped quote from a bare
                // one; `++i` consumes the escaped character so `\;` cannot end the field.
                field.Append(text[i]).Append(text[++i]);
            }
            else if (text[i] == ';')
            {
                // Runs of `;` yield no empty fields.
                if (field.Length > 0)
                    yield return field.ToString();
                field.Clear();
            }
            else
            {
                field.Append(text[i]);
            }
        }

        // The last field needs no closing `;`. For example, "S:Home;P:x;;" gives "S:Home" and
        // "P:x".
        if (field.Length > 0)
            yield return field.ToString();
    }

    /// <summary>
    /// A field's value with its escapes resolved and, when it starts and
    /// ends with an unescaped quote, those quotes taken off.
    /// </summary>
    private static string Unescape(string value)
    {
        // The Escaped flag stops a `\"` at either end from being taken for a surrounding quote.
        var raw = new List<(char Char, bool Escaped)>();
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '\\' && i + 1 < value.Length)
                raw.Add((value[++i], true));
            else
                raw.Add((value[i], false));
        }

        // At least two characters are needed, so a lone `"` stays as it is. For example, `"ab"`
        // gives ab, while `\"ab\"` keeps both quotes.
        if (raw.Count >= 2
            && raw[0] is ('"', false) && raw[^1] is ('"', false))
        {
            raw = raw[1..^1];
        }

        return new string([.. raw.Select(c => c.Char)]);
    }
}
