using BelsaRel.Core;

namespace BelsaRel.Editor;

/// <summary>
/// What the editor's bottom bar asks of its window: the exports, the drag out, giving the canvas
/// the keyboard back, the before/after GIF and reading the codes in the picture.
/// </summary>
internal sealed record EditorActions(
    Action Copy,
    Action Save,
    Action SaveAs,
    Action Pin,
    Action Share,
    Action<DependencyObject> DragOut,
    Action FocusCanvas,
    Action<BeforeAfterGifOptions> ExportGif,
    Action ReadCodes);
