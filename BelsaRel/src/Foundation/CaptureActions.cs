using BelsaRel.Resources;

namespace BelsaRel.Foundation;

/// <summary>What each capture command is: its plain form, whether it only copies, whether the self-timer applies, its title and glyph.</summary>
public static class CaptureActions
{
    /// <summary>The commands the tray lists first and the shortcuts page shows under Capture.</summary>
    public static IReadOnlyList<CaptureAction> Primary { get; } =
        [CaptureAction.Fullscreen, CaptureAction.Area, CaptureAction.Window, CaptureAction.Scrolling, CaptureAction.Text, CaptureAction.Record];

    /// <summary>The commands that capture and only copy, in the order of their plain forms.</summary>
    public static IReadOnlyList<CaptureAction> CopyVariants { get; } =
        [CaptureAction.FullscreenCopy, CaptureAction.AreaCopy, CaptureAction.WindowCopy];

    /// <summary>A copy variant's plain form (AreaCopy is Area); every other command is its own.</summary>
    public static CaptureAction Base(CaptureAction action) => action switch
    {
        CaptureAction.AreaCopy => CaptureAction.Area,
        CaptureAction.FullscreenCopy => CaptureAction.Fullscreen,
        CaptureAction.WindowCopy => CaptureAction.Window,
        _ => action,
    };

    /// <summary>The capture goes to the clipboard and nowhere else: no save, editor or Quick Access.</summary>
    public static bool CopiesOnly(CaptureAction action) => Base(action) != action;

    /// <summary>
    /// The self-timer waits before a screenshot (full screen, area or window, copied or not). A
    /// scroll, a text capture and a recording start at once: the recording has its own countdown.
    /// </summary>
    public static bool UsesSelfTimer(CaptureAction action) =>
        Base(action) is CaptureAction.Fullscreen or CaptureAction.Area or CaptureAction.Window;

    public static string Title(CaptureAction action) => action switch
    {
        CaptureAction.Fullscreen => Strings.Action_Fullscreen,
        CaptureAction.Area => Strings.Action_Area,
        CaptureAction.Window => Strings.Action_Window,
        CaptureAction.Scrolling => Strings.Action_Scrolling,
        CaptureAction.Text => Strings.Action_Text,
        CaptureAction.Record => Strings.Action_Record,
        CaptureAction.AreaCopy => Strings.Action_AreaCopy,
        CaptureAction.FullscreenCopy => Strings.Action_FullscreenCopy,
        CaptureAction.WindowCopy => Strings.Action_WindowCopy,
        _ => action.ToString(),
    };

    /// <summary>The command's icon, a glyph of the app's IconFont; a copy variant shows its plain form's.</summary>
    public static string Glyph(CaptureAction action) => Base(action) switch
    {
        CaptureAction.Fullscreen => "\uE740",
        CaptureAction.Area => "\uE8B3",
        CaptureAction.Window => "\uE8A7",
        CaptureAction.Scrolling => "\uE74B",
        CaptureAction.Text => "\uE8D2",
        CaptureAction.Record => "\uE7C8",
        _ => "\uE722",
    };
}
