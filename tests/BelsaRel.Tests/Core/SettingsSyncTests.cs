/*
 * Exercises SettingsSyncEngine and SettingsFile with several engines over one temporary folder,
 * each standing for a computer that shares the synced settings file. Each engine has its own
 * in-memory state and settings object. All are driven by one fake clock, so timestamps and the
 * debounce timer are exact. The settings export a shared theme plus a per-system value and count
 * their imports, so a test can tell whether a file was applied. The tests cover merging into an
 * existing file, refusing foreign documents, newest-copy-wins ordering, debounced writing, and
 * behaviour with a missing folder or a damaged file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BelsaRel.Core;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace BelsaRel.Tests.Core;

public sealed class SettingsSyncTests : IDisposable
{
	/// <summary>
	/// Plain properties the engine reads and updates, letting the tests check LastModified, SyncId
	/// and the folder in use.
	/// </summary>
	sealed class State : ISettingsSyncState
	{
		public bool Enabled { get; set; }
		public string? Folder { get; set; }
		public string? SyncId { get; set; }
		public DateTimeOffset? LastModified { get; set; }
		public DateTimeOffset? LastSynced { get; set; }
	}

	sealed class Settings : ISyncedSettings
	{
		public string Theme = "light";
		public int Imports;
		/// <summary>
		/// Shared values go to the file's common settings. The second dictionary holds this
		/// system's own values.
		/// </summary>
		public (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> OwnSystem) Export() =>
			(new Dictionary<string, JsonNode?> { ["theme"] = Theme }, new Dictionary<string, JsonNode?> { ["tray"] = true });
		/// <summary>
		/// Imports rises every time the engine applies a file. Only the theme is taken back.
		/// </summary>
		public void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system)
		{
			Imports++;
			Theme = shared["theme"].GetString()!;
		}
	}

	readonly string _folder = Directory.CreateTempSubdirectory("belsarel-sync").FullName;
	/// <summary>
	/// Every engine shares this clock, so timers fire only when a test advances it, and
	/// LastModified values compare exactly.
	/// </summary>
	readonly FakeTimeProvider _time = new(new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero));

	public void Dispose() => Directory.Delete(_folder, true);

	(SettingsSyncEngine Engine, Settings Settings, State State) Computer(string? folder = null)
	{
		// Each call yields an independent engine, settings and state, enabled on the given folder
		// or, by default, on the shared one.
		var settings = new Settings();
		var state = new State { Enabled = true, Folder = folder ?? _folder };
		// Timer callbacks then run at once inside FakeTimeProvider.Advance rather than being posted to xunit's context.
		SynchronizationContext.SetSynchronizationContext(null);
		return (new SettingsSyncEngine("belsarel", "2.0", settings, state, _time), settings, state);
	}

	/// <summary>
	/// The file that every engine in a test reads and writes for the app name used in Computer.
	/// </summary>
	string FilePath => SettingsFile.PathFor(_folder, "belsarel");

	[Fact]
	public void AFileWrittenIsReadBackWithWhatItDidNotKnowKept()
	{
		// Holds a value that Write overwrites ("old"), one it does not mention ("kept"), another
		// system's section and an unknown top-level member.
		var existing = (JsonObject)JsonNode.Parse("""{"settings":{"old":1,"kept":"x"},"system_settings":{"mac":{"m":true}},"extra":[1]}""")!;
		var text = SettingsFile.Write(existing, "app", "1.2", "id-1", new DateTimeOffset(2025, 3, 4, 5, 6, 7, 890, TimeSpan.FromHours(2)),
			new Dictionary<string, JsonNode?> { ["old"] = 2, ["name"] = "Zoë" }, new Dictionary<string, JsonNode?> { ["corner"] = "left" });

		var file = SettingsFile.Parse(text, "app")!;

		// The writer's 05:06:07.890 at +02:00 reads back as 03:06:07 UTC, so the time is stored in
		// UTC without milliseconds.
		Assert.Equal(new DateTimeOffset(2025, 3, 4, 3, 6, 7, TimeSpan.Zero), file.Modified);
		Assert.Equal((2, "x", "Zoë"), (file.Shared["old"].GetInt32(), file.Shared["kept"].GetString(), file.Shared["name"].GetString()));
		Assert.Equal("left", file.OwnSystem["corner"].GetString());
		Assert.Equal("[1]", file.Root["extra"]!.ToJsonString());
		Assert.True((bool)file.Root["system_settings"]!["mac"]!["m"]!);
		Assert.Equal("id-1", (string?)file.Root["writer"]!["sync_id"]);
		// Non-ASCII text is written unescaped. Lines end in a bare line feed, and the text ends in
		// one.
		Assert.Contains("\"Zoë\"", text);
		Assert.EndsWith("}\n", text);
		Assert.DoesNotContain("\r", text);
		// Write leaves the existing document it was given unchanged.
		Assert.Equal(1, (int)existing["settings"]!["old"]!);
	}

	/// <summary>
	/// Parse returns null for text that is not JSON, is not an object, is of another format or app,
	/// lacks a modified time, or has settings that are not an object.
	/// </summary>
	[Theory]
	[InlineData("not json")]
	[InlineData("[]")]
	[InlineData("""{"format":2,"app":"app","modified":"2025-01-01T00:00:00Z"}""")]
	[InlineData("""{"format":1,"app":"other","modified":"2025-01-01T00:00:00Z"}""")]
	[InlineData("""{"format":1,"app":"app"}""")]
	[InlineData("""{"format":1,"app":"app","modified":"2025-01-01T00:00:00Z","settings":[]}""")]
	public void AnythingButADocumentOfThisAppIsNotRead(string json) => Assert.Null(SettingsFile.Parse(json, "app"));

	[Fact]
	public void TheNewestCopyWins()
	{
		var (first, firstSettings, firstState) = Computer();
		// Enabling over an empty folder writes this computer's settings and stamps LastModified
		// with the clock's current time.
		first.Enable(_folder, useFolderSettings: true);
		Assert.Equal(_time.GetUtcNow(), firstState.LastModified);

		var (second, secondSettings, secondState) = Computer();
		secondSettings.Theme = "dark";
		// With useFolderSettings the folder's copy replaces local values, so "dark" gives way to
		// the first computer's "light".
		second.Enable(_folder, useFolderSettings: true);
		Assert.Equal("light", secondSettings.Theme);

		// Written in the same second, the second computer's copy still dates a second later.
		secondSettings.Theme = "blue";
		second.Write();
		Assert.Equal(firstState.LastModified!.Value.AddSeconds(1), secondState.LastModified);
		// Read returns true only when it applied a newer copy. A second Read with nothing new
		// returns false.
		Assert.True(first.Read());
		Assert.Equal("blue", firstSettings.Theme);
		Assert.False(first.Read());

		firstSettings.Theme = "green";
		// The first computer's local change is newer than the file, so SyncNow writes instead of
		// importing. Imports therefore stays at the one from the Read above.
		first.SyncNow();
		Assert.Equal(1, firstSettings.Imports);
		Assert.True(second.Read());
		Assert.Equal("green", secondSettings.Theme);
		Assert.Equal(SettingsSyncStatus.Synced, second.Status);
		first.Dispose(); second.Dispose();
	}

	[Fact]
	public void ABurstOfChangesIsWrittenOnceAfterTwoQuietSeconds()
	{
		var (engine, settings, state) = Computer();
		// Each change comes one second after the last, so the quiet period keeps restarting.
		for (var i = 0; i < 3; i++)
		{
			settings.Theme = "t" + i;
			engine.LocalChanged();
			_time.Advance(TimeSpan.FromSeconds(1));
		}
		// The last change was at 2 s on the fake clock, so at 3.9 s only 1.9 quiet seconds have
		// passed.
		_time.Advance(TimeSpan.FromSeconds(0.9));
		Assert.False(File.Exists(FilePath));

		// At 4 s two quiet seconds are reached and "t2" is written. A SyncId is assigned on that
		// first write.
		_time.Advance(TimeSpan.FromSeconds(0.1));
		Assert.Equal("t2", SettingsFile.Parse(File.ReadAllText(FilePath), "belsarel")!.Shared["theme"].GetString());
		Assert.NotNull(state.SyncId);

		settings.Theme = "late";
		engine.LocalChanged();
		// Disable drops the pending write, so "late" never reaches the file and Status turns Off.
		engine.Disable();
		_time.Advance(TimeSpan.FromSeconds(5));
		Assert.Equal("t2", SettingsFile.Parse(File.ReadAllText(FilePath), "belsarel")!.Shared["theme"].GetString());
		Assert.Equal(SettingsSyncStatus.Off, engine.Status);
	}

	[Fact]
	public void AMissingFolderWaitsAndADamagedFileIsLeftAlone()
	{
		// The folder is never created, so the engine waits instead of failing.
		var (engine, _, _) = Computer(Path.Combine(_folder, "gone"));
		Assert.False(engine.Read());
		Assert.Equal(SettingsSyncStatus.WaitingForFolder, engine.Status);
		engine.Write();
		// Write does not create the missing folder.
		Assert.False(Directory.Exists(Path.Combine(_folder, "gone")));

		// The settings file may sit in a subfolder, which has to exist before the damaged text is
		// written.
		Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
		File.WriteAllText(FilePath, "{ damaged");
		var (other, settings, _) = Computer();
		// The unreadable file gives CannotRead. It is neither overwritten nor imported.
		other.SyncNow();
		Assert.Equal(SettingsSyncStatus.CannotRead, other.Status);
		Assert.Equal("{ damaged", File.ReadAllText(FilePath));
		Assert.Equal(0, settings.Imports);
	}
}
