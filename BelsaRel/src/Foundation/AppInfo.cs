using System.IO;
using System.Reflection;

namespace BelsaRel.Foundation;

/// <summary>The program's name, version and the folders it keeps its files in.</summary>
public static class AppInfo
{
    /// <summary>
    /// Set by tests (environment variable BELSAREL_TEST_FOLDER): settings and data then live
    /// there, and the real monitors and windows are left alone.
    /// </summary>
    public static string? TestFolder { get; } = Environment.GetEnvironmentVariable("BELSAREL_TEST_FOLDER") is { Length: > 0 } folder ? folder : null;

    private static readonly Assembly Program = typeof(AppInfo).Assembly;

    /// <summary>Three parts, as shown in About and sent with reviews: 1.4.2.</summary>
    public static string Version { get; } = (Program.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    public static string Copyright { get; } = Program.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    /// <summary>Roaming settings: %APPDATA%\BelsaRel.</summary>
    public static string SettingsFolder => Path.Combine(TestFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelsaRel");

    /// <summary>Data kept on this PC only (search index, edits): %LOCALAPPDATA%\BelsaRel.</summary>
    public static string LocalDataFolder => Path.Combine(TestFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelsaRel");

    /// <summary>The temporary folder the program's own temporary folders go in.</summary>
    public static string TemporaryRoot => TestFolder ?? Path.GetTempPath();
}
