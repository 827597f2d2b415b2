namespace BelsaRel.Shell;

using BelsaRel.Capturing;
using BelsaRel.Core;
using BelsaRel.Editor;
using BelsaRel.Foundation;
using BelsaRel.QuickAccess;
using BelsaRel.Recording;
using BelsaRel.Resources;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

///Orchestrates a capture command end to end: pick, grab, then deliver (copy, save, quick access, editor).
public sealed class CaptureCoordinator {
	private bool _busy;
	private Delivery _delivery;///Where the screenshot being made goes: copied only, or delivered as usual.
	private ScrollingCapture? _scrolling;
	private RecordingSession? _recording;
	private SelfTimer? _selfTimer;///Set between a self-timed capture's countdown start and the grab itself: the same shortcut meanwhile takes the capture back.
	private KeyboardHook? _escape;///Escape while a session is up: give the screen back, so a click that can no longer complete a selection is not the only way out.
	
	/// <summary>Elapsed time of a running recording, or null when it has ended.</summary>
	public System.Action<string>? RecordingIndicator { get; set; }
	
	///Whether a capture is running, where a new command request cancels or finishes instead of starting another
	///pipeline: a selection, a scroll or a recording in progress, or a self-timer counting down.
	public bool IsBusy => _busy || _scrolling != null || _recording != null || _selfTimer != null;
	
	///Performs a capture command; ignored while another capture runs. A scrolling request finishes a running scroll,
	///a recording request is passed to the running recording.
	public async void Perform(CaptureAction action, bool fromMenu = false, bool timerDone = false) {
		// A scrolling or recording shortcut goes to its running session first, ahead of the
		// self-timer and busy checks that would otherwise swallow it.
		if (action == CaptureAction.Scrolling && _scrolling != null) {
			_scrolling.Finish();
			return;
		}
		if (action == CaptureAction.Record && _recording != null) {
			_recording.ShortcutPressed();
			return;
		}
		// This is checked before the busy flag because the flag stays up during the countdown. Any
		// other command during the countdown is dropped.
		if (_selfTimer != null) { ///The same shortcut while that countdown runs takes it back.
			if (_selfTimer.Action == action) { _selfTimer.Cancel(); }
			return;
		}
		if (_busy) { return; }
		int timer = Preferences.Shared.CaptureTimer;
		// The timer's own second call passes timerDone, so the countdown is not started again.
		if (!timerDone && timer > 0 && CaptureActions.UsesSelfTimer(action)) {
			StartSelfTimer(timer, action);
			return;
		}
		_busy = true;
		// Set for each command. Deliver and the selection's second callback read it later, after
		// this method has returned.
		_delivery = CaptureActions.CopiesOnly(action) ? Delivery.CopyOnly : Delivery.Standard;
		try {
			if (fromMenu) {
				await Task.Delay(250);///Let the flyout and the desktop repaint before the still frame is taken.
			}
			switch (CaptureActions.Base(action)) {
				case CaptureAction.Fullscreen:
					CaptureFullscreen();
					break;
				case CaptureAction.Area:
					Select(SelectionSession.Mode.Area, Purpose.Screenshot);
					break;
				case CaptureAction.Window:
					Select(SelectionSession.Mode.Window, Purpose.Screenshot);
					break;
				case CaptureAction.Scrolling:
					Select(SelectionSession.Mode.Area, Purpose.Scrolling);
					break;
				case CaptureAction.Text:
					Select(SelectionSession.Mode.Area, Purpose.Text);
					break;
				case CaptureAction.Record:
					Select(SelectionSession.Mode.Area, Purpose.Recording);
					break;
				default:
					// No pipeline starts for an unknown action, so nothing else would clear the
					// guard.
					_busy = false;
					break;
			}
		} catch (Exception error) {
			_busy = false;///Cleared here too: the next command must not be told the pipeline is still running.
			Report(error);
		}
	}
	
	///Waits the chosen number of seconds, then runs the capture as any other command.
	private void StartSelfTimer(int seconds, CaptureAction action) {
		_busy = true;///Between the countdown and the grab too, so a second capture cannot slip in.
		SelfTimer timer = new(seconds, action);
		timer.Ended += completed => {
			// The countdown's Escape hook goes before the capture runs, so it cannot cancel a
			// timer that has already ended.
			StopListeningForEscape();
			_selfTimer = null;
			_busy = false;///Before the capture itself: Perform refuses while the guard is up.
			if (completed) { Perform(action, timerDone: true); }
		};
		_selfTimer = timer;
		timer.Start();
		ListenForEscape(timer.Cancel);
	}
	
	///Escape leaves whatever session is up.
	private void ListenForEscape(Action cancel, Func<bool>? when = null) {
		_escape?.Dispose();
		_escape = KeyboardHook.OnEscape(cancel, when);
	}
	
	private void StopListeningForEscape() {
		_escape?.Dispose();
		_escape = null;
	}
	
	///The monitor under the cursor, captured whole.
	private void CaptureFullscreen() {
		MonitorInfo monitor = MonitorInfo.UnderCursor;
		PixelFrame frame = ScreenCapture.Grab(monitor.Bounds, Preferences.Shared.ShowCursor);
		// Cleared before Deliver, so a command can start while a save, dialog or editor from this
		// delivery is still open.
		_busy = false;
		Deliver(new Capture(ScreenCapture.ToBitmap(frame, monitor.Scale), monitor.Scale) { Region = monitor.Bounds });
	}
	
	///Starts a selection (area or window pick; scrolling, text and recording reuse the area pick); the picked area
	///becomes the capture, or the region a scroll, text recognition or recording works on.
	private void Select(SelectionSession.Mode mode, Purpose purpose) {
		Preferences preferences = Preferences.Shared;
		var monitors = MonitorInfo.All();
		WindowInfo? surface = purpose == Purpose.Screenshot || purpose == Purpose.Text ? SystemSurface.InFront() : null;///Screenshots and text recognition can pick the system surface in front as a window.
		FrozenScreen? frozen = surface == null ? null : FrozenScreen.Grab(monitors);///With such a surface the picker works on a still picture of the desktop.
		List<WindowInfo> windows = WindowList.OnScreenWindows();
		if (surface != null) {
			// The surface goes first in the window list, ahead of the windows listed from the
			// desktop.
			windows.Insert(0, surface);
			AppLog.Write("Selection on a still picture: " + surface.ProcessName + " was in front.");
		}
		SelectionSession session = new(monitors, windows, mode) {
			Frozen = frozen,
			WindowSource = frozen == null ? WindowList.OnScreenWindows : null,///A still desktop keeps the windows of the moment it was taken.
			BringsHoveredWindowForward = frozen == null,///Reordering the live desktop's windows repaints it; a still picture must stay untouched.
			ShowsMagnifier = preferences.ShowMagnifier,
			ShowsCrosshair = preferences.ShowCrosshair,
			Hint = purpose switch {
				Purpose.Scrolling => Strings.Capture_HintScrolling,
				Purpose.Text => Strings.Capture_HintText,
				Purpose.Recording => Strings.Capture_HintRecording,
				_ => null,
			},
		};
		session.Begin(outcome => {
			switch (purpose) {
				case Purpose.Screenshot:
					FinishScreenshot(outcome);
					break;
				case Purpose.Scrolling:
					StartScrolling(outcome);
					break;
				case Purpose.Text:
					RecognizeText(outcome);
					break;
				case Purpose.Recording:
					StartRecording(outcome);
					break;
			}
		}, outcome => purpose == Purpose.Screenshot && _delivery == Delivery.Standard && preferences.OpenEditor && outcome is not SelectionSession.Outcome.Cancelled);
	}
	
	///The picked still becomes a screenshot and is delivered.
	private void FinishScreenshot(SelectionSession.Outcome outcome) {
		// Cleared before the capture is built, so the guard is down whatever CaptureOf gives back.
		_busy = false;
		Capture? capture = CaptureOf(outcome);
		if (capture != null) { Deliver(capture); }
	}
	
	///The still for a picked outcome: the picked area's image, the window's own capture where it can be taken (else its
	///image from the picker), or the whole display.
	private static Capture? CaptureOf(SelectionSession.Outcome outcome) {
		switch (outcome) {
			case SelectionSession.Outcome.Area area: {
				Capture screenshot = new(area.Image, area.Monitor.Scale);
				// The region is in desktop coordinates, made by AreaOf from the monitor origin and
				// the picked rectangle.
				screenshot.Region = AreaOf(area)?.Bounds;
				return screenshot;
			}
			case SelectionSession.Outcome.Display display:
				return new(display.Image, display.Monitor.Scale) { Region = display.Monitor.Bounds };
			case SelectionSession.Outcome.Window window:
				// A window picked on the still picture keeps the still's pixels. Otherwise its own
				// capture is tried, and a null from it falls back to the picker's image.
				return (window.FromStill ? null : WindowCapture.Capture(window.Info, Preferences.Shared.WindowShadow))
					?? new Capture(window.Image, window.Monitor.Scale) { Region = window.Info.Frame };
			default:
				return null;
		}
	}
	
	///An area pick for another caller: the same selection a screenshot uses, that neither copies, saves nor opens
	///anything itself. Refused or cancelled gives back null; done once either way.
	public void CaptureArea(Action<Capture?> done) {
		// A running recording is not checked here.
		if (_busy || _scrolling != null || _selfTimer != null) {
			done(null);
			return;
		}
		_busy = true;
		try {
			Preferences preferences = Preferences.Shared;
			SelectionSession session = new(MonitorInfo.All(), WindowList.OnScreenWindows(), SelectionSession.Mode.Area) {
				WindowSource = WindowList.OnScreenWindows,
				BringsHoveredWindowForward = true,
				ShowsMagnifier = preferences.ShowMagnifier,
				ShowsCrosshair = preferences.ShowCrosshair,
			};
			session.Begin(outcome => {
				// Cleared before done runs, so the caller can start another pick from inside it.
				_busy = false;
				Capture? captured = null;
				try {
					captured = CaptureOf(outcome);
					if (captured != null) { CaptureSound.Play(); }
				} catch (Exception error) {
					Report(error);
				}
				// Reached on success, on a null outcome and after a reported error alike, so done
				// runs exactly once.
				done(captured);
			}, outcome => outcome is not SelectionSession.Outcome.Cancelled);
		} catch (Exception error) {
			_busy = false;
			Report(error);
			// Only reached when setting up or beginning the session throws.
			done(null);
		}
	}

	///The desktop rectangle a selection outcome covers, with its monitor.
	private static (MonitorInfo Monitor, Rectangle Bounds)? AreaOf(SelectionSession.Outcome outcome) {
		switch (outcome) {
			case SelectionSession.Outcome.Area area:
				Rectangle origin = area.Monitor.Bounds;
				// The picked rectangle is relative to its monitor. For example, a monitor at
				// (1920, 0) with a pick at (100, 50, 300×200) gives (2020, 50, 300×200).
				return (area.Monitor, new(origin.X + area.Rect.X, origin.Y + area.Rect.Y, area.Rect.Width, area.Rect.Height));
			case SelectionSession.Outcome.Window window: {
				// The window is clipped to the monitor it was picked on. A window lying wholly off
				// that monitor gives null.
				Rectangle bounds = Rectangle.Intersect(window.Info.Frame, window.Monitor.Bounds);
				return bounds.IsEmpty ? null : (window.Monitor, bounds);
			}
			case SelectionSession.Outcome.Display display:
				return (display.Monitor, display.Monitor.Bounds);
			default:
				return null;
		}
	}
	
	///Starts the scrolling capture over the chosen region; the stitched result goes wherever a screenshot goes.
	private void StartScrolling(SelectionSession.Outcome outcome) {
		// A region under 40 pixels in either direction is refused. Nothing runs afterwards that
		// would clear the guard, so it is cleared here.
		if (AreaOf(outcome) is not var (monitor, bounds) || bounds.Width < 40 || bounds.Height < 40) {
			_busy = false;
			return;
		}
		// A null capture means the scroll was thrown away, so nothing is delivered.
		_scrolling = new(monitor, bounds, capture => {
			StopListeningForEscape();///Goes whether the scroll stitched or was thrown away.
			_scrolling = null;
			_busy = false;
			if (capture != null) { Deliver(capture); }
		});
		_scrolling.Start();
		// Null-conditional because the callback above clears the field, and Escape can still
		// arrive after that.
		ListenForEscape(() => _scrolling?.Cancel());
	}
	
	///Reads text and codes from the picked area. Found codes are shown at the area, and one that copies by itself is
	///copied with a toast; otherwise recognized text is copied with a toast, or a toast tells that none was found.
	private async void RecognizeText(SelectionSession.Outcome outcome) {
		CancellationTokenSource progress = new();///Only a recognition that takes longer than this shows it at all.
		try {
			BitmapSource? image = outcome switch {
				SelectionSession.Outcome.Area area => area.Image,
				SelectionSession.Outcome.Display display => display.Image,
				SelectionSession.Outcome.Window window => (window.FromStill ? null : WindowCapture.Capture(window.Info, false)?.Image) ?? window.Image,
				_ => null,
			};
			if (image == null) { return; }
			// OnlyOnRanToCompletion skips the toast once the delay is cancelled. The captured
			// context makes the toast show on the calling thread.
			Task.Delay(500, progress.Token).ContinueWith(_ => Toast.Show(Strings.Capture_RecognizingText, null, "\uE8D2", ((SolidColorBrush)Palette.Accent).Color), progress.Token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
			(IReadOnlyList<FoundCode> codes, CaptureTextResult result) = await TextRecognizer.ScanAsync(image, Preferences.Shared.OcrKeepLineBreaks);
			// Cancelling here, before the 500 ms are up, means the progress toast never appears
			// for a quick scan.
			progress.Cancel();
			if (codes.Count > 0) {
				// Found codes take precedence: the panel is shown even when one code was copied,
				// and recognized text is then not copied.
				if (CodeScan.CopiedByItself(codes) is var (payload, copied)) {
					Copy(() => {
						// Line breaks in the payload become the platform's line ending before
						// copying.
						Clipboard.SetText(payload.Replace("\n", Environment.NewLine));
						string message = copied switch { CodeScan.Copied.Link => Strings.Capture_LinkCopied, CodeScan.Copied.QrCode => Strings.Capture_QrCodeCopied, _ => Strings.Codes_CodeCopied };
						Toast.Show(message, CodeList.Preview(payload), copied == CodeScan.Copied.Link ? "\uE71B" : "\uED14");
					});
				}
				// The panel appears only where the outcome maps to a desktop rectangle. A window
				// outside its monitor shows none.
				if (AreaOf(outcome) is var (monitor, bounds)) { CodePanel.Show(codes, monitor, bounds); }
				return;
			}
			if (result is CaptureTextResult.Words words) {
				Clipboard.SetText(words.Text);
				Toast.Show(Strings.Capture_TextCopied, CodeList.Preview(words.Text), "\uE930");
			} else {
				Toast.Show(Strings.Capture_NoTextFound, null, "\uE721", Colors.DarkOrange);
			}
		} catch (Exception error) {
			progress.Cancel();///A failed scan shows its error alone, not the progress toast after it.
			Report(error);
		} finally {
			// This runs on every path, including an outcome with no image and a failed scan.
			_busy = false;
		}
	}
	
	///Starts the recording over the chosen area on its monitor (or over a picked window alone, when so set); the
	///finished recording is delivered when it stops.
	private void StartRecording(SelectionSession.Outcome outcome) {
		_busy = false;///The recording has its own guard.
		// Below 16 pixels in either direction nothing is recorded, and the guard is already down.
		if (AreaOf(outcome) is not var (monitor, bounds) || bounds.Width < 16 || bounds.Height < 16) { return; }
		///Record the picked window alone when so set.
		nint window = outcome is SelectionSession.Outcome.Window chosen && Preferences.Shared.RecordWindowsAlone ? chosen.Info.Handle : nint.Zero;
		if (window != nint.Zero) { bounds = ((SelectionSession.Outcome.Window)outcome).Info.Frame; }///The recorded frame covers the whole window.
		RecordingSession session = new(monitor, bounds, recording =>
			{
				StopListeningForEscape();
				_recording = null;
				// The indicator is told the recording has ended, whether or not one was produced.
				RecordingIndicator?.Invoke(null);
				if (recording != null) { Deliver(recording); }
			}, window);
		session.Progress += elapsed => RecordingIndicator?.Invoke(elapsed);
		_recording = session;
		session.Begin();
		ListenForEscape(session.Cancel, () => session.IsSettingUp);///Only while the recording is being set up.
	}

	///Plays the capture sound, then copies, saves and keeps the capture and opens the editor or Quick Access, as
	///configured. A copy-only capture is copied and kept, nothing else.
	private void Deliver(Capture capture) {
		CaptureSound.Play();
		Preferences preferences = Preferences.Shared;
		// Copy-only ignores the clipboard, save, editor and Quick Access settings.
		if (_delivery == Delivery.CopyOnly) {
			Copy(() => ImageExporter.Copy(capture.Image));
			UnsavedCaptures.Keep(capture);
			return;
		}
		if (preferences.CopyToClipboard) { Copy(() => ImageExporter.Copy(capture.Image)); }
		if (preferences.SaveToDisk) {
			// If saving fails, the error is reported and the capture goes on without a file path.
			// Copying already happened, and keeping and opening still follow.
			try { capture = capture with { FilePath = ImageExporter.Save(capture.Image, capture.Date) }; }
			catch (Exception error) { Report(error); }
		}
		// From here on the instance Keep returns is used, so the editor or Quick Access receives
		// the kept capture.
		capture = UnsavedCaptures.Keep(capture);
		// The editor takes precedence; Quick Access shows only when the editor is not set to open.
		if (preferences.OpenEditor) {
			AppServices.OpenEditor?.Invoke(capture);
		} else if (preferences.ShowQuickAccess) {
			QuickAccessManager.Shared.Show(capture);
		}
	}
	
	///Copies a recording, saves it as configured, and opens the video editor for a video when so set, otherwise the
	///Quick Access preview.
	private void Deliver(Recording recording) {
		Preferences preferences = Preferences.Shared;
		if (preferences.CopyToClipboard) { Copy(() => RecordingStore.Copy(recording)); }
		if (preferences.SaveToDisk) {
			try { recording = recording with { SavedPath = RecordingStore.Save(recording) }; }
			catch (Exception error) { Report(error); }
		}
		// Only video recordings open the video editor. Other formats go to Quick Access when it is
		// set to show.
		bool opensEditor = preferences.OpenEditor && recording.Format == RecordingFormat.Video;
		if (opensEditor) {
			AppServices.OpenVideoEditor?.Invoke(recording);
		} else if (preferences.ShowQuickAccess) {
			QuickAccessManager.Shared.Show(recording);
		}
	}
	
	///Puts data on the clipboard (must run on the main thread).
	private static void Copy(Action copy) {
		try { copy(); } catch (Exception error) { Report(error); }
	}
	
	private static void Report(Exception error) => MessageDialog.Show(error.Message, Strings.Capture_ScreenshotFailed, MessageBoxButton.OK, MessageBoxImage.Warning);///Shown instead of vanishing.

	private enum Delivery {
		Standard,
		CopyOnly,
	}

	private enum Purpose {
		Screenshot,
		Scrolling,
		Text,
		Recording,
	}
}

///Actions reachable from anywhere in the shell.
public static class AppActions {
	///Asks for a picture file and hands it to the editor. A picture the editor's loader rejects after all is answered
	///with why: the dialog itself only shows files its filter allows.
	public static void OpenImage() {
		OpenFileDialog dialog = new() {
			Title = Strings.Capture_OpenImageTitle,
			Filter = Strings.Capture_FilterImages + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|" + Strings.Capture_FilterAllFiles + "|*.*",
		};
		if (dialog.ShowDialog() != true) { return; }///Cancelling is not a failure.
		// A missing handler also counts as a failure, since a null result is not true.
		if (AppServices.OpenImageFile?.Invoke(dialog.FileName) != true) {
			string name = System.IO.Path.GetFileName(dialog.FileName);
			try { name = PictureFiles.ProblemText(PictureFiles.Problem(System.IO.File.ReadAllBytes(dialog.FileName)), name); } catch {}///The file cannot be read now: the file name alone is shown.
			MessageDialog.Show(name, Strings.Capture_OpenImageFailed, MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}
}
