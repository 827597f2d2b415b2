/*
 * Reads every QR, Aztec, Data Matrix and PDF417 code it can find in a BGRA frame and returns their
 * texts in reading order. A first pass decodes the whole image again and again. After each hit it
 * whitens that code in a private copy of the pixels, so the next decode finds another. A second
 * pass finds dark blobs in that same copy, crops each one with a margin and tries Data Matrix and
 * Aztec on the crop, whitening hits too. Each code's position is the average of its result points.
 */
using System.Linq;
using ZXing;
using ZXing.Common;

namespace BelsaRel.Core;

/// <summary>Décode QR et codes 2D d'un cliché en blanchissant chaque code une fois lu.</summary>
public static class CodeReader
{
    /// <summary>Décode l'image entière d'abord, puis chaque zone sombre recadrée.
    /// Les lectures sont triées du haut vers le bas, puis de gauche à droite.</summary>
    public static List<string> Read(PixelFrame frame)
    {
        var reader = new ZXing.BarcodeReaderGeneric { Options = new DecodingOptions
        {
            TryHarder = true,
            PossibleFormats = new[] { BarcodeFormat.QR_CODE, BarcodeFormat.AZTEC,
                                      BarcodeFormat.DATA_MATRIX, BarcodeFormat.PDF_417 },
        }};

        // The copy leaves frame.Pixels untouched while Blank whitens the codes that were found.
        var pixels = (byte[])frame.Pixels.Clone();
        var found = new List<(string Text, float X, float Y)>();
        // There are at most 20 whole-image reads. The loop stops at the first failed decode or at
        // a result without points, since Blank needs points to know what to erase.
        for (var i = 0; i < 20; i++)
        {
            var result = reader.Decode(
                new RGBLuminanceSource(pixels, frame.Width, frame.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
            if (result is null || result.ResultPoints.Length == 0) break;
            found.Add((result.Text, result.ResultPoints.Average(p => p.X), result.ResultPoints.Average(p => p.Y)));
            Blank(pixels, frame.Width, frame.Height, result.ResultPoints);
        }

        var barcodes = new ZXing.BarcodeReaderGeneric { Options = new DecodingOptions
        {
            TryHarder = true,
            PossibleFormats = new[] { BarcodeFormat.DATA_MATRIX, BarcodeFormat.AZTEC },
        }};
        // Regions come from the already-whitened buffer, so first-pass codes are not found again.
        // Only the 40 largest regions are tried.
        foreach (var (left, top, wide, high) in DarkRegions(pixels, frame.Width, frame.Height).Take(40))
        {
            // The margin is a quarter of the longer side but at least 12 pixels. For example, a
            // 100×60 region gets 25 pixels on each side, clamped to the frame.
            var margin = Math.Max(12, Math.Max(wide, high) / 4);
            var x = Math.Max(0, left - margin);
            var y = Math.Max(0, top - margin);
            var right = Math.Min(frame.Width, left + wide + margin);
            var bottom = Math.Min(frame.Height, top + high + margin);
            var width = right - x;
            var height = bottom - y;
            var crop = new byte[width * height * 4];
            // Copies the crop row by row at 4 bytes per pixel; source rows are frame.Width * 4
            // bytes apart.
            for (var row = 0; row < height; row++)
                Buffer.BlockCopy(pixels, ((y + row) * frame.Width + x) * 4, crop, row * width * 4, width * 4);

            var result = barcodes.Decode(new RGBLuminanceSource(crop, width, height, RGBLuminanceSource.BitmapFormat.BGRA32));
            if (result is null || result.ResultPoints.Length == 0) continue;
            // Crop coordinates are shifted back into frame coordinates before averaging and
            // blanking.
            var points = result.ResultPoints
                .Select(p => new ResultPoint(p.X + x, p.Y + y)).ToArray();
            found.Add((result.Text, points.Average(p => p.X), points.Average(p => p.Y)));
            Blank(pixels, frame.Width, frame.Height, points);
        }

        // Codes whose centres differ vertically by more than 2% of the frame height go top to
        // bottom; closer ones count as one row and go left to right. For example, in a 1000-pixel
        // frame, centres at y 400 and 415 share a row.
        var level = frame.Height * 0.02;
        return found
            .OrderBy(r => r, Comparer<(string, float, float)>.Create((a, b) =>
                Math.Abs(a.Item3 - b.Item3) > level ? a.Item3.CompareTo(b.Item3) : a.Item2.CompareTo(b.Item2)))
            .Select(r => r.Text)
            .ToList();
    }

    /// <summary>Zones sombres, bloc de quatre pixels par bloc de quatre, de la plus grande à la plus petite.</summary>
    private static IEnumerable<(int Left, int Top, int Width, int Height)> DarkRegions(byte[] pixels, int width, int height)
    {
        const int cell = 4;
        // Ceiling division, so a partial 4-pixel block at the right or bottom edge still gets a
        // cell.
        var cols = (width + cell - 1) / cell;
        var rows = (height + cell - 1) / cell;
        var dark = new bool[cols * rows];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                // Bytes are in B, G, R order, so blue is weighted 0.114 and red 0.299. A cell is
                // dark if any one of its pixels falls below 100.
                var luma = pixels[i] * 0.114 + pixels[i + 1] * 0.587 + pixels[i + 2] * 0.299;
                if (luma < 100) dark[y / cell * cols + x / cell] = true;
            }

        var seen = new bool[cols * rows];
        var regions = new List<(int Left, int Top, int Width, int Height)>();
        var queue = new Queue<int>();
        for (var start = 0; start < dark.Length; start++)
        {
            if (!dark[start] || seen[start]) continue;
            int left = cols, top = rows, right = 0, bottom = 0;
            seen[start] = true;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var cell_ = queue.Dequeue();
                var cx = cell_ % cols;
                var cy = cell_ / cols;
                left = Math.Min(left, cx); right = Math.Max(right, cx);
                top = Math.Min(top, cy); bottom = Math.Max(bottom, cy);
                // Cells up to two steps away join the region, so dark cells separated by a single
                // light cell still merge into one blob.
                for (var dy = -2; dy <= 2; dy++)
                    for (var dx = -2; dx <= 2; dx++)
                    {
                        var nx = cx + dx;
                        var ny = cy + dy;
                        if (nx < 0 || ny < 0 || nx >= cols || ny >= rows) continue;
                        var j = ny * cols + nx;
                        if (!dark[j] || seen[j]) continue;
                        seen[j] = true;
                        queue.Enqueue(j);
                    }
            }

            var w = (right - left + 1) * cell;
            var h = (bottom - top + 1) * cell;
            // Drops regions under 16 pixels on a side or more than four times longer than wide.
            // For example, 80×16 has a ratio of 5 and is dropped.
            if (w < 16 || h < 16 || Math.Max(w, h) > 4 * Math.Min(w, h)) continue;
            regions.Add((left * cell, top * cell, w, h));
        }
        return regions.OrderByDescending(r => r.Width * r.Height);
    }

    /// <summary>Blanchit le code et une marge tout autour, pour que la lecture suivante ne le retrouve pas.</summary>
    private static void Blank(byte[] pixels, int width, int height, ResultPoint[] p)
    {
        var left = p.Min(point => point.X);
        var right = p.Max(point => point.X);
        var top = p.Min(point => point.Y);
        var bottom = p.Max(point => point.Y);
        // The margin is 20% of the longer side plus 4 pixels, so a 50-pixel code gets 14 pixels
        // whitened around it.
        var margin = Math.Max(right - left, bottom - top) * 0.2f + 4;
        const int c = 255; // blanc pur, opaque
        var x0 = Math.Max(0, (int)(left - margin));
        var x1 = Math.Min(width - 1, (int)(right + margin));
        var y0 = Math.Max(0, (int)(top - margin));
        var y1 = Math.Min(height - 1, (int)(bottom + margin));
        for (var y = y0; y <= y1; y++)
            Array.Fill<byte>(pixels, c, (y * width + x0) * 4, (x1 - x0 + 1) * 4);
    }
}
