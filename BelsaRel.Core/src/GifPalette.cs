namespace BelsaRel.Core;

/// <summary>An image put on a palette, the way a GIF file carries it: at most 256 colours, one byte an index. Width and Height are sizes, Palette holds the colours as 0xRRGGBB one per uint, Indexes is one byte a pixel in reading order of Width * Height.</summary>
public sealed record PalettedImage(int Width, int Height, uint[] Palette, byte[] Indexes);

/// <summary>Reducing an image's colours to the 256 a GIF frame can carry: when it already has no more than that, exactly those and nothing else, otherwise by median cut.</summary>
public static class GifPalette
{
    public const int MaxColors = 256;

    /// <summary>Above this many distinct colours, median cut works on colours with the lowest two bits of each channel dropped.</summary>
    const int ExactCutLimit = 65536;

    /// <summary>BGRA bytes, four a pixel, rows concatenated: how System.Drawing lays a 32 bit ARGB image out.</summary>
    public static PalettedImage Quantize(ReadOnlySpan<byte> bgra, int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        int count = width * height;
        // A longer span is accepted; only the first width * height * 4 bytes are read, with no row
        // padding assumed.
        if (bgra.Length < count * 4) throw new ArgumentException("Fewer pixels than the size says.", nameof(bgra));

        var counts = new Dictionary<int, int>();
        for (int i = 0; i < count; i++)
        {
            int color = Rgb(bgra, i);
            // Adds a zero for a new colour and increments it in place, one lookup a pixel.
            ref int n = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrAddDefault(counts, color, out _);
            n++;
        }
        uint[] palette;
        Dictionary<int, byte> map;
        if (counts.Count <= MaxColors)
        {
            // Sorted so the palette does not follow dictionary order; every pixel keeps its exact
            // colour.
            palette = counts.Keys.Order().Select(c => (uint)c).ToArray();
            map = new(palette.Length);
            for (int i = 0; i < palette.Length; i++) map[(int)palette[i]] = (byte)i;
        }
        else
        {
            palette = MedianCut(counts);
            map = new(counts.Count);
            // Each distinct colour is matched once, not once a pixel, and every pixel's colour is
            // a key of map.
            foreach (int color in counts.Keys) map[color] = Nearest(palette, color);
        }
        var indexes = new byte[count];
        for (int i = 0; i < count; i++) indexes[i] = map[Rgb(bgra, i)];
        return new(width, height, palette, indexes);
    }

    /// <summary>
    /// Builds 0xRRGGBB; the alpha byte at offset 3 is ignored.
    /// </summary>
    static int Rgb(ReadOnlySpan<byte> bgra, int pixel) => (bgra[pixel * 4 + 2] << 16) | (bgra[pixel * 4 + 1] << 8) | bgra[pixel * 4];

    public static byte Nearest(uint[] palette, int color)
    {
        int r = (color >> 16) & 0xFF, g = (color >> 8) & 0xFF, b = color & 0xFF;
        int best = 0, bestDistance = int.MaxValue;
        for (int i = 0; i < palette.Length; i++)
        {
            uint p = palette[i];
            int dr = (int)(p >> 16 & 0xFF) - r, dg = (int)(p >> 8 & 0xFF) - g, db = (int)(p & 0xFF) - b;
            // At most 3 * 255 * 255, so it fits an int. A tie keeps the lower index.
            int distance = dr * dr + dg * dg + db * db;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
                if (distance == 0) break;
            }
        }
        return (byte)best;
    }

    /// <summary>Median cut: the colours split into boxes one at a time, always the box whose pixels spread most around their average, along the channel the box spans widest, where half of its pixels lie on either side, until there are as many boxes as wanted or no box is worth splitting. The boxes work on colours with their counts instead of on every pixel.</summary>
    static uint[] MedianCut(Dictionary<int, int> counts)
    {
        IEnumerable<KeyValuePair<int, long>> weighted = counts.Select(c => new KeyValuePair<int, long>(c.Key, c.Value));
        // Colours fall into four-wide buckets per channel; 0x20202 puts each at its bucket's
        // middle, so 0x13 becomes 0x12.
        if (counts.Count > ExactCutLimit)
            weighted = counts.GroupBy(c => c.Key & 0xFCFCFC).Select(g => new KeyValuePair<int, long>(g.Key | 0x20202, g.Sum(c => (long)c.Value)));
        // Sorting makes the boxes, and so the palette, independent of dictionary order.
        var entries = weighted.OrderBy(c => c.Key).Select(c => new Entry { Color = c.Key, Count = c.Value }).ToArray();
        var boxes = new List<Box> { Measure(entries, 0, entries.Length) };
        while (boxes.Count < MaxColors)
        {
            int split = -1;
            for (int i = 0; i < boxes.Count; i++)
                if (boxes[i].End - boxes[i].Start > 1 && boxes[i].Error > 0)
                    if (split < 0 || boxes[i].Error > boxes[split].Error)
                        split = i;
            if (split < 0) break;
            Box box = boxes[split];
            int channel = WidestChannel(entries, box);
            // The full colour breaks ties, so the unstable sort still gives one order.
            Array.Sort(entries, box.Start, box.End - box.Start, Comparer<Entry>.Create((a, b) =>
            {
                int compare = Channel(a.Color, channel).CompareTo(Channel(b.Color, channel));
                return compare != 0 ? compare : a.Color.CompareTo(b.Color);
            }));
            // The cut falls where the running count first reaches half, but never past the last
            // entry, so both halves are non-empty. Counts 1, 1, 10 with half 6 split as {1, 1} and
            // {10}.
            long half = box.Pixels / 2, seen = 0;
            int cut = box.Start + 1;
            for (int i = box.Start; i < box.End - 1; i++)
            {
                seen += entries[i].Count;
                cut = i + 1;
                if (seen >= half) break;
            }
            boxes[split] = Measure(entries, box.Start, cut);
            boxes.Add(Measure(entries, cut, box.End));
        }
        var palette = new uint[boxes.Count];
        for (int i = 0; i < boxes.Count; i++) palette[i] = (uint)Representative(entries, boxes[i]);
        return palette;
    }

    /// <summary>
    /// Channel 0 is red, 1 green, 2 blue; it parses as (color &gt;&gt; (16 - 8 * channel)) &amp;
    /// 0xFF.
    /// </summary>
    static int Channel(int color, int channel) => color >> 16 - 8 * channel & 0xFF;

    /// <summary>A box, its pixel count and how much the pixels spread around their average colour, counted once so choosing the box to split and splitting it do not both walk the box.</summary>
    sealed record Box(int Start, int End, long Pixels, double Error);

    static Box Measure(Entry[] entries, int start, int end)
    {
        long pixels = 0;
        double r = 0, g = 0, b = 0;
        for (int i = start; i < end; i++)
        {
            long c = entries[i].Count;
            pixels += c;
            r += c * Channel(entries[i].Color, 0);
            g += c * Channel(entries[i].Color, 1);
            b += c * Channel(entries[i].Color, 2);
        }
        // Never divides by zero: a box always holds an entry, and every count is at least one.
        double mr = r / pixels, mg = g / pixels, mb = b / pixels;
        double error = 0;
        for (int i = start; i < end; i++)
        {
            double dr = Channel(entries[i].Color, 0) - mr, dg = Channel(entries[i].Color, 1) - mg, db = Channel(entries[i].Color, 2) - mb;
            error += entries[i].Count * (dr * dr + dg * dg + db * db);
        }
        return new(start, end, pixels, error);
    }

    static int WidestChannel(Entry[] entries, Box box)
    {
        // Starting below zero picks a channel even when all spans are zero; ties prefer red, then
        // green.
        int channel = 0, widest = -1;
        for (int c = 0; c < 3; c++)
        {
            int low = 255, high = 0;
            for (int i = box.Start; i < box.End; i++)
            {
                int value = Channel(entries[i].Color, c);
                low = Math.Min(low, value);
                high = Math.Max(high, value);
            }
            if (high - low > widest)
            {
                widest = high - low;
                channel = c;
            }
        }
        return channel;
    }

    /// <summary>When one colour covers at least half of a box's pixels, that colour is the box's colour; otherwise the box becomes the average of its pixels.</summary>
    static int Representative(Entry[] entries, Box box)
    {
        var dominant = entries[box.Start];
        double r = 0, g = 0, b = 0;
        for (int i = box.Start; i < box.End; i++)
        {
            var e = entries[i];
            // Equal counts go to the lower colour, so the box's sort order does not decide.
            if (e.Count > dominant.Count || e.Count == dominant.Count && e.Color < dominant.Color) dominant = e;
            r += e.Count * Channel(e.Color, 0);
            g += e.Count * Channel(e.Color, 1);
            b += e.Count * Channel(e.Color, 2);
        }
        // Counts 6 and 4 give 12 >= 10, so the colour of 6 is kept unblended.
        if (dominant.Count * 2 >= box.Pixels) return dominant.Color;
        int R = (int)Math.Round(r / box.Pixels), G = (int)Math.Round(g / box.Pixels), B = (int)Math.Round(b / box.Pixels);
        return R << 16 | G << 8 | B;
    }

    struct Entry
    {
        public int Color;
        public long Count;
    }
}
