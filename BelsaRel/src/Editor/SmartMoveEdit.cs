/*
 * Records a move whose vacated source area is repainted from Fill's pixels.
 */
using System.Windows;

namespace BelsaRel.Editor;

internal sealed record SmartMoveEdit(Rect Source, Vector Offset, FilledPixels Fill) : ImageEdit
{
    public override bool MakesTransparent => Fill.HasTransparency;
}
