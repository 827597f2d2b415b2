/*
 * Turns a free-text query into normalized terms and tests them against one capture's recognized
 * text lines and decoded codes, with other supplied texts as a fallback. Normalize is applied the
 * same way to query and indexed text, so every comparison is a plain ordinal substring test. Match
 * needs every term to be found somewhere. It returns marks for the words and boxed codes hit, plus
 * flags telling whether indexed text alone was enough. DateTexts renders a date in the forms it
 * may be displayed in.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BelsaRel.Core;

public static class CaptureSearchQuery
{
    /// <summary>
    /// A null separator array splits on whitespace. Terms that normalize to empty are dropped and
    /// duplicates removed, so "Café cafe" yields the single term "cafe".
    /// </summary>
    public static IReadOnlyList<string> Terms(string? query) =>
        string.IsNullOrWhiteSpace(query)
            ? []
            : new List<string>(query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(Normalize)
                .Where(t => t.Length > 0)
                .Distinct(StringComparer.Ordinal));

    public static string Normalize(string text)
    {
        // Removing marks after decomposition makes "Å" find "A" in metadata.
        var decomposed = text.Normalize(NormalizationForm.FormKD);
        var unmarked = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                unmarked.Append(ch);
        }
        // FormKD also folds compatibility forms, such as full-width letters, before the marks are
        // removed. Recomposing and lowercasing with the invariant culture keeps the result
        // independent of the current culture.
        return unmarked.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    public static SearchMatch? Match(IReadOnlyList<string> terms, IndexEntry? entry,
        IEnumerable<string> other)
    {
        // An empty term list matches nothing rather than everything.
        if (terms.Count == 0) return null;
        // Terms never contain whitespace, so the " | " separator stops a term from matching across
        // two of the other texts.
        var othersText = string.Join(" | ", other.Select(Normalize));
        var lines = entry?.Lines ?? [];
        var normalizedLines = lines.Select(line => line.Select(w => Normalize(w.Text)).ToList()).ToList();
        var codes = entry?.Codes ?? [];
        var normalizedCodes = codes.Select(c => Normalize(c.Text)).ToList();
        // The sorted sets remove hits repeated by several terms and keep marks in reading order:
        // by line, then word, and codes by position.
        var words = new SortedSet<(int Line, int Index)>();
        var codeIndices = new SortedSet<int>();
        var allWords = true;
        var matchedIndexedText = false;

        foreach (var term in terms)
        {
            var matchedInEntry = false;
            for (var l = 0; l < lines.Count; l++)
            {
                foreach (var index in WordsHolding(term, normalizedLines[l]))
                {
                    matchedInEntry = matchedIndexedText = true;
                    words.Add((l, index));
                }
            }
            for (var c = 0; c < normalizedCodes.Count; c++)
            {
                if (normalizedCodes[c].Contains(term, StringComparison.Ordinal))
                {
                    matchedInEntry = matchedIndexedText = true;
                    codeIndices.Add(c);
                }
            }
            // A term missing from the lines and codes may still be satisfied by the other texts,
            // but it clears allWords. If the term is missing there too, the whole entry fails, so
            // terms combine as AND.
            if (!matchedInEntry)
            {
                allWords = false;
                if (!othersText.Contains(term, StringComparison.Ordinal)) return null;
            }
        }

        var marks = new List<IndexedWord>();
        marks.AddRange(words.Select(at => lines[at.Line][at.Index]));
        // Codes without a box still count as matches but contribute no mark.
        marks.AddRange(codeIndices.Select(c => codes[c]).Where(c => c.HasBox).Select(c => c.Mark));
        // The last flag is true only when no term was found in the lines or codes.
        return new SearchMatch(marks, allWords, !matchedIndexedText);
    }

    // Words that contain the term. Recognized Chinese/Japanese/Korean text
    // may be split into several words, so an ideographic term that no
    // single word holds is matched against the words run together, marking
    // every word an occurrence covers.
    private static IEnumerable<int> WordsHolding(string term, IReadOnlyList<string> words)
    {
        var direct = new SortedSet<int>();
        for (var i = 0; i < words.Count; i++)
        {
            if (words[i].Contains(term, StringComparison.Ordinal)) direct.Add(i);
        }
        // The run-together search is used only when no single word holds the term and the term
        // contains kana or CJK ideographs.
        if (direct.Count > 0 || !HasIdeographs(term)) return direct;

        var starts = new int[words.Count];
        var builder = new StringBuilder();
        for (var i = 0; i < words.Count; i++)
        {
            starts[i] = builder.Length;
            builder.Append(words[i]);
        }
        var concatenated = builder.ToString();
        var found = concatenated.IndexOf(term, StringComparison.Ordinal);
        // Every occurrence, not just the first.
        while (found >= 0)
        {
            for (var i = 0; i < words.Count; i++)
            {
                var wordEnd = starts[i] + words[i].Length;
                // This is an overlap test. For example, with words "東京" and "都" starting at 0 and
                // 2, the term "京都" is found at 1. Word 0 spans 0–2 and word 1 spans 2–3; both
                // overlap 1–3, so both are marked.
                if (starts[i] < found + term.Length && wordEnd > found) direct.Add(i);
            }
            // Resuming one character after the previous start also finds overlapping occurrences.
            found = concatenated.IndexOf(term, found + 1, StringComparison.Ordinal);
        }
        return direct;
    }

    /// <summary>
    /// The texts a date may be shown as: ISO first, then per culture the
    /// short date, the long date without the weekday (with abbreviated and
    /// full month), the complete long date and the weekday names.
    /// </summary>
    public static IEnumerable<string> DateTexts(DateTime date, params CultureInfo[] cultures)
    {
        yield return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        foreach (var culture in cultures.Distinct())
        {
            var complete = culture.DateTimeFormat.LongDatePattern;
            // Removes the weekday field together with adjacent commas, Arabic or ideographic
            // commas and whitespace on either side. For example, "dddd, MMMM d, yyyy" becomes
            // "MMMM d, yyyy".
            var plain = Regex.Replace(complete, @"\s*dddd[,،、\s]*|[,،、\s]*dddd", "").Trim();
            // If the pattern held only the weekday, the complete pattern is used instead.
            if (plain.Length == 0) plain = complete;
            yield return date.ToString("d", culture);
            yield return date.ToString(plain.Replace("MMMM", "MMM"), culture);
            yield return date.ToString(plain, culture);
            yield return date.ToString(complete, culture);
            yield return date.ToString("dddd", culture);
            yield return date.ToString("ddd", culture);
        }
    }

    /// <summary>
    /// The ranges cover CJK Unified Ideographs, Extension A, Compatibility Ideographs, Hiragana and
    /// Katakana.
    /// </summary>
    private static bool HasIdeographs(string text) =>
        text.Any(static c => c is >= '\u4E00' and <= '\u9FFF'
            or >= '\u3400' and <= '\u4DBF' or >= '\uF900' and <= '\uFAFF'
            or >= '\u3040' and <= '\u30FF');
}
