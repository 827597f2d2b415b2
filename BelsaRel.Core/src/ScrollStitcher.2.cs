namespace BelsaRel.Core;

// Builds one tall image out of overlapping pieces scrolled past a fixed selection. Each frame is
// reduced to a small grayscale signature with its right-hand margin left out, and consecutive
// signatures are compared to find how far the page moved. New rows are only added when they
// continue the previous page after such a vertical move.
public sealed class ScrollStitcher
{
	/// <summary>
	/// Every call to Add answers with exactly one of these; only Started and Appended change the
	/// stored image.
	/// </summary>
	public enum Outcome
	{
		// The frame was accepted and remembered as the first one of the capture.
		Started,

		// New rows were added at the bottom.
		Appended,

		// The screen did not change at all, usually because it is still scrolling.
		Unchanged,

		// The screen changed, but the change does not continue the page: an animation, the
		// desktop behind a dialog, or a rearrangement that no vertical move explains.
		NoMatch,

		// Adding more would exceed the height limit.
		LimitReached,
	}

	private readonly int _columns;
	private readonly int _maxHeight;
	private readonly List<PixelFrame> _slices = new List<PixelFrame>();
	private Frame _first;
	private Frame _last;
	private int? _lockedFooter;

	// Total height so far, and how much of it the last appended frame contributed.
	public int Height { get; private set; }
	public int Width => _first?.Image.Width ?? 0;
	public int LastAppended { get; private set; }

	public ScrollStitcher(int columns = 96, int maxHeight = 24000)
	{
		_columns = columns;
		_maxHeight = maxHeight;
	}

	// Tries to add one frame taken while the page was scrolled further down.
	public Outcome Add(PixelFrame image)
	{
		// Cleared first so that a rejected frame never reports rows left over from the previous
		// call.
		LastAppended = 0;
		var next = MakeFrame(image);
		if (next == null) return Outcome.NoMatch;
		var previous = _last;
		if (previous == null)
		{
			_first = next;
			_last = next;
			Height = image.Height;
			return Outcome.Started;
		}
		// Frames of a different size cannot be compared row by row, so a resized selection is
		// never stitched.
		if (image.Width != previous.Image.Width || image.Height != previous.Image.Height) return Outcome.NoMatch;

		int height = image.Height;
		// A mean difference under 0.3 on the 0-255 scale counts as the same picture.
		if (MeanDifference(previous.Signature, next.Signature, 0, 0, height, 1) < 0.3) return Outcome.Unchanged;

		// Rows that did not change from the previous frame at all, from each end. A header or
		// footer keeps its position while the content between them moves, so both are left out
		// of the match. The footer seen from the bottom on the first match is remembered and
		// used for every later frame.
		int limit = height / 3;
		// Fixed rows are searched in at most a third of the height from each end, so header and
		// footer together cover no more than two thirds.
		int fixedTop = UnchangedRows(previous, next, true, limit);
		int fixedBottom = UnchangedRows(previous, next, false, limit);
		int top = fixedTop;
		int bottom = height - fixedBottom;
		// Fewer than 12 moving rows are too few to measure a shift from.
		if (bottom - top < 12) return Outcome.Unchanged;

		// Move the new frame up by every candidate amount and measure only over the rows
		// that are actually there afterwards.
		int? shift = VerticalShift(previous, next, top, bottom);
		if (shift == null) return Outcome.NoMatch;

		// The footer height is taken from the first accepted match and never changes afterwards,
		// so the final footer in Result lines up with the footer left off every slice.
		var footerFromBottom = _lockedFooter ?? (_lockedFooter = fixedBottom).Value;
		int span = height - footerFromBottom;
		// Only the rows that scrolled into view above the footer are new. With height 800, footer
		// 50 and shift 120: span 750, from 630, amount 120.
		int from = Math.Max(0, span - shift.Value), amount = span - from;
		if (amount <= 0) return Outcome.Unchanged;
		// The frame is refused as a whole, and _last stays on the previous frame, so a later frame
		// is still compared against the last one that was added.
		if (Height + amount > _maxHeight) return Outcome.LimitReached;
		_slices.Add(image.CopyRows(from, amount));
		Height += amount;
		LastAppended = amount;
		_last = next;
		return Outcome.Appended;
	}

	// The finished image: the first frame without its footer, the new rows of every frame after
	// it, and the footer of the last frame.
	public PixelFrame Result()
	{
		if (_first == null || _last == null) return null;
		// Before any match the footer is 0, so a single frame is returned whole.
		int footer = _lockedFooter ?? 0;
		int headerHeight = _first.Image.Height - footer;
		var parts = new List<PixelFrame>();
		if (headerHeight > 0) parts.Add(_first.Image.CopyRows(0, headerHeight));
		parts.AddRange(_slices);
		// The footer of the last frame: it keeps its position while the list scrolls.
		if (footer > 0) parts.Add(_last.Image.CopyRows(_last.Image.Height - footer, footer));
		return PixelFrame.Stack(parts);
	}

	// A small preview for the window that is shown while the capture is still running.
	public PixelFrame Preview(int width = 132)
	{
		return Result()?.ScaledToWidth(width);
	}

	// Shrinks a frame to a columns-by-rows grayscale signature, right margin removed.
	private Frame MakeFrame(PixelFrame image)
	{
		int height = image.Height;
		if (image.Width < 8 || height < 16) return null;
		// The right-hand margin, where the page's scrollbar usually sits and changes as the page
		// moves, is left out of the signature.
		int sideMargin = (int)Math.Min(image.Width / 10.0, 40);
		int sampleWidth = image.Width - sideMargin;
		var signature = new byte[_columns * height];
		var pixels = image.Pixels;
		int stride = image.Stride;
		for (int row = 0; row < height; row++)
		{
			int rowStart = row * stride;
			for (int column = 0; column < _columns; column++)
			{
				// Integer division spreads sampleWidth over the columns; the Math.Max below keeps
				// every column at least one pixel wide when the frame is narrower than the column
				// count.
				int from = column * sampleWidth / _columns;
				int to = Math.Max(from + 1, (column + 1) * sampleWidth / _columns);
				int brightness = 0;
				for (int x = from; x < to; x++)
				{
					int offset = rowStart + x * 4;
					// Pixels are read as 4 bytes in blue, green, red order; the weights 77, 150
					// and 29 add up to 256, so the shift by 8 keeps the brightness within 0-255.
					brightness += (pixels[offset + 2] * 77 + pixels[offset + 1] * 150 + pixels[offset] * 29) >> 8;
				}
				signature[row * _columns + column] = (byte)(brightness / (to - from));
			}
		}
		return new Frame(image, signature);
	}

	// Average difference between two stretches of signature rows, 0-255 scale.
	private double MeanDifference(byte[] previous, byte[] current, int previousRow, int currentRow, int count, int step)
	{
		if (count <= 0) return 0;
		int columns = _columns;
		long differences = 0, compared = 0;
		for (int row = 0; row < count; row += step)
		{
			int p = (previousRow + row) * columns, c = (currentRow + row) * columns;
			for (int x = 0; x < columns; x++) differences += Math.Abs(previous[p + x] - current[c + x]);
			compared += columns;
		}
		return (double)differences / Math.Max(compared, 1);
	}

	// Rows from the top (or the bottom) that did not change between the two frames at all.
	private int UnchangedRows(Frame previous, Frame current, bool fromTop, int limit)
	{
		int count = 0, height = current.Image.Height;
		while (count < limit)
		{
			int row = fromTop ? count : height - 1 - count;
			// A row whose mean difference is above 1.5 counts as changed and ends the run.
			if (MeanDifference(previous.Signature, current.Signature, row, row, 1, 1) > 1.5) break;
			count++;
		}
		return count;
	}

	// How far the new frame is scrolled down: the previous rows shifted up by `shift` are
	// measured against the new rows. At least a quarter of the region must overlap.
	private int? VerticalShift(Frame previous, Frame current, int top, int bottom)
	{
		int span = bottom - top;
		// Example: a span of 400 needs an overlap of at least 100 rows, so shifts of up to 300 are
		// tried.
		int minimumOverlap = Math.Max(8, span / 4);
		int maximumShift = span - minimumOverlap;
		if (maximumShift < 1) return null;
		int columns = _columns;
		// On tall regions only every second or third row is compared; the exact shift is
		// settled afterwards over all rows.
		int rowStep = span > 600 ? 3 : span > 240 ? 2 : 1;
		var previousSignature = previous.Signature;
		var currentSignature = current.Signature;
		int best = 0;
		double bestScore = double.MaxValue;
		for (int moved = 1; moved <= maximumShift; moved++)
		{
			int comparedRows = span - moved;
			// A candidate that cannot beat the best score even if every remaining row were
			// identical is given up as soon as its difference passes that bound.
			double giveUpAt = bestScore * ((comparedRows + rowStep - 1) / rowStep * (long)columns);
			long differences = 0, compared = 0;
			bool gaveUp = false;
			for (int row = 0; row < comparedRows; row += rowStep)
			{
				int afterOffset = (top + row + moved) * columns;
				int beforeOffset = (top + row) * columns;
				for (int x = 0; x < columns; x++) differences += Math.Abs(previousSignature[afterOffset + x] - currentSignature[beforeOffset + x]);
				compared += columns;
				if (differences > giveUpAt)
				{
					gaveUp = true;
					break;
				}
			}
			if (gaveUp) continue;
			double score = (double)differences / Math.Max(compared, 1);
			if (score < bestScore)
			{
				bestScore = score;
				best = moved;
			}
		}
		// best stays 0 only when every candidate gave up.
		if (best == 0) return null;
		// The coarse search may have skipped rows, so the shifts next to it are measured again
		// over every row of the region and the closest one is taken.
		int shift = best;
		double shiftDifference = double.MaxValue;
		for (int candidate = Math.Max(1, best - 2); candidate <= Math.Min(maximumShift, best + 2); candidate++)
		{
			double difference = MeanDifference(previousSignature, currentSignature, top + candidate, top, span - candidate, 1);
			if (difference < shiftDifference)
			{
				shiftDifference = difference;
				shift = candidate;
			}
		}
		// A shift is only trusted when it matches closely and clearly better than no move at all.
		double stay = MeanDifference(previousSignature, currentSignature, top, top, span, 1);
		// An absolute limit of 4 and half the difference of standing still must both be beaten;
		// otherwise the move is treated as no match.
		if (shiftDifference >= 4 || shiftDifference >= stay * 0.5) return null;
		return shift;
	}

	// One stitched candidate: the capture itself and its reduced signature.
	private sealed record Frame(PixelFrame Image, byte[] Signature);
}
