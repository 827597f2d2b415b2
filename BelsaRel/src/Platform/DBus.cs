/*
 * Keeps one shared session-bus connection and builds each method call by hand: the caller supplies
 * the signature string and a body writer, and the request is serialised into a message before it
 * is sent. ConnectAsync must run first, because every call reads the connection through Session,
 * which throws until then. Property reads and owner checks are thin calls on that path, and the
 * extension methods turn nested variants into numbers. Desktop reads the session type from
 * environment variables once, caches one owner check per service and looks helper programs up on
 * PATH.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace BelsaRel.Platform;

// All D-Bus traffic goes through this class, on the raw Tmds.DBus.Protocol layer:
// each call writes its own signature and arguments.

public static class Bus
{
    /// <summary>
    /// Null until ConnectAsync completes, so Session throws for any call made before a connection
    /// exists.
    /// </summary>
    static DBusConnection? s_session;
    public static DBusConnection Session =>
        s_session ?? throw new System.InvalidOperationException("Bus.ConnectAsync was not called");

    public static async Task ConnectAsync()
    {
        // A second call returns at once and keeps the first connection.
        if (s_session is not null) return;
        var address = DBusAddress.Session ?? throw new System.InvalidOperationException("No D-Bus session bus (DBUS_SESSION_BUS_ADDRESS)");
        var connection = new DBusConnection(address);
        await connection.ConnectAsync();
        // Assigned only after the connect succeeds, so a failed connect leaves Session still
        // throwing and a later ConnectAsync can try again.
        s_session = connection;
    }

    /// <summary>
    /// The read callback turns the reply message into T, as GetPropertyAsync does when it reads one
    /// variant.
    /// </summary>
    public static Task<T> CallAsync<T>(string destination, string path, string @interface, string member, string? signature, BodyWriter? body, MessageValueReader<T> read)
    {
        var connection = Session;
        return connection.CallMethodAsync(Build(connection, destination, path, @interface, member, signature, body), read);
    }

    public static Task CallAsync(string destination, string path, string @interface, string member, string? signature = null, BodyWriter? body = null)
    {
        var connection = Session;
        return connection.CallMethodAsync(Build(connection, destination, path, @interface, member, signature, body));
    }

    /// <summary>
    /// The writer is disposed in the finally block whether the header or the body writing throws;
    /// only the created message buffer leaves this method.
    /// </summary>
    static MessageBuffer Build(DBusConnection connection, string destination, string path, string @interface, string member, string? signature, BodyWriter? body)
    {
        var writer = connection.GetMessageWriter();
        try
        {
            writer.WriteMethodCallHeader(destination, path, @interface, member, signature);
            // The signature in the header must describe exactly what body writes, for example "ss"
            // for two strings; a null body sends no arguments.
            body?.Invoke(ref writer);
            return writer.CreateMessage();
        }
        finally
        {
            writer.Dispose();
        }
    }

    // D-Bus properties (interface org.freedesktop.DBus.Properties).

    public static Task<VariantValue> GetPropertyAsync(string destination, string path, string @interface, string property)
        => CallAsync(destination, path, "org.freedesktop.DBus.Properties", "Get", "ss",
            (ref MessageWriter w) => { w.WriteString(@interface); w.WriteString(property); },
            (Message m, object? _) => m.GetBodyReader().ReadVariantValue());

    /// <summary>
    /// Any failure gives false, including a call made before ConnectAsync, because Session throws
    /// inside the try.
    /// </summary>
    public static async Task<bool> HasOwnerAsync(string name)
    {
        try
        {
            return await CallAsync("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "NameHasOwner", "s",
                (ref MessageWriter w) => w.WriteString(name),
                (Message m, object? _) => m.GetBodyReader().ReadBool());
        }
        catch { return false; }
    }

    // ------------------------------------------------------------------
    // Variant values.

    public static VariantValue? Get(this Dictionary<string, VariantValue> values, string key)
        => values.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Variant unwrapping: a `v` element's value may itself be a `v`.
    /// </summary>
    public static VariantValue Unwrap(this VariantValue value)
    {
        while (value.Type == VariantValueType.Variant) value = value.GetVariantValue();
        // The loop strips any depth of nesting, so a variant inside a variant inside a variant
        // yields the innermost value.
        return value;
    }

    public static long AsInt64(this VariantValue value)
    {
        value = value.Unwrap();
        // A Double is cast to long, which truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
        // Strings and other non-numeric types throw.
        return value.Type switch
        {
            var t when t == VariantValueType.Byte => value.GetByte(),
            var t when t == VariantValueType.Int16 => value.GetInt16(),
            var t when t == VariantValueType.UInt16 => value.GetUInt16(),
            var t when t == VariantValueType.Int32 => value.GetInt32(),
            var t when t == VariantValueType.UInt32 => value.GetUInt32(),
            var t when t == VariantValueType.Int64 => value.GetInt64(),
            var t when t == VariantValueType.UInt64 => (long)value.GetUInt64(),
            var t when t == VariantValueType.Double => (long)value.GetDouble(),
            _ => throw new System.InvalidCastException($"{value.Type} is not a number"),
        };
    }

    public static double AsDouble(this VariantValue value)
    {
        value = value.Unwrap();
        // Integer types go through AsInt64 and widen to double, so a UInt32 of 7 gives 7.0.
        return value.Type == VariantValueType.Double ? value.GetDouble() : value.AsInt64();
    }
}

/// <summary>
/// How Capture finds out what it is running under, and which brokers and tools it has.
/// </summary>

public static class Desktop
{
    /// <summary>
    /// Evaluated once: either XDG_SESSION_TYPE equals "wayland" in any case, or WAYLAND_DISPLAY is
    /// non-empty.
    /// </summary>
    public static bool IsWayland { get; } =
        string.Equals(System.Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", System.StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
    /// <summary>
    /// XDG_CURRENT_DESKTOP is a colon-separated list, so "KDE:plasma" matches on its first entry.
    /// </summary>
    public static bool IsKde { get; } =
        (System.Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "").Split(':').Contains("KDE", System.StringComparer.OrdinalIgnoreCase)
        || System.Environment.GetEnvironmentVariable("KDE_FULL_SESSION") == "true";
    /// <summary>
    /// Recomputed on each read; a Wayland session that also sets DISPLAY still counts as Wayland,
    /// not X11.
    /// </summary>
    public static bool IsX11 => !IsWayland && !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("DISPLAY"));

    /// <summary>
    /// Lazy keeps the first Task, so later callers await the same query. A false result from a
    /// query made before ConnectAsync stays cached.
    /// </summary>
    static readonly System.Lazy<Task<bool>> s_kwin = new(() => Bus.HasOwnerAsync("org.kde.KWin"));
    static readonly System.Lazy<Task<bool>> s_portal = new(() => Bus.HasOwnerAsync("org.freedesktop.portal.Desktop"));
    static readonly System.Lazy<Task<bool>> s_kglobalaccel = new(() => Bus.HasOwnerAsync("org.kde.kglobalaccel"));

    public static Task<bool> HasKWinAsync() => s_kwin.Value;
    public static Task<bool> HasPortalAsync() => s_portal.Value;
    public static Task<bool> HasKGlobalAccelAsync() => s_kglobalaccel.Value;

    /// <summary>
    /// wl-copy, killall and the rest are found on PATH rather than under /usr/bin.
    /// </summary>
    public static string? FindProgram(string name)
    {
        // Directories are searched in PATH order, empty entries are skipped, and the first match
        // wins; an unset PATH gives null.
        foreach (var dir in (System.Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var path = System.IO.Path.Combine(dir, name);
            if (System.IO.File.Exists(path)) return path;
        }
        return null;
    }
}
