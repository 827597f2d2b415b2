/*
 * Builds and hosts the single settings window. A static entry point creates or reuses one shared
 * instance. The constructor gives SettingsPanel one page descriptor per SettingsSection value,
 * each with a factory that BuildPage routes to a page builder. Most controls come from SettingsKit
 * and bind by property name to Preferences.Shared, which is the window's DataContext. A few pages
 * add hand-wired handlers that write preferences directly, subscribe to Preferences or
 * HotKeyManager changes, and detach on Closed. Clearing s_shared on Closed lets the next
 * ShowSingle build a fresh window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using BelsaRel.Core;
using BelsaRel.Editor;
using BelsaRel.Foundation;
using BelsaRel.Recording;
using BelsaRel.Resources;
using BelsaRel.Search;
using BelsaRel.Shell;
using BelsaRel.Direct;

namespace BelsaRel.Settings
{
    // The settings window: a sidebar and one page at a time, over the shared SettingsPanel.
    public sealed class SettingsWindow : Window
    {
        /// <summary>
        /// Added to the measured sidebar width once the panel loads to give the window Width, just
        /// as MinimumPageWidth gives MinWidth. For example, a 240 px sidebar yields Width 920 and
        /// MinWidth 860.
        /// </summary>
        public const double PageWidth = 680;
        public const double MinimumPageWidth = 620;
        /// <summary>
        /// Applied directly as the starting Height; MinimumHeight below is applied as MinHeight and
        /// is not recomputed later.
        /// </summary>
        public const double StartHeight = 600;
        public const double MinimumHeight = 420;

        /// <summary>
        /// The one live window. ShowSingle creates it on demand, and the Closed handler resets it
        /// to null.
        /// </summary>
        static SettingsWindow s_shared;
        /// <summary>
        /// Built once in the constructor and kept for the window's lifetime; Select, Selected and
        /// Panel all go through it.
        /// </summary>
        readonly SettingsPanel _panel;
        /// <summary>
        /// Thread-static, so each thread has its own hook and a test on one thread cannot catch
        /// addresses opened on another. While set, Open hands it the address instead of starting a
        /// process.
        /// </summary>
        [ThreadStatic]
        internal static Action<string> OpenForTests;

        /// <summary>
        /// Parses the name case-insensitively. A null or unrecognised name gives null, so the
        /// window opens or comes forward without changing its page.
        /// </summary>
        public static void ShowSingle(string section = null)
            => ShowSingle(Enum.TryParse(section, true, out SettingsSection opened) ? opened : (SettingsSection?)null);

        // Opens the window, optionally on one section.
        public static void ShowSingle(SettingsSection? section)
        {
            // Returns early when WindowClosing.CanShow refuses. It gets the shared field by
            // reference and a callback that repeats this same call with the same section.
            if (!WindowClosing.CanShow(ref s_shared, () => ShowSingle(section))) return;
            // Runs on every call that passes the check, whether the window is about to be created
            // or already exists.
            SettingsSyncService.Read();
            // Only the first call constructs. The constructor selects General, so a first open
            // without a section lands there, while a reused window keeps its current page unless a
            // section is passed.
            s_shared ??= new SettingsWindow();
            if (section is { } opened) s_shared.Select(opened);
            WindowHelpers.Present(s_shared);
        }

        /// <summary>
        /// Null whenever no settings window is open, because Closed clears the field.
        /// </summary>
        internal static SettingsWindow Current => s_shared;
        /// <summary>
        /// Builds a window that is not stored in s_shared. Its Closed handler still sets s_shared
        /// to null, like any instance.
        /// </summary>
        internal static SettingsWindow ForTests() => new();

        SettingsWindow()
        {
            // Takes the app-wide implicit Window style by resource reference, so the style follows
            // later resource changes instead of being copied once.
            SetResourceReference(StyleProperty, typeof(Window));
            Title = Strings.Settings_WindowTitle;
            // 880 and the MinWidth of 820 hold only until the panel's Loaded handler replaces both
            // from the measured sidebar.
            Width = 880;
            Height = StartHeight;
            MinWidth = 820;
            MinHeight = MinimumHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;
            // Bindings created here and by SettingsKit with only a property name resolve against
            // the shared preferences through this inherited DataContext.
            DataContext = Preferences.Shared;
            // A closed WPF window cannot be shown again, so dropping the reference makes the next
            // ShowSingle build a new one instead of presenting the dead instance.
            Closed += (_, _) => s_shared = null;

            // Yields one page per enum value, in declaration order. Each page carries the enum
            // name as its id, a localized title, a glyph and a factory that builds its content
            // when called.
            var pages = Enum.GetValues<SettingsSection>()
                .Select((section) => new SettingsPage(
                                         section.ToString(),
                                         SectionTitle(section),
                                         Glyph(section),
                                         () => BuildPage(section)))
                .ToList();
            // The panel also receives the close label, the coffee link, a 16 px logo, the app name
            // and the version string.
            _panel = new SettingsPanel(pages, Strings.Common_Close, new CoffeeLink(), AppIcons.Logo(16), "Capture", AppInfo.Version);
            // The panel's close action and Ctrl+W both go through WindowClosing.CloseSafely rather
            // than calling Close directly.
            _panel.CloseRequested += () => WindowClosing.CloseSafely(this);
            Content = _panel;
            // The small Command class below makes Ctrl+W always executable while this window has
            // keyboard focus.
            InputBindings.Add(new System.Windows.Input.KeyBinding(new Command(() => WindowClosing.CloseSafely(this)), System.Windows.Input.Key.W, System.Windows.Input.ModifierKeys.Control));
            // The window is sized to the content once it is laid out.
            _panel.Loaded += (_, _) =>
            {
                // Forces a layout pass so SidebarActualWidth holds a measured value before it is
                // read.
                _panel.UpdateLayout();
                // Floors the sidebar at 200. A sidebar reporting 0 or 180 still gives MinWidth 820
                // and Width 880.
                var sidebar = Math.Max(200, _panel.SidebarActualWidth);
                MinWidth = sidebar + MinimumPageWidth;
                // Reads the width before it changes so the shift below can keep the window centred
                // on the same point.
                var wasWidth = ActualWidth;
                Width = sidebar + PageWidth;
                // Moves Left by half the width change. Growing from 880 to 920 moves Left by -20,
                // so both edges spread evenly. When ActualWidth is still 0 there is nothing to
                // keep centred.
                if (wasWidth > 0) Left += (wasWidth - Width) / 2;
            };
            // The default page. ShowSingle may switch to another section right after construction.
            Select(SettingsSection.General);
        }

        /// <summary>
        /// Pages are addressed by enum name, which is the id each SettingsPage received in the
        /// constructor.
        /// </summary>
        internal void Select(SettingsSection section) => _panel.Select(section.ToString());
        /// <summary>
        /// Parses the panel's selected id case-sensitively. A null or unparsable id reports
        /// General.
        /// </summary>
        internal SettingsSection Selected => Enum.TryParse(_panel.SelectedId, out SettingsSection section) ? section : SettingsSection.General;
        internal SettingsPanel Panel => _panel;

        /// <summary>
        /// The default arm serves About and any value without a named case. Some builders are
        /// instance methods because they attach Closed or Activated handlers or use this window as
        /// a dialog owner.
        /// </summary>
        FrameworkElement BuildPage(SettingsSection section) => section switch
        {
            SettingsSection.General => GeneralPage(),
            SettingsSection.Screenshots => ScreenshotsPage(),
            SettingsSection.Shortcuts => ShortcutsPage(),
            SettingsSection.QuickAccess => QuickAccessPage(),
            SettingsSection.Animation => AnimationSettings.Page(),
            SettingsSection.Recording => RecordingPage(),
            SettingsSection.RecordingOverlays => RecordingOverlaysPage(),
            SettingsSection.Privacy => PrivacyPage(),
            _ => AboutPage(),
        };

        /// <summary>
        /// Public, so code outside the window can label sections the same way. The default arm
        /// gives the About title.
        /// </summary>
        public static string SectionTitle(SettingsSection section) => section switch
        {
            SettingsSection.General => Strings.Settings_TabGeneral,
            SettingsSection.Screenshots => Strings.Settings_TabScreenshots,
            SettingsSection.Shortcuts => Strings.Settings_TabShortcuts,
            SettingsSection.QuickAccess => Strings.Settings_TabQuickAccess,
            SettingsSection.Animation => Strings.Settings_TabAnimation,
            SettingsSection.Recording => Strings.Settings_TabRecording,
            SettingsSection.RecordingOverlays => Strings.Settings_TabRecordingOverlays,
            SettingsSection.Privacy => Strings.Settings_TabPrivacy,
            _ => Strings.Settings_TabAbout,
        };

        /// <summary>
        /// One sidebar glyph per section. As with the titles, the default arm covers About.
        /// </summary>
        static string Glyph(SettingsSection section) => section switch
        {
            SettingsSection.General => "\uE713",
            SettingsSection.Screenshots => "\uE722",
            SettingsSection.Shortcuts => "\uE765",
            SettingsSection.QuickAccess => "\uE8A9",
            SettingsSection.Animation => "\uE786",
            SettingsSection.Recording => "\uE7C8",
            SettingsSection.RecordingOverlays => "\uE962",
            SettingsSection.Privacy => "\uEA18",
            _ => "\uE946",
        };

        /// <summary>
        /// All web links on these pages go through here, so the test hook intercepts every one of
        /// them.
        /// </summary>
        static void Open(string address)
        {
            if (OpenForTests is { } capture) { capture(address); return; }
            // UseShellExecute must be true on .NET Core and later, where it defaults to false;
            // otherwise Process.Start treats the address as a program to run instead of handing it
            // to the shell.
            try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // Only Win32Exception and InvalidOperationException are caught. The log gets the
                // exception type name but not the address or message; any other exception
                // propagates to the caller.
                AppLog.Write("Settings: a web page did not open (" + exception.GetType().Name + ")");
            }
        }

        /// <summary>
        /// Static, because it needs no window state: every link opens through Open or a static
        /// ShowSingle.
        /// </summary>
        static FrameworkElement AboutPage()
        {
            // Website pages are localized by the current UI culture, read once when the page is
            // built.
            var culture = CultureInfo.CurrentUICulture;
            var whatsNew = Core.Website.Url(Core.Website.Page.Whats, culture);
            var support = Core.Website.Url(Core.Website.Page.Support, culture);
            var links = new List<UIElement>
            {
                SettingsParts.LinkLine("capture-app.example", () => Open("https://capture-app.example"), "https://capture-app.example", true, null, true),
                SettingsParts.LinkLine(Strings.About_WelcomeGuide, WelcomeWindow.ShowSingle, null, true, null, false),
                SettingsParts.LinkLine(Strings.About_WhatsNew, () => Open(whatsNew), whatsNew, true, null, true),
                SettingsParts.LinkLine(Strings.About_Support, () => Open(support), support, true, null, true),
            };
            // The rate link is offered only until a review has been sent. The flag is read at
            // build time, so sending a review does not remove the link from a page that is already
            // built.
            if (!Preferences.Shared.ReviewSent)
                links.Add(SettingsParts.LinkLine(Strings.About_Rate, ReviewWindow.ShowSingle, null, true, null, false));
            // Added after the optional rate link, so it is last in the links group whichever way
            // the flag is set.
            links.Add(SettingsParts.LinkLine(Strings.Settings_BuyCoffee, () => Open(CoffeeLink.Address), CoffeeLink.Address, true, null, true));
            var privacyPolicy = Core.Website.Url(Core.Website.Page.Privacy, culture);
            var privacy = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
            privacy.Children.Add(new TextBlock { Text = Strings.Settings_PrivacyHeadline, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            var privacyText = SettingsParts.Sub(Strings.Settings_PrivacyText);
            privacyText.Margin = new Thickness(0, 4, 0, 8);
            privacy.Children.Add(privacyText);
            privacy.Children.Add(SettingsParts.Link(Strings.About_PrivacyPolicy, () => Open(privacyPolicy), privacyPolicy));
            var credits = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
            foreach (var line in new[] { AppInfo.Copyright, Strings.About_MadeInSwitzerland }.Where((l) => l.Length > 0))
            {
                var text = SettingsParts.Sub(line);
                // Credits use a smaller 12 pt size with a slight left indent to set them apart
                // from the grouped content above.
                text.FontSize = 12;
                text.Margin = new Thickness(2, 1, 0, 1);
                credits.Children.Add(text);
            }
            // Stacks the 84 px logo, name, formatted version, tagline, the links and privacy
            // groups, and the credits into one page.
            var page = SettingsParts.About(AppIcons.Logo(84),
                                           "Capture",
                                           string.Format(Strings.About_Version, AppInfo.Version),
                                           Strings.About_Tagline,
                                           SettingsParts.Group(Strings.Settings_Links, links.ToArray()),
                                           SettingsParts.Group(Strings.Settings_TabPrivacy, privacy),
                                           credits);
            // Gives assistive technology the About section title as the page's name.
            System.Windows.Automation.AutomationProperties.SetName(page, SectionTitle(SettingsSection.About));
            return page;
        }

        /// <summary>
        /// An instance method because it attaches Closed cleanup and passes this window as owner to
        /// the folder picker and the sync section.
        /// </summary>
        FrameworkElement GeneralPage()
        {
            // The startup switch is not bound to Preferences. It reads and writes Startup
            // directly.
            var startup = new CheckBox { IsChecked = Startup.IsEnabled };
            startup.SetResourceReference(StyleProperty, "ToggleSwitch");
            // After Set, IsChecked is read back from Startup.IsEnabled, so the switch shows the
            // actual state even when the change did not take effect.
            startup.Click += (_, _) => { Startup.Set(startup.IsChecked ?? false); startup.IsChecked = Startup.IsEnabled; };

            var preferences = Preferences.Shared;
            // The language when the page was built, with "" for the system default. Later choices
            // are compared with it to decide whether a restart is needed.
            var startedWith = preferences.Language ?? "";
            // "" is the code of the System entry; the handler stores it as null.
            var languages = new List<(string, string)> { (Strings.Language_System, "") };
            languages.AddRange(AppLanguage.Languages.Select((l) => (l.Name, l.Code)));
            var language = SettingsKit.Choice(nameof(Preferences.Language), languages, 180);
            // The handler below stores the choice, so the binding is not needed. It goes before
            // the handler is attached: clearing it empties the selection, which the handler
            // would store as the System entry.
            BindingOperations.ClearBinding(language, Selector.SelectedValueProperty);
            // Preset before SelectionChanged is attached, so showing the current language does not
            // run the handler.
            language.SelectedValue = startedWith;
            var restart = SettingsKit.Row(Strings.Language_RestartNote, null, SettingsKit.Button(Strings.Language_RestartNow, App.Restart));
            // Hidden until the choice differs from the language the page started with.
            restart.Visibility = Visibility.Collapsed;
            language.SelectionChanged += (_, _) =>
            {
                var code = language.SelectedValue as string ?? "";
                // An empty code becomes null, meaning follow the system language.
                preferences.Language = code.Length > 0 ? code : null;
                // Returning to the starting choice hides the restart row again. Starting on
                // System, picking another language shows it, and picking System again hides it.
                restart.Visibility = code == startedWith ? Visibility.Collapsed : Visibility.Visible;
            };

            // The folder path stays on one line and is trimmed with an ellipsis, so a long path
            // cannot widen the row.
            var folder = SettingsKit.Secondary(SaveLocation.CurrentFolder, 0, 2);
            folder.TextTrimming = TextTrimming.CharacterEllipsis;
            folder.TextWrapping = TextWrapping.NoWrap;
            // Its visibility is managed by RefreshFolder, so it appears only while a custom folder
            // is set.
            var useDefault = SettingsKit.Button(Strings.Settings_UseDefaultFolder, SaveLocation.Reset);
            // Re-reads everything from SaveLocation. It runs once now and again whenever
            // SaveFolder changes, including after Reset or Choose.
            void RefreshFolder()
            {
                folder.Text = SaveLocation.CurrentFolder;
                // The full path behind the shortened one that is shown
                folder.ToolTip = SaveLocation.CurrentFolder;
                useDefault.Visibility = SaveLocation.IsCustom ? Visibility.Visible : Visibility.Collapsed;
            }
            RefreshFolder();
            // Kept in a variable so the same delegate can be removed on Closed. Preferences.Shared
            // outlives the window, and a handler left attached would keep updating this page's
            // controls.
            PropertyChangedEventHandler folderChanged = (_, e) =>
            {
                if (e.PropertyName == nameof(Preferences.SaveFolder)) RefreshFolder();
            };
            preferences.PropertyChanged += folderChanged;
            Closed += (_, _) => preferences.PropertyChanged -= folderChanged;
            // The row carries three buttons: return to the default folder, reveal the folder in
            // Explorer, and choose a new one with this window as owner.
            var folderRow = SettingsKit.Row(Strings.Settings_Folder, null,
                                            SettingsKit.Buttons(useDefault,
                                                                SettingsKit.Button(Strings.Settings_ShowInExplorer, SaveLocation.Reveal),
                                                                SettingsKit.Button(Strings.Settings_ChangeFolder, () => SaveLocation.Choose(this))));
            ((StackPanel)folderRow.Children[0]).Children.Add(folder);

            // The `..` entries spread whole sections built by other classes into the page between
            // the local cards.
            return SettingsKit.Page(SectionTitle(SettingsSection.General),
                                    [
                                        SettingsKit.Card(SettingsKit.Row(Strings.Settings_StartAtSignIn, null, startup),
                                                         SettingsKit.SwitchRow(Strings.Settings_PlaySounds, nameof(Preferences.PlaySounds)),
                                                         SettingsKit.Row(Strings.Language_Label, null, language),
                                                         restart),
                                        .. SettingsSyncSection.Section(this),
                                        SettingsKit.Header(Strings.Settings_SectionAfterCapture),
                                        SettingsKit.Card(SettingsKit.SwitchRow(Strings.Settings_ShowQuickAccess, nameof(Preferences.ShowQuickAccess)),
                                                         SettingsKit.SwitchRow(Strings.Settings_CopyToClipboard, nameof(Preferences.CopyToClipboard)),
                                                         SettingsKit.SwitchRow(Strings.Settings_SaveToFolder, nameof(Preferences.SaveToDisk)),
                                                         SettingsKit.SwitchRow(Strings.Settings_OpenInEditor, nameof(Preferences.OpenEditor))),
                                        // The folder and its format under where they apply, then the editor settings under their own heading
                                        SettingsKit.Header(Strings.Settings_SectionSaving),
                                        SettingsKit.Card(folderRow,
                                                         SettingsKit.Row(Strings.Settings_FileFormat, null, SettingsKit.Choice<ImageFormat>(nameof(Preferences.ImageFormat),
                                                                                                                                            [("PNG", ImageFormat.Png), ("JPEG", ImageFormat.Jpeg)], 120))),
                                        SettingsKit.Header(Strings.Settings_SectionEditor),
                                        SettingsKit.Card(SettingsKit.SwitchRow(Strings.Settings_CloseEditorAfterExport, nameof(Preferences.CloseEditorAfterExport)),
                                                         SettingsKit.Row(Strings.Settings_KeepAnnotationsEditable, null, KeepEditableSwitch())),
                                        SettingsKit.Footer(Strings.Settings_KeepAnnotationsEditableNote),
                                        SettingsKit.Spacer(),
                                        SettingsKit.Card(SettingsKit.Row(Strings.Settings_KeepRecentEditable, null, KeepRecentSwitch(this))),
                                        SettingsKit.Footer(Strings.Settings_KeepRecentEditableNote),
                                        .. SearchSettings.Section(this, Search.CaptureSearch.Shared),
                                        .. DirectApp.Updates.SettingsSection(),
                                        SettingsKit.Spacer(),
                                        SettingsKit.Card(SettingsKit.SwitchRow(Strings.Settings_CountInstallation, nameof(Preferences.CountInstallation))),
                                        SettingsKit.Footer(Strings.Settings_CountInstallationNote),
                                        .. InstallationIdSettings.Section(),
                                        SettingsKit.Spacer(),
                                        SettingsKit.Card(ReviewWindow.SettingsRow()),
                                    ]);
        }

        /// <summary>
        /// Bound through SettingsKit.Switch. The Click handler adds a confirmation only when the
        /// user turns the switch off.
        /// </summary>
        CheckBox KeepEditableSwitch()
        {
            var box = SettingsKit.Switch(nameof(Preferences.KeepAnnotationsEditable));
            box.Click += (_, _) =>
                {
                    // Checked or indeterminate means the switch went on or stayed on, which needs
                    // no confirmation.
                    if (box.IsChecked != false) return;
                    // Cancel is the default answer. OK removes the saved editable content and
                    // leaves the setting off. Any other answer, closing the dialog included, sets
                    // the preference back to true, and the binding puts the switch back on.
                    if (MessageDialog.Ask(this, Strings.Settings_StopEditableTitle, Strings.Settings_StopEditableMessage,
                                          MessageBoxImage.Warning, MessageBoxResult.Cancel,
                                          (Strings.Settings_TurnOff, MessageBoxResult.OK),
                                          (Strings.Dialog_Cancel, MessageBoxResult.Cancel))
                        == MessageBoxResult.OK) EditorContent.Store.RemoveSaved();
                    else Preferences.Shared.KeepAnnotationsEditable = true;
                };
            return box;
        }

        // Shared with other windows that offer the same switch
        internal static CheckBox KeepRecentSwitch(Window owner, Action removeAll = null)
        {
            var box = SettingsKit.Switch(nameof(Preferences.KeepRecentEditable));
            box.Click += (_, _) =>
                {
                    // Only the turn-off direction asks for confirmation, mirroring
                    // KeepEditableSwitch.
                    if (box.IsChecked != false) return;
                    if (MessageDialog.Ask(owner, Strings.Settings_KeepRecentOffTitle, Strings.Settings_KeepRecentOffMessage,
                                          MessageBoxImage.Warning, MessageBoxResult.Cancel,
                                          (Strings.Settings_KeepRecentDelete, MessageBoxResult.OK),
                                          (Strings.Dialog_Cancel, MessageBoxResult.Cancel))
                        == MessageBoxResult.OK) (removeAll ?? UnsavedCaptures.RemoveAll)();
                    else Preferences.Shared.KeepRecentEditable = true;
                };
            return box;
        }

        /// <summary>
        /// 0 seconds shows the Off label. Any other value goes into the seconds format, so 5 gives
        /// the localized form of five seconds.
        /// </summary>
        public static string TimerTitle(int seconds)
            => seconds == 0 ? Strings.Settings_CountdownOff : string.Format(Strings.Settings_Seconds, seconds);

        /// <summary>
        /// Static: every row binds straight to Preferences by name, so nothing needs window state
        /// or cleanup.
        /// </summary>
        static FrameworkElement ScreenshotsPage() => SettingsKit.Page(
            SectionTitle(SettingsSection.Screenshots),
            SettingsKit.Card(SettingsKit.Row(Strings.Settings_SelfTimer, Strings.Settings_SelfTimerNote,
                                             SettingsKit.Choice(nameof(Preferences.CaptureTimer),
                                                                CaptureTimer.Choices.Select((s) => (TimerTitle(s), s)), 160))),
            SettingsKit.Header(Strings.Settings_SectionWindowCapture),
            SettingsKit.Card(SettingsKit.SwitchRow(Strings.Settings_WindowShadow, nameof(Preferences.WindowShadow), Strings.Settings_WindowCaptureNote)),
            SettingsKit.Header(Strings.Settings_SectionAreaSelection),
            SettingsKit.Card(SettingsKit.SwitchRow(Strings.Settings_ShowMagnifier, nameof(Preferences.ShowMagnifier)),
                             SettingsKit.SwitchRow(Strings.Settings_ShowCrosshair, nameof(Preferences.ShowCrosshair))),
            SettingsKit.Footer(Strings.Settings_AreaSelectionNote),
            SettingsKit.Header(Strings.Settings_SectionFullscreenCapture),
            SettingsKit.Card(SettingsKit.SwitchRow(Strings.Settings_ShowMousePointer, nameof(Preferences.ShowCursor))),
            SettingsKit.Header(Strings.Settings_SectionScrollingCapture),
            SettingsKit.Card(SettingsKit.SwitchRow(Strings.Settings_AutoScrollImmediately, nameof(Preferences.AutoScrollImmediately),
                                                   Strings.Settings_AutoScrollNote)),
            SettingsKit.Header(Strings.Settings_SectionCaptureText),
            SettingsKit.Card(SettingsKit.SwitchRow(Strings.Settings_KeepLineBreaks, nameof(Preferences.OcrKeepLineBreaks),
                                                   Strings.Settings_CaptureTextNote)));

        /// <summary>
        /// Set by ShortcutsPage and refilled by BuildShortcutRows. BuildShortcutRows depends on all
        /// three being assigned first.
        /// </summary>
        StackPanel _primaryShortcuts, _copyShortcuts;
        TextBlock _conflictNote;

        /// <summary>
        /// The containers and the note must exist before the first BuildShortcutRows, which fills
        /// them.
        /// </summary>
        FrameworkElement ShortcutsPage()
        {
            _primaryShortcuts = new StackPanel();
            _copyShortcuts = new StackPanel();
            _conflictNote = SettingsKit.Footer(Strings.Settings_ConflictNote);
            // A fixed dark orange brush, not a theme resource, so the conflict note keeps the same
            // color in every theme.
            _conflictNote.Foreground = System.Windows.Media.Brushes.DarkOrange;
            BuildShortcutRows();
            // Rows and the note are rebuilt whenever hotkey conflicts change, and the handler is
            // removed on Closed. Restore Defaults resets the shortcuts and then rebuilds, so every
            // ShortcutBox shows the restored keys.
            HotKeyManager.Shared.ConflictsChanged += BuildShortcutRows;
            Closed += (_, _) => HotKeyManager.Shared.ConflictsChanged -= BuildShortcutRows;
            return SettingsKit.Page(SectionTitle(SettingsSection.Shortcuts),
                                    SettingsKit.Header(Strings.Settings_SectionCapture),
                                    SettingsKit.Card(_primaryShortcuts),
                                    SettingsKit.Header(Strings.Settings_SectionCaptureAndCopy),
                                    SettingsKit.Card(_copyShortcuts),
                                    SettingsKit.Footer(Strings.Settings_CaptureAndCopyNote),
                                    _conflictNote,
                                    SettingsKit.Spacer(),
                                    SettingsKit.Card(SettingsKit.Row(Strings.Settings_PrintScreenNote, null,
                                                                     SettingsKit.Button(Strings.Settings_OpenKeyboardSettings, () => Process.Start(new ProcessStartInfo("ms-settings:easeofaccess-keyboard") { UseShellExecute = true })))),
                                    SettingsKit.RightAligned(SettingsKit.Button(Strings.Settings_RestoreDefaults, () => { Preferences.Shared.ResetShortcuts(); BuildShortcutRows(); })));
        }

        /// <summary>
        /// Rebuilds both lists from scratch, so each call replaces every ShortcutBox with a new
        /// one.
        /// </summary>
        void BuildShortcutRows()
        {
            void Fill(StackPanel panel, IEnumerable<CaptureAction> actions)
            {
                // Clearing first keeps a rebuild from appending a second copy of every row.
                panel.Children.Clear();
                foreach (var action in actions)
                {
                    // Puts dividers only between rows. Three actions give row, divider, row,
                    // divider, row.
                    if (panel.Children.Count > 0)
                    {
                        var divider = new Border { Height = 1 };
                        divider.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
                        panel.Children.Add(divider);
                    }
                    panel.Children.Add(SettingsKit.Row(CaptureActions.Title(action), null, new ShortcutBox(action) { MinWidth = 200 }, CaptureActions.Glyph(action)));
                }
            }
            Fill(_primaryShortcuts, CaptureActions.Primary);
            Fill(_copyShortcuts, CaptureActions.CopyVariants);
            // The note shows while at least one conflict is reported and hides again when there
            // are none.
            _conflictNote.Visibility = HotKeyManager.Shared.Conflicts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        static FrameworkElement QuickAccessPage()
        {
            // Offers a fixed set of seconds, each labelled with its plain number.
            var afterBox = SettingsKit.Choice(nameof(Preferences.QuickAccessCloseAfter), new[] { 3, 5, 10, 15, 30, 60 }.Select((s) => (s.ToString(), s)), 100);
            // Enabled only while automatic closing is on. The binding path resolves against the
            // window's inherited DataContext.
            afterBox.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(Preferences.QuickAccessAutoClose)));
            return SettingsKit.Page(SectionTitle(SettingsSection.QuickAccess),
                                    SettingsKit.Card(SettingsKit.Row(Strings.Settings_QuickAccessPosition, null,
                                                                     SettingsKit.Choice<ScreenCorner>(nameof(Preferences.QuickAccessCorner),
                                                                                                      [(Strings.Settings_BottomLeft, ScreenCorner.BottomLeft), (Strings.Settings_BottomRight, ScreenCorner.BottomRight)], 140)),
                                                     SettingsKit.SwitchRow(Strings.Settings_CloseAutomatically, nameof(Preferences.QuickAccessAutoClose)),
                                                     SettingsKit.Row(Strings.Settings_CloseAfterSeconds, null, afterBox)),
                                    SettingsKit.Footer(Strings.Settings_QuickAccessNote));
        }

        static FrameworkElement RecordingPage()
        {
            // The highest refresh rate across monitors, or 60 when none are listed. It only labels
            // the display-maximum entry, which stores 0, not this rate. With 60 Hz and 144 Hz
            // monitors the label shows 144.
            var maxRate = MonitorInfo.All().Select((m) => DisplayRates.RefreshRate(m.DeviceName)).DefaultIfEmpty(60).Max();
            return SettingsKit.Page(
                SectionTitle(SettingsSection.Recording),
                SettingsKit.Header(Strings.Settings_SectionVideo),
                SettingsKit.Card(SettingsKit.Row(Strings.Settings_FrameRate, Strings.Settings_FrameRateNote,
                                                 SettingsKit.Choice(nameof(Preferences.RecordingFps), [
                                                     (string.Format(Strings.Settings_FramesPerSecond, 30), 30),
                                                     (string.Format(Strings.Settings_FramesPerSecond, 60), 60),
                                                     (string.Format(Strings.Settings_DisplayMaximum, maxRate), 0)], 200)),
                                 SettingsKit.Row(Strings.Settings_Quality, null, SettingsKit.Choice<RecordingQuality>(nameof(Preferences.RecordingQuality),
                                                                                                                      [(Strings.Settings_QualityHigh, RecordingQuality.High),
                                                                                                                       (Strings.Settings_QualityStandard, RecordingQuality.Standard)], 200)),
                                 SettingsKit.Row(Strings.Settings_Countdown, null,
                                                 SettingsKit.Choice(nameof(Preferences.RecordingCountdown),
                                                                    [(Strings.Settings_CountdownOff, 0), (string.Format(Strings.Settings_Seconds, 3), 3), (string.Format(Strings.Settings_Seconds, 5), 5)], 200))),
                SettingsKit.Header(Strings.Settings_SectionWindowRecording),
                SettingsKit.Card(SettingsKit.SwitchRow(Strings.Settings_RecordWindowsAlone, nameof(Preferences.RecordWindowsAlone), Strings.Settings_RecordWindowsAloneNote)),
                SettingsKit.Header(Strings.Settings_SectionOptions),
                SettingsKit.Card(SettingsKit.SwitchRow(Strings.Settings_ShowMousePointer, "RecordShowCursor"),
                                 SettingsKit.SwitchRow(Strings.Settings_RecordSystemAudio, nameof(Preferences.RecordSystemAudio)),
                                 SettingsKit.SwitchRow(Strings.Settings_RecordMicrophone, nameof(Preferences.RecordMicrophone))),
                SettingsKit.Footer(Strings.Settings_RecordingOptionsNote),
                SettingsKit.Header("GIF"),
                SettingsKit.Card(SettingsKit.Row(Strings.Settings_FrameRate, null, SettingsKit.Choice(nameof(Preferences.GifFps), new[] { 10, 15, 20, 25 }.Select((f) => (string.Format(Strings.Settings_FramesPerSecond, f), f)), 140)),
                                 SettingsKit.Row(Strings.Settings_GifMaxWidth, null, SettingsKit.Choice(nameof(Preferences.GifMaxWidth), new[] { 600, 800, 1000, 1280 }.Select((w) => (string.Format(Strings.Settings_Pixels, w), w)), 140))));
        }

        /// <summary>
        /// An instance method because it hooks the window's Activated event.
        /// </summary>
        FrameworkElement PrivacyPage()
        {
            // Placeholders whose content Refresh replaces, so an access change can swap a button
            // for a checkmark without rebuilding the row.
            var camera = new ContentControl { Focusable = false };
            var microphone = new ContentControl { Focusable = false };
            // Rebuilds both status controls from AccessStatus on each call.
            void Refresh()
            {
                camera.Content = AccessStatus(Device.Camera);
                microphone.Content = AccessStatus(Device.Microphone);
            }
            Refresh();
            // Coming back from System Settings is the moment the state can have changed
            Activated += (_, _) => Refresh();
            return SettingsKit.Page(SectionTitle(SettingsSection.Privacy),
                                    SettingsKit.Card(SettingsKit.Row(Strings.Privacy_Camera, Strings.Privacy_CameraPurpose, camera, "\uE714"),
                                                     SettingsKit.Row(Strings.Privacy_Microphone, Strings.Privacy_MicrophonePurpose, microphone, "\uE720")),
                                    SettingsKit.Footer(Strings.Privacy_Footer));
        }

        /// <summary>
        /// An instance method because it attaches Closed and Activated handlers to this window.
        /// </summary>
        FrameworkElement RecordingOverlaysPage()
        {
            var preferences = Preferences.Shared;
            var keys = SettingsKit.Choice<KeystrokeMode>(nameof(Preferences.KeystrokeMode),
                                                         [(Strings.Overlays_ShortcutsOnly, KeystrokeMode.Shortcut), (Strings.Overlays_AllKeys, KeystrokeMode.AllKeys)], 180);
            var position = SettingsKit.Choice<KeystrokePosition>(nameof(Preferences.KeystrokePosition),
                                                                 [(Strings.Overlays_Top, KeystrokePosition.Top), (Strings.Overlays_Bottom, KeystrokePosition.Bottom),
                                                                  (Strings.Overlays_Left, KeystrokePosition.Left), (Strings.Overlays_Right, KeystrokePosition.Right)], 180);
            // The mode and position choices only matter while keystrokes are shown, so both follow
            // RecordShowKeystrokes.
            foreach (var choice in new[] { keys, position })
            {
                choice.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(Preferences.RecordShowKeystrokes)));
            }
            // A caution-colored warning that is visible only when keystrokes are shown and every
            // key is captured.
            var passwordNote = SettingsKit.Footer(Strings.Overlays_AllKeysWarning);
            passwordNote.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");
            // With keystrokes on and Shortcut mode, or with keystrokes off in any mode, the note
            // is collapsed.
            void RefreshPasswordNote() =>
                passwordNote.Visibility = preferences.RecordShowKeystrokes && preferences.KeystrokeMode == KeystrokeMode.AllKeys ? Visibility.Visible : Visibility.Collapsed;
            RefreshPasswordNote();
            PropertyChangedEventHandler keystrokesChanged = (_, e) =>
            {
                // Only the two properties that decide the warning trigger a refresh; other
                // preference changes are ignored.
                if (e.PropertyName is nameof(Preferences.KeystrokeMode) or nameof(Preferences.RecordShowKeystrokes)) RefreshPasswordNote();
            };
            preferences.PropertyChanged += keystrokesChanged;
            // Detached on Closed for the same reason as the folder handler on the General page.
            Closed += (_, _) => preferences.PropertyChanged -= keystrokesChanged;
            // Not a SettingsKit choice: FillCameras fills it and StoreCamera writes the
            // preference.
            var camera = new ComboBox { MinWidth = 220 };
            // Filling is asynchronous, so the list stays empty until the camera list arrives.
            FillCameras(camera);
            var shape = SettingsKit.Choice<CameraShape>(nameof(Preferences.CameraShape), [(Strings.Camera_Circle, CameraShape.Circle), (Strings.Camera_RoundedRectangle, CameraShape.RoundedRectangle)], 180);
            var size = SettingsKit.Choice<CameraSize>(nameof(Preferences.CameraSize), [(Strings.Camera_Small, CameraSize.Small), (Strings.Camera_Medium, CameraSize.Medium), (Strings.Camera_Large, CameraSize.Large)], 180);
            var mirror = SettingsKit.Switch(nameof(Preferences.CameraMirrored));
            // Settings rows carry no per-row IsEnabled, so tie each control to the switch.
            foreach (var control in new System.Windows.Controls.Control[] { camera, shape, size, mirror })
            {
                // Each camera control binds its IsEnabled to the same preference, so all four turn
                // on and off with the camera switch.
                control.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding(nameof(Preferences.RecordShowCamera)));
            }
            // The overlay shows nothing while access is denied, so say why
            var access = SettingsKit.Row(Strings.Overlays_CameraNotAllowed, null, SettingsKit.Button(Strings.Privacy_Allow,
                                                                                                      () => PrivacySettings.Open(Device.Camera)));
            // The row asking for camera access shows only while access is denied.
            void RefreshAccess() =>
                access.Visibility = PrivacySettings.IsAllowed(Device.Camera) ? Visibility.Collapsed : Visibility.Visible;
            // On every activation, both the access row and the camera list are refreshed, so the
            // list is rebuilt each time.
            RefreshAccess();
            // Coming back from System Settings is also when a newly connected camera can appear.
            Activated += (_, _) => { RefreshAccess(); FillCameras(camera); };
            return SettingsKit.Page(SectionTitle(SettingsSection.RecordingOverlays),
                                    SettingsKit.Header(Strings.Settings_SectionClicks),
                                    SettingsKit.Card(SettingsKit.SwitchRow(Strings.Settings_HighlightClicks, "RecordHighlightClicks", Strings.Overlays_ClicksNote)),
                                    SettingsKit.Header(Strings.Overlays_Keystrokes),
                                    SettingsKit.Card(SettingsKit.SwitchRow(Strings.Overlays_ShowKeystrokes, "RecordShowKeystrokes"),
                                                     SettingsKit.Row(Strings.Overlays_Keys, null, keys),
                                                     SettingsKit.Row(Strings.Overlays_Position, null, position)),
                                    SettingsKit.Footer(Strings.Overlays_KeystrokesNote),
                                    passwordNote,
                                    SettingsKit.Header(Strings.Overlays_Camera),
                                    SettingsKit.Card(SettingsKit.SwitchRow(Strings.Overlays_ShowCamera, nameof(Preferences.RecordShowCamera)),
                                                     access,
                                                     SettingsKit.Row(Strings.Overlays_Camera, null, camera),
                                                     SettingsKit.Row(Strings.Camera_Shape, null, shape),
                                                     SettingsKit.Row(Strings.Camera_Size, null, size),
                                                     SettingsKit.Row(Strings.Camera_Mirror, null, mirror)),
                                    SettingsKit.Footer(Strings.Overlays_CameraNote),
                                    SettingsKit.Header(Strings.Overlays_PinnedScreenshots),
                                    SettingsKit.Card(SettingsKit.Row(Strings.Overlays_PinsTitle, Strings.Overlays_PinsNote, null)));
        }

        // What each row shows for a device: a button to allow access while it is not
        // granted, and a checkmark once it is.
        internal static FrameworkElement AccessStatus(Device device)
        {
            // When access is not granted, the row shows an Allow button that opens the system
            // privacy settings for that device.
            if (!PrivacySettings.IsAllowed(device)) return SettingsKit.Button(Strings.Privacy_Allow, () => PrivacySettings.Open(device));
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var glyph = new TextBlock
                        {
                            Text = "\uE73E",
                            FontFamily = SettingsPanel.IconFont,
                            FontSize = 14,
                            Margin = new Thickness(0, 0, 6, 0),
                        };
            // The checkmark takes its color from a theme resource, so it follows theme changes.
            glyph.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorSuccessBrush");
            panel.Children.Add(glyph);
            panel.Children.Add(new TextBlock { Text = Strings.Privacy_Allowed, VerticalAlignment = VerticalAlignment.Center });
            return panel;
        }

        /// <summary>
        /// async void: the caller gets control back at the first await, and the rest runs later on
        /// the UI thread through the WPF synchronization context.
        /// </summary>
        static async void FillCameras(ComboBox box)
        {
            var preferences = Preferences.Shared;
            // Each camera arrives as an (Id, Name) pair. Id goes into the item's Tag and Name is
            // shown.
            var cameras = await CameraFeed.CamerasAsync();
            // Detached while the list is rebuilt so that clearing and preselecting do not write
            // the preference. Removing a handler that was never attached is harmless, which covers
            // the first call.
            box.SelectionChanged -= StoreCamera;
            box.Items.Clear();
            // "" is the choice, not "no selection"
            box.Items.Add(new ComboBoxItem
                          {
                              Content = Strings.Overlays_CameraAutomatic,
                              Tag = "",
                          });
            foreach (var (id, name) in cameras)
            {
                box.Items.Add(new ComboBoxItem
                              {
                                  Content = name,
                                  Tag = id,
                              });
            }
            // If the stored id is not among the current cameras, a not-connected entry tagged with
            // that id is added. A stored id missing from the list is then still selected instead
            // of being replaced by the automatic entry.
            if (preferences.CameraDeviceId is { } chosen && cameras.All((c) => c.Id != chosen))
            {
                // Keep a device that is unplugged for now selected rather than overwriting
                // the stored choice with the automatic one.
                box.Items.Add(new ComboBoxItem
                              {
                                  Content = Strings.Overlays_CameraNotConnected,
                                  Tag = chosen,
                              });
            }
            // Selection is matched on Tag, so a null preference picks the automatic entry through
            // "".
            box.SelectedValuePath = "Tag";
            box.SelectedValue = preferences.CameraDeviceId ?? "";
            // Reattached only after the stored choice is selected, so from here on only user
            // changes reach the preference.
            box.SelectionChanged += StoreCamera;
        }

        internal static void StoreCamera(object sender, SelectionChangedEventArgs e)
        {
            // A missing sender, a non-ComboBox sender or a non-string value all count as "", the
            // automatic choice.
            var id = (sender as ComboBox)?.SelectedValue as string ?? "";
            // An empty id becomes null, so the automatic choice is stored as no device at all.
            Preferences.Shared.CameraDeviceId = id.Length > 0 ? id : null;
        }

        /// <summary>
        /// A minimal ICommand for the Ctrl+W binding. CanExecute is constant, so the empty
        /// CanExecuteChanged accessors never need to notify anyone.
        /// </summary>
        sealed class Command(Action action) : System.Windows.Input.ICommand
        {
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) => action();
        }
    }
}
