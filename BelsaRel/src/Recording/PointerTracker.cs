/*
 * Keeps the pointer position in physical pixels for click highlights. On Wayland the constructor
 * registers this object as a session-bus method handler and loads a KWin script that sends the
 * cursor position as "Moved" calls, at most once per 8 ms. HandleMethodAsync scales each position
 * and stores it atomically, and Position reads it back. Until the first call arrives, the
 * long.MinValue sentinel in _x makes Position return the X11 pointer. Dispose removes the handler
 * and releases the script; a script that finishes loading after disposal is released at once.
 */
using System.Linq;
using BelsaRel.Foundation;
using BelsaRel.Platform;
using Avalonia;
using Tmds.DBus.Protocol;

namespace BelsaRel.Recording;

/// <summary>Where the pointer is, for the click highlights in a screen recording.</summary>
/// <remarks>
/// On Wayland a KWin script inside the session reports the pointer over
/// D-Bus; elsewhere the X11 pointer is used.
/// </remarks>
internal sealed class PointerTracker : IPathMethodHandler, IDisposable
{
    private const string ObjectPath = "/com/belsarel/BelsaRel/Pointer";
    private const string Interface = "com.belsarel.BelsaRel.Pointer";

    private readonly double _scale;
    private KWinScript? _script;
    private bool _registered;
    private bool _disposed;
    /// <summary>
    /// long.MinValue marks that no position has been reported yet.
    /// </summary>
    private long _x = long.MinValue;
    private long _y;

    public PointerTracker()
    {
        // Reported coordinates are multiplied by the largest monitor scale; at scale 2, a report
        // of (100.4, 50) is stored as (201, 100).
        _scale = MonitorInfo.All().Max(m => m.Scale);
        if (Desktop.IsWayland)
            StartAsync();
    }

    public string Path => ObjectPath;
    public bool HandlesChildPaths => false;

    /// <summary>Last reported position in physical pixels; the X11 pointer until a script answers.</summary>
    public PixelPoint? Position
    {
        get
        {
            var x = Interlocked.Read(ref _x);
            return x == long.MinValue ? X11.Pointer : new PixelPoint((int)x, (int)Interlocked.Read(ref _y));
        }
    }

    private async Task StartAsync()
    {
        try
        {
            Bus.Session.AddMethodHandler(this);
            _registered = true;
            var script =
                "// BelsaRel: where the pointer is, for click highlights in a screen recording.\n" +
                "(function () {\n" +
                "    var last = 0;\n" +
                "    function send() {\n" +
                "        var p = workspace.cursorPos;\n" +
                $"        callDBus({KWinScript.Literal("com.belsarel.BelsaRelCapture")}, {KWinScript.Literal(ObjectPath)}, "
                    + $"{KWinScript.Literal(Interface)}, \"Moved\", p.x, p.y);\n" +
                "    }\n" +
                "    workspace.cursorPosChanged.connect(function () {\n" +
                "        var now = Date.now();\n" +
                "        if (now - last < 8) return;\n" +
                "        last = now;\n" +
                "        send();\n" +
                "    });\n" +
                "    send();\n" +
                "})();";
            var loaded = await KWinScript.LoadAsync("pointer", script);
            // Disposal can happen while the script is still loading, and Dispose then finds no
            // script to release, so the loaded one is released here.
            if (_disposed) { if (loaded != null) await loaded.DisposeAsync(); return; }
            _script = loaded;
        }
        catch { }
    }

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        var message = context.Request;
        if (message.InterfaceAsString != Interface || message.MemberAsString != "Moved")
        {
            context.ReplyUnknownMethodError();
            return default;
        }
        var reader = message.GetBodyReader();
        // The coordinates may arrive as any of these types.
        double px, py;
        switch (message.SignatureAsString)
        {
            case "dd": px = reader.ReadDouble(); py = reader.ReadDouble(); break;
            case "ii": px = reader.ReadInt32(); py = reader.ReadInt32(); break;
            case "xx": px = reader.ReadInt64(); py = reader.ReadInt64(); break;
            case "uu": px = reader.ReadUInt32(); py = reader.ReadUInt32(); break;
            default: context.ReplyUnknownMethodError(); return default;
        }
        // _y is written before _x, so once Position sees a real _x, a matching _y has already been
        // stored.
        Interlocked.Exchange(ref _y, (long)Math.Round(py * _scale));
        Interlocked.Exchange(ref _x, (long)Math.Round(px * _scale));
        // Callers that send the call without expecting a reply get none; everyone else gets an
        // empty reply.
        if (!context.NoReplyExpected)
        {
            using var writer = context.CreateReplyWriter(null);
            context.Reply(writer.CreateMessage());
        }
        return default;
    }

    public void Dispose()
    {
        _disposed = true;
        if (_registered)
        {
            try { Bus.Session.RemoveMethodHandler(ObjectPath); }
            catch { }
            _registered = false;
        }
        var script = _script;
        _script = null;
        // The script is released without waiting, so Dispose never blocks on KWin.
        if (script != null) _ = script.DisposeAsync().AsTask();
    }
}
