using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace BelsaRel.Core;

public sealed record SensitiveMatch(SensitiveKind Kind, string Text, OcrBox Box);

/// <summary>A sensitive run in one line of text, [Start, End) counted in characters (text elements).</summary>
public sealed record SensitiveHit(RedactionKind Kind, int Start, int End, string Text);

/// <summary>Finds sensitive information in recognised text.</summary>
/// <remarks>
/// Every detector is a local pattern check. Card and IBAN matches pass a checksum;
/// phone matches pass region plausibility rules because phone formats have no checksum.
/// Date-shaped runs are rejected first so a date (2024-05-13) is never reported as a
/// phone number, and dated screenshot names like “Screenshot 2024-05-13 09-00-00.png”
/// keep their digits intact.
/// </remarks>
public static class SensitiveText
{
    // CultureInvariant thread-safe regexes.
    private const RegexOptions Options = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    private static readonly Regex EmailPattern = new(
        @"(?<![A-Za-z0-9._%+-])[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}(?![A-Za-z0-9-])",
        Options);
    private static readonly Regex WebPattern = new(
        @"(?i)\b(?:https?://|www\.)[^\s<>""'“”‘’]+", Options);
    private static readonly Regex Ipv4Pattern = new(
        @"(?<![0-9.])(?:(?:25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])\.){3}(?:25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])(?![0-9]|\.[0-9])",
        Options);
    private static readonly Regex Ipv6Pattern = new(
        @"(?<![\w:.])[0-9A-Fa-f.]*:[0-9A-Fa-f:.]*(?![\w:])", Options);
    private static readonly Regex IbanPattern = new(
        @"(?<![A-Z0-9])[A-Z]{2}[0-9]{2}(?: ?[A-Z0-9]){11,30}(?![A-Z0-9])", Options);
    private static readonly Regex CardPattern = new(
        @"(?<![0-9])[0-9](?:[ -]?[0-9]){12,18}(?![0-9])", Options);
    private static readonly Regex PhonePattern = new(
        @"(?<![\w+])(?:\+|\(|\b)[0-9][0-9 ().\-/]{5,22}[0-9](?![0-9])", Options);
    private static readonly Regex DateYearFirst = new(
        @"(?<![0-9])([0-9]{4})([-./])([0-9]{1,2})\2([0-9]{1,2})(?![0-9])", Options);
    private static readonly Regex DateYearLast = new(
        @"(?<![0-9])([0-9]{1,2})([-./])([0-9]{1,2})\2([0-9]{4}|[0-9]{2})(?![0-9])", Options);
    private static readonly Regex DoubleSeparator = new(
        @"[ .\-/][ .\-/]|[.\-/][ ]|[ ][.\-/]", Options);
    private static readonly Regex NorthAmerican = new(
        @"^\(?[2-9][0-9]{2}\)?[ .\-]?[0-9]{3}[ .\-][0-9]{4}$", Options);

    private static readonly Regex UuidPattern = new(
        @"(?<![0-9A-Za-z])[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}(?![0-9A-Za-z])", Options);
    // Access tokens: long runs mixing upper case, lower case and digits, as keys and secrets are.
    private static readonly Regex TokenPattern = new(
        @"(?<![A-Za-z0-9_\-])(?=[A-Za-z0-9_\-]*[0-9])(?=[A-Za-z0-9_\-]*[A-Z])(?=[A-Za-z0-9_\-]*[a-z])[A-Za-z0-9_\-]{24,}(?![A-Za-z0-9_\-])", Options);
    // Hashes: 16 or more hex digits, with at least one letter and one digit among them.
    private static readonly Regex HexPattern = new(
        @"(?<![0-9A-Za-z])(?:0x)?(?=[0-9A-Fa-f]*[A-Fa-f])(?=[0-9A-Fa-f]*[0-9])[0-9A-Fa-f]{16,}(?![0-9A-Za-z])", Options);
    // Drive paths, network shares and home-style absolute paths of two or more parts.
    private static readonly Regex PathPattern = new(
        @"(?<![\w])(?:[A-Za-z]:\\|\\\\[\w.$-]+\\)[^\s<>""|?*]*|(?<![\w/.:~])~?/(?:[\w.@+-]+/)+[\w.@+-]*", Options);

    /// <summary>
    /// The sensitive runs in one line of text, by the kinds the editor's smart redact offers, plus
    /// the literal occurrences of <paramref name="findText"/>. Offsets are in characters.
    /// </summary>
    public static IReadOnlyList<SensitiveHit> Find(string text, string? findText)
    {
        // Lower rank wins an overlap: addresses first, then the long codes, then the numbers.
        var candidates = new List<(int Rank, RedactionKind Kind, int Start, int Length)>();
        foreach (var (kind, start, length) in Detect(text))
            candidates.Add(kind switch
            {
                SensitiveKind.Email => (0, RedactionKind.Email, start, length),
                SensitiveKind.WebAddress => (0, RedactionKind.Url, start, length),
                SensitiveKind.IpAddress => (3, RedactionKind.IpAddress, start, length),
                _ => (4, RedactionKind.Number, start, length),
            });
        foreach (Match m in UuidPattern.Matches(text)) candidates.Add((1, RedactionKind.UuidToken, m.Index, m.Length));
        foreach (Match m in TokenPattern.Matches(text)) candidates.Add((2, RedactionKind.UuidToken, m.Index, m.Length));
        foreach (Match m in HexPattern.Matches(text)) candidates.Add((1, RedactionKind.HexHash, m.Index, m.Length));
        foreach (Match m in PathPattern.Matches(text))
        {
            var value = m.Value.TrimEnd('.', ',', ';', ':', ')');
            if (value.Length > 3) candidates.Add((1, RedactionKind.FilePath, m.Index, value.Length));
        }

        var taken = new List<(RedactionKind Kind, int Start, int Length)>();
        foreach (var c in candidates.OrderBy(c => c.Rank).ThenBy(c => c.Start))
            if (!taken.Any(t => c.Start < t.Start + t.Length && t.Start < c.Start + c.Length))
                taken.Add((c.Kind, c.Start, c.Length));

        var hits = taken.OrderBy(t => t.Start)
            .Select(t => new SensitiveHit(t.Kind, CharacterIndex(text, t.Start), CharacterIndex(text, t.Start + t.Length), text.Substring(t.Start, t.Length)))
            .ToList();
        hits.AddRange(FindText(findText, text));
        return hits;
    }

    /// <summary>The literal occurrences of <paramref name="query"/> in the text; none for a blank query.</summary>
    public static IEnumerable<SensitiveHit> FindText(string? query, string text)
    {
        var wanted = query?.Trim();
        if (wanted is not { Length: > 0 })
            return [];
        return Occurrences(text, wanted)
            .Select(o => new SensitiveHit(RedactionKind.Custom, CharacterIndex(text, o.Start), CharacterIndex(text, o.Start + o.Length), text.Substring(o.Start, o.Length)))
            .ToList();
    }

    /// <summary>How many characters (text elements: a letter with its accents, an emoji) the text has.</summary>
    public static int CharacterCount(string text) => StringInfo.ParseCombiningCharacters(text).Length;

    /// <summary>
    /// The character position of a UTF-16 offset: how many characters start before it. An offset
    /// inside a character counts that character.
    /// </summary>
    public static int CharacterIndex(string text, int index)
    {
        var starts = StringInfo.ParseCombiningCharacters(text);
        var found = Array.BinarySearch(starts, index);
        return found >= 0 ? found : ~found;
    }

    /// <summary>All sensitive items, plus literal find-text matches, with per-word bounding boxes.</summary>
    public static IReadOnlyList<SensitiveMatch> Find(IReadOnlyList<OcrLine> lines, string? findText = null)
    {
        var results = new List<SensitiveMatch>();
        foreach (var line in lines)
        {
            var text = line.Text;
            foreach (var item in Detect(text))
                results.Add(new SensitiveMatch(item.Kind, text.Substring(item.Start, item.Length), BoxOf(line, item.Start, item.Start + item.Length)));
            // A null or blank search adds no FoundText matches.
            var wanted = findText?.Trim();
            if (wanted is { Length: > 0 })
                foreach (var (start, length) in Occurrences(text, wanted))
                    results.Add(new SensitiveMatch(SensitiveKind.FoundText, text.Substring(start, length), BoxOf(line, start, start + length)));
        }
        return results;
    }

    /// <summary>Detected spans (kind, start, length) in <paramref name="text"/>; an earlier detector wins an overlap.</summary>
    public static IReadOnlyList<(SensitiveKind Kind, int Start, int Length)> Detect(string text)
    {
        var taken = new List<(SensitiveKind Kind, int Start, int Length)>();
        void Take(SensitiveKind kind, int start, int length)
        {
            // Spans are half-open, so ranges that only touch do not overlap. Detectors run in
            // order (e-mail, web, IBAN, card, IPv4, IPv6, phone), so digits inside an e-mail are
            // never taken again as a phone.
            if (length <= 0 || taken.Any(t => start < t.Start + t.Length && t.Start < start + length))
                return;
            taken.Add((kind, start, length));
        }

        foreach (Match m in EmailPattern.Matches(text))
            Take(SensitiveKind.Email, m.Index, m.Length);

        foreach (Match m in WebPattern.Matches(text))
        {
            var value = TrimWeb(m.Value);
            var prefix = value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? 4 : 7;
            if (value.Length > prefix + 2)
                Take(SensitiveKind.WebAddress, m.Index, value.Length);
        }

        foreach (Match m in IbanPattern.Matches(text))
            if (LongestIban(m.Value) is { } used)
                Take(SensitiveKind.Iban, m.Index, used);

        foreach (Match m in CardPattern.Matches(text))
            if (IsCardNumber(m.Value))
                Take(SensitiveKind.CardNumber, m.Index, m.Length);

        // All IPv4 matches are kept, including ones Take rejected, so an IPv6 candidate over any
        // of them is dropped.
        var ipv4 = Ipv4Pattern.Matches(text).Select(m => (m.Index, m.Length)).ToList();
        foreach (var (index, length) in ipv4)
            Take(SensitiveKind.IpAddress, index, length);
        foreach (Match m in Ipv6Pattern.Matches(text))
        {
            // A trailing sentence dot is not part of the address.
            var value = m.Value.TrimEnd('.');
            if (IsIpv6(value) && !ipv4.Any(v => m.Index < v.Index + v.Length && v.Index < m.Index + value.Length))
                Take(SensitiveKind.IpAddress, m.Index, value.Length);
        }

        foreach (Match m in PhonePattern.Matches(text))
        {
            var start = m.Index;
            var value = m.Value;
            // An opening parenthesis with no closing one is dropped, and the start moves so the
            // box leaves it out.
            if (value.StartsWith('(') && !value.Contains(')'))
            {
                value = value[1..];
                start++;
            }
            if (IsPhone(value))
                Take(SensitiveKind.Phone, start, value.Length);
        }
        return taken;
    }

    /// <summary>Case-insensitive, diacritic-insensitive occurrences of <paramref name="wanted"/>.</summary>
    public static IEnumerable<(int Start, int Length)> Occurrences(string text, string wanted)
    {
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        var position = 0;
        while (position < text.Length)
        {
            // The matched length in the text can differ from the search text's length when
            // diacritics are ignored, so the returned length is used.
            var index = compare.IndexOf(text.AsSpan(position), wanted.AsSpan(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace, out var length);
            // A zero-length match would never advance the position and would loop forever.
            if (index < 0 || length <= 0)
                yield break;
            var at = position + index;
            yield return (at, length);
            position = at + length;
        }
    }

    /// <summary>Box of the span [from, to), assuming each character has the same width.</summary>
    public static OcrBox BoxOf(OcrLine line, int from, int to)
    {
        OcrBox? box = null;
        var position = 0;
        foreach (var word in line.Words)
        {
            var start = position;
            var end = position + word.Text.Length;
            // Offsets are correct only if the line text joins its words with exactly one space.
            position = end + 1; // single space separator
            // Empty words are skipped so the width division below never divides by zero.
            if (end <= from || start >= to || word.Text.Length == 0)
                continue;
            var part = word.Box;
            if (from > start || to < end)
            {
                // For a word at X 100, width 80 and 8 characters, a span starting at character 2
                // gets left = 100 + 80 * 2 / 8 = 120.
                var left = word.Box.X + word.Box.Width * (Math.Max(from, start) - start) / word.Text.Length;
                var right = word.Box.X + word.Box.Width * (Math.Min(to, end) - start) / word.Text.Length;
                part = new OcrBox(left, word.Box.Y, right - left, word.Box.Height);
            }
            box = box is { } b ? OcrBox.Union(b, part) : part;
        }
        // When no word overlaps the span, the whole line box is used.
        return box ?? line.Box;
    }

    private static string TrimWeb(string value)
    {
        while (value.Length > 0)
        {
            var last = value[^1];
            // A closing parenthesis is kept, and trimming stops, when the address also holds an
            // opening one.
            if (last == ')' && value.Contains('('))
                break;
            if (!".,;:!?)]}>".Contains(last))
                break;
            value = value[..^1];
        }
        return value;
    }

    // Trailing spaces never count toward the IBAN's 15–34 characters.
    private static int? LongestIban(string value)
    {
        for (var end = value.Length; end > 0; end--)
        {
            var candidate = value[..end];
            if (candidate.EndsWith(' '))
                continue;
            // Fewer than 15 characters remain, and every shorter cut has fewer still, so no IBAN
            // is possible.
            if (candidate.Count(c => c != ' ') < 15)
                return null;
            if (IsIban(candidate))
                return end;
        }
        return null;
    }

    /// <summary>ISO 13616 check: move the first four characters to the end, map letters to 10–35, require remainder 1.</summary>
    public static bool IsIban(string value)
    {
        var compact = value.Replace(" ", "").ToUpperInvariant();
        if (compact.Length is < 15 or > 34 || !compact.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9'))
            return false;
        // Two letters for the country, then two check digits.
        if (!char.IsAsciiLetter(compact[0]) || !char.IsAsciiLetter(compact[1]) || !char.IsAsciiDigit(compact[2]) || !char.IsAsciiDigit(compact[3]))
            return false;
        var remainder = 0;
        var rearranged = compact[4..] + compact[..4];
        foreach (var c in rearranged)
            remainder = char.IsAsciiDigit(c)
                ? (remainder * 10 + (c - '0')) % 97
                : (remainder * 100 + (c - 'A' + 10)) % 97;
        return remainder == 1;
    }

    /// <summary>Luhn check over 13–19 digits starting with 2–6, grouped by spaces or dashes but not both.</summary>
    public static bool IsCardNumber(string value)
    {
        // Mixed spaces and dashes are rejected.
        if (value.Contains(' ') && value.Contains('-'))
            return false;
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length is < 13 or > 19 || digits[0] is < '2' or > '6')
            return false;
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            var digit = digits[digits.Length - 1 - i] - '0';
            // Every second digit from the right is doubled. For 4111 1111 1111 1111 the sum is 8 +
            // 14 + 8 = 30, which passes.
            if (i % 2 == 1)
            {
                digit *= 2;
                if (digit > 9)
                    digit -= 9;
            }
            sum += digit;
        }
        return sum % 10 == 0;
    }

    private static bool IsIpv6(string value)
    {
        // Needs two colons and a hex digit. A bare "::" is rejected even though it parses.
        if (value.Count(c => c == ':') < 2 || !value.Any(Uri.IsHexDigit) || value == "::")
            return false;
        return IPAddress.TryParse(value, out var address)
            && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            && !value.Contains('%');
    }

    private static bool IsPhone(string value)
    {
        if (value.Count(char.IsAsciiDigit) is < 7 or > 15 || ContainsDate(value))
            return false;
        var open = value.Count(c => c == '(');
        // At most one pair of parentheses, and they must balance. Two separators in a row, as in
        // "12 - 34", are rejected.
        if (open > 1 || open != value.Count(c => c == ')') || DoubleSeparator.IsMatch(value))
            return false;
        var formatted = value.IndexOfAny([' ', '.', '-', '/', '(', ')']) >= 0;
        if (!value.StartsWith('+'))
        {
            // A "00" international prefix followed by a non-zero digit, with at least 9 digits, is
            // accepted.
            if (value.Length > 2 && value.StartsWith("00", StringComparison.Ordinal) && value[2] is >= '1' and <= '9' && value.Count(char.IsAsciiDigit) >= 9)
                return true;
            // Without "+", a run that is unformatted, starts with neither "(" nor "0", or has
            // fewer than 9 digits must have the North American shape, e.g. "(555) 123-4567".
            if (!formatted || (!value.StartsWith('(') && !value.StartsWith('0') || value.Count(char.IsAsciiDigit) < 9))
                return NorthAmerican.IsMatch(value);
        }
        return true;
    }

    /// <summary>True when the text contains something shaped like a date.</summary>
    public static bool ContainsDate(string text)
    {
        foreach (Match m in DateYearFirst.Matches(text))
        {
            var year = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var month = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            var day = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
            if (year is >= 1900 and <= 2099 && month is >= 1 and <= 12 && day is >= 1 and <= 31)
                return true;
        }
        foreach (Match m in DateYearLast.Matches(text))
        {
            var first = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var second = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // Day-month order is accepted with any separator, month-day only with "/":
            // "05/13/2024" counts as a date, "05-13-2024" does not.
            var plausible = (first is >= 1 and <= 31 && second is >= 1 and <= 12) || (m.Groups[2].Value == "/" && first is >= 1 and <= 12 && second is >= 1 and <= 31);
            if (plausible)
                return true;
        }
        return false;
    }
}
