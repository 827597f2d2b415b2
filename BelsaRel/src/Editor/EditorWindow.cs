using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using BelsaRel.Capturing;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using BelsaRel.Shell;

namespace BelsaRel.Editor;

// The annotation editor window.
sealed class EditorWindow : Window
{
    // Every open editor window, in creation order; Frontmost is the focused one.
    static readonly List<EditorWindow> s_open = [];

    readonly ContentControl _host;
    readonly RecentCapturesStrip _strip;

    EditorDocument _document;
    CanvasView _canvas;
    EditorToolbar _toolbar;
    EditorBottomBar _bottomBar;
    ToolOptionsBar _toolOptions;
    BackgroundPanel _backgroundPanel;
    EditorFile _file;
    bool _refreshScheduled;
    Border _confirmation;
    SmartRedactPanel _smartRedact;
    Grid _canvasArea;
    DispatcherTimer _confirmationTimer;
    /// <summary>
    /// Set once discarding or closing has been agreed to. It makes HasUnsavedChanges false and
    /// skips the prompt. ShowContent resets it.
    /// </summary>
    bool _closingConfirmed;
    /// <summary>
    /// Starts at creation time, so a window that has never been activated still ranks in Frontmost
    /// by when it opened.
    /// </summary>
    DateTime _activated = DateTime.Now;
    // The library key of an unsaved new capture shown here, null once it is a file (keepable or not).
    string _unsavedKey;
    // Kept-unsaved bookkeeping (only while this window is about one): the state the stored copy has, and
    // the state its preview shows. The timer batches edits into one library write once they stop.
    EditorState _keptState;
    EditorState _previewState;
    DispatcherTimer _keepTimer;
    // The in-progress code reading, cancellable when another one starts or the window closes.
    CancellationTokenSource _readingCodes;

    // The window that menu commands target: the focused one.
    public static EditorWindow Frontmost =>
        s_open.OrderByDescending(e => e._activated).FirstOrDefault();

    // An editor with no image: where a newly opened capture belongs rather than in a second window.
    public static EditorWindow Empty =>
        s_open.FirstOrDefault(e => e._document == null && !WindowClosing.IsClosingOrClosed(e));

    public EditorWindow(EditorContent content)
    {
        _host = new() { Focusable = false };
        SetResourceReference(StyleProperty, typeof(Window));
        Title = "Capture";
        MinWidth = 1000;
        MinHeight = 460;
        UseLayoutRounding = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SizeToCapture(content?.Capture);

        _strip = new RecentCapturesStrip(OpenRecent);
        DockPanel.SetDock(_strip, Dock.Bottom);
        DockPanel root = new();
        root.Children.Add(_strip);
        root.Children.Add(_host);
        Content = root;
        ApplyRecentVisibility();

        // Any click anywhere in this window dismisses an open popup before the click is handled by whatever was hit.
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewMouseDown += (_, _) => DismissPopups();
        Deactivated += (_, _) => ClosePopups();
        LocationChanged += (_, _) => ClosePopups();
        // Activation timestamps feed Frontmost. The shared recent list is reloaded on each
        // activation.
        Activated += (_, _) => { _activated = DateTime.Now; RecentCaptures.Shared.Refresh(); };
        Closing += OnClosing;

        RecentCaptures.Shared.Changed += ApplyRecentVisibility;
        Preferences.Shared.PropertyChanged += OnPreferenceChanged;
        Closed += (_, _) =>
        {
            // The final write includes the preview. It runs before the document's Changed handler
            // is removed and the window leaves s_open.
            KeepUnsaved(true);
            _keepTimer?.Stop();
            _readingCodes?.Cancel();
            if (_document != null) _document.Changed -= ScheduleRefresh;
            Preferences.Shared.PropertyChanged -= OnPreferenceChanged;
            RecentCaptures.Shared.Changed -= ApplyRecentVisibility;
            s_open.Remove(this);
            RecentCaptures.Shared.EditorClosed();
        };

        // The window is registered before ShowContent runs.
        s_open.Add(this);
        RecentCaptures.Shared.EditorOpened();
        ShowContent(content);
    }

    void OnPreferenceChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only the selection-fill preference is passed through to an open document.
        if (e.PropertyName == nameof(Preferences.SelectionFill) && _document != null)
            _document.SelectionFill = Preferences.Shared.SelectionFill;
    }

    // Shows a capture in this window, replacing the one shown so far.
    public void ShowContent(EditorContent content)
    {
        // Keeps the capture shown so far, preview included, before it is replaced.
        KeepUnsaved(true);
        _keepTimer?.Stop();
        _readingCodes?.Cancel();
        if (_document != null) _document.Changed -= ScheduleRefresh;
        ClosePopups();
        _closingConfirmed = false;
        _file = content?.File;
        // A kept unsaved capture names itself: its strip selection, and its state fingerprint
        // (kept to fingerprint the preview against along the way).
        _unsavedKey = content is { File: null } ? content.Capture.UnsavedKey : null;
        // Both fingerprints start at the state the content was loaded with. The stored copy
        // already holds that state, so nothing is written until an edit changes it.
        _keptState = _previewState = content?.State;
        // This reads _file and _unsavedKey, so it has to come after both are set.
        _strip.Current = CurrentInStrip;
        if (content == null)
        {
            _document = null;
            _canvas = null;
            _toolbar = null;
            _bottomBar = null;
            _toolOptions = null;
            _backgroundPanel = null;
            _host.Content = EmptyView();
            UpdateTitle();
            ApplyRecentVisibility();
            return;
        }
        _document = new EditorDocument(content.Capture, content.State, content.Pictures)
        {
            // Changing the selection fill in settings updates any open editor's selection
            // overlay, not just selections created after the change.
            SelectionFill = Preferences.Shared.SelectionFill
        };
        _canvas = new CanvasView(_document);
        _toolbar = new EditorToolbar(_document, RecentToggle(), ShowSmartRedact, Simplify, new ImageActions(
            step => Orient(step), AddNewCapture, AddPictureFromFile,
            AddRecentPicture, () => _canvas?.EndTextEditing(), () => _canvas?.Focus()));
        _bottomBar = new EditorBottomBar(_document, new EditorActions(
            CopyImage, SaveImage, SaveImageAs, PinImage, ShareImage, DragImage, () => _canvas.Focus(),
            ExportGif, ReadCodes));
        _toolOptions = new ToolOptionsBar(_document, QuickStyleStore.Shared, () => _canvas.Focus());
        _bottomBar.BorderThickness = new Thickness();
        _backgroundPanel = new BackgroundPanel(_document);
        // The badge is about to be replaced, so a pending fade aimed at the old badge is stopped.
        _confirmationTimer?.Stop();
        _confirmation = ConfirmationBadge();
        DockPanel.SetDock(_toolbar, Dock.Top);
        DockPanel.SetDock(_bottomBar, Dock.Bottom);
        DockPanel.SetDock(_toolOptions, Dock.Bottom);
        DockPanel.SetDock(_backgroundPanel, Dock.Right);
        // The old panel went away with the old canvas area, so the reference is cleared to allow a
        // new one.
        _smartRedact = null;
        _canvasArea = new Grid
        {
            Children =
            {
                new Border { Background = Palette.Backdrop, Child = _canvas },
                _confirmation
            }
        };
        _host.Content = new DockPanel
        {
            Children = { _toolbar, _bottomBar, _toolOptions, _backgroundPanel, _canvasArea }
        };
        _document.Changed += ScheduleRefresh;
        Refresh();
        ApplyRecentVisibility();
        // Captured in a local so the deferred focus goes to this canvas, even if ShowContent runs
        // again before it fires.
        CanvasView canvas = _canvas;
        // Puts keyboard focus on the canvas, deferred so the rebuilt toolbar's own focus work settles first.
        Dispatcher.InvokeAsync(() =>
        {
            canvas.Focus();
            Keyboard.Focus(canvas);
        }, DispatcherPriority.Loaded);
    }

    FrameworkElement EmptyView()
    {
        TextBlock message = new()
        {
            Text = Strings.Editor_EmptyMessage,
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(0, 12, 0, 16)
        };
        message.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        TextBlock icon = new()
        {
            Text = "\uEB9F",
            FontSize = 40,
            Opacity = 0.35,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        Button open = new()
        {
            Content = Strings.Editor_OpenImage,
            HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = 120
        };
        open.Click += (_, _) => AppActions.OpenImage();
        return new Border
        {
            Background = Palette.Backdrop,
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children = { icon, message, open }
            }
        };
    }

    void UpdateTitle()
    {
        // The asterisk prefix marks unsaved changes. Title is assigned only when the text actually
        // changed.
        string title = _file != null ? Path.GetFileName(_file.Path) + " - Capture" : "Capture";
        if (HasUnsavedChanges) title = "*" + title;
        if (Title != title) Title = title;
    }

    // Sizes the window to the capture so the image shows at up to 100%, with the chrome (toolbar, action bar, strip)
    // and margins bounded to the usable work area, which shrinks it if the image alone is bigger.
    void SizeToCapture(Capture capture)
    {
        Size work;
        try
        {
            MonitorInfo display = MonitorInfo.UnderCursor;
            // A zero or negative scale would divide by zero or flip the size, so 1 stands in.
            // Dividing brings the work area into the units Width and Height use.
            double scale = display.Scale > 0 ? display.Scale : 1;
            work = new(display.WorkArea.Width / scale, display.WorkArea.Height / scale);
        }
        catch
        {
            work = new(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
        }
        // The recent-captures strip's height, only present when it is shown.
        double strip = Preferences.Shared.EditorShowsRecent ? 97 : 0;
        Size chrome = new(72, 226 + strip); // horizontal margins; toolbar + action bar + tool options bar + strip heights
        Size shown = capture?.Size ?? new(0, 0);
        // This is the largest scale, capped at 100%, at which the image plus chrome fits within
        // 82% of the work width and 85% of the work height. Example with the strip off, a
        // 1920×1040 work area and a 2560×1440 capture: (1574.4−72)/2560 ≈ 0.587 and (884−226)/1440
        // ≈ 0.457, so fit ≈ 0.457. That gives Width ≈ 1170+72 ≈ 1242 and Height ≈ 658+226 = 884.
        double fit = Math.Min(1, Math.Min((work.Width * 0.82 - chrome.Width) / Math.Max(shown.Width, 1),
                                          (work.Height * 0.85 - chrome.Height) / Math.Max(shown.Height, 1)));
        // When the chrome alone is larger than the work area, the ratio goes negative. The floor
        // keeps the size positive.
        fit = Math.Max(fit, 0.05);
        // The window never goes below 1000 wide or above the work area. The cap wins when the work
        // area is narrower than 1000.
        Width = Math.Min(Math.Max(shown.Width * fit + chrome.Width, 1000), work.Width);
        Height = Math.Min(Math.Max(shown.Height * fit + chrome.Height, 520 + strip), work.Height);
    }

    ToggleButton RecentToggle()
    {
        ToggleButton toggle = Ui.Toggle("\uF0E2", Strings.Editor_RecentCaptures);
        toggle.IsChecked = Preferences.Shared.EditorShowsRecent;
        toggle.Click += (_, _) =>
        {
            Preferences.Shared.EditorShowsRecent = toggle.IsChecked == true;
            // Show or hide the strip in every open editor, not just this one, since it is one shared preference.
            foreach (EditorWindow editor in s_open) editor.ApplyRecentVisibility();
        };
        return toggle;
    }

    void ApplyRecentVisibility()
    {
        RecentCaptures recents = RecentCaptures.Shared;
        bool shown = Preferences.Shared.EditorShowsRecent
                     && (_document != null || recents.Files.Count > 0 || !recents.IsAccessible);
        _strip.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // The toolbar button follows the preference, even when the strip is collapsed for having
        // nothing to show.
        _toolbar?.SetRecentShown(Preferences.Shared.EditorShowsRecent);
    }

    // What is marked as the current capture in the strip: a saved capture's path, an unsaved
    // capture's record folder, or nothing.
    string CurrentInStrip => _file?.Path ?? (_unsavedKey is { } key ? UnsavedCaptures.Store.RecordFolder(key) : null);

    // Opens a capture shown in the strip in place of the current one, after asking about unsaved changes.
    async void OpenRecent(RecentFile file)
    {
        if (file.UnsavedKey is { } key)
        {
            // The same unsaved capture already on screen is a no-op with no prompt.
            if (_document != null && _unsavedKey == key) return;
            if (!ConfirmDiscardingChanges()) return;
            EditorContent content = EditorContent.FromUnsaved(key, UnsavedCaptures.Store);
            // If the capture cannot be loaded, a beep plays and the current capture stays.
            if (content != null) ShowContent(content); else System.Media.SystemSounds.Beep.Play();
            return;
        }
        switch (file.Kind)
        {
            case RecentFile.Kinds.Image:
                // The current capture in its own strip is a no-op, not something to prompt about.
                if (_document != null && _file != null
                    && string.Equals(Path.GetFullPath(file.Path), Path.GetFullPath(_file.Path),
                                     StringComparison.OrdinalIgnoreCase))
                    return;
                if (!ConfirmDiscardingChanges()) return;
                EditorContent content = EditorContent.FromFile(file.Path, null);
                if (content != null) ShowContent(content); else System.Media.SystemSounds.Beep.Play();
                break;
            // A recording opens in its own editor, so the current capture is kept and no prompt is
            // shown.
            case RecentFile.Kinds.Recording:
                // A full video editor.
                try
                {
                    Foundation.Recording recording = await Recording.RecordingStore.MakeAsync(
                        file.Path, RecordingFormat.Video, WindowHelpers.Scale(this), file.Date);
                    AppServices.OpenVideoEditor?.Invoke(recording);
                }
                catch (Exception e) { ShowError(e); }
                break;
            // Any other kind is handed to the shell to open with its default program.
            default:
                try { Process.Start(new ProcessStartInfo(file.Path) { UseShellExecute = true }); }
                catch (Exception e) { ShowError(e); }
                break;
        }
    }

    void ScheduleRefresh()
    {
        if (_unsavedKey != null)
        {
            // Bounded by time, not by edits: dragging a handle fires thousands of changes, and a library
            // write per change would do nothing but waste work.
            _keepTimer ??= new(TimeSpan.FromSeconds(1.5), DispatcherPriority.Background,
                (_, _) => KeepUnsavedLater(), Dispatcher);
            // Stop then Start restarts the countdown, so the write fires 1.5 s after the last
            // change rather than 1.5 s after the first.
            _keepTimer.Stop();
            _keepTimer.Start();
        }
        // Many changes before the next render collapse into one Refresh.
        if (_refreshScheduled) return;
        _refreshScheduled = true;
        _ = Dispatcher.InvokeAsync(Refresh, DispatcherPriority.Render);
    }

    void Refresh()
    {
        // The flag is cleared first, so a change raised while refreshing schedules another refresh
        // instead of being lost.
        _refreshScheduled = false;
        if (_document == null) return;
        _toolbar.Refresh();
        _bottomBar.Refresh();
        _toolOptions.Refresh();
        // The background panel stays hidden in the Cursor tool, whatever ShowsBackgroundPanel
        // says.
        bool showsPanel = _document.ShowsBackgroundPanel && _document.Tool != Tool.Cursor;
        _backgroundPanel.Visibility = showsPanel ? Visibility.Visible : Visibility.Collapsed;
        if (showsPanel) _backgroundPanel.Refresh();
        _canvas.Refresh();
        UpdateTitle();
    }

    // Runs on the batching timer rather than per change, so the library write waits for the edits to stop.
    void KeepUnsavedLater()
    {
        _keepTimer?.Stop();
        // An edit still in progress: the write waits for it to finish.
        if (_document is { IsChanging: true }) return;
        KeepUnsaved(false);
    }

    // Keeps an unsaved capture's state covered against the app closing: the state alone when nothing
    // about it has kept up yet, plus a preview of the finished image when one is wanted too (on export,
    // switching and closing). Passing the already-made finished image along spares the
    // preview one render of its own.
    void KeepUnsaved(bool preview, System.Windows.Media.Imaging.BitmapSource finished = null)
    {
        // This does nothing unless the window shows an unsaved capture with a document and unsaved
        // keeping is turned on.
        if (_unsavedKey is not { } key
            || _document is not { } document || !UnsavedCaptures.IsOn) return;
        EditorState state = document.State;
        bool stateChanged = !state.Equals(_keptState);
        // The preview is rendered only when asked for and only when it shows an older state than
        // the current one.
        bool previewNeeded = preview && !state.Equals(_previewState);
        if (!stateChanged && !previewNeeded) return;
        byte[] jpeg = null;
        if (previewNeeded)
            try { jpeg = UnsavedCaptures.PreviewOf(finished ?? document.RenderedImage()); }
            catch { }
        UnsavedCaptures.Update(key, document.Capture, state, jpeg, document.UsedPictures());
        _keptState = state;
        // The preview fingerprint advances only when a preview was actually written.
        if (jpeg != null) _previewState = state;
    }

    void ShowSmartRedact()
    {
        // This allows only one panel at a time, and none while the Cursor tool is active or a
        // simplify is running.
        if (_document is not { } document || _canvasArea == null || _smartRedact != null
            || document.Tool == Tool.Cursor || document.IsSimplifying) return;
        ClosePopups();
        _canvas?.EndTextEditing();

        // Laid over the canvas while it runs.
        SmartRedactPanel panel = _smartRedact = new(document, CloseSmartRedact);
        _canvasArea.Children.Add(panel);
        panel.Start();
    }

    void CloseSmartRedact()
    {
        if (_smartRedact is not { } panel) return;
        _smartRedact = null;
        _canvasArea?.Children.Remove(panel);
        _canvas?.Focus();
    }

    async void Simplify()
    {
        if (_document is not { } document || document.Tool == Tool.Cursor || document.IsSimplifying) return;
        _canvas?.EndTextEditing();
        // The await can outlive the capture: if ShowContent has switched documents meanwhile, the
        // "none found" badge is skipped.
        if (await document.SimplifyAsync() == 0 && document == _document) // None found: never a silent no-op
            Confirm(Strings.Editor_NoTextFound, "\uE721");
    }

    void DismissPopups()
    {
        _bottomBar?.DismissPopup();
        _toolOptions?.DismissPopup();
        _toolbar?.DismissPopup();
    }

    // Closes any open popup of the bars; reports whether one was open.
    bool ClosePopups()
    {
        // The non-short-circuit | makes all three bars close, even after one reports it had a
        // popup open.
        bool closed = (_bottomBar?.ClosePopup() ?? false)
                      | (_toolOptions?.ClosePopup() ?? false)
                      | (_toolbar?.ClosePopup() ?? false);
        return closed;
    }

    void Orient(ImageOrientation step)
    {
        if (_document == null || _document.Tool == Tool.Cursor) return;
        ClosePopups();
        _canvas?.EndTextEditing();
        _document.Orient(step);
    }

    // Hides the editor and takes a new capture, then adds what was taken as a picture once the editor is
    // shown again.
    async void AddNewCapture()
    {
        EditorDocument document = _document;
        Action<Action<Capture>> captureArea = AppServices.CaptureArea;
        if (document == null || captureArea == null) return;
        _canvas?.EndTextEditing();
        Hide();
        // A short pause so the hidden editor is off screen before the area capture starts.
        await Task.Delay(250);
        captureArea(capture =>
        {
            // If the window was closed while hidden, nothing is shown or added.
            if (WindowClosing.IsClosingOrClosed(this)) return;
            Show();
            WindowHelpers.Present(this);
            // The window comes back even when the capture was cancelled or the shown document
            // changed. Only the picture is skipped.
            if (capture == null || document != _document) return;
            // A fresh capture is added as a PNG-encoded picture with the default orientation.
            try { document.AddPicture(ImageExporter.Encode(capture.Image, ImageFormat.Png), capture.Image, capture.Scale, default); }
            catch (Exception error) { ShowError(error); }
            _canvas?.Focus();
        });
    }

    // Picks an image off disk and adds it as a new picture.
    void AddPictureFromFile()
    {
        if (_document == null) return;
        OpenFileDialog dialog = new()
        {
            Title = Strings.Editor_AddPicture,
            Filter = $"{Strings.Capture_FilterImages}|*.png;*.jpg;*.jpeg;*.heic;*.heif;*.webp;*.bmp;*.gif;*.tif;*.tiff|{Strings.Capture_FilterAllFiles}|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        AddPictureFile(dialog.FileName);
    }

    void AddPictureFile(string path)
    {
        if (_document is not { } document) return;
        PictureFile picture = null;
        // The file name is the message unless a read problem or an exception gives a more specific
        // one.
        string failure = Path.GetFileName(path);
        try
        {
            byte[] data = File.ReadAllBytes(path);
            picture = PictureFiles.Read(data) is { } read
                ? new PictureFile(read.Item1, read.Item2, read.Item3, read.Item4)
                : null;
            if (picture == null) failure = PictureFiles.ProblemText(PictureFiles.Problem(data), failure);
        }
        catch (Exception error)
        {
            failure = error.Message;
        }
        if (picture == null)
        {
            MessageDialog.Show(this, failure, Strings.Capture_OpenImageFailed,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _canvas?.EndTextEditing();
        document.AddPicture(picture.Data, picture.Image, picture.Scale, picture.Orientation);
        _canvas?.Focus();
    }

    // Adds a recent capture as a new picture: an unsaved one from its stored copy, anything else from its file.
    void AddRecentPicture(RecentFile file)
    {
        if (file.UnsavedKey != null)
        {
            if (_document == null) return;
            (byte[] Data, BitmapSource Image, double Scale, ImageOrientation Orientation)? kept = null;
            try { kept = PictureFiles.FromRecent(file, UnsavedCaptures.Store); }
            catch { }
            if (kept == null) { System.Media.SystemSounds.Beep.Play(); return; }
            _canvas?.EndTextEditing();
            _document.AddPicture(kept.Value.Data, kept.Value.Image, kept.Value.Scale, kept.Value.Orientation);
            _canvas?.Focus();
            return;
        }
        AddPictureFile(file.Path);
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_document == null) return;
        // Escape is consumed only when it actually closed a popup. Otherwise it passes through.
        if (e.Key == Key.Escape && ClosePopups()) { e.Handled = true; return; }
        if (_smartRedact != null) return; // no shortcuts while Smart Redact is open
        // Only Control chords, with or without Shift.
        ModifierKeys modifiers = Keyboard.Modifiers;
        // Only Ctrl chords count: adding Alt or Windows lets the key through untouched.
        if (!modifiers.HasFlag(ModifierKeys.Control) || (modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
            return;
        bool shift = modifiers.HasFlag(ModifierKeys.Shift);
        switch (e.Key)
        {
            // Save and Save As work even while a text field has focus, unlike the cases below.
            case Key.S:
                if (shift) SaveImageAs(); else SaveImage();
                break;
            case Key.R when shift:
                ShowSmartRedact();
                break;
            // Rotate, undo and copy: only while no text field has keyboard focus (text fields keep their own shortcuts).
            case Key.L or Key.R
                when !shift && Keyboard.FocusedElement is not TextBoxBase:
                Orient(e.Key == Key.L ? ImageOrientation.RotateLeft : ImageOrientation.RotateRight);
                break;
            case Key.Z
                when Keyboard.FocusedElement is not TextBoxBase:
                if (shift) _document.Redo(); else _document.Undo();
                break;
            case Key.Y
                when Keyboard.FocusedElement is not TextBoxBase:
                _document.Redo();
                break;
            case Key.C
                when !shift && Keyboard.FocusedElement is not TextBoxBase:
                // The selected pixels if there is a selection, otherwise the whole image.
                if (_document.PixelSelection != null) CopySelection(); else CopyImage();
                break;
            case Key.X
                when !shift && _document.PixelSelection != null && Keyboard.FocusedElement is not TextBoxBase:
                // With no selection, Cut does nothing at all.
                if (CopySelection()) _document.DeleteSelectedPixels();
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    BitmapSource FinishedImage()
    {
        _canvas.EndTextEditing();
        // The previous cursor is restored even if rendering throws.
        Cursor previous = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try { return _document.RenderedImage(); }
        finally { Mouse.OverrideCursor = previous; }
    }

    bool CopySelection()
    {
        try
        {
            if (_document?.SelectedPixels() is not { } image) return false;
            ImageExporter.Copy(image);
            return true;
        }
        catch (Exception error) { ShowError(error); return false; }
    }

    void CopyImage() => Export(image => { ImageExporter.Copy(image); return true; });

    void SaveImage() { if (WriteImage()) AfterExport(Strings.QuickAccess_Saved); }

    // Writes the capture to its file (a new dated file when it has none) without leaving the editor.
    // Reports whether the write landed.
    bool WriteImage()
    {
        if (_document == null) return false;
        // Text being edited is committed first, so the unchanged-state check sees it.
        _canvas.EndTextEditing();
        // Nothing changed since the last save and the file is still where it was left, so
        // there is nothing to write.
        if (_file is { } current && current.SavedState.Equals(_document.State)
            && System.IO.File.Exists(current.Path))
        {
            _document.MarkExported();
            return true;
        }
        try
        {
            BitmapSource image = FinishedImage();
            // Re-saving the capture's own file keeps its format, falling back to a new dated file
            // when that file has no known format or is gone.
            (string path, byte[] data) = _file is { } existing
                && ImageExporter.FormatOf(existing.Path) is { } format && System.IO.File.Exists(existing.Path)
                    ? (existing.Path, ImageExporter.Overwrite(existing.Path, image, format))
                    : ImageExporter.SaveFile(image, _document.Capture.Date);
            // Replacing the previous file, unlike Save As, which writes a new file next to it.
            KeepEditable((path, data), replacingPrevious: true);
            _document.MarkExported();
            RecentCaptures.Shared.Refresh();
            return true;
        }
        catch (Exception error) { ShowError(error); return false; }
    }

    void SaveImageAs()
    {
        if (_document == null) return;
        try
        {
            if (ImageExporter.SaveFileAs(FinishedImage(), _document.Capture.Date, this) is not { } written)
                return;
            KeepEditable(written, replacingPrevious: false);
        }
        catch (Exception error) { ShowError(error); return; }
        _document.MarkExported();
        RecentCaptures.Shared.Refresh();
        AfterExport(Strings.QuickAccess_Saved);
    }

    // Leaves the capture open and fully editable as the file just written.
    void KeepEditable((string Path, byte[] Data) written, bool replacingPrevious)
    {
        // An unsaved key matters only while the capture has no file yet.
        string unsaved = _file == null ? _unsavedKey : null;
        if (unsaved != null)
        {
            // The capture lives on where it was filed now: its stored unsaved copy is settled.
            _keepTimer?.Stop();
            UnsavedCaptures.Settle(unsaved);
        }
        _file = EditorContent.Saved(_document.Capture, _document.State, _file, written.Path, written.Data,
            replacingPrevious, Preferences.Shared.KeepAnnotationsEditable, UnsavedCaptures.Store, unsaved,
            _document.UsedPictures());
        // From here on the capture is a file, so KeepUnsaved does nothing for it.
        _unsavedKey = null;
        if (unsaved != null) RecentCaptures.Shared.UnsavedChanged(unsaved);
        _strip.Current = _file.Path;
        UpdateTitle();
    }

    void Export(Func<BitmapSource, bool> export)
    {
        if (_document == null) return;
        BitmapSource finished;
        try
        {
            finished = FinishedImage();
            // A declined export returns without marking exported or refreshing the preview.
            if (!export(finished)) return;
        }
        catch (Exception error) { ShowError(error); return; }
        // Freshen the unsaved capture's preview to what was just exported, immediately rather than after
        // the quiet-period timer.
        KeepUnsaved(preview: true, finished: finished);
        _document.MarkExported();
        AfterExport(Strings.QuickAccess_Copied);
    }

    void AfterExport(string confirmation)
    {
        Confirm(confirmation, "\uEC61");
        if (!Preferences.Shared.CloseEditorAfterExport) return;
        // Set before closing, so OnClosing does not ask about changes that were just exported.
        _closingConfirmed = true;
        WindowClosing.CloseSafely(this);
    }

    void Confirm(string text, string glyph = "\uEC61")
    {
        // This relies on the exact shape ConfirmationBadge builds: a StackPanel holding the icon
        // TextBlock, then the label TextBlock.
        if (_confirmation is not Border badge
            || badge.Child is not StackPanel { Children: [TextBlock icon, TextBlock label] }) return;
        icon.Text = glyph;
        label.Text = text;
        // The cast depends on ConfirmationBadge always setting a ScaleTransform.
        ScaleTransform scale = (ScaleTransform)badge.RenderTransform;
        TimeSpan appear = TimeSpan.FromMilliseconds(200);
        badge.BeginAnimation(OpacityProperty, new DoubleAnimation(1, appear));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.94, 1, appear));
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.94, 1, appear));
        // Announce it for screen reader users; the badge carries no accessible name of its own.
        UIElementAutomationPeer.CreatePeerForElement(this)?.RaiseNotificationEvent(
            AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.ImportantMostRecent,
            text, "BelsaRel.Confirmation");
        // Any earlier timer is stopped, so an older message's fade-out cannot hide this one early.
        _confirmationTimer?.Stop();
        // This DispatcherTimer constructor starts the timer at once. The tick stops it, so the
        // fade runs only once.
        _confirmationTimer = new(TimeSpan.FromSeconds(1.4), DispatcherPriority.Normal, (sender, _) =>
        {
            ((DispatcherTimer)sender).Stop();
            badge.BeginAnimation(OpacityProperty, new DoubleAnimation(0, appear));
        }, Dispatcher);
    }

    // A small checkmark and a line of text on a dark pill, white text, the same in either theme.
    static Border ConfirmationBadge()
    {
        TextBlock icon = new()
        {
            Text = "\uEC61",
            FontSize = 15,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 8, 0)
        };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        return new Border
        {
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    icon,
                    new TextBlock
                    {
                        FontSize = 13, FontWeight = FontWeights.SemiBold,
                        Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center
                    }
                }
            },
            Background = new SolidColorBrush(Color.FromArgb(0xB8, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new(17),
            Padding = new(14, 8, 16, 8),
            Margin = new(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Opacity = 0,
            RenderTransformOrigin = new(0.5, 0.5),
            RenderTransform = new ScaleTransform(),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = 0.25
            }
        };
    }

    void PinImage()
    {
        if (AppServices.Pin == null || _document == null) return;
        // The pin receives the rendered image with the document's scale and capture date.
        try { AppServices.Pin(new(FinishedImage(), _document.Scale, _document.Capture.Date)); }
        catch (Exception error) { ShowError(error); }
    }

    // The finished image is written to a temporary file and handed to the Share panel.
    void ShareImage()
    {
        if (_document == null) return;
        try { SharePicker.Show(this, ImageExporter.TemporaryFile(FinishedImage(), _document.Capture.Date)); }
        catch (Exception error) { ShowError(error); }
    }

    void DragImage(DependencyObject source)
    {
        if (_document == null) return;
        string path;
        try { path = ImageExporter.TemporaryFile(FinishedImage(), _document.Capture.Date); }
        catch (Exception error) { ShowError(error); return; }
        DataObject data = new(DataFormats.FileDrop, new[] { path });
        // DoDragDrop blocks until the drop completes or is cancelled. The temporary file is
        // offered only as a copy.
        DragDrop.DoDragDrop(source, data, DragDropEffects.Copy);
    }

    // Asks where to write the GIF, writes it, then shows the exported file in Quick Access
    // when that is turned on, without leaving the editor.
    async void ExportGif(BeforeAfterGifOptions options)
    {
        if (_document is not { } document) return;
        _canvas.EndTextEditing();
        string name = _file is { } current
            ? Path.GetFileNameWithoutExtension(current.Path)
            : Naming.ScreenshotName(document.Capture.Date);
        string path = BeforeAfterGif.AskForPath(this, name);
        if (path == null) return;

        Cursor previous = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            await BeforeAfterGif.SaveAsync(document, options, path);
            Foundation.Recording recording = await Recording.RecordingStore.MakeAsync(
                path, RecordingFormat.Gif, 1, document.Capture.Date);
            if (Preferences.Shared.ShowQuickAccess) AppServices.ShowInQuickAccess?.Invoke(recording);
            RecentCaptures.Shared.Refresh();
        }
        catch (Exception error) { ShowError(error); return; }
        finally { Mouse.OverrideCursor = previous; }

        // Awaits come before this, so the badge shows only if the same document is still shown.
        if (document == _document) Confirm(Strings.QuickAccess_Saved);
    }

    void ShowError(Exception error) => MessageDialog.Show(this, error.Message,
        Strings.Editor_ExportFailedTitle, MessageBoxButton.OK, MessageBoxImage.Error);

    // Reads QR codes and barcodes out of the whole finished image and shows them in a panel placed over
    // the codes themselves. A reading still running is cancelled first; a wait cursor shows while it runs.
    async void ReadCodes()
    {
        if (_document is not { } document || _canvas is not { } canvas) return;
        // A newer reading replaces any running one, which is then cancelled.
        _readingCodes?.Cancel();
        CancellationTokenSource cancel = _readingCodes = new();
        try
        {
            BitmapSource image = FinishedImage();
            // Frozen so the image can be read on the worker thread in Task.Run.
            if (image.CanFreeze && !image.IsFrozen) image.Freeze();
            Mouse.OverrideCursor = Cursors.Wait;
            IReadOnlyList<LocatedCode> located = await Task.Run(() => TextRecognizer.LocateCodes(image, cancel.Token), cancel.Token);
            // Results are dropped if cancelled, if the shown document changed, or if the window is
            // closing.
            if (cancel.IsCancellationRequested || document != _document || WindowClosing.IsClosingOrClosed(this)) return;
            if (located.Count == 0) { Confirm(Strings.Codes_NoCodes, "\uE946"); return; }

            // Canvas pixels to screen pixels.
            System.Drawing.RectangleF union = located.Select(code => code.Box).Aggregate(System.Drawing.RectangleF.Union);
            System.Drawing.Rectangle anchor = canvas.ScreenRect(new(union.X, union.Y, union.Width, union.Height));
            // The panel goes on the monitor containing the centre of the union of all codes.
            MonitorInfo screen = MonitorInfo.FromPoint(new(anchor.X + anchor.Width / 2, anchor.Y + anchor.Height / 2));
            List<FoundCode> codes = [];
            codes.AddRange(located.Select(code => code.Code));
            CodePanel.Show(codes, screen, anchor, this);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { ShowError(error); }
        finally
        {
            // Only the latest reading resets the cursor. A cancelled one leaves the wait cursor to
            // the reading that replaced it. The early returns above also pass through here.
            if (_readingCodes == cancel) Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Both conditions must hold: unexported changes alone are not enough, because with nothing
    /// left to undo the image matches what was loaded. _closingConfirmed suppresses the prompt once
    /// closing has already been agreed to.
    /// </summary>
    bool HasUnsavedChanges => !_closingConfirmed && _document is { HasUnexportedChanges: true, CanUndo: true };

    bool ConfirmDiscardingChanges()
    {
        ClosePopups();
        _canvas?.EndTextEditing();
        if (!HasUnsavedChanges) return true;
        MessageBoxResult answer = MessageDialog.Ask(this, Strings.Editor_UnsavedChangesTitle,
            Strings.Editor_UnsavedChangesMessage,
            MessageBoxImage.Warning, MessageBoxResult.Yes,
            (Strings.Common_Save, MessageBoxResult.Yes), (Strings.Editor_DontSave, MessageBoxResult.No),
            (Strings.Dialog_Cancel, MessageBoxResult.Cancel));
        // "Save" counts as agreement only if the write lands. A failed write shows its error and
        // leaves the window and its changes in place.
        return answer == MessageBoxResult.No || (answer == MessageBoxResult.Yes && WriteImage());
    }

    void OnClosing(object sender, CancelEventArgs e)
    {
        // While the app is quitting, a declined prompt does not stop the close. ConfirmQuit has
        // already asked every window and marked it confirmed.
        if (!ConfirmDiscardingChanges() && !App.IsQuitting) e.Cancel = true;
    }

    // Asked once, before the app closes: every editor window with unexported changes is brought forward and
    // asked about in turn (the same Save / Don't Save / Cancel question as closing the window).
    // Cancelling any one cancels the quit outright.
    public static bool ConfirmQuit()
    {
        // A snapshot, because the Closed handler removes windows from s_open and the loop should
        // not depend on that list changing.
        var remaining = s_open.ToList();
        foreach (EditorWindow editor in remaining)
        {
            if (WindowClosing.IsClosingOrClosed(editor)) continue;
            if (editor.HasUnsavedChanges) WindowHelpers.Present(editor);
            if (!editor.ConfirmDiscardingChanges()) return false;
        }
        // Every window has now been settled, so its own Closing that follows does not ask again.
        foreach (EditorWindow editor in remaining)
            editor._closingConfirmed = true;
        return true;
    }

    // A picture read from a file, ready to be added as a layer.
    sealed record PictureFile(byte[] Data, BitmapSource Image, double Scale, ImageOrientation Orientation);
}
