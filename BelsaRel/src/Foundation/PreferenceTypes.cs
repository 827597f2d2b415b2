using System.Text.Json;
using System.Text.Json.Serialization;
using BelsaRel.Core;

namespace BelsaRel.Foundation;

// The types Preferences stores. Each enum's zero member is the default a new settings file gets.

/// <summary>The format screenshots are saved in.</summary>
public enum ImageFormat { Png, Jpeg }

/// <summary>The corner the Quick Access card sits in.</summary>
public enum ScreenCorner { BottomRight, BottomLeft }

/// <summary>What the editor leaves where a selection of pixels was moved or erased.</summary>
public enum SelectionFill { Smart, Solid, Border = Solid }

/// <summary>A recording's file: MP4 that, failing at its start, is tried again with H.264, then with graphics
/// capture; MP4 video; or GIF.</summary>
public enum RecordingFormat { Auto, Video, Gif }

public enum RecordingQuality { High, Standard }

/// <summary>Every command a shortcut or the tray can start.</summary>
public enum CaptureAction { Fullscreen, Area, Window, Scrolling, Text, Record, AreaCopy, FullscreenCopy, WindowCopy }

/// <summary>The devices the privacy settings guard.</summary>
public enum Device { Camera, Microphone }

/// <summary>Where the webcam bubble was dropped on one display, in DIPs from its top left.</summary>
public sealed record CameraPosition(double X, double Y);

/// <summary>
/// Stores the capture animation by its lower-case id ("polaroid"). An id this version does not
/// know reads as the default animation instead of failing the whole settings file.
/// </summary>
public sealed class CaptureAnimationJson : JsonConverter<CaptureAnimation>
{
    public override CaptureAnimation Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.String && CaptureMotion.FromId(reader.GetString()) is { } animation ? animation : default;

    public override void Write(Utf8JsonWriter writer, CaptureAnimation value, JsonSerializerOptions options) =>
        writer.WriteStringValue(CaptureMotion.Id(value));
}
