/*
 * Tests run recordings. A recorder fed states, splits and deaths packs into a recording that comes
 * back whole, and damaged or foreign files are refused. Recordings compare by finish first, then
 * by time, then by levels reached.
 */
using FenroNor.Protocol;
using Xunit;

namespace FenroNor.Protocol.Tests;

public class RunTests
{
    /// <summary>
    /// A state is added every 30 ms from 0 to endMs, and the splits are spread evenly. With endMs
    /// 3000 and two levels they fall at 1000 and 2000. A death at endMs is added only for an
    /// unfinished run.
    /// </summary>
    static RunRecording Record(int seed, int endMs, bool finished, params string[] levels)
    {
        var recorder = new RunRecorder();
        for (int t = 0; t <= endMs; t += 30) recorder.Add(new PlayerState { Attempt = 1, RaceTimeMs = t, X = t });
        for (int i = 0; i < levels.Length; i++)
            recorder.Add(new SplitReached { Attempt = 1, Index = i, Level = levels[i], RaceTimeMs = (i + 1) * endMs / (levels.Length + 1) });
        if (!finished) recorder.Add(new PlayerDied { Attempt = 1, RaceTimeMs = endMs });
        return recorder.Finish(seed, endMs, finished, false);
    }

    [Fact]
    public void ARecordedRunPacksAndComesBack()
    {
        var run = Record(77, 3000, true, "M1_Silos_SafeArea_01", "M1_Silos_Storage_02");
        run.Rules = MatchRules.ArtifactBans | MatchRules.DeepStorageFood;
        run.Bans.Add("Item_Artifact_MeleeWeapons");
        run.Player = "Ann";
        run.Version = "0.9.1";
        run.Kind = RunKind.RankedDuel;

        // Packing and unpacking must keep every field set above, including the ban list.
        var back = RunRecording.FromPacked(run.ToPacked());

        Assert.Equal((77, 3000, true, MatchRules.ArtifactBans | MatchRules.DeepStorageFood, "Ann", "0.9.1", RunKind.RankedDuel),
            (back.Seed, back.EndMs, back.Finished, back.Rules, back.Player, back.Version, back.Kind));
        Assert.Equal(run.Bans, back.Bans);
        Assert.Equal(2, back.Levels);
        // Positions every 30 ms are kept one per 90 ms; the finish closes the run.
        Assert.Equal(34, back.Replay.Count(e => e.Value is OpponentState));
        Assert.IsType<OpponentFinished>(back.Replay[^1].Value);
        // The replay keys come out in ascending time order.
        Assert.Equal(back.Replay.Select(e => e.Key).OrderBy(k => k), back.Replay.Select(e => e.Key));

        // A recorder full of events still takes the death and the cheat flag.
        var full = new RunRecorder();
        // 200000 events fill the recorder, yet the later death and cheat flag are still recorded.
        for (int i = 0; i < 200_000; i++) full.Add(new AttemptStarted { Attempt = 2, RaceTimeMs = i });
        full.Add(new PlayerDied { Attempt = 2, RaceTimeMs = 7 });
        full.Add(new PlayerFinished { Attempt = 2, RaceTimeMs = 9, Cheated = true });
        Assert.Equal((7, true), (full.DiedMs, full.Cheated));
    }

    [Fact]
    public void RunFilesThatAreDamagedOrForeignAreRefused()
    {
        var bytes = Record(1, 500, true).ToBytes();
        Assert.Throws<ProtocolException>(() => RunRecording.FromBytes(bytes[..^1]));
        Assert.Throws<ProtocolException>(() => RunRecording.FromBytes(bytes.Concat(new byte[] { 0 }).ToArray()));
        var oldVersion = (byte[])bytes.Clone();
        // Setting byte 5 to '2' makes the file read as an older version, and it is refused with a
        // message naming 0.9.1.
        oldVersion[5] = (byte)'2';
        Assert.Contains("before 0.9.1", Assert.Throws<ProtocolException>(() => RunRecording.FromBytes(oldVersion)).Message);

        // A MatchStart event does not belong in a run file, so the file is refused.
        var foreign = new RunRecording { Seed = 1, EndMs = 10, Finished = true, Events = { new(5, new MatchStart()) } };
        Assert.Throws<ProtocolException>(() => RunRecording.FromBytes(foreign.ToBytes()));
        Assert.Throws<ProtocolException>(() => RunRecording.FromPacked(new byte[] { 1, 2, 3, 4 }));
        // With a limit of 1000 passed, the packed 5000 ms run is refused.
        Assert.Throws<ProtocolException>(() => RunRecording.FromPacked(Record(1, 5000, true).ToPacked(), 1000));
    }

    [Fact]
    public void AFinishBeatsEveryStopThenTimeThenLevels()
    {
        var fast = Record(1, 2000, true);
        var slow = Record(1, 4000, true);
        var far = Record(1, 3000, false, "A", "B", "C");
        var near = Record(1, 1000, false, "A");

        Assert.True(fast.IsBetterThan(slow));
        Assert.False(slow.IsBetterThan(fast));
        // Any finish beats a stop, even a slower one: the 4000 ms finish beats the run that went
        // out at 3000 ms. Unfinished runs compare by levels reached, so three beat one.
        Assert.True(slow.IsBetterThan(far));
        Assert.True(far.IsBetterThan(near));
        // Any run beats no run at all.
        Assert.True(near.IsBetterThan(null));
        // An unfinished run is described by its level count, and a finished run by its time.
        Assert.Equal("out after 3 levels", far.Describe());
        Assert.Equal("0:02.00", fast.Describe());
    }
}
