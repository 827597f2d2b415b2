using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace BelsaRel.Editor;

/// <summary>The fixed preset gradients offered as background chips, plus the solid fills. Authored as
/// stops rather than two endpoints, so a preset may carry two or three stops.</summary>
internal sealed record GradientPreset(Color[] Colors, double Angle) {
    /// <summary>All presets in chip order.</summary>
    public static readonly GradientPreset[] All = [
        new([Hex(0x7F7FD5), Hex(0x86A8E7), Hex(0x91EAE4)], 35),
        new([Hex(0xFF9A8B), Hex(0xFF6A88), Hex(0xFF99AC)], 45),
        new([Hex(0xA18CD1), Hex(0xFBC2EB)], 60),
        new([Hex(0x84FAB0), Hex(0x8FD3F4)], 30),
        new([Hex(0xF6D365), Hex(0xFDA085)], 45),
        new([Hex(0x4FACFE), Hex(0x00F2FE)], 90),
        new([Hex(0x43E97B), Hex(0x38F9D7)], 45),
        new([Hex(0x30CFD0), Hex(0x330867)], 70),
        new([Hex(0xFA709A), Hex(0xFEE140)], 30),
        new([Hex(0x667EEA), Hex(0x764BA2)], 45),
        new([Hex(0x232526), Hex(0x414345)], 60),
        new([Hex(0x0F2027), Hex(0x203A43), Hex(0x2C5364)], 45),
    ];
    /// <summary>The solid row: white, light gray, gray, near-black.</summary>
    public static readonly Color[] Solids = [
        Hex(0xFFFFFF), Hex(0xECECF0), Hex(0x8E8E93), Hex(0x1C1C1E),
    ];

    /// <summary>
    /// An out-of-range chip index picks the nearest end instead of throwing: -1 gives the first
    /// preset, 99 the last.
    /// </summary>
    public static GradientPreset At(int index) => All[System.Math.Clamp(index, 0, All.Length - 1)];

    /// <summary>The two CSS-linear-gradient endpoints for a fill, spanning the rect for the angle.</summary>
    public (Point start, Point end) Points(Rect rect) {
        var radians = Angle * System.Math.PI / 180.0;
        var dx = System.Math.Cos(radians);
        var dy = System.Math.Sin(radians);
        // Half the rect's extent along the gradient direction, so each endpoint lies on the line
        // through the farthest corner. At 90 degrees dx is about 0 and dy is 1, so this is half
        // the height.
        var halfProjection = (System.Math.Abs(dx) * rect.Width + System.Math.Abs(dy) * rect.Height) / 2.0;
        var center = Geo.Center(rect);
        return (new(center.X - dx * halfProjection, center.Y - dy * halfProjection),
                new(center.X + dx * halfProjection, center.Y + dy * halfProjection));
    }

    /// <summary>A frozen brush using the rect and angle directly: WPF's LinearGradientBrush lays its
    /// stops at ratio i/(N-1) along the local Start-to-End vector, which reproduces CSS at any angle
    /// for any stop count.</summary>
    public Brush BrushFor(Rect rect) {
        var (start, end) = Points(rect);
        // Absolute mapping puts the endpoints in the rect's own coordinates rather than the 0..1
        // bounds of whatever element is painted.
        var brush = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = start, EndPoint = end };
        AddStops(brush);
        // Freezing makes the brush immutable, so it can be shared and used from any thread.
        brush.Freeze();
        return brush;
    }

    /// <summary>An object-bounding brush that fills whatever control it is set as the background of.</summary>
    public Brush SwatchBrush() {
        // A fixed top-left to bottom-right diagonal that ignores Angle; the default relative
        // mapping fits it to the control's bounds.
        var brush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 1) };
        AddStops(brush);
        brush.Freeze();
        return brush;
    }

    private void AddStops(LinearGradientBrush brush) {
        // The Max guard keeps a single stop from dividing by zero, placing it at offset 0; with no
        // colors the brush gets no stops.
        for (var index = 0; index < Colors.Length; index++)
            brush.GradientStops.Add(new(Colors[index], (double)index / System.Math.Max(Colors.Length - 1, 1)));
    }

    private static Color Hex(uint hex) => ColorMath.FromHex(hex);
}
