/*
 * Builds the settings section that shows this installation's id with a copy button, a note about
 * counting, and buttons that open the review and feature pages carrying that id. The public
 * overload gets the id from InstallCounter.InstallFor with the Machine source and binds to the
 * real clipboard, browser and preferences. The internal overload takes those as arguments. The
 * note follows the CountInstallation preference through PropertyChanged while it is loaded.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using BelsaRel.Settings;

namespace BelsaRel.Direct;

/// <summary>The settings section that shows the installation id, and the links to review the app and suggest a feature.</summary>
internal static class InstallationIdSettings
{
    /// <summary>Opens the page for suggesting a feature.</summary>
    public static void SuggestFeature()
    {
        // An id that cannot be resolved is passed as an empty string rather than null.
        ThisPC.Open(WebIdea.Address("capture", AppLanguage.Code, InstallCounter.InstallFor(new InstallCountSettings(), Machine) ?? ""));
    }

    public static UIElement[] Section()
    {
        return Section(
            InstallCounter.InstallFor(new InstallCountSettings(), Machine) ?? "",
            CopyToClipboard,
            page => ThisPC.Open(page),
            Preferences.Shared,
            () => Preferences.Shared.CountInstallation);
    }

    internal static UIElement[] Section(string install, Action<string> copy, Action<Uri> open, INotifyPropertyChanged settings, Func<bool> counting)
    {
        var box = new TextBox
        {
            Text = install,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(box, Strings.Settings_InstallationId);

        // The button is made with an empty action; the real click handler is added below, where it
        // can refer to both the button and the timer.
        Button copyButton = SettingsKit.Button(Strings.Common_Copy, () => { });
        var timer = new DispatcherTimer { Interval = CopiedFor };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            copyButton.Content = Strings.Common_Copy;
        };
        copyButton.Click += (_, _) =>
        {
            copy(install);
            copyButton.Content = Strings.QuickAccess_Copied;
            // Stopping before starting restarts the interval, so a second click 1 second after the
            // first keeps Copied shown for a full 1.5 seconds from the second click.
            timer.Stop();
            timer.Start();
        };
        Grid row = SettingsKit.Row(Strings.Settings_InstallationId, null, SettingsKit.Buttons(new UIElement[] { box, copyButton }), null);

        TextBlock note = SettingsKit.Footer("");

        void ShowNote()
        {
            note.Text = counting()
                ? Strings.Settings_InstallationIdNote
                : Strings.Settings_InstallationIdNote + " " + Strings.Settings_InstallationIdNeedsCount;
        }

        void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "CountInstallation")
            {
                return;
            }
            // PropertyChanged may be raised off the UI thread, so in that case the text is set
            // through the note's dispatcher.
            if (note.Dispatcher.CheckAccess())
            {
                ShowNote();
                return;
            }
            note.Dispatcher.BeginInvoke(ShowNote);
        }

        settings.PropertyChanged += OnSettingChanged;
        note.Loaded += (_, _) =>
        {
            // Removing first keeps the handler from being attached twice, whether the section is
            // loaded again or was already subscribed when it was built.
            settings.PropertyChanged -= OnSettingChanged;
            settings.PropertyChanged += OnSettingChanged;
            ShowNote();
        };
        // Unsubscribing stops the shared settings object from holding the section while it is not
        // shown.
        note.Unloaded += (_, _) => settings.PropertyChanged -= OnSettingChanged;
        ShowNote();

        Button review = SettingsKit.Button(Strings.Settings_WebReview, () => open(WebReview.Address("belsarel", AppLanguage.Code, install)));
        Button idea = SettingsKit.Button(Strings.Idea_Suggest, () => open(WebIdea.Address("capture", AppLanguage.Code, install)));
        WrapPanel links = SettingsKit.Buttons(new UIElement[] { review, idea });
        links.HorizontalAlignment = HorizontalAlignment.Left;
        links.Margin = new Thickness(0, 12, 0, 0);

        return new UIElement[] { SettingsKit.Spacer(), SettingsKit.Card(new UIElement[] { row }), note, links };
    }

    private static void CopyToClipboard(string text)
    {
        try
        {
            Clipboard.SetText(text);
        }
        catch (Exception)
        {
            // The clipboard is held by another program; nothing is copied.
        }
    }

    /// <summary>How long the copy button says the id was copied.</summary>
    private static readonly TimeSpan CopiedFor = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// This can be set to swap the machine id source that InstallFor receives.
    /// </summary>
    internal static Func<string> Machine { get; set; } = InstallationId.MachineId;
}
