/*
 * Declares a pixel array with its size, and a cut edit that never reports making pixels
 * transparent.
 */
using System.Windows;

namespace BelsaRel.Editor;

internal readonly record struct PixelBuffer(byte[] Pixels, int Width, int Height);

internal sealed record CutEdit(CutAxis Axis, double Start, double Length, CutSeam Seam) : ImageEdit
{
    public override bool MakesTransparent => false;
}
