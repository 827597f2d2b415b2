using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using BelsaRel.Core;
using BelsaRel.Foundation;

namespace BelsaRel.Editor;

/// <summary>
/// The file a saved editor is editing.
/// </summary>
internal sealed record EditorFile( string Path,
string Key,
EditorState SavedState,
byte[]? OriginalData );

/// <summary>
/// A single panel's content: the picture, the resume point, and the edited file if the
/// picture came from one.
/// </summary>
internal sealed record EditorContent( Capture Capture,
EditorState State,
EditorFile? File )
{
/// <summary>The store the kept edits are filed in.</summary>
public static EditStore Store { get; } = new EditStore( Path.Combine( AppInfo.LocalDataFolder, "Edits" ) );

/// <summary>Further pictures keyed by identifier.</summary>
public IReadOnlyDictionary<string, byte[]> Pictures { get; init; } = new Dictionary<string, byte[]>();

/// <summary>
/// Brand new, taken with the Editor showing.
/// </summary>
public static EditorContent FromCapture( Capture capture )
{
EditorFile? file = null;

// A capture whose file cannot be read gets no edited file.
if( capture.FilePath is { } filePath && TryRead( filePath ) is { } bytes )
file = new EditorFile( filePath, Key( bytes ), new EditorState(), bytes );

return new EditorContent( capture, new EditorState(), file );
}

/// <summary>
/// Loaded in from a file. When edits for this file have been kept, they are picked up
/// where they were left.
/// </summary>
public static EditorContent? FromFile( string path, EditStore? store = null )
{
if( TryRead( path ) is not { } bytes )
return null;

// The key comes from the content, so a moved or renamed file still finds its kept edits, but a
// changed one does not.
var key = Key( bytes );

if( (store ?? Store).EditFor(key) is { } kept
    && Decode( kept.Original ) is { } original
    && EditorStateJson.Deserialize( kept.State ) is { } saved )
{
    // The picture comes from the kept original, not the file, and OriginalData stays null so a
    // later save fetches it from the store.
    return new EditorContent( new Capture( WithScale( original, kept.Scale ), kept.Scale, kept.Captured ) { FilePath = path }, saved, new EditorFile( path, key, saved, null ) )
    {
        Pictures = kept.Images
    };
}

if( Decode( bytes ) is not { } rendered )
return null;

// The density is taken from the DPI the image itself reports.
return new EditorContent( new Capture( rendered, ScaleOf( rendered ), FileDate( path ) ) { FilePath = path }, new EditorState(), new EditorFile( path, key, new EditorState(), bytes ) );
}

/// <summary>
/// Taken earlier and never saved, restored from the kept edits.
/// </summary>
public static EditorContent? FromUnsaved( string key, EditStore? store = null )
{
if( (store ?? Store).EditFor( key ) is not { } kept
    || Decode( kept.Original ) is not { } atScreen
    || EditorStateJson.Deserialize( kept.State ) is not { } restored )
    return null;

return new EditorContent( new Capture( WithScale( atScreen, kept.Scale ), kept.Scale, kept.Captured ) { UnsavedKey = key }, restored, null )
{
    Pictures = kept.Images
};
}

/// <summary>
/// Records a save, either keeping or forsaking the edit state behind it.
/// </summary>
public static EditorFile Saved( Capture capture, EditorState state, EditorFile? previous, string path, byte[] data,
                                bool replacingPrevious, bool keepEditable, EditStore? store = null,
                                string? unsavedKey = null, IReadOnlyDictionary<string, byte[]>? pictures = null )
{
store ??= Store;
// The unsaved key only counts for a first save; once a file exists, its key identifies the entry
// instead.
var id = previous is null ? unsavedKey : null;

if( keepEditable )
{
    // Unedited saves keep their bytes on the file (see the return below); otherwise the original
    // is looked up in the store by the previous key. It is null when there is no previous file.
    var carried = previous?.OriginalData ?? ( previous is null ? null : store.OriginalData( previous.Key ) );

    store.Keep( () => ImageExporter.Encode( capture.Image, Foundation.ImageFormat.Png ), carried, capture.Scale, capture.Date, state.IsUnedited,
                EditorStateJson.Serialize( state ), data, path, replacingPrevious ? previous?.Key ?? id : id,
                images: pictures?.ToDictionary( p => p.Key + ".png", p => p.Value ) );

    if( id is not null )
        store.ForgetPreview( Key( data ) );
}
else if( id is not null )
    store.Forget( id );

// Only an unedited save keeps its bytes, since then the saved file itself is the original picture
// for the next save.
return new EditorFile( path, Key( data ), state, state.IsUnedited ? data : null );
}

/// <summary>The key of a version by its content.</summary>
public static string Key( byte[] data ) => EditStore.Key( data );

public static BitmapSource? LoadImage( string path ) => TryRead( path ) is { } bytes ? Decode( bytes ) : null;

/// <summary>Decodes image bytes, or returns null when they cannot be read.</summary>
public static BitmapSource? Decode( byte[] data )
{
    try
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the stream is not needed afterwards,
        // and Freeze lets other threads use the image.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
        image.StreamSource = new MemoryStream( data );
        image.EndInit();
        image.Freeze();
        return image;
    }
    catch
    {
        return null;
    }
}

/// <summary>
/// The density behind a capture by the DPI the image reports, rounded to the quarter and
/// never below 1.
/// </summary>
public static double ScaleOf( BitmapSource image ) => Math.Max( 1d, Math.Round( image.DpiX / 96 * 4 ) / 4 );

/// <summary>
/// The same pixels with the dots per inch set to match the given density.
/// </summary>
static BitmapSource WithScale( BitmapSource image, double scale )
{
    // Nothing to do when the DPI already matches within 0.01, e.g. scale 1.5 and 144 DPI.
    if( Math.Abs( image.DpiX - 96 * scale ) < 0.01 && Math.Abs( image.DpiY - 96 * scale ) < 0.01 )
        return image;

    var format = image.Format;
    // Rows round up to whole bytes: 5 pixels at 1 bit per pixel give (5 + 7) / 8 = 1 byte.
    var stride = ( image.PixelWidth * format.BitsPerPixel + 7 ) / 8;
    var pixels = new byte[stride * image.PixelHeight];
    image.CopyPixels( pixels, stride, 0 );

    // The palette is passed on so indexed formats keep their colours.
    var rescaled = BitmapSource.Create( image.PixelWidth, image.PixelHeight, 96 * scale, 96 * scale, format, image.Palette, pixels, stride );
    rescaled.Freeze();
    return rescaled;
}

static byte[]? TryRead( string path )
{
    try
    {
        return System.IO.File.ReadAllBytes( path );
    }
    catch
    {
        return null;
    }
}

static DateTime FileDate( string path )
{
    try
    {
        return System.IO.File.GetLastWriteTime( path );
    }
    catch
    {
        return DateTime.Now;
    }
}
}
