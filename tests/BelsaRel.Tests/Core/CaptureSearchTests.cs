/*
 * Tests CaptureSearch over three recent files, looked up by path in a dictionary; two of them have
 * stored OCR lines or decoded code text. Search takes the files, that lookup, the query and the
 * cultures used to read dates. Each hit carries the file, an excerpt with marked spans and the
 * boxes to highlight. Find returns matches as (line, start, length), and DateMatches checks a
 * single term against a capture time.
 */
using System.Globalization;
using BelsaRel.Core;
using Xunit;

namespace BelsaRel.Tests.Core;

public class CaptureSearchTests
{
	static readonly CultureInfo[] Cultures = [CultureInfo.GetCultureInfo("en-US"), CultureInfo.GetCultureInfo("de-DE")];
	static readonly DateTime Friday = new(2025, 3, 14, 10, 0, 0);

	/// <summary>
	/// Words are laid out left to right, 100 pixels apart and 10 pixels wide per character, so
	/// "Invoice" gets the box (0, 0, 70, 20).
	/// </summary>
	static OcrLine Line(params string[] words) =>
		new([.. words.Select((w, i) => new OcrWord(w, new OcrBox(i * 100, 0, w.Length * 10, 20)))]);

	/// <summary>
	/// Each newline-separated code gets its own box, the n-th at x = n * 60, so the second code in
	/// code.png sits at (60, 5, 50, 50).
	/// </summary>
	static SearchEntry Entry(string path, string? codes = null, params OcrLine[] lines) =>
		new(path, 1, default, 800, 600, lines, codes, codes?.Split('\n').Select((_, i) => new OcrBox(i * 60, 5, 50, 50)).ToList());

	/// <summary>
	/// Bare has no entry, so only its date can find it. The times put the newest-first order as
	/// Bare, Text, Code.
	/// </summary>
	static readonly RecentFile Text = new("text.png", Friday, RecentFile.Kinds.Image),
		Code = new("code.png", Friday.AddMonths(-1), RecentFile.Kinds.Image),
		Bare = new("bare.png", Friday.AddHours(1), RecentFile.Kinds.Image);

	static readonly Dictionary<string, SearchEntry> Entries = new()
	{
		["text.png"] = Entry("text.png", null, Line("Invoice", "number", "42"), Line("Total", "due")),
		["code.png"] = Entry("code.png", "WIFI:S:x;;\nhttps://pay.example/invoice", Line("Nothing", "here")),
	};

	static List<SearchHit> Search(string query) =>
		CaptureSearch.Search([Code, Text, Bare], p => Entries.GetValueOrDefault(p), query, Cultures);

	[Fact]
	public void EveryTermMustBeInTheTextACodeOrTheDate()
	{
		var hits = Search("invoice");
		Assert.Equal([Text, Code], hits.Select(h => h.File));
		Assert.Equal("Invoice number 42", hits[0].Excerpt.Text);
		Assert.Equal([(0, 7)], hits[0].Excerpt.Marks);
		Assert.Equal([new OcrBox(0, 0, 70, 20)], hits[0].Boxes);
		Assert.Equal("https://pay.example/invoice", hits[1].Excerpt.Text);
		Assert.Equal([(20, 7)], hits[1].Excerpt.Marks);
		Assert.Equal([new OcrBox(60, 5, 50, 50)], hits[1].Boxes);

		Assert.Equal([Text], Search("INVOICE, march").Select(h => h.File));
		var byDate = Search("friday mar");
		// Code is dated a month earlier, in February, so only the two March files match "mar".
		Assert.Equal([Bare, Text], byDate.Select(h => h.File));
		Assert.All(byDate, h => Assert.True(h.FoundByDateOnly));
		Assert.Empty(Search("invoice due missing"));
	}

	[Fact]
	public void AnEmptyQueryListsEveryFileNewestFirst()
	{
		Assert.Equal([Bare, Text, Code], Search(" ?! ").Select(h => h.File));
		// Punctuation and quotation marks are stripped, and a repeat differing only in case is
		// dropped, keeping the first spelling.
		Assert.Equal(["Hello", "world"], CaptureSearch.Terms("“Hello,” hello\tworld!"));
	}

	[Fact]
	public void MatchesIgnoreCaseAccentsAndCjkSpacingWithoutOverlapping()
	{
		var entry = Entry("x", null, Line("aaa", "Résumé"), Line("東", "京", "タワー"));
		// "aa" in "aaa" is found once, at 0, because matches do not overlap.
		Assert.Equal([(0, 0, 2)], CaptureSearch.Find(entry, "aa"));
		Assert.Equal([(0, 4, 6)], CaptureSearch.Find(entry, "resume"));
		// The space between the CJK words is skipped, so "東京" spans 0 to 3 in "東 京 タワー".
		Assert.Equal([(1, 0, 3)], CaptureSearch.Find(entry, "東京"));
		// The hiragana query matches the katakana word at index 4.
		Assert.Equal([(1, 4, 3)], CaptureSearch.Find(entry, "たわー"));
		Assert.Empty(CaptureSearch.Find(entry, "…"));
	}

	/// <summary>
	/// Numbers match the day, the month or the four-digit year. "25" and the two-letter "ma" do
	/// not, while month and day names in either culture do.
	/// </summary>
	[Theory]
	[InlineData("14", true)]
	[InlineData("3", true)]
	[InlineData("2025", true)]
	[InlineData("25", false)]
	[InlineData("mar", true)]
	[InlineData("März", true)]
	[InlineData("ma", false)]
	[InlineData("fri", true)]
	[InlineData("invoice", false)]
	[InlineData("2025-03-14", true)]
	[InlineData("14.03.2025", true)]
	[InlineData("3/14/25", true)]
	[InlineData("14-Mar", true)]
	[InlineData("15.03.2025", false)]
	public void DatesMatchAsNumbersNamesOrWritten(string term, bool matches) =>
		Assert.Equal(matches, CaptureSearch.DateMatches(Friday, term, Cultures));
}
