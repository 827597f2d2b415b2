namespace BelsaRel.Core;

/// <summary>
/// Sizes the Settings sidebar from its own content. The sidebar is a content-sized
/// column, not a fixed one, and stays wide enough for its labels.
/// </summary>
public static class SettingsSidebar
{
    /// <summary>Narrowest the sidebar may be, in device-independent pixels.</summary>
    public const double MinimumWidth = 180;

    /// <summary>Width for the given item labels, in device-independent pixels.</summary>
    /// <remarks>
    /// A fixed 76-pixel lead and an 8-pixel trailing margin surround the widest label,
    /// rounded up so nothing is cut.
    /// </remarks>
    public static double Width(IEnumerable<double> titleWidths)
    {
        // An empty list gives 0 instead of throwing, so the width falls back to MinimumWidth.
        var widest = titleWidths.DefaultIfEmpty(0).Max();
        // A widest label of 120.3 gives ceil(204.3) = 205. Any label narrower than 96 gives 180.
        return Math.Max(MinimumWidth, Math.Ceiling(76 + widest + 8));
    }
}
