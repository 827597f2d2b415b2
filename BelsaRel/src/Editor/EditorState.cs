/*
 * Records the editor's pending changes as one immutable value whose equality compares list
 * contents, letting callers detect an untouched state.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;

namespace BelsaRel.Editor;

internal sealed record EditorState
{
    public ImmutableList<Annotation> Annotations { get; init; } = [];

    public Rect? Crop { get; init; }

    public BackgroundSettings Background { get; init; } = new();

    public ImmutableList<ImageEdit> ImageEdits { get; init; } = [];

    public EdgeEffects Edges { get; init; } = new(Torn: null, Fade: false);

    /// <summary>
    /// True only when every property still equals its default initializer.
    /// </summary>
    public bool IsUnedited => Equals(new EditorState());

    public bool Equals(EditorState? other) =>
        other is not null
        && Crop == other.Crop
        && Background == other.Background
        && Annotations.SequenceEqual(other.Annotations)
        && ImageEdits.SequenceEqual(other.ImageEdits)
        && Edges == other.Edges;

    /// <summary>
    /// List counts stand in for list contents, which stays consistent with the element-by-element
    /// Equals.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Crop, Background, Annotations.Count, ImageEdits.Count, Edges);
}
