namespace BelsaRel;

/// <summary>The start: one WPF application on an STA thread.</summary>
public static class Program
{
    [STAThread]
    public static int Main()
    {
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
