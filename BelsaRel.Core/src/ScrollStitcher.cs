namespace BelsaRel.Core;

/// <summary>Joins downward scroll frames into one tall capture without duplicated rows.</summary>
/// <remarks>Compares compact brightness signatures of consecutive frames and locks the page's
/// sticky footer at the first sign of scrolling. A frame contributes only the content it
/// revealed above that footer, so fixed UI bands are stitched once.</remarks>
public sealed class ScrollStitcher
{
    public enum Outcome { Started, Appended, Unchanged, NoMatch, LimitReached }

    private readonly int _columns;
    private readonly int _maxHeight;
    private Frame? _first;
    private Frame? _last;
    private int? _lockedFooter;       // bottom px identical across consecutive frames
    private readonly List<PixelFrame> _slices = [];   // content revealed by each scroll

    /// <summary>
    /// columns sets how many brightness strips each signature row holds; maxHeight caps the
    /// stitched height in pixels.
    /// </summary>
    public ScrollStitcher(int columns = 96, int maxHeight = 24000)
    {
        _columns = columns;
        _maxHeight = maxHeight;
    }

    public int Height { get; private set; }
    /// <summary>
    /// Reports 0 until the first frame is accepted.
    /// </summary>
    public int Width => _first?.Image.Width ?? 0;

    /// <summary>
    /// The first usable frame only starts the capture. Later frames must match its size and must
    /// show a clear upward shift before they add rows.
    /// </summary>
    public Outcome Add(PixelFrame image)
    {
        // Reset on every call, so any outcome other than Appended reports 0.
        LastAppended = 0;
        var frame = MakeFrame(image);
        // Frames narrower than 8 px or shorter than 16 px yield no signature.
        if (frame is null) return Outcome.NoMatch;
        var previous = _last;
        if (previous is null)
        {
            _first = frame; _last = frame;
            Height = image.Height;
            return Outcome.Started;
        }
        // Signatures are compared at the same row indices, so a frame of another size cannot be
        // aligned.
        if (image.Width != previous.Image.Width || image.Height != previous.Image.Height)
            return Outcome.NoMatch;

        int height = image.Height;
        // A whole-frame mean difference under 0.3 on the 0–255 scale counts as no scroll.
        if (MeanDifference(previous.Signature, frame.Signature, 0, 0, height) < 0.3)
            return Outcome.Unchanged;

        // Bands that match edge-to-edge are sticky chrome. Bound the search so a small content
        // change can never be mistaken for content hidden behind an enormous "header".
        int limit = height / 3;
        int topRows = UnchangedRows(previous, frame, fromTop: true, limit);
        int bottomRows = UnchangedRows(previous, frame, fromTop: false, limit);
        int top = topRows;
        int bottom = height - bottomRows;
        // Fewer than 12 changed rows between the matching bands leave too little to align.
        if (bottom - top < 12) return Outcome.Unchanged;

        var shift = VerticalShift(previous, frame, top, bottom);
        if (shift is null) return Outcome.NoMatch;

        // The footer at the first scroll belongs to this page and stays pinned
        // at the viewport's bottom while the rest of the layout moves.
        // Lock that band once from the first downward motion and reveal only the
        // genuinely new content above it. Later frames may still match the footer while
        // scrolled back over ordinary content; they must not relock/crop there.
        _lockedFooter ??= bottomRows;
        // Example: height 800, footer 50, shift 100 gives reliable 750, start 650, reveal 100. A
        // shift above 750 clamps start to 0 and reveals all 750 rows.
        int reliable = height - _lockedFooter.Value;
        int start = Math.Max(0, reliable - shift.Value);
        int reveal = reliable - start;
        if (reveal <= 0) return Outcome.Unchanged;
        // Checked before appending, so Height never exceeds _maxHeight. The frame is dropped, not
        // cropped.
        if (Height + reveal > _maxHeight) return Outcome.LimitReached;

        _slices.Add(image.CopyRows(start, reveal));
        Height += reveal;
        LastAppended = reveal;
        // Frames that are not appended never become _last, so the next shift is measured against
        // the last appended frame.
        _last = frame;
        return Outcome.Appended;
    }

    /// <summary>The first frame above the locked footer, then each revealed slice, then the
    /// footer taken from the last appended frame.</summary>
    public PixelFrame? Result()
    {
        if (_first is null || _last is null) return null;
        // Without a locked footer the first frame is used whole and no footer is added.
        int footer = _lockedFooter ?? 0;
        int headerLimit = _first.Image.Height - footer;
        var parts = new List<PixelFrame>();
        if (headerLimit > 0) parts.Add(_first.Image.CopyRows(0, headerLimit));
        parts.AddRange(_slices);
        if (footer > 0) parts.Add(_last.Image.CopyRows(_last.Image.Height - footer, footer));
        return PixelFrame.Stack(parts);
    }

    public PixelFrame? Preview(int width = 132) => Result()?.ScaledToWidth(width);

    public int LastAppended { get; private set; }

    /// <summary>Average brightness in narrow vertical strips with the right gutter excluded.</summary>
    private Frame? MakeFrame(PixelFrame image)
    {
        int height = image.Height;
        if (image.Width < 8 || height < 16) return null;
        // Example: 1000 px wide gives a 40 px gutter; 200 px wide gives 20 px.
        int gutter = (int)Math.Min(image.Width / 10.0, 40);
        int usableWidth = image.Width - gutter;
        var signature = new byte[_columns * height];
        var pixels = image.Pixels;
        int stride = image.Stride;
        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            for (int c = 0; c < _columns; c++)
            {
                int from = c * usableWidth / _columns;
                // Keeps at least one pixel per strip, so the division below never sees zero when
                // _columns exceeds the usable width.
                int to = Math.Max(from + 1, (c + 1) * usableWidth / _columns);
                int sum = 0;
                for (int x = from; x < to; x++)
                {
                    int i = row + x * 4;
                    // 4 bytes per pixel. The weights 77+150+29 sum to 256, so shifting by 8 keeps
                    // each value in 0–255.
                    sum += pixels[i + 2] * 77 + pixels[i + 1] * 150 + pixels[i] * 29 >> 8;
                }
                signature[y * _columns + c] = (byte)(sum / (to - from));
            }
        }
        return new Frame(image, signature);
    }

    private double MeanDifference(byte[] previous, byte[] current,
        int previousRow, int currentRow, int count, int step = 1)
    {
        // An empty range counts as identical.
        if (count <= 0) return 0;
        int columns = _columns;
        long total = 0, samples = 0;
        for (int i = 0; i < count; i += step)
        {
            int previousOffset = (previousRow + i) * columns;
            int currentOffset = (currentRow + i) * columns;
            for (int c = 0; c < columns; c++)
                total += Math.Abs(previous[previousOffset + c] - current[currentOffset + c]);
            samples += columns;
        }
        return (double)total / Math.Max(samples, 1);
    }

    private int UnchangedRows(Frame previous, Frame current, bool fromTop, int limit)
    {
        int rows = 0;
        int height = current.Image.Height;
        while (rows < limit)
        {
            var y = fromTop ? rows : height - 1 - rows;
            // Compares the same row index in both frames; a mean difference above 1.5 ends the
            // band.
            if (MeanDifference(previous.Signature, current.Signature, y, y, 1) > 1.5) break;
            rows++;
        }
        return rows;
    }

    /// <summary>Finds previous = current shifted up by k (content moved up). The page can
    /// scroll less than a viewport, so test the whole plausible overlap and average the
    /// agreement beneath each candidate for robustness against text changes.</summary>
    private int? VerticalShift(Frame previous, Frame current, int top, int bottom)
    {
        int height = bottom - top;
        // Example: a 600-row region tests shifts 1 to 450, so every candidate compares at least
        // 150 rows.
        int maximumShift = Math.Max(8, height / 4);
        int minimumOverlap = height - maximumShift;
        if (minimumOverlap < 1) return null;
        int columns = _columns;

        // Sample sparser rows on taller regions, keeping full density on small ones.
        // Relative SAD makes the cutoff stride-invariant.
        int stride = height > 600 ? 3 : height > 240 ? 2 : 1;

        var previousSignature = previous.Signature;
        var currentSignature = current.Signature;
        int best = 0;
        double bestValue = double.MaxValue;
        for (int shift = 1; shift <= minimumOverlap; shift++)
        {
            int overlap = height - shift;
            // Aborts a candidate once its running total already exceeds the best mean times the
            // number of rows it will sample.
            double cutoff = (double)((overlap + stride - 1) / stride) * columns * bestValue;
            long total = 0, samples = 0;
            bool exceeded = false;
            for (int y = 0; y < overlap; y += stride)
            {
                // Previous row y+shift pairs with current row y, which means the content moved up
                // by shift.
                int previousOffset = (top + y + shift) * columns;
                int currentOffset = (top + y) * columns;
                for (int c = 0; c < columns; c++) total += Math.Abs(
                    previousSignature[previousOffset + c] - currentSignature[currentOffset + c]);
                samples += columns;
                if (total > cutoff) { exceeded = true; break; }
            }
            if (exceeded) continue;
            double value = (double)total / Math.Max(samples, 1);
            if (value < bestValue) { bestValue = value; best = shift; }
        }
        if (best == 0) return null;

        // Refine around the coarse hit with 1px rows so the row stride cannot
        // hide the exact shift, while keeping coarse detection fast on tall captures.
        int chosen = best;
        double chosenValue = double.MaxValue;
        for (int shift = Math.Max(1, best - 2);
             shift <= Math.Min(minimumOverlap, best + 2); shift++)
        {
            double value = MeanDifference(previousSignature, currentSignature,
                top + shift, top, height - shift);
            if (value < chosenValue) { chosenValue = value; chosen = shift; }
        }
        double unshifted = MeanDifference(previousSignature, currentSignature, top, top, height);
        // The match must average under 4 and be less than half the unshifted difference. Otherwise
        // it is too weak to trust.
        if (chosenValue >= 4 || chosenValue >= unshifted * 0.5) return null;
        return chosen;
    }

    private sealed record Frame(PixelFrame Image, byte[] Signature);
}
