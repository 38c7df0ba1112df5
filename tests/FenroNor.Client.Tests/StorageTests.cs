/*
 * Runs the three on-disk stores against a fresh temporary folder, which Dispose deletes with
 * everything in it, so each test instance starts empty. Run builds a finished recording that sets
 * only the fields the stores compare or sort on.
 */
using FenroNor.Client;
using FenroNor.Protocol;
using Xunit;

namespace FenroNor.Client.Tests;

/// <summary>What WKSR keeps on disk: the profile, each seed's best run and the saved replays.</summary>
public sealed class StorageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("wksr-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The time defaults to now; the replay test passes times an hour apart to fix the list order.
    /// </summary>
    private static RunRecording Run(int seed, int endMs, DateTime? when = null) =>
        new RunRecording { Seed = seed, EndMs = endMs, Finished = true, RecordedUtc = when ?? DateTime.UtcNow };

    [Fact]
    public void ClientSettings_NewSavedAndLoaded_AndADamagedFileIsKeptAside()
    {
        // The profile name "second" becomes part of the file name, client.second.json.
        var fresh = ClientSettings.Load("second", _dir);
        Assert.True(fresh.IsNew);
        Assert.Null(fresh.LoadProblem);
        Assert.Equal(Path.Combine(_dir, "client.second.json"), fresh.FilePath);
        byte[] token = fresh.TokenBytes();
        Assert.Equal(32, token.Length);
        fresh.Name = "Tester";
        fresh.Muted.Add("rude");
        // A test port from --mod-port lasts one run.
        fresh.ModPort = 50000;
        fresh.Save();

        var loaded = ClientSettings.Load("second", _dir);
        Assert.False(loaded.IsNew);
        Assert.Equal(fresh.PlayerId, loaded.PlayerId);
        Assert.Equal(token, loaded.TokenBytes());
        Assert.Equal("Tester", loaded.Name);
        Assert.Equal(new[] { "rude" }, loaded.Muted);
        // ModPort was 50000 when saved, yet it reloads as the default, so the port is not kept on
        // disk.
        Assert.Equal(ModHello.DefaultLinkPort, loaded.ModPort);

        // Truncated JSON: Load must not throw. It reports LoadProblem, starts over with a new
        // PlayerId and copies the unreadable text to DamagedCopy.
        File.WriteAllText(loaded.FilePath, "{ \"Name\": ");
        var damaged = ClientSettings.Load("second", _dir);
        Assert.False(damaged.IsNew);
        Assert.NotNull(damaged.LoadProblem);
        Assert.NotEqual(fresh.PlayerId, damaged.PlayerId);
        Assert.Equal("{ \"Name\": ", File.ReadAllText(damaged.DamagedCopy!));
    }

    [Fact]
    public void PracticeStore_SaveIfBest_KeepsOnlyABetterRun()
    {
        var store = PracticeStore.For(Path.Combine(_dir, "client.json"));
        // SaveIfBest keeps the lowest EndMs per seed. 90000 is the first run, 80000 beats it and
        // 85000 does not, so 80000 remains.
        Assert.True(store.SaveIfBest(Run(5, 90_000)));
        Assert.True(store.SaveIfBest(Run(5, 80_000)));
        Assert.False(store.SaveIfBest(Run(5, 85_000)));
        Assert.Equal(80_000, store.Load(5)!.EndMs);
        Assert.Null(store.Load(6));
    }

    [Fact]
    public void ReplayStore_SavesListsNewestFirstAndDeletesOnlyItsOwnFiles()
    {
        var store = ReplayStore.For(Path.Combine(_dir, "client.json"));
        var now = DateTime.UtcNow;
        string older = store.Save(Run(1, 70_000, now.AddHours(-1)));
        string newer = store.Save(Run(2, 60_000, now));
        Assert.Equal(new[] { newer, older }, store.List().Select(r => r.Path));

        store.Delete(older);
        Assert.Equal(new[] { 2 }, store.List().Select(r => r.Run.Seed));

        // A .wkrun file written straight into the test folder rather than saved by the store;
        // Delete must leave it in place.
        string outside = Path.Combine(_dir, "keep.wkrun");
        File.WriteAllText(outside, "");
        store.Delete(outside);
        Assert.True(File.Exists(outside));
    }
}
