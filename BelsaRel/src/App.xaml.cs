using System.Diagnostics;
using System.Globalization;
using BelsaRel.Capturing;
using BelsaRel.Core;
using BelsaRel.Direct;
using BelsaRel.Foundation;
using BelsaRel.QuickAccess;
using BelsaRel.Resources;
using BelsaRel.Settings;
using BelsaRel.Shell;
using Forms = System.Windows.Forms;

namespace BelsaRel;

/// <summary>
/// The tray program: loads the settings, shows the tray icon and its menu, and joins each part of
/// the program to the start and to quitting.
/// </summary>
public partial class App : Application
{
    private Forms.NotifyIcon _tray;
    private CaptureCoordinator _coordinator;

    /// <summary>True once quitting has begun; windows that would ask about unsaved work let go.</summary>
    public static bool IsQuitting { get; private set; }

    /// <summary>Whether a capture is under way; the capture join sets it to the coordinator's busy flag.</summary>
    public static Func<bool> IsCapturing { get; set; } = () => false;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A copy already running lets go of its shortcuts and settings before this one takes them.
        DirectApp.QuitRunningCopy();
        MenuPlacement.UseStandardAlignment();
        WindowFit.Start();
        ScrollRoom.Start();
        DispatcherUnhandledException += (_, args) =>
        {
            AppLog.Write(args.Exception.ToString());
            MessageDialog.Show(args.Exception.Message, Strings.App_UnexpectedErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        _ = Preferences.Shared;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = AppLanguage.Current;
        AppAccent.Install(this);
        _coordinator = new CaptureCoordinator();
        IsCapturing = () => _coordinator.IsBusy;
        AppServices.CaptureArea = _coordinator.CaptureArea;
        SettingsSyncService.Start();
        CaptureFlight.KeepReady(Preferences.Shared);
        AppServices.Pin = PinWindow.Pin;
        AppServices.ShowInQuickAccess = recording => QuickAccessManager.Shared.Show(recording);
        AppServices.OpenEditor = Editor.EditorLauncher.Open;
        AppServices.OpenImageFile = Editor.EditorLauncher.OpenFile;
        AppServices.OpenVideoEditor = Editor.EditorLauncher.OpenVideo;
        Editor.UnsavedCaptures.StartPruning();
        // Logging off or shutting down asks about unsaved edits as quitting does; a cancel keeps the session.
        SessionEnding += (_, args) =>
        {
            if (Editor.EditorWindow.ConfirmQuit()) IsQuitting = true;
            else args.Cancel = true;
        };
        _tray = new Forms.NotifyIcon
        {
            Icon = AppIcons.TrayIcon(),
            Text = "BelsaRel",
            ContextMenuStrip = BuildMenu(),
            Visible = true,
        };
        _coordinator.RecordingIndicator = elapsed => _tray.Text = elapsed == null ? "BelsaRel" : string.Format(Strings.Tray_RecordingTooltip, elapsed);
        HotKeyManager.Shared.Start(Preferences.Shared, action => _coordinator.Perform(action));
        DirectApp.Start(() => IsCapturing());
        Search.CaptureSearch.Start(() => IsCapturing());
        DirectApp.Updates.Announce += _ => _tray.ShowBalloonTip(10000, Strings.Update_Title, Strings.Update_Available, Forms.ToolTipIcon.Info);
        _tray.BalloonTipClicked += (_, _) => DirectApp.Updates?.Offer();
        // The guide shows once, on the first start; it marks itself seen when it closes.
        if (!Preferences.Shared.HasCompletedOnboarding) Settings.WelcomeWindow.ShowSingle();
    }

    private Forms.ContextMenuStrip BuildMenu()
    {
        var menu = new Forms.ContextMenuStrip();
        var captures = new List<(Forms.ToolStripMenuItem Item, CaptureAction Action)>();
        Forms.ToolStripMenuItem CaptureItem(CaptureAction action)
        {
            var item = new Forms.ToolStripMenuItem(CaptureActions.Title(action), null, (_, _) => _coordinator.Perform(action, fromMenu: true));
            captures.Add((item, action));
            return item;
        }
        foreach (var action in CaptureActions.Primary)
            menu.Items.Add(CaptureItem(action));
        var copy = new Forms.ToolStripMenuItem(Strings.Tray_CaptureAndCopy);
        foreach (var action in CaptureActions.CopyVariants)
            copy.DropDownItems.Add(CaptureItem(action));
        menu.Items.Add(copy);
        // Shortcuts can change in the settings while the menu is closed: they are read as it opens.
        menu.Opening += (_, _) =>
        {
            foreach (var (item, action) in captures)
                item.ShortcutKeyDisplayString = Preferences.Shared.ShortcutFor(action)?.ToString();
        };
        var timer = new Forms.ToolStripMenuItem(Strings.Tray_SelfTimer);
        foreach (var seconds in CaptureTimer.Choices)
            timer.DropDownItems.Add(new Forms.ToolStripMenuItem(seconds == 0 ? Strings.Settings_CountdownOff : string.Format(Strings.Settings_Seconds, seconds),
                null, (_, _) => Preferences.Shared.CaptureTimer = seconds) { Tag = seconds });
        menu.Items.Add(timer);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(Strings.Tray_OpenEditor, null, (_, _) => Editor.EditorLauncher.OpenEditor());
        menu.Items.Add(Strings.Tray_Open, null, (_, _) => AppActions.OpenImage());
        menu.Items.Add(Strings.Tray_ShowScreenshotsFolder, null, (_, _) => SaveLocation.Reveal());
        menu.Items.Add(Strings.Search_Menu, null, (_, _) => Search.SearchCapturesWindow.ShowSingle());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(Strings.Tray_Settings, null, (_, _) => Settings.SettingsWindow.ShowSingle());
        menu.Items.Add(Strings.Tray_WelcomeGuide, null, (_, _) => Settings.WelcomeWindow.ShowSingle());
        menu.Items.Add(Strings.Tray_About, null, (_, _) => Settings.AboutWindow.ShowSingle());
        var update = menu.Items.Add(Strings.Tray_UpdateAvailable, null, (_, _) => DirectApp.Updates?.Offer());
        menu.Items.Add(Strings.Tray_CheckForUpdates, null, (_, _) => DirectApp.Updates?.CheckNow());
        menu.Opening += (_, _) => update.Visible = DirectApp.Updates?.Available != null;
        // The self-timer can change in the settings while the menu is closed: it is read as the menu opens.
        menu.Opening += (_, _) =>
        {
            foreach (Forms.ToolStripMenuItem item in timer.DropDownItems)
                item.Checked = (int)item.Tag == Preferences.Shared.CaptureTimer;
        };
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(Strings.Tray_Quit, null, (_, _) => Quit());
        return menu;
    }

    /// <summary>The tray's Quit: stops unless a window keeps unsaved work the user wants to keep.</summary>
    public static void Quit()
    {
        if (!Editor.EditorWindow.ConfirmQuit()) return;
        QuitWithoutAsking();
    }

    /// <summary>Quits at once, for the installer and the self-update.</summary>
    public static void QuitWithoutAsking()
    {
        IsQuitting = true;
        Current.Dispatcher.Invoke(Current.Shutdown);
    }

    /// <summary>Set by Restart: OnExit starts the new copy once this one has let go of its shortcuts.</summary>
    private static bool s_restart;

    /// <summary>Quits this copy, then starts a new one (the language row asks for it).</summary>
    public static void Restart()
    {
        if (!Editor.EditorWindow.ConfirmQuit()) return;
        s_restart = true;
        QuitWithoutAsking();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        HotKeyManager.Shared.Stop();
        DirectApp.Stop();
        Search.CaptureSearch.Stop();
        SettingsSyncService.Stop();
        CodePanel.CloseCurrent();
        CaptureFlight.Release();
        // The last edits of kept captures are written before the process goes.
        Editor.UnsavedCaptures.Flush(TimeSpan.FromSeconds(5));
        if (_tray != null) _tray.Visible = false;
        _tray?.Dispose();
        // Only now: a copy started earlier would find every shortcut still registered here and hold none.
        if (s_restart) Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
        base.OnExit(e);
    }
}
