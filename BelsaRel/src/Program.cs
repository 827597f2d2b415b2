using BelsaRel.Resources;

namespace BelsaRel;

/// <summary>The start: one WPF application on an STA thread.</summary>
public static class Program
{
    [STAThread]
    public static int Main()
    {
        // The text recognition, recording and capture exclusion need Windows 10, version 2004.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        {
            MessageBox.Show(Strings.App_NeedsWindows10, "BelsaRel", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
