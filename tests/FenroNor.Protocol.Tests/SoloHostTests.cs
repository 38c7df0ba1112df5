/*
 * Tests SoloHost, which runs a practice match locally. It sends MatchFound on Start and MatchStart
 * once the game reports ready. It sends a MatchResult on a finish, death, cheat or forfeit. The
 * host reads its clock from _now and hands every message it emits to _sent, so each test moves
 * _now forward, feeds game messages in and checks the last message sent.
 */
using FenroNor.Protocol;
using Xunit;

namespace FenroNor.Protocol.Tests;

public class SoloHostTests
{
    /// <summary>
    /// The host's clock in milliseconds. Tests add to it to make time pass.
    /// </summary>
    long _now = 1_000_000;
    readonly List<Message> _sent = new();

    /// <summary>
    /// The seed is always 42 and the rating 1500. Start runs before the host is returned, so
    /// MatchFound, and with preset bans a BanState, has already been sent.
    /// </summary>
    SoloHost Host(MatchRules rules = MatchRules.None, ISoloBest best = null, bool ranked = false, IList<string> presetBans = null)
    {
        var host = new SoloHost(42, rules, "Ann", 1500, best, () => _now, _sent.Add, presetBans, ranked);
        host.Start();
        return host;
    }

    T Last<T>() => Assert.IsType<T>(_sent[^1]);

    [Fact]
    public void APracticeRunGoesFromFoundToResult()
    {
        var host = Host();
        var found = Last<MatchFound>();
        Assert.Equal((42, "Practice", MatchMode.Duel, false), (found.Seed, found.OpponentName, found.Mode, found.Ranked));

        host.OnMessage(new MatchReady { MatchId = found.MatchId, WorldHash = 9, LevelCount = 12 });
        // Without bans, ready starts the run at once, with GO set to the current clock.
        Assert.Equal(_now, Last<MatchStart>().GoServerTimeMs);
        Assert.True(host.Running);

        _now += 60_000;
        host.OnMessage(new PlayerFinished { Attempt = 1, RaceTimeMs = 59_500 });
        var result = Last<MatchResult>();
        // Practice leaves the rating unchanged at 1500.
        Assert.Equal((MatchOutcome.Win, 59_500, MatchEnd.Finish, 1500), (result.Outcome, result.YourTimeMs, result.End, result.NewRating));
        Assert.Contains("first finish", result.Reason);
        Assert.True(host.IsOver);

        // Closing the game after the result sends nothing more.
        host.GameClosed();
        Assert.Same(result, _sent[^1]);
    }

    [Fact]
    public void TheBanPhaseTakesTwoTurnsBeforeTheRunMayStart()
    {
        var host = Host(MatchRules.ArtifactBans);
        var id = Last<MatchFound>().MatchId;
        host.OnMessage(new MatchReady { MatchId = id });
        // With artifact bans, ready alone does not start the run, and MatchFound stays the last
        // message.
        Assert.IsType<MatchFound>(_sent[^1]);

        // The duplicate and empty entries are dropped, which leaves three items in the pool.
        host.OnMessage(new BanReady { MatchId = id, Pool = { "Item_A", "Item_B", "Item_A", "", "Item_C" } });
        var state = Last<BanState>();
        Assert.Equal((3, true, 20, false), (state.Pool.Count, state.YourTurn, state.SecondsLeft, state.Done));

        // A pick that is not in the pool is ignored, so no new state is sent.
        host.OnMessage(new BanPick { MatchId = id, Item = "Item_Z" });
        Assert.Same(state, _sent[^1]);
        host.OnMessage(new BanPick { MatchId = id, Item = "Item_B" });
        Assert.Equal(new[] { "Item_B" }, Last<BanState>().Banned);
        Assert.False(host.BansDone);

        // Once the 20 s turn has passed, Tick ends the phase with the one ban that was taken.
        _now += 20_000;
        host.Tick();
        state = Last<BanState>();
        Assert.True(state.Done && host.BansDone);
        Assert.Equal(new[] { "Item_B" }, host.Banned);
        Assert.Equal(new[] { "Ann" }, state.BannedBy);

        host.OnMessage(new MatchReady { MatchId = id });
        Assert.IsType<MatchStart>(_sent[^1]);
    }

    [Fact]
    public void PresetBansEndThePhaseAtOnce()
    {
        // The preset bans are deduplicated and the blank one is dropped, and the phase is done
        // right after Start.
        var host = Host(presetBans: new[] { "Item_A", "Item_A", "" });
        Assert.True(Assert.IsType<MatchFound>(_sent[0]).ArtifactBans);
        Assert.True(Last<BanState>().Done);
        Assert.Equal(new[] { "Item_A" }, host.Banned);
    }

    [Fact]
    public void ClaimedTimesAreClampedAndCheatsOrDeathsLose()
    {
        var host = Host();
        host.OnMessage(new MatchReady { MatchId = host.Match.MatchId });
        _now += 10_000;
        // A finish from attempt 2 is ignored because the run is attempt 1.
        host.OnMessage(new PlayerFinished { Attempt = 2, RaceTimeMs = 1 });
        Assert.IsType<MatchStart>(_sent[^1]);
        host.OnMessage(new PlayerFinished { Attempt = 1, RaceTimeMs = 50_000 });
        // A claim of 50000 ms after only 10000 ms on the host clock is clamped down to 31000.
        Assert.Equal(31_000, Last<MatchResult>().YourTimeMs);

        host = Host();
        host.OnMessage(new MatchReady { MatchId = host.Match.MatchId });
        host.OnMessage(new PlayerFinished { Attempt = 1, RaceTimeMs = 500, Cheated = true });
        // A cheated finish loses, with the time reported as -1.
        Assert.Equal((MatchOutcome.Loss, -1), (Last<MatchResult>().Outcome, Last<MatchResult>().YourTimeMs));

        host = Host();
        host.OnMessage(new MatchReady { MatchId = host.Match.MatchId });
        _now += 5000;
        host.OnMessage(new SplitReached { Attempt = 1, Index = 0, Level = "M1_Silos_SafeArea_01", RaceTimeMs = 2000 });
        host.OnMessage(new PlayerDied { Attempt = 1, RaceTimeMs = 4000, Text = "Crushed" });
        var died = Last<MatchResult>();
        Assert.Equal((MatchOutcome.Loss, MatchEnd.Death), (died.Outcome, died.End));
        // The reason joins the death text, the label of the last split level, the time and the
        // level count.
        Assert.Equal("Crushed in Safe Area 01 after 0:04.00 (1 level).", died.Reason);

        host = Host(ranked: true);
        // A ranked host uses Solo mode, and a forfeit ends it even before ready.
        Assert.Equal(MatchMode.Solo, host.Match.Mode);
        host.OnMessage(new PlayerForfeit());
        Assert.Equal(MatchOutcome.Forfeit, Last<MatchResult>().Outcome);
    }

    [Fact]
    public void TheBestRunIsReplayedOnTheGameClock()
    {
        var recorder = new RunRecorder();
        foreach (int t in new[] { 0, 100, 200, 300 }) recorder.Add(new PlayerState { Attempt = 1, RaceTimeMs = t, X = t });
        recorder.Add(new SplitReached { Attempt = 1, Index = 0, Level = "A", RaceTimeMs = 150 });
        // The best run is a finished 300 ms run on the same seed 42.
        var best = recorder.Finish(42, 300, true, false);

        var host = Host(best: best);
        Assert.Equal(SoloHost.BestName, host.Match.OpponentName);
        Assert.Equal((300, true), (host.Mark().BestTimeMs, host.Mark().BestFinished));
        host.OnMessage(new MatchReady { MatchId = host.Match.MatchId });
        int before = _sent.Count;
        // Until a game time is noted, nothing is replayed.
        host.Tick();
        Assert.Equal(before, _sent.Count);

        // At game time 210, the split at 150 is released, followed by only the state at 200.
        // Earlier states are not sent, and the state at 300 is still in the future.
        host.NoteGameTime(210);
        host.Tick();
        var released = _sent.Skip(before).ToList();
        Assert.IsType<OpponentSplit>(released[0]);
        Assert.Equal(200f, Assert.IsType<OpponentState>(Assert.Single(released.Skip(1))).X);

        _now += 1000;
        host.OnMessage(new PlayerFinished { Attempt = 1, RaceTimeMs = 250 });
        // A finish of 250 against the best of 300 is a new best by 0.05 s.
        Assert.StartsWith("New best: 0:00.25, -0.05", Last<MatchResult>().Reason);
    }
}
