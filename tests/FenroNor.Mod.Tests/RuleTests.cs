/*
 * Tests the rules the race mod relies on, mostly against the live game driven through Rig. MixSeed
 * must be stable and non-negative, and two loads of one seed must give the same world. Restarts
 * are refused in matches but allowed in practice, a cheat is flagged on the finish, and a
 * countdown that arrives before the world loads must not stop the world being reported. Each game
 * test starts a Rig, races or practices, then checks the messages the mod sent back or the text on
 * the HUD.
 */
using FenroNor.Protocol;
using Xunit;

namespace FenroNor.Mod.Tests;

// The rules the race jobs rest on.
public class RuleTests
{
    [Fact]
    public void MixSeedIsStableAndNeverNegative()
    {
        Assert.Equal(Patches.MixSeed(12345, "guarantee/perk"), Patches.MixSeed(12345, "guarantee/perk"));
        // The exact value pins the output, so any change to the mixing fails this test.
        Assert.Equal(2145021314, Patches.MixSeed(12345, "guarantee/perk"));
        Assert.NotEqual(Patches.MixSeed(12345, "guarantee/perk"), Patches.MixSeed(12346, "guarantee/perk"));
        // Extreme seeds, int.MinValue included, each with 200 labels, must all mix to zero or
        // above.
        foreach (var seed in new[] { int.MinValue, -1, 0, 1, 99999999, int.MaxValue })
            for (int i = 0; i < 200; i++)
                Assert.True(Patches.MixSeed(seed, "label " + i) >= 0);
    }

    [Fact]
    public void TwoWorldsFromOneSeedGiveOneFingerprintAndOneContent()
    {
        using var rig = new Rig();
        var first = Rig.Duel(9090);
        var one = rig.Race(first);
        var content = Content();

        // This has the same seed 9090 as the first match but a new match id. The mod is already in
        // a run, so it asks for F9 twice before it leaves that run and loads the new world.
        var second = Rig.Duel(9090);
        rig.Send(second);
        rig.WaitHud("Press F9 twice to leave this run and join the match");
        rig.Say("F9");
        rig.Say("F9");
        var two = rig.Wait<MatchReady>(r => r.MatchId == second.MatchId);
        // Both the world hash reported in MatchReady and the scanned level content must match the
        // first load.
        Assert.Equal(one.WorldHash, two.WorldHash);
        Assert.Equal(content, Content());
    }

    // Which spawn spots, devices and cards the world's levels ended with.
    private static List<string> Content() => WorldLoader.instance.GetCurrentBranch().levelTracker
        .SelectMany(l => l.GetLevel().GetComponentsInChildren<UnityEngine.Component>(true))
        .Select(c => c switch
        {
            UT_SpawnChance s => s.name + (s.gameObject.activeSelf ? " on" : " off"),
            ENV_VendingMachine v => string.Join(",", v.buttons.Select(b => b.label)),
            UnityEngine.Transform t when t.parent != null && t.parent.name.StartsWith("Spawner") => t.name,
            _ => null,
        })
        .Where(s => s != null).ToList();

    [Fact]
    public void RestartIsRefusedInAMatchAndAllowedInPractice()
    {
        using (var rig = new Rig())
        {
            rig.Race(Rig.Duel());
            var world = WorldLoader.instance;
            rig.Say("restart");
            rig.WaitHud("Restarts are off in matches");
            // A few frames give any restart time to happen. The WorldLoader instance must be the
            // very same object, which shows that no world was reloaded.
            rig.Frames(3);
            Assert.True(world == WorldLoader.instance);
        }
        using (var rig = new Rig())
        {
            rig.Practice(800);
            var first = rig.Race();
            rig.Say("restart");
            // Rig answers PracticeRestart by starting practice on seed 801, so a MatchReady with a
            // new match id follows.
            rig.Wait<PracticeRestart>();
            Assert.NotEqual(first.MatchId, rig.Wait<MatchReady>(r => r.MatchId != first.MatchId).MatchId);
        }
    }

    [Fact]
    public void CheatsFlagTheFinish()
    {
        using var rig = new Rig();
        rig.Practice(900);
        rig.Race();
        // Cheats stay off in the campaign data, yet typing noclip into the console is still
        // caught.
        Assert.False(GameData.Campaign.allowCheats);
        rig.Say("BackQuote");
        rig.Say("type noclip");
        rig.WaitHud("CHEATS DETECTED - THIS RUN WILL BE DISQUALIFIED");
        rig.Say("win");
        Assert.True(rig.Wait<PlayerFinished>().Cheated);
        rig.WaitHud("Cheats were used, so this run does not count.");
    }

    [Fact]
    public void ACountdownBeforeTheWorldLoadsStillGetsItReported()
    {
        using var rig = new Rig();
        // The countdown is sent straight after MatchFound, before the world has loaded, instead of
        // waiting for MatchReady as Race does.
        var found = new MatchFound { MatchId = Guid.NewGuid(), Seed = 5, Mode = MatchMode.Party, PlayerCount = 3, ReadySeconds = 30 };
        rig.Send(found);
        rig.Send(new StartCountdown { MatchId = found.MatchId, MsUntilGo = 3000 });
        var ready = rig.Wait<MatchReady>();
        // The world is still reported with a nonzero hash, and no split has been sent yet because
        // GO is 3000 ms away.
        Assert.NotEqual(0u, ready.WorldHash);
        Assert.False(rig.Sent<SplitReached>());
    }
}
