using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BelsaRel.Core;

namespace BelsaRel.Core;

/// <summary>
/// The logic of <b>searching captures for text</b>. This class decides whether a
/// file matches a query, and which part of it to show.
///
/// <para>
/// What it can find: the OCR text of a capture, the text of a screenshotted
/// code, or when the capture was taken. Every word of the query must be found
/// in one of these. An empty query matches every file, newest first.
/// </para>
/// </summary>
public static class CaptureSearch
{
    /// <summary>
    /// How the text of a capture is compared against the words of a query.
    ///
    /// <para>
    /// Invariant culture, so a capture is searched the same way whatever the
    /// language of its text. IgnoreCase → word matches Word; IgnoreNonSpace →
    /// resume matches résumé; IgnoreKanaType → hiragana matches katakana;
    /// IgnoreWidth → full-width letters and digits match half-width ones.
    /// </para>
    /// </summary>
    public const CompareOptions Comparison =
        CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreKanaType |
        CompareOptions.IgnoreWidth;

    /// <summary>The most highlight boxes drawn for the text matches of one capture.</summary>
    public const int MaxBoxes = 300;

    /// <summary>
    /// Shared by every comparison here, so query words, code text and date names all match under
    /// the same culture rules.
    /// </summary>
    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;

    /// <summary>.,;:!?"'()[]{} and the CJK brackets and quotes — a word may end in some of these and a query should not have to type them.</summary>
    private static readonly char[] Punctuation =
        ".,;:!?\"'()[]{}<>“”„‟«»‹›‚‘’「」『』。、，．：；！？（）".ToCharArray();

    /// <summary>A lone d or M in a date pattern, one that is not part of dd or MM.</summary>
    private static readonly Regex SingleDay = new("(?<!d)d(?!d)");
    /// <summary>
    /// Widens a short date pattern, so "d/M/yyyy" becomes "dd/MM/yyyy". Letters already doubled, as
    /// in MMM, are left alone.
    /// </summary>
    private static readonly Regex SingleMonth = new("(?<!M)M(?!M)");

    /// <summary>
    /// Split the query into words.
    ///
    /// <para>
    /// The query goes through <see cref="Compact"/> first, the same rule as the
    /// stored text, then each word is trimmed of surrounding punctuation.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> Terms(string query)
    {
        // Null, empty or blank queries give no terms, which Search treats as matching everything.
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<string>();
        string text = Compact(query.Trim()).Text;
        // A null separator splits on any whitespace, so tabs and line breaks in a pasted query
        // also separate words.
        return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim(Punctuation))
            .Where(t => t.Length > 0)
            // distinct words only — typing "the the" matches nothing extra, it
            // should not be harder to satisfy than typing "the"
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Which <paramref name="files"/> match every term of <paramref name="query"/>, and
    /// where. A term is text <b>in</b> the capture, the text of a screenshotted
    /// <b>code</b>, or the <b>date</b> it was taken.
    ///
    /// <para>
    /// Every word must be there. An empty query matches every file, in date order:
    /// searching for nothing should be the same as not searching.
    /// </para>
    /// </summary>
    public static List<SearchHit> Search(
        IEnumerable<RecentFile> files,
        Func<string, SearchEntry?> entryOf,
        string query,
        IReadOnlyList<CultureInfo> cultures)
    {
        IReadOnlyList<string> terms = Terms(query);
        // Also reached when the query holds only punctuation, since trimming left every word
        // empty.
        if (terms.Count == 0)
            return files.OrderByDescending(f => f.Date)
                .Select(f => new SearchHit(f, entryOf(f.Path), Array.Empty<OcrBox>(), null, 0, 0))
                .ToList();

        var hits = new List<SearchHit>();
        foreach (RecentFile file in files)
        {
            SearchEntry? entry = entryOf(file.Path);
            var boxes = new List<(int Line, int Start, int Length)>();
            var codeTerms = new List<string>();
            var codeBoxes = new List<OcrBox>();
            // Counts terms found in the text or a code. A term met only by the date does not add
            // to it.
            int matched = 0;
            bool all = true;

            // Each term is tried against the text, then the codes, then the date, and the first
            // that holds wins. A term found in the text therefore adds no code boxes.
            foreach (string term in terms)
            {
                // Without an entry, only the date can satisfy a term.
                var found = entry == null ? new List<(int Line, int Start, int Length)>() : Find(entry, term);
                if (found.Count > 0)
                {
                    matched++;
                    boxes.AddRange(found);
                    continue;
                }

                // A screenshotted code searches as the string it shows, not as
                // the format the detector matched it against.
                string? codes = entry?.Codes;
                if (codes != null && codes.Length > 0 &&
                    Compare.IndexOf(codes, Compact(term).Text, Comparison) >= 0)
                {
                    matched++;
                    codeTerms.Add(term);
                    codeBoxes.AddRange(CodeBoxesOf(entry!, term));
                    continue;
                }

                // One term that fails all three checks drops the file.
                if (!DateMatches(file.Date, term, cultures)) { all = false; break; }
            }
            if (!all) continue;

            // MaxBoxes caps only the text boxes; code boxes are added after the cap.
            IReadOnlyList<OcrBox> overlay = entry == null ? new List<OcrBox>()
                : boxes.Take(MaxBoxes).Select(r => SensitiveText.BoxOf(entry.Lines[r.Line], r.Start, r.Start + r.Length))
                    .Concat(codeBoxes).Distinct().ToList();
            // Text matches give the excerpt ahead of code matches. A file matched only by its date
            // gets none.
            var excerpt = entry == null ? null :
                boxes.Count > 0 ? Excerpt(entry, boxes) :
                codeTerms.Count > 0 ? CodesExcerpt(entry.Codes!, codeTerms) : null;
            hits.Add(new(file, entry, overlay, excerpt, matched, terms.Count));
        }
        return hits.OrderByDescending(h => h.TextTerms).ThenByDescending(h => h.File.Date).ToList();
    }

    /// <summary>
    /// The boxes of the codes in a capture whose text contains <paramref name="term"/>.
    ///
    /// <para>
    /// The codes text holds one code per line, in the same order as the code boxes.
    /// </para>
    /// </summary>
    public static IEnumerable<OcrBox> CodeBoxesOf(SearchEntry entry, string term)
    {
        string? codes = entry.Codes;
        if (codes == null || codes.Length == 0 || entry.CodeBoxes is not { } boxes) yield break;
        // An empty term is rejected below, because IndexOf finds an empty string at 0 and would
        // match every code.
        string wanted = Compact(term).Text;
        string[] contents = codes.Split('\n');
        // Stops at the shorter of the two lists, so a codes text and a box list of different
        // lengths never index past either.
        for (int i = 0; i < contents.Length && i < boxes.Count; i++)
            if (wanted.Length > 0 && Compare.IndexOf(contents[i], wanted, Comparison) >= 0)
                yield return boxes[i];
    }

    /// <summary>
    /// Every place <paramref name="term"/> occurs, as (line, start, length), in
    /// reading order.
    ///
    /// <para>
    /// One term may occur several times on a line, and matches may not overlap:
    /// "aa" in "aaa" is one match, not two (startIndex begins past the match),
    /// which keeps the highlight from drawing twice over the same run of letters.
    /// </para>
    /// </summary>
    public static List<(int Line, int Start, int Length)> Find(SearchEntry entry, string term)
    {
        var all = new List<(int Line, int Start, int Length)>();
        string wanted = Compact(term).Text;
        // An empty string would match at every position, so it produces no matches.
        if (wanted.Length == 0) return all;
        for (int line = 0; line < entry.Lines.Count; line++)
        {
            (string text, int[] raw) = Compact(entry.Lines[line].Text);
            int from = 0;
            while (from < text.Length)
            {
                // Under these options the matched length can differ from wanted's length, so the
                // returned length is used.
                int at = Compare.IndexOf(text.AsSpan(from), wanted.AsSpan(), Comparison, out int length);
                // A zero-length match would never advance from, so stopping here avoids an endless
                // loop.
                if (at < 0 || length <= 0) break;
                at += from;
                // Both ends map back through raw, so spaces removed inside the match are covered.
                // In "東 京", compact "東京" has raw [0, 2], and a match of length 2 gives start 0 and
                // end 3.
                int start = raw[at], end = raw[at + length - 1] + 1;
                all.Add((line, start, end - start));
                // Resuming past the match keeps matches from overlapping.
                from = at + length;
            }
        }
        return all;
    }

    /// <summary>
    /// A run of text around the first match of the first matching line, with every
    /// match on that line marked by offset+length into the returned string.
    ///
    /// <para>
    /// You cannot tell why a file matched a query from its name, and a single
    /// context line under the cell is the smallest amount that answers it. The
    /// line chosen is the earliest one with a match.
    /// </para>
    /// </summary>
    public static SearchExcerpt Excerpt(
        SearchEntry entry, IReadOnlyList<(int Line, int Start, int Length)> found)
    {
        // The earliest match, by line and then by position, picks both the line and the window.
        var first = found.OrderBy(f => f.Line).ThenBy(f => f.Start).First();
        string line = entry.Lines[first.Line].Text;

        // A match at 100 of length 5 in a 300-char line gives the window 76..151 before it snaps
        // to spaces.
        const int Before = 24, After = 46;
        int from = Math.Max(0, first.Start - Before);
        int to = Math.Min(line.Length, first.Start + first.Length + After);
        // start where a word starts, when one is near enough
        if (from > 0)
        {
            // Only the part before the match is searched, so the window never moves past the
            // match. With no space there, the excerpt begins mid-word.
            int space = line.IndexOf(' ', from, first.Start - from);
            if (space >= 0) from = space + 1;
        }
        if (to < line.Length)
        {
            int space = line.IndexOf(' ', to);
            // Extends to the next space only when it is under 12 chars away; otherwise the cut
            // stays mid-word.
            if (space >= 0 && space - to < 12) to = space;
        }
        // The ellipsis marks a cut side, and the mark offsets below shift by its length.
        string prefix = from > 0 ? "…" : "", suffix = to < line.Length ? "…" : "";
        // Only matches wholly inside the window are marked. One that crosses an edge is dropped.
        var marks = found
            .Where(f => f.Line == first.Line && f.Start >= from && f.Start + f.Length <= to)
            .OrderBy(f => f.Start)
            .Select(f => (Start: f.Start - from + prefix.Length, f.Length))
            .ToList();

        return new SearchExcerpt(prefix + line[from..to] + suffix, marks);
    }

    /// <summary>
    /// The part of a code's own text that made it match, as an excerpt. The
    /// codes text holds one code per line, so it is split per code first — the
    /// excerpt shows the first code that matches.
    /// </summary>
    public static SearchExcerpt? CodesExcerpt(string codes, IReadOnlyList<string> terms)
    {
        // Each code line is searched as written; only the term is compacted.
        foreach (string line in codes.Split('\n'))
        {
            var all = terms.SelectMany(t => Occurrences(line, Compact(t).Text))
                .OrderBy(m => m.Start).ToList();
            // The first code line with any match gives the excerpt, windowed on its earliest
            // match.
            if (all.Count > 0) return Cut(line, all[0], all);
        }
        return null;
    }

    private static IEnumerable<(int Start, int Length)> Occurrences(string text, string wanted)
    {
        int from = 0;
        while (wanted.Length > 0 && from < text.Length)
        {
            int at = Compare.IndexOf(text.AsSpan(from), wanted.AsSpan(), Comparison, out int length);
            // Stops on a zero-length match, which would never advance.
            if (at < 0 || length <= 0) yield break;
            yield return (from + at, length);
            from += at + length;
        }
    }

    /// <summary>
    /// Cut a line down to the window round its first match, marking every match
    /// that falls inside it.
    /// </summary>
    private static SearchExcerpt Cut(string line, (int Start, int Length) first,
        IReadOnlyList<(int Start, int Length)> all)
    {
        // Uses the same window rules as Excerpt. Change both together or the two excerpts will
        // look different.
        const int Before = 24, After = 46;
        int from = Math.Max(0, first.Start - Before);
        int to = Math.Min(line.Length, first.Start + first.Length + After);
        if (from > 0)
        {
            int space = line.IndexOf(' ', from, first.Start - from);
            if (space >= 0) from = space + 1;
        }
        if (to < line.Length)
        {
            int space = line.IndexOf(' ', to);
            if (space >= 0 && space - to < 12) to = space;
        }
        string prefix = from > 0 ? "…" : "", suffix = to < line.Length ? "…" : "";
        var marks = all
            .Where(f => f.Start >= from && f.Start + f.Length <= to)
            .OrderBy(f => f.Start)
            .Select(f => (Start: f.Start - from + prefix.Length, f.Length))
            .ToList();
        return new SearchExcerpt(prefix + line[from..to] + suffix, marks);
    }

    /// <summary>
    /// Whether <paramref name="term"/> means the date a capture was taken, in any
    /// of <paramref name="cultures"/>.
    ///
    /// <para>
    /// A number of up to four digits matches the day, the month or the year. A
    /// word of letters matches a month or day name, or a prefix of one when it is
    /// three letters or more or starts with a CJK character. Anything else matches
    /// when it occurs in the date as one of the cultures writes it
    /// (<see cref="WrittenDates"/>).
    /// </para>
    /// </summary>
    public static bool DateMatches(DateTime date, string term, IReadOnlyList<CultureInfo> cultures)
    {
        // A number is compared as a whole value. "05" matches day 5 or May, and "24" matches day
        // 24 but not the year 2024, which needs all four digits.
        if (term.Length == 0) return false;

        // A short number on its own could be a day, a month or the year.
        if (term.Length <= 4 && term.All(char.IsAsciiDigit))
            return int.TryParse(term, NumberStyles.None, CultureInfo.InvariantCulture, out int n) &&
                   (n == date.Day || n == date.Month || n == date.Year);

        // Only letters: a month or day name.
        if (term.All(char.IsLetter))
        {
            // A short term must be a whole word of the name, so that an ordinary
            // short word does not match every date.
            foreach (CultureInfo culture in cultures)
            {
                // The genitive name arrays hold 13 entries, so Month - 1 is always in range.
                var format = culture.DateTimeFormat;
                // Names are split into words, so a multi-word or punctuated name matches on any
                // one word. From three letters, or with a CJK first character, a term matches as a
                // prefix ("mar" for March). Shorter terms must equal a whole word, so "ma" does
                // not match.
                foreach (string name in new[] {
                    format.GetMonthName(date.Month), format.GetAbbreviatedMonthName(date.Month),
                    format.MonthGenitiveNames[date.Month - 1], format.AbbreviatedMonthGenitiveNames[date.Month - 1],
                    format.GetDayName(date.DayOfWeek), format.GetAbbreviatedDayName(date.DayOfWeek) })
                    foreach (string word in Words(name))
                        if (term.Length >= 3 || IsCjk(term[0])
                                ? Compare.IsPrefix(word, term, Comparison)
                                : Compare.Compare(word, term, Comparison) == 0)
                            return true;
            }
            // A letters-only term that names nothing fails here and never reaches the written-date
            // search.
            return false;
        }

        // Digits, separators and mixed scripts: look for the term inside the
        // date as each culture writes it.
        foreach (string written in WrittenDates(date, cultures))
            if (Compare.IndexOf(written, term, Comparison) >= 0)
                return true;
        return false;
    }

    /// <summary>Every way a person might write <paramref name="date"/> in <paramref name="cultures"/>.</summary>
    public static IEnumerable<string> WrittenDates(DateTime date, IReadOnlyList<CultureInfo> cultures)
    {
        // Culture-free ISO forms, with and without dashes, are tried whatever the cultures.
        yield return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        yield return date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        foreach (CultureInfo culture in cultures)
        {
            // Single-letter d, D, Y and M are standard formats: the culture's short date, long
            // date, year-month and month-day patterns.
            foreach (string format in new[] { "d", "D", "Y", "M", "d MMM yyyy", "d-MMM-yyyy",
                "dd-MMM-yyyy", "MMM d, yyyy", "d MMM", "MMM d" })
                yield return date.ToString(format, culture);
            // The culture's short date both with two-digit day and month and
            // with one-digit ones, each with a four- and a two-digit year.
            var shortPattern = culture.DateTimeFormat.ShortDatePattern;
            // For a short pattern "M/d/yyyy", twoDigit is "MM/dd/yyyy". For "dd.MM.yyyy", oneDigit
            // becomes "d.M.yyyy".
            string twoDigit = SingleDay.Replace(SingleMonth.Replace(shortPattern, "MM"), "dd");
            string oneDigit = shortPattern.Replace("dd", "d").Replace("MM", "M");
            foreach (string pattern in new[] { twoDigit, oneDigit })
            {
                yield return date.ToString(pattern, culture);
                // A pattern without yyyy yields the same string twice.
                yield return date.ToString(pattern.Replace("yyyy", "yy"), culture);
            }
        }
    }

    /// <summary>
    /// Adjacent separators leave empty parts, which are dropped here.
    /// </summary>
    private static IEnumerable<string> Words(string name) =>
        name.SplitWhere(c => !char.IsLetter(c)).Where(w => w.Length > 0);

    /// <summary>
    /// Always returns at least one part, possibly empty. Consecutive separators give empty parts.
    /// </summary>
    private static string[] SplitWhere(this string text, Func<char, bool> separator)
    {
        var parts = new List<string>();
        var part = new StringBuilder();
        foreach (char c in text)
            if (separator(c)) { parts.Add(part.ToString()); part.Clear(); }
            else part.Append(c);
        parts.Add(part.ToString());
        return parts.ToArray();
    }

    /// <summary>
    /// A text with the spaces between CJK characters removed, and for every
    /// character kept its index in the original text.
    ///
    /// <para>
    /// Matches are found on the compacted text; the indexes map them back onto
    /// the original, so a highlight lands on the word that matched.
    /// </para>
    /// </summary>
    public static (string Text, int[] Raw) Compact(string text)
    {
        // Raw gets exactly one index per kept char, in increasing order.
        var compact = new StringBuilder(text.Length);
        var raw = new List<int>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // OCR splits words at layout gaps; CJK text is joined across that
            // spacing. Spaces next to other letters stay literal.
            if (c == ' ' && compact.Length > 0 && IsCjk(compact[^1]))
            {
                int next = i;
                while (next < text.Length && text[next] == ' ') next++;
                // The whole run of spaces is dropped only when a CJK character follows. i = next -
                // 1 because the loop adds one.
                if (next < text.Length && IsCjk(text[next])) { i = next - 1; continue; }
            }
            compact.Append(c);
            raw.Add(i);
        }
        return (compact.ToString(), raw.ToArray());
    }

    /// <summary>
    /// Fullwidth forms include full-width Latin letters and digits, so those count as CJK here too.
    /// </summary>
    public static bool IsCjk(char c) =>
        c >= 0x1100 && c <= 0x11FF || // Korean jamo
        c >= 0x3000 && c <= 0x30FF || // CJK symbols and kana
        c >= 0x3130 && c <= 0x318F || // Hangul compatibility jamo
        c >= 0x3400 && c <= 0x4DBF || // extension A
        c >= 0x4E00 && c <= 0x9FFF || // unified
        c >= 0xAC00 && c <= 0xD7AF || // Hangul syllables
        c >= 0xF900 && c <= 0xFAFF || // compatibility ideographs
        c >= 0xFF00 && c <= 0xFFEF;   // fullwidth forms
}
