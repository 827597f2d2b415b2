using BelsaRel.Foundation;

namespace BelsaRel.Recording;

/// <summary>How often a display refreshes: the frame rate a recording takes when set to follow the display.</summary>
internal static class DisplayRates
{
    /// <summary>The display's current refresh rate in hertz; 60 when the mode cannot be read or names
    /// the hardware default (0 or 1).</summary>
    public static int RefreshRate(string deviceName)
    {
        var mode = new Native.DEVMODE { dmSize = (ushort)System.Runtime.InteropServices.Marshal.SizeOf<Native.DEVMODE>() };
        return Native.EnumDisplaySettings(deviceName, Native.ENUM_CURRENT_SETTINGS, ref mode) && mode.dmDisplayFrequency > 1
            ? (int)mode.dmDisplayFrequency : 60;
    }
}
