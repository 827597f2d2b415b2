using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using BelsaRel.Core;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace BelsaRel.Search;

// The capture text reader: one original image in, one index entry out, read locally. Windows' OCR recognises the words; it cannot take an
// image past its maximum dimension, so the image is recognised in strips planned by OcrTiling, and each word is kept only from the strip
// whose keep band holds its middle. Machine-readable codes are located by CodeReader, over the whole image when the layout rescales it,
// otherwise strip by strip. Every box is stored normalised to the image's size, and each code's text is kept once.
internal static class CaptureTextReader
{
	// The OCR engine for the signed-in user's languages; null when none of them has one, or the engine cannot be created.
	public static OcrEngine? Engine()
	{
		try
		{
			return OcrEngine.TryCreateFromUserProfileLanguages();
		}
		catch (Exception)
		{
			return null;
		}
	}

	// Whether any of the signed-in user's languages has an OCR engine.
	public static bool HasLanguage() => Engine() != null;

	// Reads one stored capture's original: the unsaved original an editor holds when the capture has an unsaved key, else the file itself.
	// A capture whose original cannot be read, or is empty, gets an empty entry.
	public static IndexEntry Read(CaptureItem item, EditStore store, CancellationToken token)
	{
		byte[]? data;
		try
		{
			var unsaved = item.File.UnsavedKey;
			data = unsaved != null ? store.OriginalData(unsaved) : ReadShared(item.File.Path);
		}
		catch (Exception)
		{
			data = null;
		}
		if (data == null | data is { Length: 0 })
		{
			return IndexEntry.Empty(item.Source, IndexStatus.Minor);
		}
		return Read(item.Source, data, Engine(), token);
	}

	// Reads one image's bytes. On an STA thread the work runs on the thread pool and is waited for there, so the blocking waits on
	// Windows Runtime operations do not happen on the calling thread.
	public static IndexEntry Read(IndexSource source, byte[] data, OcrEngine? engine, CancellationToken token)
	{
		if (Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA)
			return ReadHere(source, data, engine, token);
		return Task.Run(() => ReadHere(source, data, engine, token), CancellationToken.None).GetAwaiter().GetResult();
	}

	private static IndexEntry ReadHere(IndexSource source, byte[] data, OcrEngine? engine, CancellationToken token)
	{
		using var stream = new InMemoryRandomAccessStream();
		BitmapDecoder decoder;
		try
		{
			Wait(stream.WriteAsync(data.AsBuffer()).AsTask());
			// Writing leaves the stream's position at its end, and the decoder reads from the
			// current position, so the stream is rewound first.
			stream.Seek(0);
			decoder = Wait(BitmapDecoder.CreateAsync(stream).AsTask());
		}
		catch (Exception)
		{
			return IndexEntry.Empty(source, IndexStatus.Minor);
		}

		int width = (int)decoder.PixelWidth, height = (int)decoder.PixelHeight;
		// A zero side would divide every normalised box by zero.
		if (width <= 0 || height <= 0)
		{
			return IndexEntry.Empty(source, IndexStatus.Minor);
		}

		// The tiling plans the strips the image is recognised as, at the size OCR can take, and the scale the boxes below are converted by.
		var layout = OcrTiling.For(width, height, OcrEngine.MaxImageDimension);
		// Layout size over image size converts layout pixels back to image pixels. For example, an
		// image 3000 wide laid out 1500 wide gives 0.5, so a word at x 300 is stored at 300 / 0.5
		// / 3000 = 0.2.
		var scaleX = layout.Width / (double)width;
		var scaleY = layout.Height / (double)height;

		var lines = new List<IReadOnlyList<IndexedWord>>();
		var codes = new List<IndexedCode>();
		IndexStatus status;
		try
		{
			// A rescaled image has its codes located once, over the whole image at its own size.
			if (layout.Factor > 1)
			{
				// These boxes are in the image's own pixels, so they are divided by its size
				// alone, not by scaleX or scaleY.
				using var whole = Bitmap(decoder, width, height, top: 0, rows: height);
				foreach (var code in Codes(whole, token))
				{
					codes.Add(Code(code.Text, code.Box.X / width, code.Box.Y / height, code.Box.Width / width, code.Box.Height / height));
				}
			}

			// Every strip is recognised over its extended rows, and a word or code is kept only from the strip whose keep band holds its middle.
			foreach (var strip in layout.Strips)
			{
				token.ThrowIfCancellationRequested();
				// The strip's rows are cut after scaling, so strip.Top and the keep band are in
				// layout pixels.
				using var bitmap = Bitmap(decoder, layout.Width, layout.Height, strip.Top, strip.Height);
				if (layout.Factor <= 1)
				{
					foreach (var (text, box) in Codes(bitmap, token))
					{
						// Boxes are relative to the strip, and adding its top puts the middle in
						// the same layout rows as the keep band.
						var middle = strip.Top + box.Y + box.Height / 2f;
						// The band is half-open, so a middle on a boundary falls to exactly one
						// strip.
						if (middle >= strip.KeepFrom && middle < strip.KeepTo)
						{
							codes.Add(Code(text, box.X / scaleX / width, (strip.Top + box.Y) / scaleY / height, box.Width / scaleX / width, box.Height / scaleY / height));
						}
					}
				}
				// Without an engine the codes are still gathered, and only the words are skipped.
				if (engine == null)
				{
					continue;
				}
				foreach (var line in Wait(engine.RecognizeAsync(bitmap).AsTask()).Lines)
				{
					var words = new List<IndexedWord>();
					foreach (var word in line.Words)
					{
						var text = word.Text;
						if (string.IsNullOrWhiteSpace(text))
						{
							continue;
						}
						var rect = word.BoundingRect;
						var middle = strip.Top + rect.Y + rect.Height / 2;
						if (middle < strip.KeepFrom || middle >= strip.KeepTo)
						{
							continue;
						}
						words.Add(new IndexedWord(text, Math.Clamp(rect.X / scaleX / width, 0, 1), Math.Clamp((strip.Top + rect.Y) / scaleY / height, 0, 1),
							Math.Clamp(rect.Width / scaleX / width, 0, 1), Math.Clamp(rect.Height / scaleY / height, 0, 1)));
					}
					// A line whose words all fall outside the keep band is dropped. A line whose
					// words fall to different strips is stored once per strip.
					if (words.Count > 0)
					{
						lines.Add(words);
					}
				}
			}
		}
		catch (Exception) when (!token.IsCancellationRequested)
		{
			// Cancellation is excluded from the catch, so it propagates instead of producing an
			// empty entry.
			return IndexEntry.Empty(source, IndexStatus.Minor);
		}
		// A cancellation not seen inside the loop still throws here, so no entry is built from a
		// cancelled read.
		token.ThrowIfCancellationRequested();

		// Without an OCR engine the words are unavailable rather than absent. Codes: at most one of each text per capture.
		status = engine == null ? IndexStatus.Unavailable : lines.Count > 0 ? IndexStatus.Present : IndexStatus.Absent;
		// DistinctBy keeps the first box of each text, compared ordinally: a whole-image code, or
		// else the topmost strip's.
		return new IndexEntry(source.Id, source.Length, source.Modified, status, lines) { Language = engine?.RecognizerLanguage?.LanguageTag, Codes = new EquatableList<IndexedCode>([.. codes.DistinctBy(code => code.Text, StringComparer.Ordinal)]) };
	}

	// The given rows of the image, scaled to the given size, as BGRA pixels.
	private static SoftwareBitmap Bitmap(BitmapDecoder decoder, int width, int height, int top, int rows)
	{
		var transform = new BitmapTransform { ScaledWidth = (uint)width, ScaledHeight = (uint)height, Bounds = new BitmapBounds { X = 0, Y = (uint)top, Width = (uint)width, Height = (uint)rows }, InterpolationMode = BitmapInterpolationMode.Fant };
		// Orientation is ignored so the pixels match PixelWidth and PixelHeight, which the boxes
		// are normalised by.
		return Wait(decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage).AsTask());
	}

	// The codes located in a bitmap, each with its text and its box in the bitmap's pixels; none when locating fails.
	private static List<(string Text, System.Drawing.RectangleF Box)> Codes(SoftwareBitmap bitmap, CancellationToken token)
	{
		var buffer = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
		bitmap.CopyToBuffer(buffer.AsBuffer());
		try
		{
			return [.. CodeReader.Locate(new PixelFrame(bitmap.PixelWidth, bitmap.PixelHeight, buffer), token).Select(code => (code.Code.Text, code.Box))];
		}
		catch (Exception) when (!token.IsCancellationRequested)
		{
			return [];
		}
	}

	// A code's normalised box, clipped to the image.
	private static IndexedCode Code(string text, double x, double y, double width, double height)
	{
		var left = Math.Clamp(x, 0, 1);
		var top = Math.Clamp(y, 0, 1);
		// Width and height are limited to what remains past the corner. For example, left 0.9 with
		// width 0.3 gives 0.1.
		return new IndexedCode(text, left, top, Math.Clamp(width, 0, 1 - left), Math.Clamp(height, 0, 1 - top));
	}

	/// <summary>
	/// GetResult rethrows the operation's own exception, not an AggregateException.
	/// </summary>
	private static T Wait<T>(Task<T> task) => task.GetAwaiter().GetResult();

	// Reads a file while letting other processes read, write or delete it.
	private static byte[] ReadShared(string path)
	{
		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		// The length is taken once, so a file that shrinks meanwhile makes ReadExactly throw, and
		// Read turns that into an empty entry.
		var buffer = new byte[stream.Length];
		stream.ReadExactly(buffer);
		return buffer;
	}
}
