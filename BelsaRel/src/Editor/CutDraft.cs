using System.Windows;

namespace BelsaRel.Editor;

/// <summary>A drag that has not committed yet.</summary>
internal readonly record struct CutDraft(CutAxis Axis, double Start, double Length)
{
    /// <summary>
    /// The band's rectangle within a surface of the given size.
    /// </summary>
    public Rect RectIn(Size size) => CutOut.BandRect(Axis, Start, Length, size);
}
