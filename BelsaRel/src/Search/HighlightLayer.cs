using System.Windows;
using System.Windows.Media;
using BelsaRel.Core;

namespace BelsaRel.Search;

/// <summary>What the search matched, drawn over a thumbnail. Each matched word gets a warm box at its normalized position, which is scaled to the
/// layer's size. The layer takes no mouse input.</summary>
internal sealed class HighlightLayer : FrameworkElement
{
    /// <summary>A translucent yellow fill with an orange edge, which stays findable on any picture.</summary>
    private static readonly Brush Fill = Frozen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x66, 0xFF, 0xD6, 0x0A)));

    /// <summary>
    /// Frozen brushes and pens are shared by every tile's layer.
    /// </summary>
    private static readonly Pen Edge = Frozen(new Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE6, 0xF5, 0xA6, 0x23)), 1));

    public HighlightLayer(IReadOnlyList<IndexedWord> words)
    {
        Words = words;
        IsHitTestVisible = false;
    }

    public IReadOnlyList<IndexedWord> Words { get; }

    /// <summary>
    /// Coordinates are fractions of the layer's size, padded 1.5 pixels on each side, and each box
    /// is at least 2 pixels tall before padding. On a 200-wide layer, X 0.25 and Width 0.5 give a
    /// box from 48.5 that is 103 wide. Before layout ActualWidth is 0, so every box collapses near
    /// the corner.
    /// </summary>
    public IEnumerable<Rect> Boxes() => Words.Select(word => new Rect(
        word.X * ActualWidth - 1.5,
        word.Y * ActualHeight - 1.5,
        word.Width * ActualWidth + 3,
        Math.Max(2, word.Height * ActualHeight) + 3));

    protected override void OnRender(DrawingContext drawing)
    {
        foreach (var box in Boxes())
        {
            drawing.DrawRoundedRectangle(Fill, Edge, box, 2, 2);
        }
    }

    /// <summary>A frozen brush or pen can be shared and drawn without change tracking.</summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
