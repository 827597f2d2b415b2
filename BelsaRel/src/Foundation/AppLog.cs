namespace BelsaRel.Foundation;

using System;
using System.IO;

/// <summary>One place an exception gets recorded: <c>log.txt</c> in the preferences folder. A diagnostic
/// that must never itself throw, so the writer swallows failures; a caller may install its own
/// <see cref="Sink"/> to receive the entries instead. Each call appends the entry directly to the file.</summary>
internal static class AppLog
{
    internal static Action<string>? Sink;

    public static void Write(string text)
    {
        // Read once into a local so a sink cleared on another thread between the check and the
        // call can't be invoked as null.
        Action<string>? sink = Sink;
        if (sink != null) { sink(text); return; }
        try
        {
            Directory.CreateDirectory(Preferences.Folder);
            // Each entry gets a "u" timestamp and ends with a blank line, so multi-line exception
            // text stays visibly separated from the next entry.
            File.AppendAllText(Path.Combine(Preferences.Folder, "log.txt"),
                $"{DateTime.Now:u}  {text}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception) { }
    }
}
