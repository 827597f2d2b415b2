using System.Diagnostics;
using System.IO;
using System.Net.Http;
using BelsaRel.Editor;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Direct;

/// <summary>
/// Downloads the installer with a progress window, waits until the app may quit,
/// runs the installer silently with /LAUNCH and quits.
/// </summary>
public sealed class SelfUpdate {
	public static SelfUpdate Shared { get; } = new();

	/// <summary>A dedicated client, so a download can run as long as it takes.</summary>
	static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

	UpdateProgressWindow? _window;

	static string Folder => Path.Combine(AppInfo.TemporaryRoot, "BelsaRel Update");

	public async void Install(UpdateInfo update) {
		var existing = _window;
		if (existing is not null) {
			// A closing window is waited for and the install is retried; an open one is brought
			// forward. A second download never starts.
			if (WindowClosing.IsClosingOrClosed(existing)) WindowClosing.AfterClosing(existing, () => Install(update));
			else existing.BringToFront();
			return;
		}
		var installer = update.Installer;
		if (installer is null) { Failed(update); return; }

		var cancel = new CancellationTokenSource();
		var window = new UpdateProgressWindow(cancel.Cancel);
		// Set before the first await, so a second Install call sees this window.
		_window = window;
		// Clears only if no newer window has replaced this one.
		window.Closed += (_, _) => { if (_window == window) _window = null; };
		window.Show();
		window.Activate();

		string path;
		try {
			// A failed cleanup is ignored and the download still goes ahead.
			try { if (Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true); } catch (Exception) { }
			var progress = new Progress<double>(window.ShowDownloading);
			path = await new UpdateDownloader(Http).DownloadAsync(installer, Folder, progress, cancel.Token);
		} catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
			Close();
			return;
		} catch (Exception) {
			Close();
			Failed(update);
			return;
		}

		QuitAndInstall(path, update);
	}

	/// <summary>After the file is ready. Waits while the app cannot quit yet.</summary>
	async void QuitAndInstall(string path, UpdateInfo update) {
		var window = _window;
		if (window is null) return;
		await WindowClosing.WhenNoneClosing();
		// While waiting, the window may have been closed or replaced; if so, stop.
		if (_window != window || WindowClosing.IsClosingOrClosed(window)) return;

		if (!EditorWindow.ConfirmQuit()) {
			// If quitting is declined, the window waits and retries through this callback.
			window.ShowWaitingToQuit(() => QuitAndInstall(path, update));
			return;
		}

		window.ShowInstalling();
		try {
			// /LAUNCH starts the new build after setup.
			Process.Start(new ProcessStartInfo(path, "/SILENT /SUPPRESSMSGBOXES /NORESTART /LAUNCH") { UseShellExecute = true });
		} catch (Exception) {
			Close();
			Failed(update);
			return;
		}
		// The quit was already confirmed above, so no second question is asked.
		App.QuitWithoutAsking();
	}

	void Close() { _window?.CloseQuietly(); _window = null; }

	/// <summary>What the writer can still do after a failed check or download.</summary>
	static async void Failed(UpdateInfo update) {
		var alert = new AlertDialog(Strings.Update_FailedTitle, Strings.Update_FailedText, [Strings.Update_Download, Strings.Common_Cancel], primary: 0, cancel: 1);
		// Opens the installer file when known, else update.Download.
		if (await alert.Present() == 0) ThisPC.Open(update.Installer?.File ?? update.Download);
	}
}
