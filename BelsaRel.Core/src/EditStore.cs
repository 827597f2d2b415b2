using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BelsaRel.Core;

/// <summary>
/// The original image and the annotations still waiting to be drawn onto it.
///
/// <para>
/// The picture on disk is always just the image. Everything drawn onto it is kept
/// here, so the file stays usable by anything else and the next open gets to choose
/// - the picture as it stands, or the picture as it was captured.
/// </para>
///
/// <para>
/// Originals are kept by the SHA-256 of the flattened file, so one image survives
/// being renamed and colliding names cannot tread on each other. Every write goes
/// through an atomic rename.
/// </para>
///
/// <para>
/// A record may also keep, in <c>images/</c>, the overlay rasters named in its manifest.
/// </para>
/// </summary>
public sealed class EditStore
{
	/// <summary>
	/// How long a record outlives its file before <see cref="TidyUp"/> sweeps it.
	/// </summary>
	public static readonly TimeSpan KeepsOrphansFor = TimeSpan.FromDays(30);

	/// <summary>
	/// The newest annotations format this build reads and writes.
	/// </summary>
	public const int CurrentVersion = 2;

	/// <summary>Whether a file name in <c>images/</c> could only be something this class wrote.</summary>
	public static bool IsImageName(string name) =>
		name is not null
		&& name.Length == 68
		&& name.EndsWith(".png", StringComparison.Ordinal)
		&& name[..64].All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

	public EditStore(string folder) => Folder = folder;

	/// <summary>The folder that <see cref="RemoveAll"/> and <see cref="TidyUp"/> act on.</summary>
	public string Folder { get; }

	/// <summary>The key an edit is stored under: the SHA-256 of the flattened file, in lower-case hex.</summary>
	public static string Key(byte[] data) =>
		Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

	/// <summary>What was kept when the picture last ran through the editor.</summary>
	public sealed record Edit(byte[] Original, double Scale, DateTime Captured, string State)
	{
		/// <summary>
		/// The overlay rasters kept with the edit, by file name.
		/// </summary>
		public IReadOnlyDictionary<string, byte[]> Images { get; init; } = new Dictionary<string, byte[]>();
	}

	string Record(string key) => Path.Combine(Folder, key);

	string Original(string key) => Path.Combine(Record(key), "original");

	string Annotations(string key) => Path.Combine(Record(key), "edit.json");

	string Images(string key) => Path.Combine(Record(key), "images");

	/// <summary>
	/// <para>
	/// The edit stored against a file, or <see langword="null"/> when there is none or it
	/// cannot be read. Never throws.
	/// </para>
	/// <para>
	/// A record only counts when an original goes with it.
	/// </para>
	/// </summary>
	public Edit? EditFor(string key)
	{
		try
		{
			// Any failure from here on, such as a missing manifest, bad JSON or a field of the
			// wrong type, lands in the catch and reads as no edit.
			if (JsonNode.Parse(File.ReadAllText(Annotations(key))) is not JsonObject record)
				return null;

			// Missing or newer than this build knows how to read: absent, so the picture
			// loads as it is on disk.
			if ((int?)record["version"] is not <= CurrentVersion)
				return null;

			// Without a readable original or a state there is nothing to restore, so the manifest
			// alone does not count.
			if (OriginalData(key) is not { } original || record["state"] is not { } state)
				return null;

			var images = new Dictionary<string, byte[]>(StringComparer.Ordinal);
			// A missing or non-array "images" entry reads as no rasters.
			foreach (var node in record["images"] as JsonArray ?? [])
			{
				// Only names this class writes, and only files that are actually there.
				if ((string?)node is { } name && IsImageName(name)
					&& File.Exists(Path.Combine(Images(key), name)))
					images[name] = File.ReadAllBytes(Path.Combine(Images(key), name));
			}

			// A missing scale reads as 1 and a missing capture time as now. The state is handed
			// back as JSON text.
			return new Edit(original, (double?)record["scale"] ?? 1, (DateTime?)record["captured"] ?? DateTime.Now, state.ToJsonString())
			{
				Images = images
			};
		}
		catch
		{
			return null;
		}
	}

	/// <summary>The original as it was captured, or <see langword="null"/> when it cannot be read.</summary>
	public byte[]? OriginalData(string key)
	{
		try
		{
			return File.ReadAllBytes(Original(key));
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// <para>
	/// Store what went into an edit, under the file it was written to.
	/// </para>
	/// <para>
	/// A record kept under <paramref name="previousKey"/> moves to the new key. Otherwise the
	/// original is written only when the new key has none yet: <paramref name="originalData"/>
	/// when given, <paramref name="encodeOriginal"/> only when it is not. An unedited picture
	/// writes nothing and drops the record it had under another key.
	/// </para>
	/// </summary>
	public void Keep(Func<byte[]> encodeOriginal, byte[]? originalData, double scale, DateTime captured, bool isUnedited, string state, byte[] fileData, string filePath, string? previousKey, DateTime? now = null, IReadOnlyDictionary<string, byte[]>? images = null, int version = 1)
	{
		var key = Key(fileData);
		// A previous key equal to the new one is not stale: the record is already where it
		// belongs.
		var stale = previousKey is not null && previousKey != key ? Record(previousKey) : null;

		// Back to exactly what was captured: whatever was here is answered for.
		if (isUnedited)
		{
			if (stale is not null)
				TryDelete(stale);

			return;
		}

		try
		{
			Directory.CreateDirectory(Folder);
			// The record moves only when it has an original. A record already under the new key is
			// cleared first, because Directory.Move throws when the destination exists.
			if (stale is not null && File.Exists(Original(previousKey!)))
			{
				// The file was saved under a new key: the record moves with it.
				TryDelete(Record(key));
				Directory.Move(stale, Record(key));
			}
			else if (!File.Exists(Original(key)))
			{
				Directory.CreateDirectory(Record(key));
				// encodeOriginal runs only here, so the encoding cost is paid only when no
				// original is kept yet.
				WriteAtomically(Original(key), originalData ?? encodeOriginal());
			}

			var names = new JsonArray();
			var directory = Images(key);
			if (images is { Count: > 0 })
			{
				Directory.CreateDirectory(directory);
				foreach (var (name, pixels) in images)
				{
					// Only names this class could have written: nothing that reaches outside the folder.
					if (!IsImageName(name))
						continue;

					var path = Path.Combine(directory, name);
					// A raster already on disk under the same name is kept, not rewritten.
					if (!File.Exists(path))
						WriteAtomically(path, pixels);

					names.Add(name);
				}
			}

			// Rasters the manifest no longer names are deleted.
			if (Directory.Exists(directory))
			{
				var named = names.Select(n => (string)n!).ToHashSet();
				foreach (var file in Directory.EnumerateFiles(directory))
				{
					// Anything unnamed goes, stray .tmp files included.
					if (!named.Contains(Path.GetFileName(file)))
						File.Delete(file);
				}
			}

			// The manifest goes last, written complete or not at all.
			var record = new JsonObject
			{
				// Clamped to the versions this build knows.
				["version"] = Math.Clamp(version, 1, CurrentVersion),
				["scale"] = scale,
				["captured"] = captured,
				["state"] = JsonNode.Parse(state)
			};
			// TidyUp checks that this path still hashes to the key.
			record["path"] = filePath;

			// When the record was last written, for the grace period of TidyUp.
			record["saved"] = now ?? DateTime.Now;
			// With no rasters the entry is left out, and EditFor reads that as an empty set.
			if (names.Count > 0)
				record["images"] = names;
			WriteAtomically(Annotations(key), Encoding.UTF8.GetBytes(record.ToJsonString()));
		}
		catch
		{
			// The annotations and the original are both optional.
		}
	}

	/// <summary>Delete every record in <see cref="Folder"/>.</summary>
	public void RemoveAll() => TryDelete(Folder);

	/// <summary>
	/// <para>
	/// Remove records nothing can reach any more.
	/// </para>
	/// <para>
	/// A record whose file no longer holds what it was saved as is kept for
	/// <see cref="KeepsOrphansFor"/> after it was saved. A record that cannot be read is
	/// kept for as long after its folder was created.
	/// </para>
	/// </summary>
	public void TidyUp(DateTime? now = null)
	{
		var current = now ?? DateTime.Now;
		if (!Directory.Exists(Folder))
			return;

		foreach (var directory in Directory.EnumerateDirectories(Folder))
		{
			var key = Path.GetFileName(directory);
			try
			{
				// A manifest missing "saved" or "path" is treated like one that cannot be read.
				if (JsonNode.Parse(File.ReadAllText(Annotations(key))) is not JsonObject { } record
					|| (DateTime?)record["saved"] is not { } saved
					|| (string?)record["path"] is not { } path)
					throw new FormatException();

				// Inside the grace period a record is kept whatever its file now holds.
				if (current - saved <= KeepsOrphansFor)
					continue;

				// The file still hashes to this key, so the record is reachable and is kept
				// however old it is. With 30 days, a record saved 31 days ago whose file has since
				// changed is deleted.
				if (File.Exists(path) && Key(File.ReadAllBytes(path)) == key)
					continue;
			}
			catch
			{
				// A record that cannot be read still gets its grace period, counted from its folder.
				if (current - Directory.GetCreationTime(directory) <= KeepsOrphansFor)
					continue;
			}

			TryDelete(directory);
		}
	}

	// MARK: - Unsaved captures

	/// <summary>
	/// A capture kept while it has no file: its key and when it was taken.
	/// </summary>
	public sealed record UnsavedCapture(string Key, DateTime Captured);

	/// <summary>
	/// A fresh key for an unsaved capture. It has the shape of a <see cref="RecentEdits"/> id (32 hex
	/// digits), so it never collides with the 64-digit key of a file.
	/// </summary>
	public static string NewUnsavedKey() => RecentEdits.NewId();

	/// <summary>Whether a key is one <see cref="NewUnsavedKey"/> gave.</summary>
	public static bool IsUnsavedKey(string key) => key is { Length: 32 } && key.All(Uri.IsHexDigit);

	/// <summary>The folder a record is kept in: for an unsaved capture, what stands in for its file.</summary>
	public string RecordFolder(string key) => Record(key);

	string Preview(string key) => Path.Combine(Record(key), "preview.png");

	/// <summary>
	/// <para>
	/// Keep a capture that has no file: its original (encoded only the first time), the state, the
	/// pictures its annotations show (by their keys) and a small preview for its tile.
	/// </para>
	/// <para>
	/// The record is an ordinary one: <see cref="EditFor"/> and <see cref="OriginalData"/> read it, and
	/// <see cref="Keep"/> moves it under the file's key when the capture is saved. Never throws.
	/// </para>
	/// </summary>
	public void KeepUnsaved(string key, Func<byte[]> encodeOriginal, double scale, DateTime captured, string state,
		byte[]? preview, IReadOnlyDictionary<string, byte[]>? pictures = null)
	{
		if (!IsUnsavedKey(key))
			return;
		try
		{
			var records = new RecentEdits(Folder);
			if (!File.Exists(Original(key)) && !records.Add(key, encodeOriginal(), scale, captured))
				return;
			// The pictures are filed under names EditFor takes back: their key with ".png".
			var images = (pictures ?? new Dictionary<string, byte[]>())
				.ToDictionary(p => IsImageName(p.Key) ? p.Key : p.Key + ".png", p => p.Value);
			records.Update(key, state, images, CurrentVersion);
			if (preview is not null)
				WriteAtomically(Preview(key), preview);
		}
		catch
		{
			// Not kept this time; the next change tries again.
		}
	}

	/// <summary>The preview kept for an unsaved capture, or <see langword="null"/>.</summary>
	public byte[]? PreviewData(string key)
	{
		try
		{
			return File.ReadAllBytes(Preview(key));
		}
		catch
		{
			return null;
		}
	}

	/// <summary>Drops the preview of a record, once it belongs to a saved file that shows itself.</summary>
	public void ForgetPreview(string key)
	{
		try
		{
			File.Delete(Preview(key));
		}
		catch
		{
		}
	}

	/// <summary>Removes an unsaved capture's record.</summary>
	public void Forget(string key)
	{
		if (IsUnsavedKey(key))
			TryDelete(Record(key));
	}

	/// <summary>The unsaved captures kept, newest first.</summary>
	public IReadOnlyList<UnsavedCapture> UnsavedCaptures() =>
		new RecentEdits(Folder).List().Select(info => new UnsavedCapture(info.Id, info.Captured)).ToList();

	/// <summary>Removes the records of saved files, leaving the unsaved captures.</summary>
	public void RemoveSaved()
	{
		try
		{
			if (!Directory.Exists(Folder))
				return;
			foreach (var directory in Directory.EnumerateDirectories(Folder))
				if (!IsUnsavedKey(Path.GetFileName(directory)))
					TryDelete(directory);
		}
		catch
		{
		}
	}

	/// <summary>Removes every unsaved capture, leaving the records of saved files.</summary>
	public void RemoveUnsaved()
	{
		try
		{
			if (!Directory.Exists(Folder))
				return;
			foreach (var directory in Directory.EnumerateDirectories(Folder))
				if (IsUnsavedKey(Path.GetFileName(directory)))
					TryDelete(directory);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Thins out the unsaved captures as <see cref="RecentEdits"/> keeps its records: the newest
	/// <see cref="RecentEdits.Limit"/> taken within <see cref="RecentEdits.KeepsFor"/> stay. One that
	/// can't be read goes once its folder is that old.
	/// </summary>
	public void PruneUnsaved(DateTime? now = null)
	{
		var current = now ?? DateTime.Now;
		try
		{
			if (!Directory.Exists(Folder))
				return;
			var listed = UnsavedCaptures();
			var kept = listed.Where(u => current - u.Captured <= RecentEdits.KeepsFor).Take(RecentEdits.Limit)
				.Select(u => u.Key).ToHashSet();
			foreach (var directory in Directory.EnumerateDirectories(Folder))
			{
				var key = Path.GetFileName(directory);
				if (!IsUnsavedKey(key) || kept.Contains(key))
					continue;
				if (listed.Any(u => u.Key == key) || current - Directory.GetCreationTime(directory) > RecentEdits.KeepsFor)
					TryDelete(directory);
			}
		}
		catch
		{
		}
	}

	/// <summary>Write to a sibling temporary file and rename it over: nobody else can see a half-written file.</summary>
	static void WriteAtomically(string path, byte[] data)
	{
		var temporary = path + ".tmp";
		File.WriteAllBytes(temporary, data);
		// Overwrites any existing file at the path.
		File.Move(temporary, path, true);
	}

	static void TryDelete(string path)
	{
		try
		{
			// Only directories are removed; a plain file at the path is left alone.
			if (Directory.Exists(path))
				Directory.Delete(path, true);
		}
		catch
		{
		}
	}
}
