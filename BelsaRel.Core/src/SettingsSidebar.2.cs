namespace BelsaRel.Core;

// The width of the settings window's section list, kept apart from the window: the widest entry
// in the list is whichever translation is longest, and the languages do not agree on which entry
// that is.
public static class SettingsSidebar
{
	// The narrowest the list may get, wide enough for most titles to sit on one line on their own.
	public const double MinimumWidth = 180.0;

	// Icons and the gaps between them, the border, and slack for the text being rendered in a
	// slightly different font to the one being measured here.
	private const double GroupOverhead = 76.0;

	// The width for a list whose entries are `titleWidths` wide.
	public static double Width(IEnumerable<double> titleWidths)
	{
		// An empty list gives the width of the overhead alone, and the result is never below
		// MinimumWidth. For a widest title of 120 it is 76 + 120 + 8 = 204.
		return Math.Max(MinimumWidth, Math.Ceiling(GroupOverhead + titleWidths.DefaultIfEmpty(0).Max() + 8.0));
	}
}
