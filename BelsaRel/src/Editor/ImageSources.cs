using System.Collections.Immutable;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelsaRel.Editor;

/// <summary>
/// The pictures a document renders from: the captured image, the image with its pixel edits
/// (<see cref="Current"/>), that with the placed pictures drawn in (<see cref="Layer"/>), and the
/// pixelated and blurred copies the covers sample. Each is made once and kept while its inputs
/// stay the same.
/// </summary>
internal sealed class ImageSources
{
    private readonly BitmapSource _base;
    private ImmutableList<ImageEdit>? _edits;
    private BitmapSource? _current;
    private Annotation[] _pictures = [];
    private BitmapSource? _layer;
    private readonly Dictionary<(int Grain, bool Blur), BitmapSource> _covers = [];

    public ImageSources(BitmapSource image, double scale)
    {
        if (image.CanFreeze && !image.IsFrozen) image.Freeze();
        _base = image;
        Scale = scale;
    }

    public double Scale { get; }
    public int BaseWidth => _base.PixelWidth;
    public int BaseHeight => _base.PixelHeight;
    public PictureLibrary Pictures { get; } = new();

    /// <summary>The size of the image once the edits are applied.</summary>
    public (int Width, int Height) SizeFor(IEnumerable<ImageEdit> edits) => ImageEdits.SizeAfter(edits, BaseWidth, BaseHeight);

    /// <summary>The image with the edits last passed to <see cref="Use"/>.</summary>
    public BitmapSource Current => _current ?? _base;

    /// <summary><see cref="Current"/> with the pictures last passed to <see cref="UsePictures"/> drawn in.</summary>
    public BitmapSource Layer => _layer ?? Current;

    /// <summary>Makes <see cref="Current"/> the image with these edits; the same edits reuse the last result.</summary>
    public void Use(ImmutableList<ImageEdit> edits)
    {
        if (_edits != null && (ReferenceEquals(_edits, edits) || _edits.SequenceEqual(edits))) return;
        _edits = edits;
        _current = ImageEdits.Apply(edits, _base, Scale);
        _layer = null;
        _covers.Clear();
    }

    /// <summary>Makes <see cref="Layer"/> the current image with the pictures among these annotations drawn in.</summary>
    public void UsePictures(IEnumerable<Annotation> annotations)
    {
        Annotation[] pictures = annotations.Where(a => a.Shape is PictureShape).ToArray();
        if (_layer != null && pictures.SequenceEqual(_pictures)) return;
        _pictures = pictures;
        if (pictures.Length == 0)
        {
            _layer = Current;
        }
        else
        {
            BitmapSource current = Current;
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawImage(current, new Rect(0, 0, current.PixelWidth, current.PixelHeight));
                foreach (Annotation picture in pictures) Renderer.DrawPicture(dc, picture, this);
            }
            _layer = Renderer.Rasterize(visual, current.PixelWidth, current.PixelHeight);
        }
        _covers.Clear();
    }

    /// <summary>Gets the covers of a tool ready before its first drag, so the first frame doesn't wait.</summary>
    public void Prepare(Tool tool)
    {
        // Only once a render has chosen the edits is there a layer to cover.
        if (tool is Tool.Pixelate or Tool.Blur && _edits != null)
            Cover(Renderer.CoverGrain(5, Scale), tool == Tool.Blur);
    }

    /// <summary>The layer pixelated in blocks of <paramref name="grain"/> pixels, or blurred with that radius.</summary>
    public BitmapSource Cover(int grain, bool blur)
    {
        grain = Math.Max(grain, 2);
        if (_covers.TryGetValue((grain, blur), out BitmapSource? cover)) return cover;
        BitmapSource layer = Layer;
        int width = layer.PixelWidth, height = layer.PixelHeight;
        byte[] pixels = ImageEdits.Pixels(layer);
        byte[] result = blur ? Blurred(pixels, width, height, grain) : Pixelated(pixels, width, height, grain);
        cover = ImageEdits.Image(result, width, height);
        _covers[(grain, blur)] = cover;
        return cover;
    }

    /// <summary>Every block filled with its average colour.</summary>
    private static byte[] Pixelated(byte[] pixels, int width, int height, int grain)
    {
        var result = new byte[pixels.Length];
        for (int by = 0; by < height; by += grain)
        for (int bx = 0; bx < width; bx += grain)
        {
            int ex = Math.Min(bx + grain, width), ey = Math.Min(by + grain, height);
            long b = 0, g = 0, r = 0, a = 0;
            for (int y = by; y < ey; y++)
            for (int x = bx; x < ex; x++)
            {
                int i = (y * width + x) * 4;
                b += pixels[i]; g += pixels[i + 1]; r += pixels[i + 2]; a += pixels[i + 3];
            }
            int count = (ex - bx) * (ey - by);
            for (int y = by; y < ey; y++)
            for (int x = bx; x < ex; x++)
            {
                int i = (y * width + x) * 4;
                result[i] = (byte)(b / count); result[i + 1] = (byte)(g / count);
                result[i + 2] = (byte)(r / count); result[i + 3] = (byte)(a / count);
            }
        }
        return result;
    }

    /// <summary>Three box blurs across and down, close to a Gaussian of the radius.</summary>
    private static byte[] Blurred(byte[] pixels, int width, int height, int radius)
    {
        byte[] a = (byte[])pixels.Clone(), b = new byte[pixels.Length];
        int box = Math.Max(radius / 2, 1);
        for (int pass = 0; pass < 3; pass++)
        {
            BoxBlur(a, b, width, height, box, horizontal: true);
            BoxBlur(b, a, width, height, box, horizontal: false);
        }
        return a;
    }

    private static void BoxBlur(byte[] source, byte[] target, int width, int height, int radius, bool horizontal)
    {
        int lines = horizontal ? height : width, length = horizontal ? width : height;
        Parallel.For(0, lines, line =>
        {
            int Index(int along) => (horizontal ? line * width + along : along * width + line) * 4;
            for (int channel = 0; channel < 4; channel++)
            {
                // A running sum over the window, with the edge pixels repeated past the ends.
                int sum = 0, span = radius * 2 + 1;
                for (int k = -radius; k <= radius; k++) sum += source[Index(Math.Clamp(k, 0, length - 1)) + channel];
                for (int along = 0; along < length; along++)
                {
                    target[Index(along) + channel] = (byte)(sum / span);
                    sum += source[Index(Math.Min(along + radius + 1, length - 1)) + channel]
                        - source[Index(Math.Max(along - radius, 0)) + channel];
                }
            }
        });
    }
}
