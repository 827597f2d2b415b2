/*
 * Groups the six callbacks the editor's image commands call into one immutable record, passed
 * around as a unit.
 */
namespace BelsaRel.Editor;

internal sealed record ImageActions(
    System.Action<BelsaRel.Core.ImageOrientation> Orient,
    System.Action NewCapture, System.Action FromFile, System.Action<BelsaRel.Core.RecentFile> AddRecent,
    System.Action Prepare, System.Action FocusCanvas);
