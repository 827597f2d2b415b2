using System.Text.Json.Nodes;
using BelsaRel.Editor;

namespace BelsaRel.Tests.Editor;

public sealed class ArrowStyleJsonTests
{
	// A document stores each mark's arrow style by name (older ones by number); every style, Plain included, reads back as itself.
	[Fact]
	public void EveryArrowStyleReadsBackAsItWasWritten()
	{
		foreach (var style in Enum.GetValues<ArrowStyle>())
		{
			Assert.Equal(style, EditorStateJson.ParseArrowStyle(JsonValue.Create(EditorStateJson.Name(style))));
			Assert.Equal(style, EditorStateJson.ParseArrowStyle(JsonValue.Create((int)style)));
		}
	}
}
