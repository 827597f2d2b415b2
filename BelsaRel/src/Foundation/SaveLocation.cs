using System.Diagnostics;
using System.IO;
using BelsaRel.Resources;
using Microsoft.Win32;

namespace BelsaRel.Foundation;

/// <summary>The screenshots folder: the one chosen in the settings, or the built-in Pictures\BelsaRel.</summary>
public static class SaveLocation
{
    /// <summary>The built-in folder, used while none is chosen.</summary>
    private static string DefaultFolder =>
        Path.Combine(AppInfo.TestFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "BelsaRel");

    /// <summary>Where captures are saved now; it may not exist yet.</summary>
    public static string CurrentFolder => IsCustom ? Preferences.Shared.SaveFolder : DefaultFolder;

    /// <summary>A folder was chosen in the settings.</summary>
    public static bool IsCustom => !string.IsNullOrWhiteSpace(Preferences.Shared.SaveFolder);

    /// <summary>Back to the built-in folder.</summary>
    public static void Reset() => Preferences.Shared.SaveFolder = null;

    /// <summary>The current folder, made if it is missing.</summary>
    public static string EnsureFolder()
    {
        var folder = CurrentFolder;
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Opens the folder in Explorer.</summary>
    public static void Reveal()
    {
        try { Process.Start(new ProcessStartInfo(EnsureFolder()) { UseShellExecute = true }); }
        catch (Exception error) { MessageDialog.Show(error.Message, Strings.Tray_ShowScreenshotsFolder, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>Asks for another folder; cancelling keeps the one there is.</summary>
    public static void Choose(Window owner)
    {
        var dialog = new OpenFolderDialog
        {
            Title = Strings.Export_ChooseFolderTitle,
            InitialDirectory = Directory.Exists(CurrentFolder) ? CurrentFolder : "",
        };
        if (dialog.ShowDialog(owner) == true) Preferences.Shared.SaveFolder = dialog.FolderName;
    }
}
