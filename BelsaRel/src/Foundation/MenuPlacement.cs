namespace BelsaRel.Foundation;

using System.Reflection;
using System.Windows;

/// <summary>Put every menu back on its own button. WPF's <c>MenuItem</c> follows
/// <c>SystemParameters.MenuDropAlignment</c>, a machine-wide setting that flips which side submenus
/// open on. WPF keeps that setting in a private static field; clearing the field makes menus open
/// in the standard direction.</summary>
internal static class MenuPlacement
{
    static bool _hooked;

    static readonly FieldInfo? Field = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.Static | BindingFlags.NonPublic);

    /// <summary>
    /// False when the private field is not found in this WPF build; Apply then does nothing.
    /// </summary>
    public static bool Supported => Field != null;

    /// <summary>Call before any window opens. Clears the alignment now and again whenever the
    /// system parameters change, so a later change can't put menus on the other side.</summary>
    public static void UseStandardAlignment()
    {
        Apply();
        // Guards against attaching a second handler when this is called again; the clear itself
        // still runs every time.
        if (_hooked) { return; }
        _hooked = true;
        SystemParameters.StaticPropertyChanged += (_, _) => Apply();
    }

    static void Apply()
    {
        // Writes only when the setting is actually on, which also keeps the handler from doing
        // work on every unrelated parameter change.
        if (Field != null && SystemParameters.MenuDropAlignment) { Field.SetValue(null, false); }
    }
}
