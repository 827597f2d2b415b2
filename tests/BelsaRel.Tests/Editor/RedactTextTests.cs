/*
 * Checks the line-based SensitiveText.Find used for smart redaction: which RedactionKind each hit
 * gets, and that offsets count user-perceived characters rather than UTF-16 code units.
 */
using BelsaRel.Core;
using Xunit;

namespace BelsaRel.Tests.Editor;

public sealed class RedactTextTests
{
	[Fact]
	public void ALineGivesTheKindsSmartRedactOffersWithCharacterOffsets()
	{
		// The leading "é👍" makes any offset counted in code units come out wrong.
		const string line = "é👍 mail ann@example.com at C:\\Users\\ann\\keys.txt id 550e8400-e29b-41d4-a716-446655440000 sha d41d8cd98f00b204e9800998ecf8427e ip 10.0.0.1 call +44 20 7946 0958";

		var hits = SensitiveText.Find(line, null).Select(h => (h.Kind, h.Text)).ToList();

		Assert.Equal([
			(RedactionKind.Email, "ann@example.com"),
			(RedactionKind.FilePath, "C:\\Users\\ann\\keys.txt"),
			(RedactionKind.UuidToken, "550e8400-e29b-41d4-a716-446655440000"),
			(RedactionKind.HexHash, "d41d8cd98f00b204e9800998ecf8427e"),
			(RedactionKind.IpAddress, "10.0.0.1"),
			(RedactionKind.Number, "+44 20 7946 0958")], hits);
		// "é" (two code units when decomposed) and "👍" (a surrogate pair) count one character each.
		var first = SensitiveText.Find("e\u0301👍 ann@example.com", "ANN").ToList();
		// Three characters precede the 15-character address, so it spans 3 to 18 with an exclusive
		// end. The custom text "ANN" matches case-insensitively at 3 to 6 and is listed after the
		// email.
		Assert.Equal([(RedactionKind.Email, 3, 18), (RedactionKind.Custom, 3, 6)], first.Select(h => (h.Kind, h.Start, h.End)));
		Assert.Equal(18, SensitiveText.CharacterCount("e\u0301👍 ann@example.com"));
		// A search of only spaces finds nothing.
		Assert.Empty(SensitiveText.FindText("  ", line));
	}
}
