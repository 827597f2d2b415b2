namespace BelsaRel.Editor;

/// <summary>Quarter turns clockwise, positive.</summary>
internal sealed record RotateEdit(int Turns) : ImageEdit;

/// <summary>
/// False flips vertically; the record holds no other axis.
/// </summary>
internal sealed record FlipEdit(bool Horizontal) : ImageEdit;

/// <summary>Crop in source-pixel space.</summary>
internal sealed record CropEdit(Avalonia.Rect Rect) : ImageEdit;
