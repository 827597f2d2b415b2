using System.Windows;
using System.Windows.Media.Imaging;
using BelsaRel.Core;

namespace BelsaRel.Editor;

/// <summary>
/// The pictures that annotations show, each held once under the key of
/// its data, together with its decoded image.
/// </summary>
internal sealed class PictureLibrary
{
    // Each picture lives once, keyed by its data, so the same image added
    // again lands on the same entry. The decoded image is kept beside the
    // data and is decoded again from the data when it is not held.
    private readonly Dictionary<string, (byte[] Data, BitmapSource? Decoded)> _pictures = [];

    public string Add(byte[] data, BitmapSource? image = null)
    {
        var key = EditStore.Key(data);
        // Adding the same data again keeps the entry unless it holds no decoded image. In that
        // case the image passed in, even a null one, takes its place.
        if (!_pictures.TryGetValue(key, out var held) || held.Decoded is null)
        {
            _pictures[key] = (data, image);
        }

        return key;
    }

    public void AddRange(IEnumerable<KeyValuePair<string, byte[]>> pictures)
    {
        // The incoming keys are ignored, and each picture is keyed again from its data.
        foreach (var (_, data) in pictures)
        {
            Add(data);
        }
    }

    public bool Contains(string key) => _pictures.ContainsKey(key);

    public byte[]? Data(string key) => _pictures.TryGetValue(key, out var p)
        ? p.Data : null;

    /// <summary>The decoded picture, decoded on the first call that needs it.</summary>
    public BitmapSource? Image(string key)
    {
        if (!_pictures.TryGetValue(key, out var picture))
        {
            return null;
        }

        if (picture.Decoded is null)
        {
            var decoded = PictureFiles.Decode(picture.Data);
            // A failed decode caches nothing, so the next call tries to decode again.
            if (decoded is not null)
            {
                picture = (picture.Data, decoded);
                _pictures[key] = picture;
            }
        }

        return picture.Decoded;
    }

    /// <summary>
    /// The data of the pictures a set of annotations still shows, by key.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> Used(IEnumerable<Annotation> annotations)
    {
        var pictures = new Dictionary<string, byte[]>();
        foreach (var picture in annotations
            .Select(a => a.Shape).OfType<PictureShape>())
        {
            // Keys the library does not hold are skipped. A picture used by several annotations
            // appears once.
            if (Data(picture.Key) is { } data)
            {
                pictures[picture.Key] = data;
            }
        }

        return pictures;
    }
}
