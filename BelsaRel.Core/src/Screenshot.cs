using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelsaRel.Core;

public enum CodeFormat { QrCode, Aztec, DataMatrix, Pdf417, Ean8, Ean13, UpcA, UpcE, Code39, Code128, Itf }

/// <summary>Which kind of text was found.</summary>
public enum RedactionKind
{
    Email, Phone, Url, Ip, Iban, Card, Custom,
    /// <summary>Phone, card and account numbers, as the editor's smart redact groups them.</summary>
    Number,
    FilePath,
    HexHash,
    /// <summary>UUIDs and access tokens.</summary>
    UuidToken,
    IpAddress = Ip,
}

public enum IndexStatus
{
    Text,
    NoText,
    NoLanguage,
    Unreadable,
    // The names the Windows search uses for the same states: words found, none found, no OCR
    // language, the picture could not be read; Searched is read with nothing found.
    Present = Text,
    Absent = NoText,
    Searched = NoText,
    Unavailable = NoLanguage,
    Minor = Unreadable,
}

public enum BeforeAfterShow
{
    WithoutThenWithMarkup,
    FirstThenAddedPicture,
    /// <summary>The names the editor's GIF sheet and GIF maker use.</summary>
    WithoutWith = WithoutThenWithMarkup,
    FirstAdded = FirstThenAddedPicture,
}

public enum MotionPart
{
    Halo,
    Card,
    ContentBackground,
    Picture,
    Hologram,
    Back,
    MaskFill,
    CornerMask,
    Ring,
    Beam,
    Scan,
}

/// <summary>How a picture file was recognised.</summary>
public enum PictureFormat
{
    Unknown, Png, Jpeg, Heic, WebP, Bmp, Gif, Tiff,
    /// <summary>A HEIF image sequence, whose first decoded frame may be only a placeholder.</summary>
    HeifSequence,
    /// <summary>A stereo picture (two views) and a series of views, kept in their own bytes.</summary>
    StereoPair,
    StereoSeries,
}

/// <summary>Why a picture could not be opened, so the choice says what would help.
/// <see cref="NeedsHeifExtensions"/> and <see cref="NeedsHevcExtensions"/> are not a damaged file; the Store extensions are what these kinds of picture need.</summary>
public enum PictureProblem { Unreadable, NeedsHeifExtensions, NeedsHevcExtensions, NeedsWebpExtensions }

/// <summary>The marker of BelsaRel's own data. <see cref="Marker"/> is the ASCII string "AESH".</summary>
public static class BelsaRelInput
{
    /// <summary>“AESH”, as four bytes.</summary>
    public const int Marker = 0x41455348;
}
