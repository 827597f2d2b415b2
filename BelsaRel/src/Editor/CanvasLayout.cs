using System;
using System.Windows;

namespace BelsaRel.Editor;

/// <summary>
/// Where the composition's canvas sits inside the editor window at the
/// current zoom. One layout drives the transforms and every hit test.
/// </summary>
internal readonly record struct CanvasLayout(Composition Composition, double Zoom, Point Origin)
{
    /// <summary>
    /// View fits in the view area, leaving a margin around it.
    /// </summary>
    private const double Margin = 28;

    public static CanvasLayout Make(Size view, EditorDocument document, double dpi)
    {
        Composition composition = Composition.Make(document.ImageSize, document.State, document.Scale, document.Tool == Tool.Crop);
        // The area keeps a 40 unit floor on each side, so a window smaller than the margins still
        // gets a positive fit.
        Size area = new(Math.Max(view.Width - 2 * Margin, 40),
                        Math.Max(view.Height - 2 * Margin, 40));

        // The fit zoom never drops below a small floor, so the canvas never
        // collapses to nothing in a tiny window.
        const double minZoom = 0.02;
        // The floor is divided by the scale; with a scale of 2 it is 0.01.
        double fit = Math.Max(Geo.ScaleToFit(composition.CanvasSize, area, 1 / document.Scale), minZoom / document.Scale);

        // Centered, with the origin rounded to device pixels.
        double width = composition.CanvasSize.Width * fit;
        double height = composition.CanvasSize.Height * fit;
        // Example: dpi 1.5 and an offset of 10.5 give Round(15.75) = 16, so X is 16 / 1.5 ≈ 10.667
        // and lands on a whole device pixel.
        Point origin = new(
            Math.Round((view.Width - width) / 2 * dpi) / dpi,
            Math.Round((view.Height - height) / 2 * dpi) / dpi);

        return new CanvasLayout(composition, fit, origin);
    }

    public Rect CanvasRect => new(Origin, new Size(Composition.CanvasSize.Width * Zoom,
                                                   Composition.CanvasSize.Height * Zoom));

    public Point View(Point image)
    {
        Point canvas = Composition.CanvasPoint(image);
        return new Point(Origin.X + canvas.X * Zoom, Origin.Y + canvas.Y * Zoom);
    }

    public Point Image(Point view) => Composition.ImagePoint(Canvas(view));

    /// <summary>
    /// Inverse of the affine part of View. Make never lets Zoom fall below the floor.
    /// </summary>
    public Point Canvas(Point view) => new((view.X - Origin.X) / Zoom, (view.Y - Origin.Y) / Zoom);

    public Rect ViewRect(Rect image) => new(View(image.TopLeft), View(image.BottomRight));
}
