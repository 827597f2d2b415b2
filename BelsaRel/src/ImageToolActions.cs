using BelsaRel.Core;
using BelsaRel.Editor;

namespace BelsaRel;

/// <summary>Injected callables the image tool bar invokes.</summary>
internal sealed record ImageToolActions(Action NewCapture, Action FromFile, Action<RecentFile> FromRecent,
    Action<double, bool, bool> SaveGif, Func<string?> CurrentFile, Action FocusCanvas, Action EndTextEditing,
    Action? ReadCodes = null);
