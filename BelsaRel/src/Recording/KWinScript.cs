/*
 * Loads JavaScript into KWin's scripting service over D-Bus and returns an object whose disposal
 * unloads it and deletes its file. LoadAsync writes the source to a temporary file, removes any
 * script already loaded under the same plugin name, asks KWin to load the file, then calls start.
 * A missing KWin, a negative index or any exception yields null instead of throwing.
 */
using System.Text.Json;
using BelsaRel.Foundation;
using BelsaRel.Platform;
using Tmds.DBus.Protocol;

namespace BelsaRel.Recording;

/// <summary>Load a temporary KWin JavaScript script over D-Bus and remove it afterwards.</summary>
internal sealed class KWinScript : IAsyncDisposable
{
    private const string Service = "org.kde.KWin", ScriptingPath = "/Scripting", ScriptingInterface = "org.kde.kwin.Scripting";
    private readonly string _plugin;
    private readonly string _file;
    private bool _unloaded;

    private KWinScript(string plugin, string file)
    {
        _plugin = plugin;
        _file = file;
    }

    public static async Task<KWinScript?> LoadAsync(string name, string source)
    {
        try
        {
            if (!await Desktop.HasKWinAsync()) return null;
            // The process id keeps plugin names from different processes apart, while repeated
            // loads of one name within a process share a plugin name.
            var plugin = $"belsarel-{name}-{Environment.ProcessId}";
            Directory.CreateDirectory(AppInfo.TemporaryFolder);
            var file = Path.Combine(AppInfo.TemporaryFolder, "kwin-" + name + ".js");
            await File.WriteAllTextAsync(file, source);
            // A script still loaded under this plugin name is unloaded first, so the new source
            // takes its place.
            if (await IsLoadedAsync(plugin)) await UnloadAsync(plugin);
            var index = await Bus.CallAsync<int>(Service, ScriptingPath, ScriptingInterface, "loadScript", "ss",
                (ref MessageWriter w) => { w.WriteString(file); w.WriteString(plugin); }, (m, _) => m.GetBodyReader().ReadInt32());
            // KWin reports a failed load with a negative index, in which case start is never
            // called.
            if (index < 0) return null;
            await Bus.CallAsync(Service, ScriptingPath, ScriptingInterface, "start");
            return new KWinScript(plugin, file);
        }
        catch
        {
            return null;
        }
    }

    private static Task<bool> IsLoadedAsync(string plugin) => Bus.CallAsync<bool>(Service, ScriptingPath, ScriptingInterface, "isScriptLoaded", "s", (ref MessageWriter w) => w.WriteString(plugin), (m, _) => m.GetBodyReader().ReadBool());

    private static Task UnloadAsync(string plugin) => Bus.CallAsync<bool>(Service, ScriptingPath, ScriptingInterface, "unloadScript", "s", (ref MessageWriter w) => w.WriteString(plugin), (m, _) => m.GetBodyReader().ReadBool());

    public async ValueTask DisposeAsync()
    {
        // Disposal runs at most once, and failures of both the unload and the delete are ignored.
        if (_unloaded) return;
        _unloaded = true;
        try { await UnloadAsync(_plugin); }
        catch { }
        try { File.Delete(_file); }
        catch { }
    }

    /// <summary>Escape <paramref name="text" /> as a JavaScript string literal for generated scripts.</summary>
    public static string Literal(string text) => JsonSerializer.Serialize(text);
}
