namespace BelsaRel.Capturing;

/// <summary>
/// The pick's keys while its overlays are up: the overlays never take the focus from the app in
/// front, so Esc and Space are heard through a keyboard hook and kept from that app.
/// </summary>
public sealed class OverlayKeys : IDisposable
{
    private const int VK_ESCAPE = 0x1B;
    private const int VK_SPACE = 0x20;

    private readonly KeyboardHook _hook;
    private bool _spaceDown;

    /// <param name="escape">Esc: backs out of the pick; told where the key came from, for the log.</param>
    /// <param name="toggleMode">Space: switches between area and window (a held key once).</param>
    public OverlayKeys(Action<string> escape, Action toggleMode)
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        _hook = new KeyboardHook((key, down) =>
        {
            switch (key)
            {
                case VK_ESCAPE:
                    if (down) dispatcher.BeginInvoke(() => escape("the keyboard hook"));
                    return true;
                case VK_SPACE:
                    // Held, the key repeats its down message: only the first one switches.
                    if (down && !_spaceDown) dispatcher.BeginInvoke(toggleMode);
                    _spaceDown = down;
                    return true;
                default:
                    return false;
            }
        });
    }

    public void Dispose() => _hook.Dispose();
}
