using BelsaRel.Core;
using BelsaRel.Foundation;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BelsaRel.Editor;

/// <summary>
/// The process-wide switch that asks an abandoned capture to be kept, the trip to
/// the disk, the daily sweep, and the reading of what is kept.
/// </summary>
internal static class UnsavedCaptures
{
    /// <summary>
    /// The one store the feature reads from and writes to. It starts out as the
    /// editor's own store.
    /// </summary>
    internal static EditStore Store { get; set; } = EditorContent.Store;

    /// <summary>Every write goes through the one queue, so two never interleave and the work stays off the thread that shows the window.</summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Each write is chained onto this task, so the writes run one at a time in the order they were
    /// asked for. The field is read and replaced only under Gate.
    /// </summary>
    private static Task s_queue = Task.CompletedTask;

    /// <summary>
    /// Entries the caller has decided on: a write still waiting in the queue for
    /// one of these is dropped.
    /// </summary>
    private static readonly HashSet<string> s_gone = [];

    /// <summary>Whether a capture closed without being saved is kept for Quick Access.</summary>
    public static bool IsOn => Preferences.Shared.KeepRecentEditable;

    /// <summary>
    /// Keeps a capture the editor has opened and whose file has not been written.
    /// The image is frozen and encoded on the worker, so opening the editor is not
    /// delayed by it. Returns the same capture, marked, so the caller can close
    /// with it rather than with the plain one. A capture that is already on disk,
    /// or already kept, is returned untouched: keeping one twice would show it twice.
    /// </summary>
    public static Capture Keep(Capture capture)
    {
        if (!IsOn || capture.FilePath is not null || capture.UnsavedKey is not null)
        {
            return capture;
        }
        var image = capture.Image;
        // Only a frozen image can be read from the worker thread. An unfrozen one can be used only
        // on the thread that made it.
        if (!image.IsFrozen)
        {
            if (!image.CanFreeze)
            {
                return capture;           // not recoverable, so not kept
            }
            image.Freeze();
        }
        // The key is made here, before anything is written, so the caller can Settle or Forget the
        // capture while its write is still waiting.
        var key = EditStore.NewUnsavedKey();
        // No edits exist yet, so the state kept is that of an empty EditorState. It is serialized
        // now, on the caller's thread.
        var state = EditorStateJson.Serialize(new EditorState());
        Enqueue(key, visible: true, () =>
        {
            // The setting may have been turned off between queueing and running, so it is checked
            // again on the worker.
            if (!IsOn)
            {
                return;
            }
            Store.KeepUnsaved(key, () => ImageExporter.Encode(image, ImageFormat.Png), capture.Scale, capture.Date, state, PreviewOf(image));
            // Each newly kept capture is followed by a sweep of the store.
            Store.PruneUnsaved();
        });
        // The `with` copy carries the key. The capture passed in keeps a null UnsavedKey.
        return capture with { UnsavedKey = key };
    }

    /// <summary>
    /// Keeps an abandoned capture's edits: the flattened picture, the pictures the
    /// annotations embedded, and the state those annotations are remade from.
    /// </summary>
    public static void Update(string key, Capture capture, EditorState state, byte[]? preview, IReadOnlyDictionary<string, byte[]>? pictures = null)
    {
        if (!IsOn)
        {
            return;
        }
        var image = capture.Image;
        if (!image.IsFrozen && image.CanFreeze)
        {
            image.Freeze();
        }
        var json = EditorStateJson.Serialize(state);
        // Without a new preview the tile has nothing new to show, so no change is announced.
        Enqueue(key, visible: preview is not null, () =>
        {
            if (IsOn)
            {
                Store.KeepUnsaved(key, () => ImageExporter.Encode(image, ImageFormat.Png), capture.Scale, capture.Date, json, preview, pictures);
            }
        });
    }

    /// <summary>
    /// The editor has let go of this capture. Drops its writes still waiting and
    /// waits, for a while at most, for what is being written already.
    /// </summary>
    public static void Settle(string key)
    {
        // The key is marked before the flush. A write for it that has not started yet is skipped
        // when its turn comes.
        lock (Gate)
        {
            s_gone.Add(key);
        }
        Flush(TimeSpan.FromSeconds(5));
    }

    /// <summary>Removes a kept capture, and drops its writes still waiting.</summary>
    public static void Forget(string key)
    {
        lock (Gate)
        {
            s_gone.Add(key);
        }
        // The key is null so this removal is not dropped by the mark just added for the same key.
        Enqueue(null, visible: true, () => Store.Forget(key));
    }

    /// <summary>Empties the store altogether, whether the setting is on or not.</summary>
    public static void RemoveAll()
    {
        // With a null key this is never dropped, whatever keys are marked gone.
        Enqueue(null, visible: true, Store.RemoveUnsaved);
    }

    /// <summary>Waits for the writes already queued, at most until the limit. A hang that never ends is worse than one that ended early.</summary>
    public static void Flush(TimeSpan max)
    {
        Task queued;
        // Only the writes queued up to this point are waited for; later ones are not.
        lock (Gate)
        {
            queued = s_queue;
        }
        try
        {
            // Wait returns false when the limit passes first, without throwing.
            queued.Wait(max);
        }
        catch (Exception)
        {
            // Faulted or cancelled; the caller asked for a limit, and it has now arrived.
        }
    }

    /// <summary>The size of a kept preview: twice that of a recent-capture thumbnail.</summary>
    public static readonly Size PreviewSize = new(RecentCaptures.ThumbnailSize.Width * 2, RecentCaptures.ThumbnailSize.Height * 2);

    /// <summary>Thins out what is too old now, then checks every hour whether a new day has begun and does it again.</summary>
    public static void StartPruning()
    {
        Prune();
        // `??=` keeps a second call from making a second timer. The timer ticks on the calling
        // thread's dispatcher, so this must run on the UI thread.
        s_daily ??= new DispatcherTimer(TimeSpan.FromHours(1), DispatcherPriority.Background, (_, _) =>
        {
            // The check compares calendar days. A sweep at 23:30 and a tick at 00:30 the next day
            // give a new sweep, at most an hour after midnight.
            if (DateTime.Now.Date != s_lastPrune.Date)
            {
                Prune();
            }
        }, Dispatcher.CurrentDispatcher);
        s_daily.Start();
    }

    private static DispatcherTimer? s_daily;
    private static DateTime s_lastPrune;

    /// <summary>Queues a sweep of the kept captures and remembers when it was asked for.</summary>
    private static void Prune()
    {
        // This records when the sweep was asked for, not when it ran.
        s_lastPrune = DateTime.Now;
        // Saved files' records whose file is gone or changed go in the same sweep.
        Enqueue(null, visible: true, () => { Store.PruneUnsaved(); Store.TidyUp(); });
    }

    /// <summary>What is kept, for Quick Access.</summary>
    public static List<RecentFile> List()
    {
        // This reads the store directly on the calling thread, not through the queue, so writes
        // still waiting are not seen.
        return Store.UnsavedCaptures().Select(u => RecentFile.Unsaved(u.Key, Store.RecordFolder(u.Key), u.Captured)).ToList();
    }

    /// <summary>The kept preview for a Quick Access tile, smaller than the picture on disk. Falls back to the picture itself when there is no preview or it cannot be read.</summary>
    public static BitmapSource? Thumbnail(string key, int width, int height)
    {
        var preview = Store.PreviewData(key);
        if (preview is not null)
        {
            var shown = Decode(preview, width, height);
            if (shown is not null)
            {
                return shown;
            }
        }
        var original = Store.OriginalData(key);
        return original is null ? null : Decode(original, width, height);
    }

    /// <summary>What re-opening a kept capture gives the editor: the picture with its notes already in it, and when it was taken.</summary>
    public static (BitmapSource Image, DateTime Date)? Finished(string key)
    {
        var content = EditorContent.FromUnsaved(key, Store);
        return content is null ? null : (new EditorDocument(content.Capture, content.State, content.Pictures).RenderedImage(), content.Capture.Date);
    }

    /// <summary>Encodes a preview of the image, scaled down to fit within PreviewSize.</summary>
    public static byte[] PreviewOf(BitmapSource image)
    {
        // Max(1, …) keeps a zero-sized image from dividing by zero, and Min(1, …) never enlarges.
        // For example, a 400×300 limit and a 1600×900 image give min(0.25, 0.333) = 0.25, so the
        // preview is 400×225.
        var scale = Math.Min(1, Math.Min(PreviewSize.Width / Math.Max(1, image.PixelWidth), PreviewSize.Height / Math.Max(1, image.PixelHeight)));
        return ImageExporter.Encode(scale < 1 ? new TransformedBitmap(image, new ScaleTransform(scale, scale)) : image, ImageFormat.Png);
    }

    /// <summary>Freezes a decoded image and scales it down to at most the area asked for, so the tile does not hold the whole of it open.</summary>
    private static BitmapSource? Decode(byte[] data, int width, int height)
    {
        try
        {
            BitmapImage raw = new();
            raw.BeginInit();
            // OnLoad reads the whole stream during EndInit. That lets the image be frozen and the
            // MemoryStream go unused afterwards.
            raw.CacheOption = BitmapCacheOption.OnLoad;
            raw.StreamSource = new MemoryStream(data);
            raw.EndInit();
            raw.Freeze();

            // The casts keep the division from being integer division, which would give 0. For
            // example, 120×80 asked of a 1920×1080 image gives min(0.0625, 0.074) = 0.0625, so the
            // tile is 120×67.5.
            var ratio = Math.Min(1, Math.Min((double)width / Math.Max(1, raw.PixelWidth), (double)height / Math.Max(1, raw.PixelHeight)));
            if (ratio >= 1)
            {
                return raw;
            }
            TransformedBitmap scaled = new(raw, new ScaleTransform(ratio, ratio));
            scaled.Freeze();
            return scaled;
        }
        catch (Exception)
        {
            // A record with nothing in it is only a tile with nothing in it.
            return null;
        }
    }

    /// <summary>Does the work after the ones queued before it, then tells the recent captures that what is kept has changed. A write for a capture the caller has decided on is dropped.</summary>
    private static void Enqueue(string? key, bool visible, Action write)
    {
        // The dispatcher is taken before queueing. It is null when no WPF application is running,
        // and then no change is announced.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        lock (Gate)
        {
            // TaskContinuationOptions.None runs each write whether the one before it succeeded or
            // not. TaskScheduler.Default keeps the writes on the thread pool whatever scheduler
            // the caller is on.
            s_queue = s_queue.ContinueWith(_ =>
            {
                if (key is not null)
                {
                    // The gone set is checked when the write's turn comes, so a Settle made after
                    // queueing still drops it.
                    lock (Gate)
                    {
                        if (s_gone.Contains(key))
                        {
                            return;
                        }
                    }
                }
                try
                {
                    write();
                }
                catch (Exception)
                {
                    // Not kept this time, which is the same as if it had not been asked.
                }
                if (visible)
                {
                    // The notice is posted, not invoked. That way the worker never waits on the UI
                    // thread, which may itself be blocked in Settle's flush. It is sent even when
                    // the write failed.
                    dispatcher?.BeginInvoke(() => RecentCaptures.Shared.UnsavedChanged(key));
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }
}
