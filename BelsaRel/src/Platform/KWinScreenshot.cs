using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text.Json;
using System.Threading.Tasks;
using BelsaRel.Core;
using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;
using VariantMap = System.Collections.Generic.Dictionary<string, Tmds.DBus.Protocol.VariantValue>;

namespace BelsaRel.Platform;

/// <summary>One KWin capture: the pixel frame plus what KWin reports about it.</summary>
public sealed record KWinShot(PixelFrame Frame, double Scale, string WindowId);

/// <summary>
/// org.kde.KWin.ScreenShot2 through Tmds.DBus's low-level protocol API.
///
/// Each call passes the write end of a pipe as a handle argument through a
/// custom body writer, keeps it open until the reply arrives, and reads the
/// pixels from the read end until EOF.
/// </summary>
public static class KWinScreenshot
{
    /// <summary>
    /// Error name KWin replies with while it refuses a capture; only this error is retried.
    /// </summary>
    private const string Service = "org.kde.KWin";
    private const string ObjectPath = "/org/kde/KWin/ScreenShot2";
    private const string Interface = "org.kde.KWin.ScreenShot2";
    private const string NotAuthorized = "org.kde.KWin.ScreenShot2.Error.NoAuthorized";

    /// <summary>
    /// Values compared with the "format" field of KWin's reply; ToFrame accepts exactly these six.
    /// </summary>
    private const int RGB32 = 4;
    private const int ARGB32 = 5;
    private const int ARGB32Premultiplied = 6;
    private const int RGBX8888 = 16;
    private const int RGBA8888 = 17;
    private const int RGBA8888Premultiplied = 18;

    /// <summary>
    /// True when the desktop is KWin and the service reports a version of
    /// at least 1.
    /// </summary>
    public static async Task<bool> IsAvailableAsync()
    {
        // Checking the desktop first avoids a bus call when KWin is not running; any failure
        // reading Version counts as unavailable.
        if (!await Desktop.HasKWinAsync()) return false;
        try
        {
            var version = await Bus.GetPropertyAsync(Service, ObjectPath, Interface, "Version");
            return Bus.AsInt64(version) >= 1;
        }
        catch
        {
            return false;
        }
    }

    public static Task<KWinShot> WorkspaceAsync(bool cursor) =>
        CaptureAsync("CaptureWorkspace", "a{sv}h",
            arguments: null, Options(cursor));

    /// <summary>A whole screen by output name.</summary>
    public static Task<KWinShot> ScreenAsync(string name, bool cursor) =>
        CaptureAsync("CaptureScreen", "sa{sv}h",
            (ref MessageWriter w) => w.WriteString(name), Options(cursor));

    /// <summary>The active screen.</summary>
    public static Task<KWinShot> ActiveScreenAsync(bool cursor) =>
        CaptureAsync("CaptureActiveScreen", "a{sv}h",
            arguments: null, Options(cursor));

    /// <summary>A rectangular region.</summary>
    public static Task<KWinShot> AreaAsync(int x, int y, int width, int height, bool cursor) =>
        CaptureAsync("CaptureArea", "iiuua{sv}h",
            (ref MessageWriter w) =>
            {
                w.WriteInt32(x);
                w.WriteInt32(y);
                // The signature sends the origin signed and the size unsigned, so width and height
                // are expected to be non-negative.
                w.WriteUInt32((uint)width);
                w.WriteUInt32((uint)height);
            },
            Options(cursor));

    /// <summary>One client window, addressed by its KWin id.</summary>
    public static Task<KWinShot> WindowAsync(string windowId,
        bool decoration = true, bool shadow = false, bool cursor = false)
    {
        var options = Options(cursor);
        options["include-decoration"] = decoration;
        options["include-shadow"] = shadow;
        return CaptureAsync("CaptureWindow", "sa{sv}h",
            (ref MessageWriter w) => w.WriteString(windowId), options);
    }

    public static Task<KWinShot> ActiveWindowAsync(bool decoration = true,
        bool shadow = false, bool cursor = false)
    {
        var options = Options(cursor);
        options["include-decoration"] = decoration;
        options["include-shadow"] = shadow;
        return CaptureAsync("CaptureActiveWindow", "a{sv}h",
            arguments: null, options);
    }

    /// <summary>
    /// An interactive capture: KWin lets the user pick a window or a whole
    /// screen.
    /// </summary>
    public static Task<KWinShot> InteractiveAsync(InteractiveKind kind,
        bool decoration = true, bool cursor = false)
    {
        var options = Options(cursor);
        options["include-decoration"] = decoration;
        return CaptureAsync("CaptureInteractive", "ua{sv}h",
            (ref MessageWriter w) => w.WriteUInt32((uint)kind), options);
    }

    /// <summary>
    /// Members are sent as the "u" argument, so Window must stay 0 and Screen 1.
    /// </summary>
    public enum InteractiveKind : uint
    {
        Window = 0,
        Screen,
    }

    /// <summary>
    /// KWin still refused the capture after the retries.
    /// </summary>
    public sealed class NotAuthorizedException(Exception inner) : Exception(inner.Message, inner);

    /// <summary>
    /// Options shared by every capture; native-resolution asks for physical
    /// pixels instead of logical ones.
    /// </summary>
    private static VariantMap Options(bool cursor) => new()
    {
        ["include-cursor"] = cursor,
        ["native-resolution"] = true,
    };

    private static async Task<KWinShot> CaptureAsync(string method, string signature,
        BodyWriter? arguments, VariantMap options)
    {
        // Attempts 0 through 5 make six calls with five one-second waits, then
        // NotAuthorizedException. Any other error propagates on the first attempt.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return await CaptureOnceAsync(method, signature, arguments, options);
            }
            catch (DBusErrorReplyException e) when (e.ErrorName == NotAuthorized)
            {
                if (attempt >= 5) throw new NotAuthorizedException(e);
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }
    }

    private static async Task<KWinShot> CaptureOnceAsync(string method, string signature,
        BodyWriter? arguments, VariantMap options)
    {
        // Each attempt owns both descriptors end to end.
        var (read, write) = Pipes.Create();
        using (read)
        {
            var collected = Pipes.ReadAllAsync(read);
            VariantMap result;
            try
            {
                result = await Bus.CallAsync<VariantMap>(
                    Service, ObjectPath, Interface, method, signature,
                    (ref MessageWriter w) =>
                    {
                        arguments?.Invoke(ref w);
                        w.WriteDictionary(options);
                        // The handle is written last to match the trailing "h" in every signature
                        // passed to CaptureAsync.
                        w.WriteHandle(write);
                    },
                    (message, _) => message.GetBodyReader().ReadDictionaryOfStringToVariantValue());
            }
            finally
            {
                // The reader reaches EOF only once every write end is closed. This local end must
                // close after the reply or failure, or the drain never finishes.
                write.Dispose();
            }

            var data = await collected;
            return Decode(result, data);
        }
    }

    private static KWinShot Decode(VariantMap result, byte[] data)
    {
        // A reply without "type" is taken as raw.
        string type = Bus.Get(result, "type") is { } t ? Bus.Unwrap(t).GetString() : "raw";
        if (type != "raw")
            throw new NotSupportedException("KWin sent a " + type + " screenshot");

        // Width, height and stride are required; a missing key throws.
        int width = (int)Bus.AsInt64(result["width"]);
        int height = (int)Bus.AsInt64(result["height"]);
        int stride = (int)Bus.AsInt64(result["stride"]);
        // A reply without "format" is decoded as ARGB32Premultiplied.
        int format = Bus.Get(result, "format") is { } f ? (int)Bus.AsInt64(f) : ARGB32Premultiplied;

        double scale = Bus.Get(result, "scale") is { } s ? Bus.AsDouble(s) : 1;
        string? window = Bus.Get(result, "windowId") is { } w ? Bus.Unwrap(w).GetString() : null;

        // Zero, negative or NaN scales become 1, since "is > 0" is false for all of them.
        return new KWinShot(ToFrame(data, width, height, stride, format),
            scale is > 0 ? scale : 1, window);
    }

    /// <summary>
    /// Raw KWin pixels to the frame's byte order: red and blue swap for the
    /// RGBA formats, and premultiplied alpha is converted to straight alpha,
    /// because everything downstream assumes straight samples.
    /// </summary>
    internal static PixelFrame ToFrame(byte[] data, int width, int height, int stride, int format)
    {
        var frame = new PixelFrame(width, height);
        var pixels = frame.Pixels;
        bool swap = format is RGBX8888 or RGBA8888 or RGBA8888Premultiplied;
        bool premultiplied = format is ARGB32Premultiplied or RGBA8888Premultiplied;
        bool opaque = format is RGB32 or RGBX8888;
        // Every one of the six known formats sets a flag or is ARGB32; anything else is rejected
        // before any pixel is read.
        if (!swap && !premultiplied && !opaque && format != ARGB32)
            throw new NotSupportedException($"KWin screenshot format {format}");

        for (int row = 0; row < height; row++)
        {
            // Source rows advance by stride, which may exceed width * 4. Destination rows are
            // packed. With width 3 and stride 16, four padding bytes per row are skipped.
            int src = row * stride;
            int dst = row * width * 4;
            for (int x = 0; x < width; x++, src += 4, dst += 4)
            {
                // Opaque formats ignore the fourth byte and force alpha to 255.
                byte a = opaque ? (byte)255 : data[src + 3];
                // Non-RGBA formats are copied byte for byte. RGBA formats exchange bytes 0 and 2
                // to match them.
                byte r = swap ? data[src + 2] : data[src];
                byte g = data[src + 1];
                byte b = swap ? data[src] : data[src + 2];
                // Alpha 0 is skipped to avoid dividing by zero, and 255 would leave values
                // unchanged. For r 64 and a 128: 64 * 255 / 128 = 127 with integer division. The
                // Min clamps channels larger than alpha: r 200 and a 100 give 255.
                if (premultiplied && a is > 0 and < 255)
                {
                    r = (byte)Math.Min(255, r * 255 / a);
                    g = (byte)Math.Min(255, g * 255 / a);
                    b = (byte)Math.Min(255, b * 255 / a);
                }
                pixels[dst] = r;
                pixels[dst + 1] = g;
                pixels[dst + 2] = b;
                pixels[dst + 3] = a;
            }
        }
        return frame;
    }
}
