/*
 * Checks SensitiveText's detection of personal data in plain text and in OCR lines. It covers the
 * kind and exact span of each match, checksum filtering of cards and IBANs, phone shapes that
 * exclude dates, and how a match is mapped back to a box over the words it covers. The helper
 * turns detections into ordered (kind, text) pairs, so each case reads as the substrings expected.
 */
using BelsaRel.Core;
using Xunit;

namespace BelsaRel.Tests.Core;

public class SensitiveTextTests
{
	/// <summary>
	/// Sorting by Start makes the comparison independent of the order Detect yields kinds in.
	/// Substring turns offsets into text, so a wrong span shows up as wrong text.
	/// </summary>
	static (SensitiveKind, string)[] Found(string text) =>
		[.. SensitiveText.Detect(text).OrderBy(d => d.Start).Select(d => (d.Kind, text.Substring(d.Start, d.Length)))];

	[Fact]
	public void EachKindIsFoundInALine()
	{
		// Trailing punctuation stays outside the matches: the comma after the email, the ")" after
		// the web address and the final period after the phone.
		var text = "Mail ann.lee+x@mail.example.org, see https://example.com/a?b=1). IBAN DE89 3704 0044 0532 0130 00 card 4111 1111 1111 1111 host 192.168.1.10 or fe80::1 call +49 30 1234567.";

		Assert.Equal(
		[
			(SensitiveKind.Email, "ann.lee+x@mail.example.org"),
			(SensitiveKind.WebAddress, "https://example.com/a?b=1"),
			(SensitiveKind.Iban, "DE89 3704 0044 0532 0130 00"),
			(SensitiveKind.CardNumber, "4111 1111 1111 1111"),
			(SensitiveKind.IpAddress, "192.168.1.10"),
			(SensitiveKind.IpAddress, "fe80::1"),
			(SensitiveKind.Phone, "+49 30 1234567"),
		], Found(text));
	}

	[Fact]
	public void ChecksumsDecideCardsAndIbans()
	{
		Assert.True(SensitiveText.IsCardNumber("5500-0000-0000-0004"));
		// Changing the last digit breaks the checksum. Mixing space and hyphen separators is
		// refused, and so is the 19-digit number.
		Assert.False(SensitiveText.IsCardNumber("4111 1111 1111 1112"));
		Assert.False(SensitiveText.IsCardNumber("4111 1111-1111 1111"));
		Assert.False(SensitiveText.IsCardNumber("9111111111111111111"));
		// Lowercase letters and grouping spaces are accepted. Only the final digit differs in the
		// refused IBAN.
		Assert.True(SensitiveText.IsIban("gb82 west 1234 5698 7654 32"));
		Assert.False(SensitiveText.IsIban("GB82 WEST 1234 5698 7654 33"));
		// Detect applies the same checks, so numbers that fail them are not reported at all.
		Assert.Empty(Found("4111 1111 1111 1112 and GB82 WEST 1234 5698 7654 33"));
	}

	[Fact]
	public void PhonesNeedAPlausibleShapeAndAreNeverDates()
	{
		Assert.Equal([(SensitiveKind.Phone, "(555) 123-4567"), (SensitiveKind.Phone, "0049 89 123456"), (SensitiveKind.Phone, "030 1234 5678")],
			Found("(555) 123-4567, 0049 89 123456, 030 1234 5678"));
		// Timestamps, dotted dates, a bare seven-digit number and digits split around a spaced
		// hyphen all yield no phone.
		Assert.Empty(Found("Screenshot 2024-05-13 09-00-00, 13.05.2024, order 1234567, 12 - 34 56 78"));
		Assert.True(SensitiveText.ContainsDate("05/13/2024"));
		Assert.False(SensitiveText.ContainsDate("05-13-2024"));
	}

	[Fact]
	public void MatchesAreBoxedByTheirShareOfTheWords()
	{
		var line = new OcrLine([new OcrWord("Mail:", new OcrBox(0, 10, 50, 20)), new OcrWord("a@b.de,", new OcrBox(60, 10, 70, 20)), new OcrWord("Café", new OcrBox(140, 12, 40, 18))]);

		var found = SensitiveText.Find([line], "cafe");

		Assert.Equal(
		[
			new SensitiveMatch(SensitiveKind.Email, "a@b.de", new OcrBox(60, 10, 60, 20)),
			new SensitiveMatch(SensitiveKind.FoundText, "Café", new OcrBox(140, 12, 40, 18)),
		], found);
		// A search of only spaces adds nothing, leaving the email as the single match.
		Assert.Single(SensitiveText.Find([line], "  "));
	}
}
