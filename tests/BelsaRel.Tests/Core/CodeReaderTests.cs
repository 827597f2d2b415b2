/*
 * Tests barcode reading on synthetic frames. Canvas paints codes rendered by ZXing's pixel writer
 * onto a white PixelFrame, and CodeReader.Find returns each code's text, format and box. Within
 * checks a box loosely, allowing for the quiet margin around the drawn code.
 * CodeScan.CopiedByItself decides whether a scan's only code is copied at once.
 */
using BelsaRel.Core;
using Xunit;
using ZXing;
using ZXing.Common;

namespace BelsaRel.Tests.Core;

public class CodeReaderTests
{
	/// <summary>
	/// Codes are copied row by row at (x, y) with no clipping, so each must fit inside the canvas;
	/// both buffers use four bytes per pixel.
	/// </summary>
	static PixelFrame Canvas(int width, int height, params (BarcodeFormat Format, string Text, int X, int Y, int Width, int Height)[] codes)
	{
		var canvas = new PixelFrame(width, height);
		// Every byte set to 255 gives an opaque white background.
		Array.Fill<byte>(canvas.Pixels, 255);
		foreach (var (format, text, x, y, w, h) in codes)
		{
			var code = new BarcodeWriterPixelData { Format = format, Options = new EncodingOptions { Width = w, Height = h, Margin = 2 } }.Write(text);
			for (var row = 0; row < code.Height; row++)
				Buffer.BlockCopy(code.Pixels, row * code.Width * 4, canvas.Pixels, ((y + row) * width + x) * 4, code.Width * 4);
		}
		return canvas;
	}

	/// <summary>
	/// Left and top may sit up to 4 pixels before the drawn area or a quarter of it inside; right
	/// and bottom must reach three quarters of it and end at most 4 pixels past it. For a 200-pixel
	/// QR drawn at x = 100, X must be in 96..150 and Right in 250..304.
	/// </summary>
	static void Within(CodeBox box, int x, int y, int width, int height)
	{
		Assert.InRange(box.X, x - 4, x + width / 4);
		Assert.InRange(box.Y, y - 4, y + height / 4);
		Assert.InRange(box.Right, x + width * 3 / 4, x + width + 4);
		Assert.InRange(box.Bottom, y + height * 3 / 4, y + height + 4);
	}

	[Fact]
	public void AQrCodeIsReadWithItsBox()
	{
		var frame = Canvas(400, 300, (BarcodeFormat.QR_CODE, "https://example.com/belsarel", 100, 50, 200, 200));
		// This copy is compared afterwards to show that Find leaves the frame's pixels unchanged.
		var before = (byte[])frame.Pixels.Clone();

		var code = Assert.Single(CodeReader.Find(frame));

		Assert.Equal(("https://example.com/belsarel", BarcodeFormat.QR_CODE, "QR"), (code.Text, code.Format, code.FormatName));
		Within(code.Box, 100, 50, 200, 200);
		Assert.Equal(before, frame.Pixels);
	}

	[Fact]
	public void AnEan13IsBoxedAtItsBars()
	{
		var code = Assert.Single(CodeReader.Find(Canvas(500, 300, (BarcodeFormat.EAN_13, "5901234123457", 100, 80, 300, 120))));

		Assert.Equal(("5901234123457", BarcodeFormat.EAN_13), (code.Text, code.Format));
		Assert.True(code.IsLinear);
		Within(code.Box, 100, 80, 300, 120);
	}

	[Fact]
	public void SeveralCodesComeBackInReadingOrderOncePerText()
	{
		// The text "first" is drawn twice, but it is expected back only once.
		var frame = Canvas(800, 500,
			(BarcodeFormat.EAN_13, "4006381333931", 450, 60, 300, 120),
			(BarcodeFormat.QR_CODE, "first", 40, 30, 180, 180),
			(BarcodeFormat.DATA_MATRIX, "matrix 42", 60, 300, 140, 140),
			(BarcodeFormat.QR_CODE, "first", 450, 280, 180, 180));

		var codes = CodeReader.Find(frame);

		// The expected order is the QR at y = 30, then the EAN at y = 60, then the Data Matrix at
		// y = 300.
		Assert.Equal(["first", "4006381333931", "matrix 42"], codes.Select(c => c.Text));
		Assert.Equal([BarcodeFormat.QR_CODE, BarcodeFormat.EAN_13, BarcodeFormat.DATA_MATRIX], codes.Select(c => c.Format));
		Within(codes[0].Box, 40, 30, 180, 180);
		// Read gives the same texts as Find, in the same order.
		Assert.Equal(codes.Select(c => c.Text), CodeReader.Read(frame));
	}

	[Fact]
	public void AFrameWithoutCodesGivesNone()
	{
		var frame = Canvas(300, 200);
		// A solid black rectangle gives the reader dark pixels but no code pattern.
		for (var y = 40; y < 160; y++)
			frame.Pixels.AsSpan((y * 300 + 50) * 4, 200 * 4).Clear();
		Assert.Empty(CodeReader.Find(frame));
	}

	[Fact]
	public void OnlyASingleCodeOtherThanWifiIsCopiedByItself()
	{
		// A default box is enough here, because CopiedByItself is judged by text and format.
		static FoundCode Code(string text, BarcodeFormat format = BarcodeFormat.QR_CODE) => new(text, format, default);

		// A link is classed by its text, even inside a CODE_128.
		Assert.Equal(("https://a.example/x", CodeScan.Copied.Link), CodeScan.CopiedByItself([Code("https://a.example/x", BarcodeFormat.CODE_128)]));
		Assert.Equal(("hello", CodeScan.Copied.QrCode), CodeScan.CopiedByItself([Code("hello")]));
		Assert.Equal(("123", CodeScan.Copied.Code), CodeScan.CopiedByItself([Code("123", BarcodeFormat.EAN_8)]));
		Assert.Null(CodeScan.CopiedByItself([Code("WIFI:S:Home;P:secret;;")]));
		Assert.Null(CodeScan.CopiedByItself([Code("a"), Code("b")]));
		Assert.Null(CodeScan.CopiedByItself([]));
		// The WIFI: prefix decides the content type even when the network name looks like a link.
		Assert.IsType<CodeContent.WiFi>(Code("WIFI:S:https://x.example;;").Content);
	}
}
