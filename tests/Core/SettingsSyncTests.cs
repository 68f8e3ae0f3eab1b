/*
 * Two SyncMachine instances that share one temporary folder act as two computers. The tests drive
 * their engines by hand with Enable, Flush, Read and SyncNow and check the values and statuses
 * that result. SyncMachine gives the engine its settings through Export and takes the folder's
 * values through Import. Each test deletes its folder at the end.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RemoteConnections.Core;

namespace RemoteConnections.Tests.Core;

/// <summary>One machine's synced settings and sync state, with its engine.</summary>
public sealed class SyncMachine : ISyncedSettings, ISettingsSyncState, IDisposable
{
	/// <summary>
	/// Exported as the shared "size" value; Change sets it and tells the engine.
	/// </summary>
	public int Size = 12;
	/// <summary>
	/// Exported in the system part under "keys", so it travels apart from Size.
	/// </summary>
	public string Keys = "this_pc";
	public bool Enabled { get; set; }
	public string Folder { get; set; } = "";
	public string? SyncId { get; set; }
	public DateTimeOffset? LastModified { get; set; }
	public DateTimeOffset? LastSynced { get; set; }
	public SettingsSyncEngine Engine { get; }

	/// <summary>
	/// The machine passes itself as both the settings and the sync state, so Enabled, Folder,
	/// SyncId and the two timestamps are kept on it between calls.
	/// </summary>
	public SyncMachine() => Engine = new SettingsSyncEngine("remote", "1.0.0", this, this, null);

	public (IDictionary<string, JsonNode?> Shared, IDictionary<string, JsonNode?> SharedSystem) Export()
		=> (new Dictionary<string, JsonNode?> { ["size"] = Size }, new Dictionary<string, JsonNode?> { ["keys"] = Keys });

	public void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system)
	{
		Size = shared["size"].GetInt32();
		Keys = system["keys"].GetString()!;
		Engine.LocalChanged();   // as the app's preferences do when they are set
	}

	/// <summary>
	/// Stands in for a user edit: the value changes first, then LocalChanged marks it for the next
	/// Flush.
	/// </summary>
	public void Change(int size)
	{
		Size = size;
		Engine.LocalChanged();
	}

	public void Dispose() => Engine.Dispose();
}

public class SettingsSyncTests
{
	[Fact]
	public void AnEmptyFolderGetsTheSettingsAndASecondMachineAdoptsThem()
	{
		var folder = Directory.CreateTempSubdirectory("sync").FullName;
		using var one = new SyncMachine { Size = 16, Keys = "server" };
		using var two = new SyncMachine();

		// The folder starts empty, so adopting has nothing to take, and the first machine writes
		// its own 16 and "server".
		Assert.False(one.Engine.FolderHasSettings(folder));
		one.Engine.Enable(folder, adopt: true);
		Assert.True(two.Engine.FolderHasSettings(folder));
		two.Engine.Enable(folder, adopt: true);

		Assert.Equal((16, "server"), (two.Size, two.Keys));
		Assert.Equal(SettingsSyncStatus.Synced, two.Engine.Status);
		// Adopting the folder also takes over its SyncId, so both machines end with the same one.
		Assert.Equal(one.SyncId, two.SyncId);
		Directory.Delete(folder, true);
	}

	[Fact]
	public void KeepingThisMachinesSettingsWritesThemOverTheFolders()
	{
		var folder = Directory.CreateTempSubdirectory("sync").FullName;
		using var one = new SyncMachine { Size = 16 };
		using var two = new SyncMachine { Size = 10 };
		one.Engine.Enable(folder, adopt: true);

		// With adopt false, the second machine writes its 10 over the folder's 16, and the first
		// machine sees it only after Read.
		two.Engine.Enable(folder, adopt: false);
		one.Engine.Read();

		Assert.Equal((10, 10), (one.Size, two.Size));
		Directory.Delete(folder, true);
	}

	[Fact]
	public void AChangeOnOneMachineIsReadOnTheOtherAndTheNewerSideWins()
	{
		var folder = Directory.CreateTempSubdirectory("sync").FullName;
		using var one = new SyncMachine();
		using var two = new SyncMachine();
		one.Engine.Enable(folder, adopt: true);
		two.Engine.Enable(folder, adopt: true);
		int raised = 0;
		two.Engine.StatusChanged += () => raised++;

		one.Change(20);
		one.Engine.Flush();
		two.Engine.Read();
		Assert.Equal(20, two.Size);
		Assert.Equal(SettingsSyncStatus.Synced, two.Engine.Status);
		Assert.Equal(1, raised);

		// A change made after the file's is kept and written, not overwritten by the file.
		one.Change(22);
		one.Engine.Flush();
		two.Change(9);
		// Two's 9 was set after one flushed 22, so Read keeps 9 and writes it to the folder, and
		// one then reads 9 from there.
		two.Engine.Read();
		one.Engine.Read();
		Assert.Equal((9, 9), (one.Size, two.Size));

		// The import's own change notice is not a change made here, so nothing is written back.
		var file = File.ReadAllText(Path.Combine(folder, "remote.settings.json"));
		one.Engine.Flush();
		Assert.Equal(file, File.ReadAllText(Path.Combine(folder, "remote.settings.json")));
		Directory.Delete(folder, true);
	}

	[Fact]
	public void AMissingOrUnreadableFolderShowsInTheStatusAndDisableStops()
	{
		var folder = Directory.CreateTempSubdirectory("sync").FullName;
		using var one = new SyncMachine();
		one.Engine.Enable(folder, adopt: true);

		// A file that is not JSON sets the status to CannotRead and does not turn sync off.
		File.WriteAllText(Path.Combine(folder, "remote.settings.json"), "not json");
		one.Engine.Read();
		Assert.Equal(SettingsSyncStatus.CannotRead, one.Engine.Status);

		Directory.Delete(folder, true);
		one.Engine.Read();
		Assert.Equal(SettingsSyncStatus.WaitingForFolder, one.Engine.Status);

		Directory.CreateDirectory(folder);
		// After Disable, neither a change nor SyncNow writes to the folder. The folder is
		// recreated empty so FolderHasSettings can prove this.
		one.Engine.Disable();
		one.Change(20);
		one.Engine.SyncNow();
		Assert.Equal(SettingsSyncStatus.Off, one.Engine.Status);
		Assert.False(one.Engine.FolderHasSettings(folder));
		Directory.Delete(folder, true);
	}
}
