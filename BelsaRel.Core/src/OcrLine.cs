using System.Globalization;

namespace BelsaRel.Core;

/// <summary>A recognized word's box in full-resolution image pixels.</summary>
public readonly record struct OcrBox(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    public static OcrBox Union(OcrBox a, OcrBox b)
    {
        double x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
        return new(x, y, Math.Max(a.Right, b.Right) - x, Math.Max(a.Bottom, b.Bottom) - y);
    }
}

/// <summary>One recognized word plus its box. Line separators are not stored in the text.</summary>
public sealed record OcrWord(string Text, OcrBox Box);

public sealed record OcrLine(IReadOnlyList<OcrWord> Words)
{
    /// <summary>
    /// Aggregate throws on an empty list; Parse never builds a line without words.
    /// </summary>
    public OcrBox Box => Words.Select(w => w.Box).Aggregate(OcrBox.Union);
    /// <summary>
    /// Words are joined with single spaces, so the original spacing is not kept.
    /// </summary>
    public string Text => string.Join(' ', Words.Select(w => w.Text));
}

/// <summary>Parses Tesseract's <c>tsv</c> stream. It is parser-only so the cleanup can be tested
/// with a captured fixture rather than requiring a local OCR runtime.</summary>
public static class OcrTsv
{
    /// <summary>
    /// factor divides every box value. Example: OCR run on a 2x upscaled image with factor 2 maps
    /// left 400 to 200.
    /// </summary>
    public static IReadOnlyList<OcrLine> Parse(string tsv, double factor = 1)
    {
        var lines = new List<OcrLine>();
        var current = new List<OcrWord>();
        (string Block, string Paragraph, string Line, string Word)? identity = null;
        foreach (var row in tsv.Split('\n'))
        {
            // Trimming the carriage return accepts CRLF line endings.
            var cells = row.TrimEnd('\r').Split('\t');
            // Evaluated only when called, after the filters below. A non-numeric box cell throws
            // FormatException.
            double Number(int i) => double.Parse(cells[i], CultureInfo.InvariantCulture) / factor;
            // The header row has "level" in cell 0 and is skipped with all other non-word rows.
            if (cells.Length < 12 || cells[0] != "5") continue;   // word rows only
            var text = cells[11].Trim();
            // Skipped rows leave identity unchanged, so they never split a line.
            if (text.Length == 0 || !double.TryParse(cells[10], NumberStyles.Float, CultureInfo.InvariantCulture, out var confidence) ||
                confidence < 0) continue;
            // A change in any of cells 1–4 closes the current line and starts a new one.
            var next = (cells[1], cells[2], cells[3], cells[4]);
            if (identity != null && identity != next && current.Count > 0)
            {
                lines.Add(new OcrLine(current)); current = [];
            }
            identity = next;
            current.Add(new OcrWord(text, new OcrBox(Number(6), Number(7), Number(8), Number(9))));
        }
        if (current.Count > 0) lines.Add(new OcrLine(current));
        return lines;
    }
}
