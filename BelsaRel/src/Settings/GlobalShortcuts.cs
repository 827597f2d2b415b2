using System;
using BelsaRel.Platform;
using Tmds.DBus.Protocol;

namespace BelsaRel.Settings;

/// <summary>Asks KGlobalAccel to block or release global shortcuts, so a shortcut being recorded
/// is not taken by another global binding.</summary>
static class GlobalShortcuts
{
    /// <summary>Fires off the call without waiting. Where no KGlobalAccel daemon is present the call
    /// is skipped, and any failure is swallowed.</summary>
    public static async void Block(bool block)
    {
        // In an async void method an escaping exception would go to the synchronization context,
        // not the caller. Everything therefore stays inside the try.
        try
        {
            if (!await Desktop.HasKGlobalAccelAsync()) return;   // no daemon, no method: skip the call
            // Signature "b" is a single boolean: true blocks, false releases.
            await Bus.CallAsync("org.kde.kglobalaccel", "/kglobalaccel", "org.kde.KGlobalAccel",
                "blockGlobalShortcuts", "b", (ref MessageWriter w) => w.WriteBool(block));
        }
        catch { }
    }
}
