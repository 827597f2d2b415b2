using System.Runtime.InteropServices;

namespace BelsaRel.Foundation;

/// <summary>Whether the program runs as an installed MSIX package or as a plain program.</summary>
internal static class AppPackage
{
    private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    public static bool IsPackaged { get; } = Packaged();

    private static bool Packaged()
    {
        int length = 0;
        try
        {
            return GetCurrentPackageFullName(ref length, null) != APPMODEL_ERROR_NO_PACKAGE;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int length, char[]? name);
}
