/*
 * Top-level settings window that sizes and themes itself from the config and hosts a SettingsView.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace BelsaRel.SettingsKit;

public class SettingsWindow : Window
{
    public const double MinimumWidth = 640;

    public const double MinimumHeight = 400;

    public SettingsWindow(SettingsConfig config, string section = null)
    {
        Title = config.Texts.Settings;
        Width = 780;
        Height = 560;
        MinWidth = MinimumWidth;
        MinHeight = MinimumHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SettingsColors.Install(this, config.Accent);
        BelsaRel.Resources.Kit.Res<SettingsWindow>(this, BackgroundProperty, "BelsaRelSettings.Background");
        // The view's callback ignores its argument and closes this window; section is passed on to
        // the view.
        View = new SettingsView(config, _ => Close(), section);
        Content = View;
        // Initial focus waits until the window has opened.
        Opened += (_, _) => View.FocusInitial(NavigationMethod.Unspecified);
    }

    public SettingsView View { get; }
}
