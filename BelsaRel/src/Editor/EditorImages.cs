using SkiaSharp;
using System.Security.Cryptography;

namespace BelsaRel.Editor;

/// <summary>
/// Content-addressed image payloads behind what <see cref="PictureShape.Image"/> and
/// SmartFill <see cref="SmartFillEdit.Patch"/> hold: 64 lower-case hex ASCII digits of
/// the PNG's SHA-256 + <c>.png</c>. The bytes live here; the strings live in state,
/// so identical images dedup to the same name.
/// </summary>
internal static class EditorImages
{
    /// <summary>
    /// Ordinal matches the exact lower-case names. Decoded starts null and is filled on first Image
    /// call, so entries holding only bytes cost no decode.
    /// </summary>
    static readonly Dictionary<string, (byte[] Png, SKImage? Decoded)> s_images = new(StringComparer.Ordinal);

    /// <summary>The name a PNG stores under.</summary>
    public static string NameOf(byte[] png) =>
        Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant() + ".png";

    /// <summary>Whether <paramref name="name"/> is exactly how one gets named.</summary>
    public static bool IsValidName(string name) =>
        name is [.., '.', 'p', 'n', 'g']
        && name.Length == 68
        && name[..64].All(Uri.IsHexDigit);

    /// <summary>Store a PNG, returning its name. Adding the same bytes twice is one payload.</summary>
    public static string Add(byte[] png)
    {
        string name = NameOf(png);
        // TryAdd keeps the first entry, so re-adding the same bytes keeps any image already
        // decoded for that name.
        lock (s_images) s_images.TryAdd(name, (png, null));
        return name;
    }

    /// <summary>Store a decoded image as its PNG bytes, returning its name.</summary>
    public static string Add(SKImage image)
    {
        using SKData png = image.Encode(SKEncodedImageFormat.Png, 100);
        return Add(png.ToArray());
    }

    /// <summary>
    /// Preload payloads the config carried, validating each key as a <see cref="NameOf"/>
    /// name at the boundary: the same bytes renamed under any other name would let every
    /// size cap be laundered away.
    /// </summary>
    public static void Register(IReadOnlyDictionary<string, byte[]>? images)
    {
        if (images == null) return;
        foreach ((string name, byte[] png) in images)
        {
            // A bad key drops only that entry; the rest still load.
            if (!IsValidName(name) || NameOf(png) != name) continue;
            lock (s_images) s_images.TryAdd(name, (png, null));
        }
    }

    /// <summary>The PNG bytes a stored name names, or <see langword="null"/> if not stored.</summary>
    public static byte[]? Data(string name)
    {
        // Every access takes the lock because the dictionary itself is not thread-safe.
        lock (s_images) return s_images.TryGetValue(name, out var e) ? e.Png : null;
    }

    /// <summary>The decoded image a stored name names, decoding once; <see langword="null"/> if not stored or undecodable.</summary>
    public static SKImage? Image(string name)
    {
        lock (s_images)
        {
            if (!s_images.TryGetValue(name, out var e)) return null;
            // Every caller gets this same cached instance, so disposing it would break the cache
            // for the others.
            if (e.Decoded != null) return e.Decoded;
            try
            {
                // Converting to a raster image decodes now, inside the lock, instead of on a later
                // draw.
                SKImage? decoded = SKImage.FromEncodedData(e.Png)?.ToRasterImage(allowCached: true);
                // Failures are not cached, so each call for bad bytes tries the decode again.
                if (decoded == null) return null;
                // The tuple is replaced whole because a value stored in the dictionary can't be
                // changed in place.
                s_images[name] = (e.Png, decoded);
                return decoded;
            }
            catch
            {
                // Undecodable bytes; treat as missing.
                return null;
            }
        }
    }

    /// <summary>Every image name a state references, one entry per reference (so a name referenced twice counts twice).</summary>
    public static IEnumerable<string> NamesIn(EditorState state)
    {
        foreach (Annotation a in state.Annotations)
            if (a.Shape is PictureShape pic) yield return pic.Image;
        foreach (ImageEdit e in state.ImageEdits)
            if (e is SmartFillEdit sf) yield return sf.Patch;
            else if (e is MoveEdit { Patch: string p }) yield return p;
    }

    /// <summary>
    /// The name-to-bytes map a state needs to save self-contained: just what its
    /// references resolve to, nothing unreferenced that merely happens to be stored.
    /// </summary>
    public static IReadOnlyDictionary<string, byte[]> For(EditorState state)
    {
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // Distinct because NamesIn yields one entry per reference. Names that aren't stored are
        // left out without error.
        foreach (string n in NamesIn(state).Distinct())
            if (Data(n) is { } png)
                result[n] = png;
        return result;
    }
}
