namespace BelsaRel.Core;

// Small rules of the window set, without the Windows types that the window module carries.
public static class WindowKinds
{
	public const long WS_EX_TRANSPARENT = 0x20;
	public const long WS_EX_TOOLWINDOW = 0x80;
	public const long WS_EX_NOACTIVATE = 0x08000000;

	// Tooltips and similar throwaways, which should not appear as captureable windows.
	public static bool IsHelper(long exStyle, byte? layeredAlpha)
	{
		// Either style alone does not mark a helper; it takes transparency, both no-activate and
		// tool-window, or a layered alpha of zero.
		return (exStyle & WS_EX_TRANSPARENT) != 0 || (exStyle & (WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW)) == (WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW)
			|| layeredAlpha == 0;
	}
}
