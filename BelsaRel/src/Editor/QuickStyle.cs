/*
 * Builds the preset annotation looks that the palette shows for each tool, and turns a look into a
 * sample annotation. Make is the only place where the per-tool extras are set, For goes back
 * through it, and the Tile helper in BuiltIn also calls it. Each extra is kept only when the
 * ToolInfo checks (or, for arrow style, Tool.Arrow) say the tool owns it, and is null otherwise.
 * Because For first replaces nulls with the defaults, moving a style to a tool that lacks an extra
 * and then back loses that extra. For example, a Straight arrow style passed through
 * For(Tool.Line) and then For(Tool.Arrow) comes back Tapered.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using BelsaRel.Core;

namespace BelsaRel.Editor;

/// <summary>
/// One built-in quick style: a full annotation look -- color, size, shadow plus the per-tool
/// extras. Whatever a tool does not own is null and leaves that property alone, so a style
/// fits more than one tool.
/// </summary>
internal sealed record QuickStyle(Color Color, double Size, bool Shadow)
{
    /// <summary>
    /// Null when ToolInfo.UsesTextStyle is false for the tool the style was made for; For and
    /// Sample read null as Plain.
    /// </summary>
    public TextStyle? TextStyle { get; init; }

    /// <summary>
    /// Set only when the style was made for Tool.Arrow; every other tool gets null, which For and
    /// Sample read as Tapered.
    /// </summary>
    public ArrowStyle? ArrowStyle { get; init; }

    /// <summary>
    /// Null unless ToolInfo.UsesDash holds for the tool, so a dashed tile keeps its dash only on
    /// tools that use it; null is read as false.
    /// </summary>
    public bool? Dashed { get; init; }

    /// <summary>
    /// Gated by ToolInfo.UsesFill, but it can also be null for a fill tool when no fill color was
    /// given, so null alone does not show that the tool lacks fill.
    /// </summary>
    public Color? FillColor { get; init; }

    /// <summary>
    /// Set for any fill tool even when FillColor is null, with 0.3 as the default. Make multiplies
    /// it by 100, passes that through Geo.Round and divides by 100 again, so it is kept at
    /// hundredths, as 0.15 or 0.3 in the tiles.
    /// </summary>
    public double? FillOpacity { get; init; }

    /// <summary>
    /// A style for a tool: color, size and shadow plus the per-tool extras -- what the tool owns,
    /// this carries, and whatever the tool does not own is left null to leave that property alone.
    /// </summary>
    public static QuickStyle Make(Color color, double size, bool shadow, Tool tool,
        TextStyle textStyle = BelsaRel.Editor.TextStyle.Plain,
        ArrowStyle arrowStyle = BelsaRel.Editor.ArrowStyle.Tapered,
        bool dashed = false,
        Color? fillColor = null,
        double fillOpacity = 0.3) => new(color, size, shadow)
    {
        TextStyle = ToolInfo.UsesTextStyle(tool) ? textStyle : null,
        ArrowStyle = tool is Tool.Arrow ? arrowStyle : null,
        Dashed = ToolInfo.UsesDash(tool) ? dashed : null,
        FillColor = ToolInfo.UsesFill(tool) ? fillColor : null,
        FillOpacity = ToolInfo.UsesFill(tool) ? Geo.Round(fillOpacity * 100) / 100 : null
    };

    /// <summary>Shapes the style for a tool -- what the styled tool has to know about itself.</summary>
    public QuickStyle For(Tool tool) => Make(Color, Size, Shadow, tool,
        TextStyle ?? BelsaRel.Editor.TextStyle.Plain, ArrowStyle ?? BelsaRel.Editor.ArrowStyle.Tapered, Dashed ?? false, FillColor, FillOpacity ?? 0.3);

    /// <summary>
    /// Builds a preview annotation of the given shape and scale. Null extras are replaced with the
    /// same defaults that Make uses (Plain, Tapered, not dashed, 0.3 opacity), so the annotation
    /// always gets concrete values. FillColor is the one extra passed through as it stands, null
    /// included.
    /// </summary>
    public Annotation Sample(AnnotationShape shape, double scale)
        => new(shape, Color, Size, Shadow, TextStyle ?? BelsaRel.Editor.TextStyle.Plain, scale)
        {
            ArrowStyle = ArrowStyle ?? BelsaRel.Editor.ArrowStyle.Tapered,
            Dashed = Dashed ?? false,
            FillColor = FillColor,
            FillOpacity = FillOpacity ?? 0.3
        };

    /// <summary>The built-in styles for a tool: six concrete looks the palette draws as tiles.</summary>
    public static IReadOnlyList<QuickStyle> BuiltIn(Tool tool)
    {
        // The named colors are built again on each call and shared by the tile lists of all tools
        // below.
        var red = ColorMath.FromHex(0xFF3B47);
        var orange = ColorMath.FromHex(0xFF9500);
        var yellow = ColorMath.FromHex(0xFFCC00);
        var green = ColorMath.FromHex(0x34C759);
        var blue = ColorMath.FromHex(0x0A84FF);
        var purple = ColorMath.FromHex(0xAF52DE);
        var pink = ColorMath.FromHex(0xFF2D92);
        var dark = ColorMath.FromHex(0x1C1C1E);
        var white = ColorMath.FromHex(0xFFFFFF);

        // Make for the tool asked for, with the shadow on unless a tile says otherwise.
        QuickStyle Tile(Color color, double size, bool shadow = true,
            TextStyle text = BelsaRel.Editor.TextStyle.Plain, ArrowStyle arrow = BelsaRel.Editor.ArrowStyle.Tapered,
            bool dashed = false, Color? fill = null, double opacity = 0.3)
            => Make(color, size, shadow, tool, text, arrow, dashed, fill, opacity);

        // Every tool listed here gets six tiles, and any other tool gets an empty list. Each tile
        // goes through Make for the asked-for tool, so an extra named in a tile survives only if
        // that tool owns it. For example, the dashed Straight arrow keeps Dashed = true only if
        // ToolInfo.UsesDash(Tool.Arrow) holds, and is null otherwise. Rectangle and Ellipse share
        // one list that differs only in the sixth tile, where a rectangle gets a dashed purple
        // fill at 0.15 and an ellipse gets a plain pink at size 6.
        return tool switch
        {
            Tool.Arrow =>
            [
                Tile(red, 5, true, arrow: BelsaRel.Editor.ArrowStyle.Tapered),
                Tile(blue, 4, true, arrow: BelsaRel.Editor.ArrowStyle.Straight),
                Tile(dark, 4, shadow: false, arrow: BelsaRel.Editor.ArrowStyle.Double),
                Tile(orange, 5, true, arrow: BelsaRel.Editor.ArrowStyle.Curved),
                Tile(red, 4, true, arrow: BelsaRel.Editor.ArrowStyle.Straight, dashed: true),
                Tile(white, 6, true, arrow: BelsaRel.Editor.ArrowStyle.Tapered)
            ],
            Tool.Rectangle or Tool.Ellipse =>
            [
                Tile(red, 4, true),
                Tile(blue, 4, true, fill: blue, opacity: 0.2),
                Tile(green, 3, shadow: false, dashed: true),
                Tile(yellow, 6, shadow: false, fill: yellow, opacity: 0.3),
                Tile(dark, 2, shadow: false),
                tool == Tool.Rectangle
                    ? Tile(purple, 4, true, dashed: true, fill: purple, opacity: 0.15)
                    : Tile(pink, 6, true)
            ],
            Tool.FilledRectangle =>
            [
                Tile(dark, 4, shadow: false),
                Tile(white, 4, true),
                Tile(yellow, 4, shadow: false),
                Tile(red, 4, true),
                Tile(blue, 4, true),
                Tile(green, 4, true)
            ],
            Tool.Line =>
            [
                Tile(red, 4, true),
                Tile(dark, 2, shadow: false),
                Tile(blue, 4, true, dashed: true),
                Tile(green, 6, true),
                Tile(orange, 4, shadow: false, dashed: true),
                Tile(white, 4, true)
            ],
            Tool.Text =>
            [
                Tile(red, 5, true),
                Tile(dark, 4, shadow: false),
                Tile(white, 5, true),
                Tile(red, 5, true, BelsaRel.Editor.TextStyle.Filled),
                Tile(blue, 5, true, BelsaRel.Editor.TextStyle.Filled),
                Tile(yellow, 5, shadow: false, BelsaRel.Editor.TextStyle.Filled)
            ],
            Tool.Counter =>
            [
                Tile(red, 5, true),
                Tile(blue, 5, true),
                Tile(green, 5, true),
                Tile(orange, 5, true),
                Tile(dark, 4, shadow: false),
                Tile(purple, 6, true)
            ],
            Tool.Highlighter =>
            [
                Tile(yellow, 4, shadow: false),
                Tile(green, 4, shadow: false),
                Tile(pink, 4, shadow: false),
                Tile(blue, 4, shadow: false),
                Tile(orange, 4, shadow: false),
                Tile(yellow, 9, shadow: false)
            ],
            Tool.Pencil =>
            [
                Tile(red, 4, true),
                Tile(dark, 2, shadow: false),
                Tile(blue, 4, true),
                Tile(green, 4, true),
                Tile(white, 4, true),
                Tile(orange, 6, true)
            ],
            Tool.Callout =>
            [
                Tile(red, 4, true),
                Tile(blue, 4, true),
                Tile(dark, 3, shadow: false),
                Tile(yellow, 4, shadow: false, BelsaRel.Editor.TextStyle.Filled),
                Tile(blue, 4, true, BelsaRel.Editor.TextStyle.Filled),
                Tile(dark, 4, true, BelsaRel.Editor.TextStyle.Filled)
            ],
            Tool.Magnify =>
            [
                Tile(red, 4, true),
                Tile(blue, 4, true),
                Tile(dark, 3, shadow: false),
                Tile(white, 5, true),
                Tile(orange, 4, true),
                Tile(green, 4, true)
            ],
            Tool.Stamp =>
            [
                Tile(red, 5, true),
                Tile(green, 5, true),
                Tile(orange, 5, true),
                Tile(blue, 5, true),
                Tile(dark, 5, shadow: false),
                Tile(white, 5, true)
            ],
            _ => Array.Empty<QuickStyle>()
        };
    }
}
