using System.IO;
using System.Windows.Media.Imaging;
using BelsaRel.Resources;
using Microsoft.Win32;

namespace BelsaRel.Foundation;

/// <summary>Where a finished picture goes: the clipboard, the screenshots folder, a file of the user's choosing, a temporary file.</summary>
public static class ImageExporter
{
    private const int JpegQuality = 92;

    /// <summary>Puts the picture on the clipboard, as a bitmap and as PNG (which keeps transparency for the apps that read it).</summary>
    public static void Copy(BitmapSource image)
    {
        var data = new DataObject();
        data.SetImage(image);
        data.SetData("PNG", new MemoryStream(Encode(image, ImageFormat.Png)));
        Clipboard.SetDataObject(data, copy: true);
    }

    /// <summary>The picture's bytes in a format; JPEG has no transparency, so it is laid on white first.</summary>
    public static byte[] Encode(BitmapSource image, ImageFormat format)
    {
        BitmapEncoder encoder = format == ImageFormat.Jpeg
            ? new JpegBitmapEncoder { QualityLevel = JpegQuality }
            : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(format == ImageFormat.Jpeg ? OnWhite(image) : image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>The format a file's extension names, or null for any other file.</summary>
    public static ImageFormat? FormatOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => ImageFormat.Png,
        ".jpg" or ".jpeg" => ImageFormat.Jpeg,
        _ => null,
    };

    /// <summary>Writes the picture over an existing file in the given format; gives back what was written.</summary>
    public static byte[] Overwrite(string path, BitmapSource image, ImageFormat format)
    {
        var data = Encode(image, format);
        Write(path, data);
        return data;
    }

    /// <summary>Saves into the screenshots folder in the chosen format, named after the date; gives back the file.</summary>
    public static string Save(BitmapSource image, DateTime date) => SaveFile(image, date).Path;

    /// <summary>Saves into the screenshots folder in the chosen format, named after the date; gives back the file and its bytes.</summary>
    public static (string Path, byte[] Data) SaveFile(BitmapSource image, DateTime date)
    {
        var format = Preferences.Shared.ImageFormat;
        var path = FreeName(SaveLocation.EnsureFolder(), Naming.ScreenshotName(date), Extension(format));
        var data = Encode(image, format);
        Write(path, data);
        return (path, data);
    }

    /// <summary>Asks where to save, in PNG or JPEG by the name chosen; null when cancelled.</summary>
    public static (string Path, byte[] Data)? SaveFileAs(BitmapSource image, DateTime date, Window owner)
    {
        var format = Preferences.Shared.ImageFormat;
        var dialog = new SaveFileDialog
        {
            FileName = Naming.ScreenshotName(date),
            InitialDirectory = SaveLocation.EnsureFolder(),
            Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg;*.jpeg|" + Strings.Export_ImageFilter + "|*.png;*.jpg;*.jpeg",
            FilterIndex = format == ImageFormat.Jpeg ? 2 : 1,
            DefaultExt = Extension(format),
            AddExtension = true,
        };
        if (dialog.ShowDialog(owner) != true) return null;
        var path = dialog.FileName;
        var data = Encode(image, FormatOf(path) ?? format);
        Write(path, data);
        return (path, data);
    }

    /// <summary>The picture as a PNG in the program's temporary folder, for sharing and dragging out.</summary>
    public static string TemporaryFile(BitmapSource image, DateTime date)
    {
        var folder = Path.Combine(AppInfo.TemporaryRoot, "BelsaRel", "Export");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Naming.ScreenshotName(date) + ".png");
        Write(path, Encode(image, ImageFormat.Png));
        return path;
    }

    private static string Extension(ImageFormat format) => format == ImageFormat.Jpeg ? ".jpg" : ".png";

    /// <summary>The name, or with " (2)", " (3)"… where a file of that name is already there.</summary>
    private static string FreeName(string folder, string name, string extension)
    {
        var path = Path.Combine(folder, name + extension);
        for (int number = 2; File.Exists(path); number++)
            path = Path.Combine(folder, $"{name} ({number}){extension}");
        return path;
    }

    /// <summary>Written beside the target, then moved over it, so a failed write never leaves half a picture.</summary>
    private static void Write(string path, byte[] data)
    {
        var part = path + ".part";
        File.WriteAllBytes(part, data);
        File.Move(part, path, overwrite: true);
    }

    private static BitmapSource OnWhite(BitmapSource image)
    {
        double dpiX = image.DpiX > 0 ? image.DpiX : 96, dpiY = image.DpiY > 0 ? image.DpiY : 96;
        var visual = new DrawingVisual();
        var size = new Rect(0, 0, image.PixelWidth * 96 / dpiX, image.PixelHeight * 96 / dpiY);
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, size);
            context.DrawImage(image, size);
        }
        var target = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, dpiX, dpiY, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }
}
