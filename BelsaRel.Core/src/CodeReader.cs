using ZXing;
using ZXing.Common;

namespace BelsaRel.Core;

// Finds every QR code and barcode in a frame.
//
//  - ZXing does the decoding. After each hit the code is blanked out and the search
//    runs again, so several codes in one frame all come back.
//  - A linear code is measured across its bars by decoding short strips, so its box
//    is the barcode itself.
//  - Dark regions are cropped and retried on their own for Data Matrix and Aztec.
//
// Read() returns only the texts.
public static class CodeReader
{
    public static List<string> Read(PixelFrame frame)
        => [.. Find(frame).Select(c => c.Text)];

    /// <summary>Find's codes with their boxes in the frame's pixels; throws once the token is cancelled.</summary>
    public static List<LocatedCode> Locate(PixelFrame frame, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        return [.. Find(frame).Select(c => new LocatedCode(c, new System.Drawing.RectangleF(c.Box.X, c.Box.Y, c.Box.Width, c.Box.Height)))];
    }

    /// <summary>
    /// The result skips blank texts and keeps one code per text, the first in reading order.
    /// </summary>
    public static List<FoundCode> Find(PixelFrame frame)
    {
        int w = frame.Width, h = frame.Height;
        var whole = new BarcodeReaderGeneric { Options = new DecodingOptions { TryHarder = true, PossibleFormats = [.. CodeFormats.TwoDimensional, .. CodeFormats.Linear] } };
        // Blanking writes into this copy, so the caller's frame is left as it was.
        var pixels = (byte[])frame.Pixels.Clone();
        var found = new List<FoundCode>();

        // At most 24 codes come from the whole frame. Every hit is blanked before the next decode,
        // or the same code would come back again.
        for (int pass = 0; pass < 24; pass++)
        {
            var result = whole.Decode(Source(pixels, w, h));
            // With no points there is no box to blank, so the search ends here.
            if (result is null || result.ResultPoints.Length == 0)
            {
                break;
            }

            if (CodeFormats.IsLinear(result.BarcodeFormat))
            {
                if (LinearScan.Of(result.ResultPoints) is not LinearScan s)
                {
                    // A scan shorter than 8 pixels gives nothing to blank, and the next pass would
                    // find the same code, so the search stops.
                    break;
                }

                // Only a code whose bars were measured is reported. The margin grows with the bar
                // step: a step of 6 gives 16 pixels.
                if (Bars(pixels, w, h, s, result.Text) is CodeBox bars)
                {
                    found.Add(new FoundCode(result.Text, result.BarcodeFormat, bars.Clamped(w, h)));
                    Blank(pixels, w, h, Grown(bars, (s.Step * 2) + 4));
                }
                else
                {
                    // The text is dropped, but a band around the scan line is still whitened, so
                    // the next pass moves on. The band reaches at least 12 pixels each side, plus
                    // the quiet margin at both ends.
                    Blank(pixels, w, h, s.Band(Math.Max(s.Step * 3, 12)));
                }
            }
            else
            {
                var box = Around(result.ResultPoints);
                found.Add(new FoundCode(result.Text, result.BarcodeFormat,
                    Reported(box, result.BarcodeFormat).Clamped(w, h)));
                // The margin is 20% of the longer side plus 4, which is 24 pixels for a 100 by 100
                // box.
                Blank(pixels, w, h, Grown(box, (int)(Math.Max(box.Width, box.Height) * 0.2f) + 4));
            }
        }

        // Data Matrix and Aztec codes get a second try in the dark regions, each on a
        // crop of its own.
        var inside = new BarcodeReaderGeneric { Options = new DecodingOptions { TryHarder = true, PossibleFormats = [BarcodeFormat.DATA_MATRIX, BarcodeFormat.AZTEC] } };
        // Regions come from the blanked pixels, so codes already found are white and not offered
        // again. Only the 40 largest are tried.
        foreach (var (cx, cy, rw, rh) in DarkRegions(pixels, w, h).Take(40))
        {
            // For an 80 by 40 region the pad is max(12, 20) = 20 pixels.
            int pad = Math.Max(12, Math.Max(rw, rh) / 4);
            int x0 = Math.Max(0, cx - pad), y0 = Math.Max(0, cy - pad);
            // Clamped because the padded region can reach past the frame edge. So can the region
            // itself, after 4-pixel binning.
            int x1 = Math.Min(w, cx + rw + pad), y1 = Math.Min(h, cy + rh + pad);
            int cw = x1 - x0, ch = y1 - y0;
            var crop = new byte[cw * ch * 4];
            for (int y = 0; y < ch; y++)
            {
                Buffer.BlockCopy(pixels, ((y0 + y) * w + x0) * 4, crop, y * cw * 4, cw * 4);
            }

            var result = inside.Decode(new RGBLuminanceSource(crop, cw, ch, RGBLuminanceSource.BitmapFormat.BGRA32));
            if (result is null || result.ResultPoints.Length == 0)
            {
                continue;
            }

            // The points are in crop coordinates and are shifted back into the frame.
            var box = Around([.. result.ResultPoints.Select(p => new ResultPoint(p.X + x0, p.Y + y0))]);
            found.Add(new FoundCode(result.Text, result.BarcodeFormat,
                Reported(box, result.BarcodeFormat).Clamped(w, h)));
            // Blanking here keeps a later, overlapping region from copying the same code into its
            // crop.
            Blank(pixels, w, h, Grown(box, (int)(Math.Max(box.Width, box.Height) * 0.2f) + 4));
        }

        // Centres less than 2% of the height apart count as one row and are ordered left to right.
        // On a 1000-pixel frame that is 20 pixels.
        double level = h * 0.02;
        // DistinctBy keeps the first of a repeated text, so the copy highest up and furthest left
        // wins.
        return found.Where(c => !string.IsNullOrWhiteSpace(c.Text))
            .OrderBy(c => c, Comparer<FoundCode>.Create((a, b) =>
                Math.Abs(a.Box.CenterY - b.Box.CenterY) > level ? a.Box.CenterY.CompareTo(b.Box.CenterY)
                : a.Box.CenterX.CompareTo(b.Box.CenterX)))
            .DistinctBy(c => c.Text)
            .ToList();
    }

    /// <summary>
    /// Pixels are BGRA, 4 bytes each, with rows packed end to end.
    /// </summary>
    private static RGBLuminanceSource Source(byte[] pixels, int width, int height) => new(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);

    // Steps out from the scan line both ways, as long as a strip there still reads the
    // same text, so the box is the barcode itself and not whatever lies beside it.
    private static CodeBox? Bars(byte[] pixels, int width, int height, LinearScan scan, string text)
    {
        // One short strip: no need to try harder.
        var reader = new BarcodeReaderGeneric
        { Options = new DecodingOptions { TryHarder = false, PossibleFormats = CodeFormats.Linear } };

        // A strip counts only if it decodes to exactly the whole-frame text.
        bool Same(double across) =>
            reader.Decode(Strip(pixels, width, height, scan, across)) is Result r && r.Text == text;

        int step = scan.Step;
        int down = 0, up = 0;
        while (down < 60 && Same(scan.Across - ((down + 1) * step)))
        {
            down++;
        }

        while (up < 60 && Same(scan.Across + ((up + 1) * step)))
        {
            up++;
        }

        // The bars must span at least max(8, 10% of the length). For a 300-pixel code that is 30
        // pixels, five steps of 6. Otherwise the caller blanks a band and reports nothing.
        if ((down + up) * step < Math.Max(8.0, scan.Length * 0.10))
        {
            return null;
        }

        return scan.Box(before: down * step, after: up * step);
    }

    // Copies one line along the bars out as a three-row image, with a quiet margin at
    // each end.
    private static RGBLuminanceSource Strip(byte[] pixels, int width, int height, LinearScan scan, double across)
    {
        // For a length of 200 the quiet margin is 116 on each side, so the strip is 432 pixels
        // long.
        int quiet = scan.Quiet, length = (int)Math.Ceiling(scan.Length) + 2 * quiet;
        var strip = new byte[length * 3 * 4];
        // The white fill makes samples outside the frame read as quiet zone.
        Array.Fill<byte>(strip, 255);

        for (int row = 0; row < 3; row++)
        {
            int at = (int)Math.Round(across) + row - 1;
            for (int s = 0; s < length; s++)
            {
                int along = (int)Math.Floor(scan.Start) - quiet + s;
                int x = scan.Horizontal ? along : at, y = scan.Horizontal ? at : along;
                if (x >= 0 && y >= 0 && x < width && y < height)
                {
                    Buffer.BlockCopy(pixels, (y * width + x) * 4, strip, (row * length + s) * 4, 4);
                }
            }
        }

        return new RGBLuminanceSource(strip, length, 3, RGBLuminanceSource.BitmapFormat.BGRA32);
    }

    // The box that encloses a set of finder points.
    private static CodeBox Around(ResultPoint[] points)
    {
        float l = points.Min(p => p.X), right = points.Max(p => p.X);
        float t = points.Min(p => p.Y), b = points.Max(p => p.Y);
        // The +1 makes the box include both end pixels, so a single point gives a 1 by 1 box.
        return new CodeBox((int)Math.Floor(l), (int)Math.Floor(t),
            (int)Math.Ceiling(right - l) + 1, (int)Math.Ceiling(b - t) + 1);
    }

    /// <summary>
    /// The result may go negative or past the frame; Blank clamps it.
    /// </summary>
    private static CodeBox Grown(CodeBox box, int margin) => new(box.X - margin, box.Y - margin,
        box.Width + 2 * margin, box.Height + 2 * margin);

    // The finder points of a QR code sit inside its corners, so its box is padded by
    // 15% on each side. Other formats are returned as found.
    private static CodeBox Reported(CodeBox box, BarcodeFormat format)
    {
        double pad = format == BarcodeFormat.QR_CODE ? 0.15 : 0;
        // Truncated: a 100-pixel side grows by 15 each way, to 130.
        int dx = (int)(box.Width * pad), dy = (int)(box.Height * pad);
        return new CodeBox(box.X - dx, box.Y - dy, box.Width + 2 * dx, box.Height + 2 * dy);
    }

    // Square-ish dark islands, coarse-binned, as (left, top, width, height) in pixels,
    // largest first.
    private static IEnumerable<(int X, int Y, int W, int H)> DarkRegions(byte[] pixels, int width, int height)
    {
        const int cell = 4;
        // Rounds up, so a partial cell at the right or bottom edge still counts.
        int cw = (width + cell - 1) / cell, ch = (height + cell - 1) / cell;
        var grid = new bool[cw * ch];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = ((y * width) + x) * 4;
                // These are Rec. 601 weights in blue, green, red order. A cell is dark if any one
                // of its pixels is below 100.
                double luma = (pixels[i] * 0.114) + (pixels[i + 1] * 0.587) + (pixels[i + 2] * 0.299);
                if (luma < 100)
                {
                    grid[((y / cell) * cw) + (x / cell)] = true;
                }
            }
        }

        var seen = new bool[grid.Length];
        var regions = new List<(int, int, int, int)>();
        var queue = new Queue<int>();
        for (int start = 0; start < grid.Length; start++)
        {
            if (!grid[start] || seen[start])
            {
                continue;
            }

            int x0 = cw, y0 = ch, x1 = 0, y1 = 0;
            seen[start] = true;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                int cx = i % cw, cy = i / cw;
                x0 = Math.Min(x0, cx); x1 = Math.Max(x1, cx);
                y0 = Math.Min(y0, cy); y1 = Math.Max(y1, cy);
                // Cells up to two apart join, so a gap of one light cell does not split an island.
                for (int oy = -2; oy <= 2; oy++)
                {
                    for (int ox = -2; ox <= 2; ox++)
                    {
                        int nx = cx + ox, ny = cy + oy;
                        if (nx < 0 || ny < 0 || nx >= cw || ny >= ch)
                        {
                            continue;
                        }

                        int j = (ny * cw) + nx;
                        if (!grid[j] || seen[j])
                        {
                            continue;
                        }

                        seen[j] = true;
                        queue.Enqueue(j);
                    }
                }
            }

            // Too small, or more than four times as long as it is wide.
            int bw = (x1 - x0 + 1) * cell, bh = (y1 - y0 + 1) * cell;
            // 16 pixels is four cells.
            if (bw < 16 || bh < 16 || Math.Max(bw, bh) > 4 * Math.Min(bw, bh))
            {
                continue;
            }

            regions.Add((x0 * cell, y0 * cell, bw, bh));
        }

        return [.. regions.OrderByDescending(r => r.Item3 * r.Item4)];
    }

    private static void Blank(byte[] pixels, int width, int height, CodeBox box)
    {
        var b = box.Clamped(width, height);
        if (b.Width <= 0 || b.Height <= 0)
        {
            return;
        }

        for (int y = b.Y; y < b.Bottom; y++)
        {
            // All four bytes set to 255 give opaque white.
            Array.Fill<byte>(pixels, 255, (((y * width) + b.X) * 4), b.Width * 4);
        }
    }

    // One run of bars, laid out along itself. Across is where the scan line crosses
    // it; Start is where along it the code begins; Length is how long it is.
    private readonly record struct LinearScan(bool Horizontal, double Across, double Start, double Length)
    {
        /// <summary>
        /// This is 2% of the length, at least 1, so a 300-pixel code steps by 6.
        /// </summary>
        public int Step => Math.Max(1, (int)Math.Round(Length * 0.02));
        public int Quiet => (int)(Length * 0.5) + 16;

        public static LinearScan? Of(ResultPoint[] points)
        {
            float l = points.Min(p => p.X), r = points.Max(p => p.X);
            float t = points.Min(p => p.Y), b = points.Max(p => p.Y);
            // The longer spread of the points is taken as the run of bars. A tie counts as
            // horizontal.
            bool horizontal = r - l >= b - t;
            double length = horizontal ? r - l : b - t;
            if (length < 8)
            {
                return null;
            }

            return horizontal
                ? new LinearScan(true, points.Average(p => p.Y), l, length)
                : new LinearScan(false, points.Average(p => p.X), t, length);
        }

        public CodeBox Box(double before, double after)
        {
            int at = (int)Math.Floor(Start), reach = (int)Math.Ceiling(Length) + 1;
            // Across 50 with before 12 and after 18 gives a band that starts at 38 and is 31 deep.
            int band = (int)Math.Floor(Across - before), depth = (int)Math.Ceiling(before + after) + 1;
            return Horizontal ? new CodeBox(at, band, reach, depth) : new CodeBox(band, at, depth, reach);
        }

        public CodeBox Band(int half)
        {
            var b = Box(half, half);
            // Widens the band along the bars by the quiet margin at both ends.
            return Horizontal ? b with { X = b.X - Quiet, Width = b.Width + 2 * Quiet }
                : b with { Y = b.Y - Quiet, Height = b.Height + 2 * Quiet };
        }
    }
}
