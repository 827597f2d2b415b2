/*
 * Rewrites editor state when the image's geometry changes, and reads pictures for insertion.
 * CanvasEdits appends orientation or canvas edits to the state's immutable edit list. It carries
 * annotations and the crop through the same mapping so they stay on their pixels. OriginalRect
 * replays that list to find where the untouched image ended up, and WithPicture chains KeptPart
 * and WithRoom before adding the picture annotation. PictureFiles decodes bytes, rejects
 * placeholder HEIF sequence frames, reads the EXIF orientation and re-encodes to PNG unless the
 * format is stereo. Each method returns new state instead of mutating the one it was given.
 */
using System.Linq;

namespace BelsaRel.Editor;

internal static class CanvasEdits
{
    /// <summary>
    /// Re-encode the state after re-orienting the image by <paramref name="step"/>: the steps are composed
    /// into one, the annotations follow their pixels and the crop turns with them.
    /// </summary>
    public static EditorState Oriented(EditorState state, BelsaRel.Core.ImageOrientation step, System.Windows.Size imageSize)
    {
        // An identity step returns the very same state, so the history never gains a no-op edit.
        if (step.IsIdentity)
        {
            return state;
        }
        var edits = state.ImageEdits;
        if (edits.Count > 0)
        {
            // Consecutive orient edits are merged into one. If the combined orientation is
            // identity, as when a step undoes the last one, the last edit is removed rather than
            // stored as a no-op.
            if (edits[edits.Count - 1] is Editor.OrientEdit last)
            {
                var combined = last.Orientation.Then(step);
                edits = combined.IsIdentity ? edits.RemoveAt(edits.Count - 1) : edits.SetItem(edits.Count - 1, new Editor.OrientEdit(combined));
            }
            else
            {
                edits = edits.Add(new Editor.OrientEdit(step));
            }
        }
        else
        {
            edits = edits.Add(new Editor.OrientEdit(step));
        }
        // Annotations and crop are mapped by the step alone, not the combined orientation, because
        // they already sit in the coordinates left by earlier edits. That is why imageSize must be
        // the size before this step.
        return state with
        {
            ImageEdits = edits,
            Annotations = System.Collections.Immutable.ImmutableList.Create(state.Annotations.Select(a => Oriented(a, step, imageSize)).ToArray()),
            Crop = state.Crop is { } crop ? Oriented(crop, step, imageSize) : null,
        };
    }

    public static System.Windows.Point Oriented(System.Windows.Point p, BelsaRel.Core.ImageOrientation o, System.Windows.Size size)
    {
        // ImageOrientation does the mapping against the pre-orientation width and height, the same
        // size OriginalRect passes.
        var (x, y) = o.Map(p.X, p.Y, size.Width, size.Height);
        return new System.Windows.Point(x, y);
    }

    public static System.Windows.Rect Oriented(System.Windows.Rect r, BelsaRel.Core.ImageOrientation o, System.Windows.Size size)
    {
        // Rect.Empty holds infinite coordinates, so mapping it would produce garbage; it passes
        // through unchanged instead.
        if (r.IsEmpty)
        {
            return r;
        }
        var (x, y, w, h) = o.MapRect(r.X, r.Y, r.Width, r.Height, size.Width, size.Height);
        return new System.Windows.Rect(x, y, w, h);
    }

    public static Editor.Annotation Oriented(Editor.Annotation annotation, BelsaRel.Core.ImageOrientation o, System.Windows.Size size)
    {
        System.Windows.Point P(System.Windows.Point p) => Oriented(p, o, size);
        System.Windows.Rect Rc(System.Windows.Rect r) => Oriented(r, o, size);
        // Moved keeps a rect's size and only shifts it so its center lands on the mapped center.
        // Stamps and pictures use it, so their contents are never turned.
        System.Windows.Rect Moved(System.Windows.Rect r) { var c = P(Geo.Center(r)); return Geo.Translated(r, c - Geo.Center(r)); }
        switch (annotation.Shape)
        {
            case Editor.ArrowShape shape:
                // An explicit control point simply follows its pixel.
                System.Windows.Point? control = shape.Control is { } raw ? P(raw) : null;
                // A curved arrow with no control point would recompute its default from the new
                // endpoints. When mirroring, that default is instead taken from the old endpoints
                // and mapped, so the bend follows the flipped pixels.
                if (control is null && o.Mirrored && annotation.ArrowStyle == Editor.ArrowStyle.Curved)
                {
                    control = P(Editor.ArrowPath.DefaultControl(shape.Start, shape.End));
                }
                var start = P(shape.Start);
                var end = P(shape.End);
                // A control point that lands on the default for the new endpoints is reset to
                // null, so the arrow stays on its default curve. The tolerance scales with length:
                // a 500 px arrow allows 0.0005 px, and short arrows allow at least 1e-6.
                if (control is { } handle && annotation.ArrowStyle == Editor.ArrowStyle.Curved
                    && Geo.DistanceTo(handle, Editor.ArrowPath.DefaultControl(start, end)) < 1e-6 * System.Math.Max(1, Geo.DistanceTo(start, end)))
                {
                    control = null;
                }
                return annotation with { Shape = new Editor.ArrowShape(start, end, control) };
            case Editor.LineShape shape:
                return annotation with { Shape = new Editor.LineShape(P(shape.Start), P(shape.End)) };
            case Editor.StrokeShape shape:
                // Every stroke point is mapped, and the new array is wrapped as an ImmutableArray
                // without a copy.
                return annotation with { Shape = shape with { Points = System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(shape.Points.Select(P).ToArray()) } };
            case Editor.BoxShape shape:
                // Boxes map their whole rect, so their extent turns along with the image.
                return annotation with { Shape = shape with { Rect = Rc(shape.Rect) } };
            case Editor.TextShape shape:
                // Text and counters only move: the center of their bounds is mapped and the
                // annotation is translated by the difference, so their size and upright reading
                // are kept.
                var text = annotation.Bounds;
                return annotation.Translated(P(Geo.Center(text)) - Geo.Center(text));
            case Editor.CounterShape shape:
                var bead = annotation.Bounds;
                return annotation.Translated(P(Geo.Center(bead)) - Geo.Center(bead));
            case Editor.StampShape shape:
                return annotation with { Shape = shape with { Rect = Moved(shape.Rect) } };
            case Editor.CalloutShape shape:
                // The bubble moves by the displacement of CalloutBubble's center, applied to
                // shape.Rect, while the tail point maps on its own.
                var bubble = annotation.CalloutBubble;
                return annotation with
                {
                    Shape = shape with { Rect = Geo.Translated(shape.Rect, P(Geo.Center(bubble)) - Geo.Center(bubble)), Tail = P(shape.Tail) },
                };
            case Editor.MagnifyShape shape:
                // A magnifier maps both the source area it reads and the point where it is shown.
                return annotation with { Shape = new Editor.MagnifyShape(Rc(shape.Source), P(shape.Center)) };
            case Editor.PictureShape shape:
                return annotation with { Shape = shape with { Rect = Moved(shape.Rect) } };
            // Any other shape is returned unchanged.
            default:
                return annotation;
        }
    }

    public static EditorState WithCanvas(EditorState state, System.Windows.Size imageSize, BelsaRel.Core.CanvasInsets insets, System.Windows.Media.Color? fill, double scale)
    {
        // Insets that clamp to nothing add no room, so the same state comes back without an edit.
        if (insets.Clamped.IsEmpty)
        {
            return state;
        }
        var (top, bottom, left, right) = insets.Pixels(scale);
        return WithRoom(state, imageSize, top, bottom, left, right, fill);
    }

    /// <summary>
    /// Records added room around the kept part of the image: annotations outside a crop are dropped, the
    /// rest move with their pixels and the crop is consumed by the edit.
    /// </summary>
    public static EditorState WithRoom(EditorState state, System.Windows.Size imageSize, int top, int bottom, int left, int right, System.Windows.Media.Color? fill)
    {
        // The delta moves the kept part's top-left to (left, top). With a crop at (100,50), left
        // 20 and top 10, the delta is (-80,-40), and an annotation at (150,80) moves to (70,40).
        var whole = new System.Windows.Rect(imageSize);
        var source = KeptPart(state, imageSize);
        var delta = new System.Windows.Vector(left - source.X, top - source.Y);
        // Annotations are filtered only when a crop actually cuts. Those outside the kept part are
        // dropped, while annotations with empty bounds are always kept. The crop is cleared
        // because the CanvasEdit's source now records it.
        var cropped = source != whole;
        return state with
        {
            ImageEdits = state.ImageEdits.Add(new Editor.CanvasEdit(source, top, bottom, left, right, fill)),
            Annotations = System.Collections.Immutable.ImmutableList.Create(state.Annotations
                .Where(a => !cropped || a.Bounds.IsEmpty || a.Bounds.IntersectsWith(source))
                .Select(a => a.Translated(delta))
                .ToArray()),
            Crop = null,
        };
    }

    /// <summary>The part of the image a crop keeps, snapped to whole pixels; the whole image when there is none.</summary>
    public static System.Windows.Rect KeptPart(EditorState state, System.Windows.Size imageSize)
    {
        var whole = new System.Windows.Rect(imageSize);
        // The crop is clipped to the image first.
        var kept = state.Crop is { } crop ? System.Windows.Rect.Intersect(crop, whole) : whole;
        // A crop that is empty or has no area falls back to the whole image.
        if (kept.IsEmpty || kept.Width <= 0 || kept.Height <= 0)
        {
            return whole;
        }
        // The snapped rect is clipped again in case snapping reaches past the image edge.
        var snapped = System.Windows.Rect.Intersect(Geo.Integral(kept), whole);
        return snapped.IsEmpty ? whole : snapped;
    }

    /// <summary>Makes room beside the kept part of the image and places the picture in it.</summary>
    public static EditorState WithPicture(EditorState state, System.Windows.Size imageSize, Editor.Annotation picture, double width, double height, double scale)
    {
        var kept = KeptPart(state, imageSize).Size;
        // Room is added only to the right and bottom. With no crop the delta in WithRoom is zero,
        // so existing annotations stay where they are.
        var (x, y, extraRight, extraBottom) = BelsaRel.Core.PictureLayout.Beside(kept.Width, kept.Height, width, height, scale);
        var widened = WithRoom(state, imageSize, 0, extraBottom, 0, extraRight, null);
        // The cast requires a PictureShape annotation and throws for any other shape.
        var shape = (Editor.PictureShape)picture.Shape;
        var placed = picture with { Shape = shape with { Rect = new System.Windows.Rect(x, y, width, height) } };
        // The picture is added after WithRoom, so it is neither shifted by the delta nor filtered
        // by the crop.
        return widened with { Annotations = widened.Annotations.Add(placed) };
    }

    /// <summary>Where the original image ends up after the given edits, or an empty rect when it was cut away.</summary>
    public static System.Windows.Rect OriginalRect(System.Collections.Generic.IEnumerable<Editor.ImageEdit> edits, int baseWidth, int baseHeight)
    {
        // Both the rect and the current canvas size are tracked, because each edit is applied
        // against the size that held before it.
        var rect = new System.Windows.Rect(0, 0, baseWidth, baseHeight);
        var width = baseWidth;
        var height = baseHeight;
        // After each edit the size is advanced with ImageEdits.SizeAfter, so the next edit sees
        // the size it was recorded against.
        foreach (var edit in edits)
        {
            switch (edit)
            {
                case Editor.OrientEdit orient:
                    rect = Oriented(rect, orient.Orientation, new System.Windows.Size(width, height));
                    break;
                case Editor.CanvasEdit canvas:
                    // A canvas edit clips to its source and then shifts exactly as WithRoom moved
                    // annotations. An empty clip means the original was cut away entirely.
                    rect = System.Windows.Rect.Intersect(rect, canvas.Source);
                    if (rect.IsEmpty)
                    {
                        return System.Windows.Rect.Empty;
                    }
                    rect = Geo.Translated(rect, new System.Windows.Vector(canvas.Left - canvas.Source.X, canvas.Top - canvas.Source.Y));
                    break;
                case Editor.CutEdit cut:
                    // The default Axis value maps the top and bottom edges through CutOut.Map; any
                    // other value maps the left and right edges.
                    rect = cut.Axis == default
                        ? new System.Windows.Rect(
                            new System.Windows.Point(rect.Left, CutOut.Map(rect.Top, cut.Start, cut.Length)),
                            new System.Windows.Point(rect.Right, CutOut.Map(rect.Bottom, cut.Start, cut.Length)))
                        : new System.Windows.Rect(
                            new System.Windows.Point(CutOut.Map(rect.Left, cut.Start, cut.Length), rect.Top),
                            new System.Windows.Point(CutOut.Map(rect.Right, cut.Start, cut.Length), rect.Bottom));
                    break;
            }
            (width, height) = ImageEdits.SizeAfter([edit], width, height);
        }
        return rect;
    }
}

internal static class PictureFiles
{
    /// <summary>
    /// A picture, ready to insert: its encoded bytes, its decoded pixels, its scale and the direction it
    /// asks to be shown in. <see langword="null"/> when the bytes hold no picture at all.
    /// </summary>
    public static (byte[] Bytes, System.Windows.Media.Imaging.BitmapSource Pixels, double Scale, BelsaRel.Core.ImageOrientation Orientation)? Read(byte[] data)
    {
        // Bytes that don't decode mean no picture, so null is returned.
        var pixels = Decode(data);
        if (pixels is null)
        {
            return null;
        }
        var format = BelsaRel.Core.PictureFormats.Detect(data);
        // A HEIF sequence whose decoded frame IsPlaceholder judges against HeifSize is rejected as
        // no picture.
        if (format == BelsaRel.Core.PictureFormat.HeifSequence
            && BelsaRel.Core.PictureFormats.IsPlaceholder(pixels.PixelWidth, pixels.PixelHeight, BelsaRel.Core.PictureFormats.HeifSize(data)))
        {
            return null;
        }
        // The orientation is read only for formats that use EXIF orientation and is returned, not
        // applied to the pixels. All other formats get identity.
        var orientation = BelsaRel.Core.PictureFormats.UsesExifOrientation(format) ? PhotoOrientation(data) : BelsaRel.Core.ImageOrientation.Identity;
        // Stereo formats keep their original bytes. Every other format is re-encoded as PNG and
        // decoded again, so the pixels match the bytes, falling back to the first decode if that
        // fails.
        var keep = format is BelsaRel.Core.PictureFormat.StereoPair or BelsaRel.Core.PictureFormat.StereoSeries;
        var scale = EditorContent.ScaleOf(pixels);
        if (keep)
        {
            return (data, pixels, scale, orientation);
        }
        var png = BelsaRel.Foundation.ImageExporter.Encode(pixels, BelsaRel.Foundation.ImageFormat.Png);
        return (png, Decode(png) ?? pixels, scale, orientation);
    }

    public static System.Windows.Media.Imaging.BitmapSource Decode(byte[] data) => EditorContent.Decode(data);

    /// <summary>
    /// The reason a picture can't be read, for the notice that tells someone rather than failing silently.
    /// </summary>
    public static BelsaRel.Core.PictureProblem Problem(byte[] data)
    {
        // The detected format and whether the installed codecs can read it together decide the
        // problem.
        var format = BelsaRel.Core.PictureFormats.Detect(data);
        return BelsaRel.Core.PictureFormats.Diagnose(format, BelsaRel.Foundation.ImageCodecs.CanRead(format));
    }

    /// <summary>
    /// Missing-codec problems map to localized notices; every other problem shows just the file
    /// name.
    /// </summary>
    public static string ProblemText(BelsaRel.Core.PictureProblem problem, string fileName) => problem switch
    {
        BelsaRel.Core.PictureProblem.NeedsHeifExtensions => BelsaRel.Resources.Strings.Capture_ImageNeedsHeif,
        BelsaRel.Core.PictureProblem.NeedsHevcExtensions => BelsaRel.Resources.Strings.Capture_ImageNeedsHevc,
        BelsaRel.Core.PictureProblem.NeedsWebpExtensions => BelsaRel.Resources.Strings.Capture_ImageNeedsWebp,
        _ => fileName,
    };

    /// <summary>
    /// A recent file as a picture: read from disk when it was saved, otherwise rendered from its unsaved edit.
    /// </summary>
    public static (byte[] Bytes, System.Windows.Media.Imaging.BitmapSource Pixels, double Scale, BelsaRel.Core.ImageOrientation Orientation)? FromRecent(BelsaRel.Core.RecentFile file, BelsaRel.Core.EditStore store)
    {
        // A file without an unsaved key is read from disk through Read, and file read exceptions
        // propagate.
        var key = file.UnsavedKey;
        if (key is null)
        {
            return Read(System.IO.File.ReadAllBytes(file.Path));
        }
        // Unsaved content that the store no longer yields gives null.
        var content = EditorContent.FromUnsaved(key, store);
        if (content is null)
        {
            return null;
        }
        // The rendered image already includes the edits, so the returned orientation is identity.
        var rendered = new EditorDocument(content.Capture, content.State, content.Pictures).RenderedImage();
        return (BelsaRel.Foundation.ImageExporter.Encode(rendered, BelsaRel.Foundation.ImageFormat.Png), rendered, content.Capture.Scale, BelsaRel.Core.ImageOrientation.Identity);
    }

    /// <summary>The direction a picture's orientation property asks for, read without decoding the picture.</summary>
    public static BelsaRel.Core.ImageOrientation PhotoOrientation(byte[] data)
    {
        try
        {
            // DelayCreation and no caching read only the first frame's metadata without decoding
            // its pixels.
            var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(new System.IO.MemoryStream(data), System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation, System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
            if (frame.Metadata is not System.Windows.Media.Imaging.BitmapMetadata metadata)
            {
                return BelsaRel.Core.ImageOrientation.Identity;
            }
            // JPEG keeps it under the EXIF app segment, TIFF at its root.
            foreach (var query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
            {
                object? value = null;
                // Each query for EXIF tag 274 is probed separately, and a failing query is
                // swallowed so the next path still gets tried.
                try { if (metadata.ContainsQuery(query)) { value = metadata.GetQuery(query); } } catch { }
                if (value is not null)
                {
                    // The first value found is converted invariantly. Any failure lands in the
                    // outer catch and yields identity.
                    return FromExif(System.Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }
        catch
        {
        }
        // A picture with no metadata or no orientation tag reads as the right way up.
        return BelsaRel.Core.ImageOrientation.Identity;
    }

    /// <summary>
    /// The EXIF orientation tag (1–8) as the picture it describes: which way up it reads and whether
    /// seeing it back takes a mirror image. Falls back to the right way up for a value the spec doesn't
    /// have, rather than misreading the file.
    /// </summary>
    public static BelsaRel.Core.ImageOrientation FromExif(int value) => value switch
    {
        2 => BelsaRel.Core.ImageOrientation.FlipHorizontal,
        3 => new BelsaRel.Core.ImageOrientation(2, false),
        4 => BelsaRel.Core.ImageOrientation.FlipVertical,
        5 => new BelsaRel.Core.ImageOrientation(3, true),
        6 => BelsaRel.Core.ImageOrientation.RotateRight,
        7 => new BelsaRel.Core.ImageOrientation(1, true),
        8 => BelsaRel.Core.ImageOrientation.RotateLeft,
        _ => BelsaRel.Core.ImageOrientation.Identity,
    };
}
