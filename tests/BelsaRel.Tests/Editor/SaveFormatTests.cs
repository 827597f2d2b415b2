using BelsaRel.Foundation;

namespace BelsaRel.Tests.Editor;

public sealed class SaveFormatTests
{
	// Save writes over the edited file in its own format; a file of no known format is saved as a new dated file instead.
	[Fact]
	public void SaveKeepsTheFormatItsFileNames()
	{
		Assert.Equal(ImageFormat.Png, ImageExporter.FormatOf(@"C:\Shots\Screenshot.PNG"));
		Assert.Equal(ImageFormat.Jpeg, ImageExporter.FormatOf("shot.jpeg"));
		Assert.Equal(ImageFormat.Jpeg, ImageExporter.FormatOf("shot.jpg"));
		Assert.Null(ImageExporter.FormatOf("shot.heic"));
	}
}
