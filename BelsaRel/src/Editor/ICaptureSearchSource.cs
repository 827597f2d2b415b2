using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BelsaRel.Core;

namespace BelsaRel.Editor;

/// <summary>One searchable source of captures: the recents catalog (a local folder) or the cloud library.
/// Each owns its own warm index, so switching sources never rebuilds. Provider-specific capabilities
/// (pin/star/cloud flag) are read off the concrete <see cref="RecentFile"/>; this interface only
/// carries what's common to every source (list, thumbnail, open, reveal, liveness, file lookup for the filter row).</summary>
internal interface ICaptureSearchSource
{
    /// <summary>Whether this source is currently selected (drives which one browses).</summary>
    bool IsOn { get; }

    /// <summary>How much of this source's index is still warming — drives the spinner / "indexing" caption.</summary>
    int Pending { get; }

    /// <summary>False once this source has nothing to read from — the recents folder gone, or cloud not linked — so its toggle hides.</summary>
    Task<bool> CanReadAsync();

    /// <summary>Fired when this source's index changed, so the open browse reflows.</summary>
    event Action Changed;

    /// <summary>Every captured file in this source.</summary>
    Task<IReadOnlyList<RecentFile>> ListAsync();

    /// <summary>File metadata for the filter row, without decoding.</summary>
    SearchEntry EntryOf(string path);

    /// <summary>A thumbnail/preview bitmap for the browsing cell.</summary>
    Task<Avalonia.Media.Imaging.Bitmap?> ThumbnailAsync(RecentFile file, Avalonia.PixelSize size);
    /// <summary>
    /// Returns nothing, so the caller gets no task to await and no result; unlike listing and
    /// thumbnails, opening is fire-and-forget from here.
    /// </summary>
    void Open(RecentFile file);
    /// <summary>
    /// Like Open, this expects a file this source listed, since provider-specific state lives on
    /// the concrete RecentFile, not on this interface.
    /// </summary>
    void Reveal(RecentFile file);
}
