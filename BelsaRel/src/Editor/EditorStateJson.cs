/*
 * Turns an EditorState into one JSON object and back. Serialize stamps the version and hands each
 * part to a matching private Write overload. Deserialize checks the version and hands each part to
 * a Read method, which falls back to a default when a field is absent. Enums are written as names
 * with a lower-case first letter by Lower and read back case-insensitively by Parse. A mark or an
 * edit that fails to read is dropped on its own. A failure in the crop, background or edges
 * escapes to Deserialize, and the whole state then comes back null.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using BelsaRel.Core;

namespace BelsaRel.Editor;

/// <summary>
/// The editor's state as JSON, as the edit store keeps it: every mark, the crop, the background,
/// every pixel edit (smart-fill patches as PNG) and the edge effects. Reading gives back an equal state.
/// </summary>
internal static class EditorStateJson
{
    /// <summary>
    /// Written into every document. Deserialize refuses any document whose version is above this,
    /// so raising it makes older builds reject the output.
    /// </summary>
    public const int Version = 1;

    public static string Serialize(EditorState state)
    {
        // Annotations and edits are written in list order and read back in the same order, so
        // edits replay in their stored sequence.
        var root = new JsonObject
        {
            ["version"] = Version,
            ["annotations"] = new JsonArray([.. state.Annotations.Select(Write)]),
            ["crop"] = state.Crop is { } crop ? Write(crop) : null,
            ["background"] = Write(state.Background),
            ["edits"] = new JsonArray([.. state.ImageEdits.Select(Write)]),
            ["edges"] = Write(state.Edges),
        };
        return root.ToJsonString();
    }

    /// <summary>The state in <paramref name="json"/>, or null when it can't be read or is newer than this build.</summary>
    public static EditorState? Deserialize(string json)
    {
        try
        {
            // The version must be present and at most Version. A document with version 2 is
            // refused. So is one with no version, since null fails the <= pattern. Version 1
            // passes. A top-level value that is not an object also gives null.
            if (JsonNode.Parse(json) is not JsonObject root || (int?)root["version"] is not <= Version) return null;
            // Each list reader skips entries that are not objects and drops the nulls its per-item
            // reader returns, so one bad entry shortens the list instead of failing it.
            return new EditorState
            {
                Annotations = [.. (root["annotations"] as JsonArray ?? []).OfType<JsonObject>().Select(ReadAnnotation).OfType<Annotation>()],
                Crop = root["crop"] is JsonArray crop ? ReadRect(crop) : null,
                Background = root["background"] is JsonObject background ? ReadBackground(background) : new(),
                ImageEdits = [.. (root["edits"] as JsonArray ?? []).OfType<JsonObject>().Select(ReadEdit).OfType<ImageEdit>()],
                Edges = root["edges"] is JsonObject edges ? ReadEdges(edges) : new(),
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Malformed JSON ends here, as does an unreadable crop, background or edge value.
            // OutOfMemoryException is not caught and propagates.
            return null;
        }
    }

    /// <summary>A colour as "#RRGGBB", with "AA" after it when it is not opaque.</summary>
    public static string Color(Color color) => ColorMath.Hex(color);

    /// <summary>
    /// Throws rather than returning a default, so the per-item readers can drop the mark or edit;
    /// FormatException is in their catch filters.
    /// </summary>
    public static Color Color(string text) =>
        ColorMath.TryParseHex(text, out var color) ? color : throw new FormatException($"Not a colour: {text}");

    public static string Name(ArrowStyle style) => Lower(style);

    /// <summary>An arrow style by name or number; null for anything else.</summary>
    public static ArrowStyle? ParseArrowStyle(JsonNode node) =>
        node is JsonValue value && value.TryGetValue(out string? name) ? Parse<ArrowStyle>(name)
        : node is JsonValue number && number.TryGetValue(out int index) && Enum.IsDefined((ArrowStyle)index) ? (ArrowStyle)index
        : null;

    // MARK: - Writing

    private static string Lower<T>(T value) where T : struct, Enum
    {
        // Only the first letter is lowered, so a name such as TopLeft is written "topLeft". Parse
        // reads it back because it ignores case.
        string name = value.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// A name starting with a digit is refused, because Enum.TryParse would otherwise accept a
    /// numeric string such as "7" even when no member has that value. Empty text gives null:
    /// FirstOrDefault of "" is '\0', and TryParse fails on it.
    /// </summary>
    private static T? Parse<T>(string? name) where T : struct, Enum =>
        name is not null && !char.IsDigit(name.FirstOrDefault()) && Enum.TryParse(name, true, out T value) ? value : null;

    /// <summary>
    /// Points and vectors are two-element arrays [x, y], the order ReadPoint expects.
    /// </summary>
    private static JsonArray Write(Point p) => [p.X, p.Y];

    private static JsonArray Write(Vector v) => [v.X, v.Y];

    /// <summary>
    /// An empty Rect is written as null, because its coordinates are infinite and a JSON number
    /// cannot hold that. ReadRect turns null, or any non-array, back into Rect.Empty.
    /// </summary>
    private static JsonNode? Write(Rect r) => r.IsEmpty ? null : new JsonArray(r.X, r.Y, r.Width, r.Height);

    /// <summary>
    /// Each point is cast to JsonNode so the collection expression builds the JsonArray from node
    /// elements.
    /// </summary>
    private static JsonArray Write(IEnumerable<Point> points) => [.. points.Select(p => (JsonNode)Write(p))];

    private static JsonObject Write(Annotation a)
    {
        // The id uses the "D" format, hyphenated hex groups, which Guid.TryParse in ReadAnnotation
        // accepts.
        var json = new JsonObject
        {
            ["id"] = a.Id.ToString("D"),
            ["shape"] = Write(a.Shape),
            ["color"] = Color(a.Color),
            ["size"] = a.Size,
            ["shadow"] = a.Shadow,
            ["textStyle"] = Lower(a.TextStyle == TextStyle.Filled ? TextStyle.Filled : TextStyle.Plain),
            ["scale"] = a.Scale,
            ["arrowStyle"] = Name(a.ArrowStyle),
            ["dashed"] = a.Dashed,
            ["fillOpacity"] = a.FillOpacity,
            ["magnification"] = a.Magnification,
            ["loupeShape"] = Lower(a.LoupeShape),
        };
        // fillColor is left out rather than written as null when no fill is set. The reader treats
        // an absent key as no fill.
        if (a.FillColor is { } fill) json["fillColor"] = Color(fill);
        return json;
    }

    /// <summary>
    /// Each shape becomes an object tagged by "type", matching the cases of ReadShape. A shape type
    /// with no case here is written with its class name only. ReadShape returns null for it, and
    /// the mark is dropped on reading.
    /// </summary>
    private static JsonObject Write(AnnotationShape shape) => shape switch
    {
        ArrowShape arrow => new() { ["type"] = "arrow", ["start"] = Write(arrow.Start), ["end"] = Write(arrow.End),
            ["control"] = arrow.Control is { } c ? Write(c) : null },
        LineShape line => new() { ["type"] = "line", ["start"] = Write(line.Start), ["end"] = Write(line.End) },
        BoxShape box => new() { ["type"] = "box", ["kind"] = Lower(box.Kind), ["rect"] = Write(box.Rect),
            ["cover"] = box.Cover is { } cover ? Color(cover) : null },
        TextShape text => new() { ["type"] = "text", ["origin"] = Write(text.Origin), ["text"] = text.Text },
        CounterShape counter => new() { ["type"] = "counter", ["center"] = Write(counter.Center), ["number"] = counter.Number },
        CalloutShape callout => new() { ["type"] = "callout", ["rect"] = Write(callout.Rect), ["tail"] = Write(callout.Tail), ["text"] = callout.Text },
        MagnifyShape magnify => new() { ["type"] = "magnify", ["source"] = Write(magnify.Source), ["center"] = Write(magnify.Center) },
        StampShape stamp => new() { ["type"] = "stamp", ["rect"] = Write(stamp.Rect), ["symbol"] = stamp.Symbol, ["text"] = stamp.Text },
        StrokeShape stroke => new() { ["type"] = "stroke", ["highlighter"] = stroke.IsHighlighter, ["points"] = Write(stroke.Points) },
        PictureShape picture => new() { ["type"] = "picture", ["rect"] = Write(picture.Rect), ["key"] = picture.Key,
            ["turns"] = picture.Orientation.QuarterTurns, ["mirrored"] = picture.Orientation.Mirrored, ["border"] = picture.Border },
        _ => new() { ["type"] = shape.GetType().Name },
    };

    /// <summary>
    /// The fill is an object with one key: "solid" holding a colour, or "gradient" holding an
    /// index. Any other fill is written as null, and ReadBackground then takes the default fill.
    /// </summary>
    private static JsonObject Write(BackgroundSettings background) => new()
    {
        ["enabled"] = background.IsEnabled,
        ["fill"] = background.Fill switch
        {
            SolidFill solid => new JsonObject { ["solid"] = Color(solid.Color) },
            GradientFill gradient => new JsonObject { ["gradient"] = gradient.Index },
            _ => null,
        },
        ["padding"] = background.Padding,
        ["cornerRadius"] = background.CornerRadius,
        ["shadow"] = background.Shadow,
        ["aspect"] = Lower(background.Aspect),
    };

    /// <summary>
    /// The patch is stored as base64 PNG bytes with its width and height. ReadPixels requires all
    /// three.
    /// </summary>
    private static JsonObject Write(PixelsOf pixels) => new()
    {
        ["width"] = pixels.Pixels.Width, ["height"] = pixels.Pixels.Height, ["png"] = Convert.ToBase64String(pixels.Pixels.Png),
    };

    /// <summary>
    /// Smart-fill and smart-move patches are wrapped in this to reach the Write overload above.
    /// </summary>
    private readonly record struct PixelsOf(FilledPixels Pixels);

    /// <summary>
    /// Tagged by "type" like the shapes, and the tags must match ReadEdit's cases. An edit type
    /// without a case is written by class name alone and dropped on reading.
    /// </summary>
    private static JsonObject Write(ImageEdit edit) => edit switch
    {
        EraseEdit erase => new() { ["type"] = "erase", ["points"] = Write(erase.Points), ["width"] = erase.Width },
        MoveEdit move => new() { ["type"] = "move", ["source"] = Write(move.Source), ["offset"] = Write(move.Offset), ["fill"] = Color(move.Fill) },
        ClearEdit clear => new() { ["type"] = "clear", ["rect"] = Write(clear.Rect), ["fill"] = Color(clear.Fill) },
        SmartFillEdit smart => new() { ["type"] = "smartFill", ["rect"] = Write(smart.Rect), ["pixels"] = Write(new PixelsOf(smart.Pixels)) },
        SmartMoveEdit move => new() { ["type"] = "smartMove", ["source"] = Write(move.Source), ["offset"] = Write(move.Offset),
            ["fill"] = Write(new PixelsOf(move.Fill)) },
        CutEdit cut => new() { ["type"] = "cut", ["axis"] = Lower(cut.Axis), ["start"] = cut.Start, ["length"] = cut.Length, ["seam"] = Lower(cut.Seam) },
        OrientEdit orient => new() { ["type"] = "orient", ["turns"] = orient.Orientation.QuarterTurns, ["mirrored"] = orient.Orientation.Mirrored },
        CanvasEdit canvas => new() { ["type"] = "canvas", ["source"] = Write(canvas.Source), ["top"] = canvas.Top, ["bottom"] = canvas.Bottom,
            ["left"] = canvas.Left, ["right"] = canvas.Right, ["fill"] = canvas.Fill is { } fill ? Color(fill) : null },
        _ => new() { ["type"] = edit.GetType().Name },
    };

    /// <summary>
    /// Absent torn sides and perspective are written as null, which Parse reads back as null.
    /// </summary>
    private static JsonObject Write(EdgeEffects edges) => new()
    {
        ["torn"] = edges.Torn is { } torn ? Lower(torn) : null,
        ["fade"] = edges.Fade,
        ["perspective"] = edges.Perspective is { } tilt ? Lower(tilt) : null,
        ["perspectiveAmount"] = Lower(edges.PerspectiveAmount),
    };

    // MARK: - Reading

    private static double Number(JsonNode? node) => node!.GetValue<double>();

    /// <summary>
    /// A point needs an array of at least two numbers. A shorter array throws
    /// ArgumentOutOfRangeException, and a non-array throws FormatException; the per-item readers
    /// catch both.
    /// </summary>
    private static Point ReadPoint(JsonNode? node) => node is JsonArray a ? new Point(Number(a[0]), Number(a[1])) : throw new FormatException();

    private static Vector ReadVector(JsonNode? node) => (Vector)ReadPoint(node);

    /// <summary>
    /// Width and height are clamped at zero because Rect's constructor throws on negative sizes.
    /// For example, [10, 20, -5, 8] reads as a rectangle at (10, 20) of size 0 by 8.
    /// </summary>
    private static Rect ReadRect(JsonNode? node) => node is JsonArray a
        ? new Rect(Number(a[0]), Number(a[1]), Math.Max(Number(a[2]), 0), Math.Max(Number(a[3]), 0))
        : Rect.Empty;

    /// <summary>
    /// A missing points field gives an empty list. One bad point throws and drops the whole mark or
    /// edit.
    /// </summary>
    private static ImmutableArray<Point> ReadPoints(JsonNode? node) => [.. (node as JsonArray ?? []).Select(ReadPoint)];

    /// <summary>
    /// Null for a missing field. GetValue throws when the field holds something other than a
    /// string.
    /// </summary>
    private static string? Text(JsonNode? node) => node?.GetValue<string>();

    /// <summary>
    /// Only shape and size are required. Every other field falls back to a default: colour black,
    /// no shadow, plain text, scale 1, fill opacity 0.3, magnification 2, and default arrow and
    /// loupe styles.
    /// </summary>
    private static Annotation? ReadAnnotation(JsonObject json)
    {
        try
        {
            // An unknown shape type, or a box with an unknown kind, drops the mark.
            if (json["shape"] is not JsonObject shapeJson || ReadShape(shapeJson) is not { } shape) return null;
            return new Annotation(shape, Color(Text(json["color"]) ?? "#000000"), Number(json["size"]),
                json["shadow"]?.GetValue<bool>() ?? false,
                Parse<TextStyle>(Text(json["textStyle"])) ?? TextStyle.Plain, json["scale"] is { } scale ? Number(scale) : 1)
            {
                // A missing or unreadable id is replaced by a new Guid, so that mark gets a
                // different id on each load.
                Id = Guid.TryParse(Text(json["id"]), out Guid id) ? id : Guid.NewGuid(),
                ArrowStyle = json["arrowStyle"] is { } arrow ? ParseArrowStyle(arrow) ?? default : default,
                Dashed = json["dashed"]?.GetValue<bool>() ?? false,
                FillColor = Text(json["fillColor"]) is { } fill ? Color(fill) : null,
                FillOpacity = json["fillOpacity"] is { } opacity ? Number(opacity) : 0.3,
                Magnification = json["magnification"] is { } magnification ? Number(magnification) : 2,
                LoupeShape = Parse<LoupeShape>(Text(json["loupeShape"])) ?? default,
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or NullReferenceException or ArgumentException)
        {
            // One unreadable mark is left out; the rest of the state still loads.
            return null;
        }
    }

    /// <summary>
    /// Switches on the "type" tag written by Write(AnnotationShape). Required fields throw when
    /// absent. Optional text falls back to an empty string, except the stamp's text, which stays
    /// null.
    /// </summary>
    private static AnnotationShape? ReadShape(JsonObject json) => Text(json["type"]) switch
    {
        "arrow" => new ArrowShape(ReadPoint(json["start"]), ReadPoint(json["end"]), json["control"] is JsonArray c ? ReadPoint(c) : null),
        "line" => new LineShape(ReadPoint(json["start"]), ReadPoint(json["end"])),
        "box" => Parse<BoxKind>(Text(json["kind"])) is { } kind
            ? new BoxShape(kind, ReadRect(json["rect"]), Text(json["cover"]) is { } cover ? Color(cover) : null) : null,
        "text" => new TextShape(ReadPoint(json["origin"]), Text(json["text"]) ?? ""),
        "counter" => new CounterShape(ReadPoint(json["center"]), json["number"]!.GetValue<int>()),
        "callout" => new CalloutShape(ReadRect(json["rect"]), ReadPoint(json["tail"]), Text(json["text"]) ?? ""),
        "magnify" => new MagnifyShape(ReadRect(json["source"]), ReadPoint(json["center"])),
        "stamp" => new StampShape(ReadRect(json["rect"]), Text(json["symbol"]) ?? "", Text(json["text"])),
        "stroke" => new StrokeShape(json["highlighter"]?.GetValue<bool>() ?? false, ReadPoints(json["points"])),
        "picture" => new PictureShape(ReadRect(json["rect"]), Text(json["key"]) ?? "",
            new ImageOrientation(json["turns"]?.GetValue<int>() ?? 0, json["mirrored"]?.GetValue<bool>() ?? false),
            json["border"]?.GetValue<bool>() ?? false),
        _ => null,
    };

    /// <summary>
    /// Each absent field takes the value of a fresh BackgroundSettings, except IsEnabled, which
    /// falls back to false. If both "solid" and "gradient" are present, the solid colour wins.
    /// </summary>
    private static BackgroundSettings ReadBackground(JsonObject json)
    {
        var defaults = new BackgroundSettings();
        return new BackgroundSettings
        {
            IsEnabled = json["enabled"]?.GetValue<bool>() ?? false,
            Fill = json["fill"] switch
            {
                JsonObject { } fill when Text(fill["solid"]) is { } solid => new SolidFill(Color(solid)),
                JsonObject { } fill when fill["gradient"] is { } index => new GradientFill(index.GetValue<int>()),
                _ => defaults.Fill,
            },
            Padding = json["padding"] is { } padding ? Number(padding) : defaults.Padding,
            CornerRadius = json["cornerRadius"] is { } radius ? Number(radius) : defaults.CornerRadius,
            Shadow = json["shadow"]?.GetValue<bool>() ?? defaults.Shadow,
            Aspect = Parse<BackgroundAspect>(Text(json["aspect"])) ?? defaults.Aspect,
        };
    }

    /// <summary>
    /// Fails with FormatException when the PNG text is missing or not valid base64, or when FromPng
    /// gives null. Width and height must be present. The exception drops the edit in ReadEdit.
    /// </summary>
    private static FilledPixels ReadPixels(JsonNode? node) =>
        node is JsonObject json && Text(json["png"]) is { } png
        && FilledPixels.FromPng(Convert.FromBase64String(png), json["width"]!.GetValue<int>(), json["height"]!.GetValue<int>()) is { } pixels
            ? pixels : throw new FormatException("Unreadable fill");

    /// <summary>
    /// Move and clear need a fill colour. Cut falls back to the default axis and seam. Orient
    /// defaults to no turns and no mirroring. The canvas fill is optional.
    /// </summary>
    private static ImageEdit? ReadEdit(JsonObject json)
    {
        try
        {
            return Text(json["type"]) switch
            {
                "erase" => new EraseEdit(ReadPoints(json["points"]), Number(json["width"])),
                "move" => new MoveEdit(ReadRect(json["source"]), ReadVector(json["offset"]), Color(Text(json["fill"])!)),
                "clear" => new ClearEdit(ReadRect(json["rect"]), Color(Text(json["fill"])!)),
                "smartFill" => new SmartFillEdit(ReadRect(json["rect"]), ReadPixels(json["pixels"])),
                "smartMove" => new SmartMoveEdit(ReadRect(json["source"]), ReadVector(json["offset"]), ReadPixels(json["fill"])),
                "cut" => new CutEdit(Parse<CutAxis>(Text(json["axis"])) ?? default, Number(json["start"]), Number(json["length"]),
                    Parse<CutSeam>(Text(json["seam"])) ?? default),
                "orient" => new OrientEdit(new ImageOrientation(json["turns"]?.GetValue<int>() ?? 0, json["mirrored"]?.GetValue<bool>() ?? false)),
                "canvas" => new CanvasEdit(ReadRect(json["source"]), Number(json["top"]), Number(json["bottom"]),
                    Number(json["left"]), Number(json["right"]), Text(json["fill"]) is { } fill ? Color(fill) : null),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or NullReferenceException or ArgumentException)
        {
            // An edit that can't be read can't be replayed either; it is left out.
            return null;
        }
    }

    /// <summary>
    /// Unknown or missing torn and perspective values read as null, and a missing amount reads as
    /// Small. Fade defaults to off.
    /// </summary>
    private static EdgeEffects ReadEdges(JsonObject json) => new(
        Parse<TornSides>(Text(json["torn"])),
        json["fade"]?.GetValue<bool>() ?? false,
        Parse<Tilt>(Text(json["perspective"])),
        Parse<TiltAmount>(Text(json["perspectiveAmount"])) ?? TiltAmount.Small);
}
