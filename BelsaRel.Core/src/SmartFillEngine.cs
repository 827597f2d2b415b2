namespace BelsaRel.Core;

/// <summary>The colour smart fill used.</summary>
public enum SmartFillMethod
{
    White,
    Mean,
    Laplace,
    Patch,
}

/// <summary>What filling one selection produced.</summary>
public sealed record SmartFillResult(
    byte[] Pixels, int Width, int Height,
    SmartFillMethod Method,
    int BlocksWritten, int Blocks);

/// <summary>
/// Fills a selection from what surrounds it, so a removed thing leaves no hole. Straight RGBA in,
/// straight RGBA out. A selection with nothing round it becomes white; a flat surround, its mean
/// colour; otherwise blocks are copied from the best-matching places nearby, and whatever no
/// block suits is solved smoothly from its edges (a Laplace fill).
/// </summary>
public static class SmartFill
{
    /// <summary>Side of a copied block.</summary>
    public const int BlockSize = 8;

    /// <summary>A surround whose channels all lie this close to their mean counts as flat.</summary>
    public const int FlatTolerance = 6;

    /// <summary>How far from a block the blocks to copy into it are looked for.</summary>
    public const int SearchRadius = 32;

    /// <summary>The mean squared difference per channel above which a block is not copied.</summary>
    public const double WorstMatch = 25;

    /// <summary>
    /// The fill of the selection (<paramref name="x"/>, <paramref name="y"/>, <paramref name="width"/>,
    /// <paramref name="height"/>) of an RGBA image, as Width×Height×4 RGBA bytes. The selection is
    /// clipped to the image.
    /// </summary>
    public static SmartFillResult Fill(byte[] rgba, int imageWidth, int imageHeight, int x, int y, int width, int height)
    {
        int x0 = Math.Clamp(x, 0, imageWidth), y0 = Math.Clamp(y, 0, imageHeight);
        int x1 = Math.Clamp(x + width, 0, imageWidth), y1 = Math.Clamp(y + height, 0, imageHeight);
        int w = x1 - x0, h = y1 - y0;
        if (w <= 0 || h <= 0) return new SmartFillResult([], 0, 0, SmartFillMethod.White, 0, 0);

        // Only the selection and the reach of the block search count, so a larger image is cut down to
        // that window first: the working copy below takes eight bytes a channel of all it is given.
        int reach = SearchRadius + BlockSize + 2;
        int left = Math.Max(0, x0 - reach), top = Math.Max(0, y0 - reach);
        int right = Math.Min(imageWidth, x1 + reach), bottom = Math.Min(imageHeight, y1 + reach);
        if (left > 0 || top > 0 || right < imageWidth || bottom < imageHeight)
        {
            int across = right - left;
            var window = new byte[across * (bottom - top) * 4];
            for (int row = top; row < bottom; row++)
                Buffer.BlockCopy(rgba, (row * imageWidth + left) * 4, window, (row - top) * across * 4, across * 4);
            return Fill(window, across, bottom - top, x0 - left, y0 - top, w, h);
        }

        // The ring of pixels just outside the selection, inside the image.
        var ring = new List<int>();
        for (int yy = y0 - 1; yy <= y1; yy++)
        for (int xx = x0 - 1; xx <= x1; xx++)
        {
            bool inside = xx >= x0 && xx < x1 && yy >= y0 && yy < y1;
            if (!inside && xx >= 0 && yy >= 0 && xx < imageWidth && yy < imageHeight) ring.Add((yy * imageWidth + xx) * 4);
        }
        var result = new byte[w * h * 4];
        if (ring.Count == 0)
        {
            Array.Fill(result, (byte)255);
            return new SmartFillResult(result, w, h, SmartFillMethod.White, 0, 0);
        }

        var mean = new double[4];
        foreach (int i in ring) for (int c = 0; c < 4; c++) mean[c] += rgba[i + c];
        for (int c = 0; c < 4; c++) mean[c] /= ring.Count;
        bool flat = ring.All(i => Enumerable.Range(0, 4).All(c => Math.Abs(rgba[i + c] - mean[c]) <= FlatTolerance));
        if (flat)
        {
            for (int i = 0; i < result.Length; i += 4)
                for (int c = 0; c < 4; c++) result[i + c] = (byte)Math.Round(mean[c]);
            return new SmartFillResult(result, w, h, SmartFillMethod.Mean, 0, 0);
        }

        // A working copy of the image where the selection is unknown until it is filled.
        var work = Array.ConvertAll(rgba, b => (double)b);
        var known = new bool[imageWidth * imageHeight];
        Array.Fill(known, true);
        for (int yy = y0; yy < y1; yy++) for (int xx = x0; xx < x1; xx++) known[yy * imageWidth + xx] = false;

        int blocksAcross = (w + BlockSize - 1) / BlockSize, blocksDown = (h + BlockSize - 1) / BlockSize;
        int blocks = blocksAcross * blocksDown, written = 0;
        // Blocks are filled from the rim inward, so each has known neighbours to match against.
        var order = Enumerable.Range(0, blocks)
            .Select(b => (Bx: b % blocksAcross, By: b / blocksAcross))
            .OrderBy(b => Math.Min(Math.Min(b.Bx, blocksAcross - 1 - b.Bx), Math.Min(b.By, blocksDown - 1 - b.By)))
            .ThenBy(b => b.By).ThenBy(b => b.Bx);
        foreach (var (bx, by) in order)
        {
            int tx = x0 + bx * BlockSize, ty = y0 + by * BlockSize;
            int tw = Math.Min(BlockSize, x1 - tx), th = Math.Min(BlockSize, y1 - ty);
            if (BestSource(work, known, imageWidth, imageHeight, tx, ty, tw, th, x0, y0, x1, y1) is not { } source) continue;
            for (int dy = 0; dy < th; dy++)
            for (int dx = 0; dx < tw; dx++)
            {
                int from = ((source.Y + dy) * imageWidth + source.X + dx) * 4, to = ((ty + dy) * imageWidth + tx + dx) * 4;
                for (int c = 0; c < 4; c++) work[to + c] = work[from + c];
                known[(ty + dy) * imageWidth + tx + dx] = true;
            }
            written++;
        }

        bool solved = SolveUnknown(work, known, imageWidth, imageHeight, x0, y0, x1, y1, mean);
        for (int yy = 0; yy < h; yy++)
        for (int xx = 0; xx < w; xx++)
        {
            int from = ((y0 + yy) * imageWidth + x0 + xx) * 4, to = (yy * w + xx) * 4;
            for (int c = 0; c < 4; c++) result[to + c] = (byte)Math.Clamp(Math.Round(work[from + c]), 0, 255);
        }
        var method = written > 0 ? SmartFillMethod.Patch : solved ? SmartFillMethod.Laplace : SmartFillMethod.Mean;
        return new SmartFillResult(result, w, h, method, written, blocks);
    }

    /// <summary>
    /// The top-left of the block outside the selection whose surroundings best match the known
    /// pixels round the target block, or null when none matches well enough.
    /// </summary>
    private static (int X, int Y)? BestSource(double[] work, bool[] known, int imageWidth, int imageHeight,
        int tx, int ty, int tw, int th, int x0, int y0, int x1, int y1)
    {
        const int margin = 2;
        (int X, int Y)? best = null;
        double bestError = WorstMatch;
        int left = Math.Max(0, tx - SearchRadius), top = Math.Max(0, ty - SearchRadius);
        int right = Math.Min(imageWidth - tw, tx + SearchRadius), bottom = Math.Min(imageHeight - th, ty + SearchRadius);
        for (int sy = top; sy <= bottom; sy += 2)
        for (int sx = left; sx <= right; sx += 2)
        {
            // A source must lie wholly outside the selection, with its margin inside the image.
            if (sx < x1 && sx + tw > x0 && sy < y1 && sy + th > y0) continue;
            if (sx - margin < 0 || sy - margin < 0 || sx + tw + margin > imageWidth || sy + th + margin > imageHeight) continue;
            double error = 0;
            int compared = 0;
            for (int dy = -margin; dy < th + margin && error / Math.Max(compared, 1) < bestError; dy++)
            for (int dx = -margin; dx < tw + margin; dx++)
            {
                bool rim = dy < 0 || dx < 0 || dy >= th || dx >= tw;
                int px = tx + dx, py = ty + dy;
                // Only pixels known on both sides are compared.
                if (!rim || px < 0 || py < 0 || px >= imageWidth || py >= imageHeight || !known[py * imageWidth + px]
                    || !known[(sy + dy) * imageWidth + sx + dx]) continue;
                int target = (py * imageWidth + px) * 4, source = ((sy + dy) * imageWidth + sx + dx) * 4;
                for (int c = 0; c < 4; c++)
                {
                    double d = work[target + c] - work[source + c];
                    error += d * d;
                }
                compared += 4;
            }
            if (compared == 0) continue;
            error /= compared;
            if (error < bestError)
            {
                bestError = error;
                best = (sx, sy);
            }
        }
        return best;
    }

    /// <summary>
    /// Fills the pixels still unknown with the smooth surface their known neighbours set
    /// (Gauss-Seidel with over-relaxation). False when nothing was left to solve.
    /// </summary>
    private static bool SolveUnknown(double[] work, bool[] known, int imageWidth, int imageHeight,
        int x0, int y0, int x1, int y1, double[] start)
    {
        var unknown = new List<int>();
        for (int yy = y0; yy < y1; yy++) for (int xx = x0; xx < x1; xx++)
            if (!known[yy * imageWidth + xx]) unknown.Add(yy * imageWidth + xx);
        if (unknown.Count == 0) return false;
        foreach (int p in unknown) for (int c = 0; c < 4; c++) work[p * 4 + c] = start[c];
        const double relaxation = 1.8;
        int rounds = Math.Min(2000, 50 + 4 * Math.Max(x1 - x0, y1 - y0));
        for (int round = 0; round < rounds; round++)
        {
            double change = 0;
            foreach (int p in unknown)
            {
                int px = p % imageWidth, py = p / imageWidth;
                for (int c = 0; c < 4; c++)
                {
                    double sum = 0;
                    int count = 0;
                    // Neighbours outside the image don't pull (the edge is left free).
                    if (px > 0) { sum += work[(p - 1) * 4 + c]; count++; }
                    if (px < imageWidth - 1) { sum += work[(p + 1) * 4 + c]; count++; }
                    if (py > 0) { sum += work[(p - imageWidth) * 4 + c]; count++; }
                    if (py < imageHeight - 1) { sum += work[(p + imageWidth) * 4 + c]; count++; }
                    if (count == 0) continue;
                    double current = work[p * 4 + c], next = current + relaxation * (sum / count - current);
                    work[p * 4 + c] = next;
                    change = Math.Max(change, Math.Abs(next - current));
                }
            }
            if (change < 0.05) break;
        }
        return true;
    }
}
