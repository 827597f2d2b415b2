using Avalonia;
using SkiaSharp;
using System.Runtime.InteropServices;

namespace BelsaRel.Editor;

/// <summary>
/// Smart fill driven from the editor through the core backend. The result
/// is stored as an image payload whose name an edit can hold.
/// </summary>
internal static class SmartFilling
{
    /// <summary>Fill <paramref name="hole"/> (which must lie within <paramref name="image"/>) with the backend's result, as an image.</summary>
    public static SKImage FillImage(SKImage image, SKRectI hole)
    {
        // RGBA8888 premultiplied reads back as byte order R,G,B,A, the
        // backend's format.
        int width = image.Width, height = image.Height;
        // Four bytes per pixel, e.g. 1920x1080 gives 8,294,400 bytes.
        byte[] pixels = new byte[width * height * 4];
        // Pinned so the array can't move while Skia writes through the raw address.
        GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            image.ReadPixels(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul),
                pin.AddrOfPinnedObject(), width * 4, 0, 0);
        }
        finally { pin.Free(); }
        byte[] fill = Core.SmartFill.Fill(pixels, width, height, hole.Left, hole.Top, hole.Width, hole.Height, null);
        using var patch = new SKBitmap(new SKImageInfo(hole.Width, hole.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        // The copy length comes from the returned buffer, so it must not exceed the patch's
        // Width*Height*4 bytes.
        Marshal.Copy(fill, 0, patch.GetPixels(), fill.Length);
        return SKImage.FromBitmap(patch);
    }

    /// <summary>Fill <paramref name="hole"/> (clamped to <paramref name="image"/>) and store the result, returning its name; <see cref="EditorImages.Image"/> decodes it.</summary>
    public static string Patch(SKImage image, Rect hole)
    {
        // Edges are rounded before clamping, e.g. a hole from x=-3.4 to 6.6 becomes -3..7, then
        // 0..7.
        SKRectI clamped = SKRectI.Round(Renderer.Sk(hole));
        clamped.Intersect(new SKRectI(0, 0, image.Width, image.Height));
        using SKImage patch = FillImage(image, clamped);
        // The name comes from the PNG hash, so identical fills share one payload.
        return EditorImages.Add(patch);
    }
}
