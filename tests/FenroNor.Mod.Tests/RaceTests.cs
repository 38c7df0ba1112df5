/*
 * Drives whole races through the mod in the host program. The test types host words with rig.Say,
 * both keys such as F9 and commands such as next, die and win. It plays WKSR by sending protocol
 * messages with rig.Send. It then waits for the messages the mod sends back and the HUD text it
 * shows. Each test follows one flow: a duel, a party ready check, practice, artifact bans, pause,
 * rejoin, ghosts, splits, chat, voice, forfeit, curated worlds and HUD options.
 */
using FenroNor.Protocol;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FenroNor.Mod.Tests;

// Each race job from its start, on the stand-in host with WKSR's side played by the test.
public class RaceTests
{
    [Fact]
    public void OneOnOneMatchRunsFromFoundToResult()
    {
        using var rig = new Rig();
        rig.Say("start");
        rig.Until(() => WorldLoader.isLoaded);
        var found = Rig.Duel();
        rig.Send(found);
        // A match found during a solo run needs two presses of F9 to leave it; the first press
        // only arms the second.
        rig.WaitHud("Press F9 twice to leave this run and join the match");
        rig.Say("F9");
        rig.WaitHud("Press F9 again to leave this run and join the match.");
        rig.Say("F9");
        var ready = rig.Wait<MatchReady>();
        // The duel's world reports six levels, and a nonzero WorldHash.
        Assert.Equal((found.MatchId, 6), (ready.MatchId, ready.LevelCount));
        Assert.NotEqual(0u, ready.WorldHash);
        rig.WaitHud("Your world is loaded. The run starts in a moment.");

        // With 400 ms until go, split 0 at the first level follows once the countdown ends.
        rig.Send(new StartCountdown { MatchId = found.MatchId, MsUntilGo = 400 });
        rig.Wait<SplitReached>(s => s.Index == 0 && s.Level == Rig.Level(0));
        rig.WaitHud("MATCH STARTED");
        // At least three PlayerState messages show the mod keeps sending state while racing.
        rig.Until(() => rig.FromMod.OfType<PlayerState>().Count() >= 3);
        rig.Say("next");
        // Climbing into the next level gives split 1 with a race time above zero.
        rig.Wait<SplitReached>(s => s.Index == 1 && s.Level == Rig.Level(1) && s.RaceTimeMs > 0);

        rig.Say("die fall");
        var died = rig.Wait<PlayerDied>();
        Assert.Equal(("fall", "You fell to your death"), (died.Cause, died.Text));
        // The rating shows as old > new with the signed difference: 1488 - 1500 = -12.
        rig.Send(new MatchResult { MatchId = found.MatchId, Outcome = MatchOutcome.Loss, Reason = "Bob outlived you.", OldRating = 1500, NewRating = 1488 });
        rig.WaitHud("DEFEAT");
        Assert.Contains("Rating 1500 > 1488  (-12)", rig.Hud);
    }

    [Fact]
    public void PartyMatchHasAReadyCheckAndLivePlaces()
    {
        using var rig = new Rig();
        var found = new MatchFound { MatchId = Guid.NewGuid(), Seed = 77, Mode = MatchMode.Party, PlayerCount = 3, ReadySeconds = 30 };
        rig.Send(found);
        rig.Wait<MatchReady>();
        rig.WaitHud("PRESS F9 WHEN READY");
        // Only Cid is Ready among the three racers, so the HUD reads 1 of 3.
        var roster = new MatchRoster { MatchId = found.MatchId, ReadySecondsLeft = 30 };
        roster.Racers.Add(new RosterEntry { Racer = 0, Name = "Ann", Status = RacerStatus.Loaded });
        roster.Racers.Add(new RosterEntry { Racer = 1, Name = "Cid", Status = RacerStatus.Ready });
        roster.Racers.Add(new RosterEntry { Racer = 2, Name = "Dee", Status = RacerStatus.Loading });
        rig.Send(roster);
        rig.WaitHud("1 of 3 ready.");
        Assert.Contains("Ann (you)", rig.Hud);
        rig.Say("F9");
        Assert.Equal(found.MatchId, rig.Wait<PlayerReady>().MatchId);
        rig.Until(() => rig.Host.Hud().Contains("READY"));

        // MsUntilGo 0 starts the race at once.
        rig.Send(new StartCountdown { MatchId = found.MatchId, MsUntilGo = 0 });
        rig.Wait<SplitReached>(s => s.Index == 0);
        // Cid reaches split 1 at 1 ms, before any split the local player can make, so after next
        // the HUD shows 2nd behind Cid.
        rig.Send(new OpponentSplit { Racer = 1, Attempt = 1, Index = 0, Level = Rig.Level(0), RaceTimeMs = 0 });
        rig.Send(new OpponentSplit { Racer = 1, Attempt = 1, Index = 1, Level = Rig.Level(1), RaceTimeMs = 1 });
        // A few frames let the opponent splits take effect before the local split happens.
        rig.Frames(5);
        rig.Say("next");
        rig.WaitHud("2ND");
        Assert.Contains("TO CID (1ST)", rig.Hud);

        var result = new MatchResult { MatchId = found.MatchId, Outcome = MatchOutcome.Loss, Place = 2, Reason = "Cid won." };
        result.Standings.Add(new Standing { Racer = 1, Name = "Cid", Place = 1, Status = RacerStatus.Finished, TimeMs = 61000 });
        result.Standings.Add(new Standing { Racer = 0, Name = "Ann", Place = 2, Status = RacerStatus.Out, Levels = 2 });
        // A racer who left is shown as LEFT with the levels they reached, 0 here.
        result.Standings.Add(new Standing { Racer = 2, Name = "Dee", Place = 3, Status = RacerStatus.Left, Levels = 0 });
        rig.Send(result);
        rig.WaitHud("2ND OF 3");
        Assert.Contains("LEFT  0 LV", rig.Hud);
    }

    [Fact]
    public void PracticeRunPlaysThroughAndRestartsOnANewSeed()
    {
        using var rig = new Rig();
        // Practice on seed 500; the restart below must move on to 501.
        rig.Practice(500);
        rig.Race();
        rig.WaitHud("UNRANKED");
        rig.Say("next");
        rig.Frames(20);
        rig.Say("win");
        Assert.True(rig.Wait<PlayerFinished>().RaceTimeMs > 0);
        // With no earlier best on this seed, the HUD calls this finish the first one.
        rig.WaitHud("Your first finish on this seed.");
        Assert.Contains("Unranked run: nothing is uploaded", rig.Hud);

        var first = rig.PracticeId;
        // F9 after the finish restarts. The mod names the old run in PracticeRestart, then sends
        // MatchReady with a new id.
        rig.Say("F9");
        Assert.Equal(first, rig.Wait<PracticeRestart>().MatchId);
        var again = rig.Wait<MatchReady>(r => r.MatchId != first);
        Assert.Equal(rig.PracticeId, again.MatchId);
        rig.Wait<SplitReached>(s => s.Index == 0);
        Assert.Equal(501, RaceRules.Seed);
    }

    [Fact]
    public void ArtifactBansTakeTurnsAndEmptyTheDevices()
    {
        using var rig = new Rig();
        rig.Practice(600, MatchRules.ArtifactBans);
        // A pool of four items; the typed number picks by position, so 2 takes pool[1] and Keypad3
        // takes pool[2].
        var pool = rig.Wait<BanReady>().Pool;
        Assert.Equal(4, pool.Count);
        rig.WaitHud("YOUR BAN: press 1-4");
        // The row under the cursor draws over the ban screen's dark panel.
        var panels = Resources.FindObjectsOfTypeAll<Image>().Where(p => p.enabled && p.name == "Panel").ToList();
        // The two enabled panels are told apart by alpha, 0.3 and 0.72. In Unity UI, a higher
        // sibling index draws on top.
        Assert.True(panels.Single(p => p.color.a == 0.3f).transform.GetSiblingIndex() > panels.Single(p => p.color.a == 0.72f).transform.GetSiblingIndex());
        rig.Say("2");
        Assert.Equal(pool[1], rig.Wait<BanPick>().Item);
        // After the first pick, the HUD must show that ban and offer the next turn before Keypad3
        // is typed.
        rig.Until(() => rig.Hud.Contains("BANNED BY ANN") && rig.Hud.Contains("YOUR BAN"));
        rig.Say("Keypad3");
        Assert.Equal(pool[2], rig.Wait<BanPick>().Item);
        rig.WaitHud("Banned: Lantern (Ann), Climbing Spikes (Ann)");

        rig.Race();
        var device = Resources.FindObjectsOfTypeAll<ENV_ArtifactDevice>().Single(d => d.gameObject.activeInHierarchy);
        // Only the two unbanned items, pool[0] and pool[3], remain in the one active device.
        Assert.Equal(new[] { pool[0], pool[3] }, device.artifacts.Select(a => a.name));
    }

    [Fact]
    public void PauseFreezesTheWorldAndResumeCountsBackIn()
    {
        using var rig = new Rig();
        var found = Rig.Duel();
        rig.Race(found);
        rig.Send(new RacePaused { MatchId = found.MatchId, Reason = "Bob lost connection", SecondsLeft = 60, RaceTimeMs = 2000 });
        rig.WaitHud("MATCH PAUSED");
        Assert.Contains("Bob lost connection", rig.Hud);
        // A timeScale of 0 stops scaled time. Game time read ten frames apart must not move, and
        // next is refused.
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal("There is no level to climb into now.", rig.Say("next"));
        float held = CL_GameManager.gMan.GetGameTime();
        rig.Frames(10);
        Assert.Equal(held, CL_GameManager.gMan.GetGameTime());

        // Go was 1500 ms in the past and play resumes in 500 ms, after which timeScale returns to
        // 1.
        rig.Send(new RaceResumed { MatchId = found.MatchId, MsUntilGo = -1500, MsUntilResume = 500 });
        rig.WaitHud("RESUMING");
        rig.Until(() => Time.timeScale == 1f);
        Assert.StartsWith("Entered", rig.Say("next"));
    }

    [Fact]
    public void RejoinResumesTheRunningMatchAndReplaysItsSplits()
    {
        using var rig = new Rig();
        var found = Rig.Duel();
        // A rejoin: the match has run 5000 ms and go was 5000 ms ago, so split 0 already carries
        // at least 5000 ms.
        found.ResumeElapsedMs = 5000;
        rig.Send(found);
        rig.Send(new StartCountdown { MatchId = found.MatchId, MsUntilGo = -5000 });
        Assert.True(rig.Wait<SplitReached>(s => s.Index == 0).RaceTimeMs >= 5000);
        rig.Say("next");
        rig.Wait<SplitReached>(s => s.Index == 1);

        // Sending the same MatchFound again makes the mod send splits 0 and 1 once more.
        rig.Send(found);
        rig.Wait<SplitReached>(s => s.Index == 0);
        rig.Wait<SplitReached>(s => s.Index == 1);
    }

    [Fact]
    public void RivalGhostShowsAMarkerAndTheGhostKeyHidesIt()
    {
        using var rig = new Rig();
        rig.Race(Rig.Duel());
        // Placing the rival 6 units ahead of the camera along z gives the 6 m marker.
        var eye = ENT_Player.playerObject.cam.transform.position;
        rig.Send(new OpponentState { Racer = 1, Attempt = 1, X = eye.x, Y = eye.y, Z = eye.z + 6f });
        rig.WaitHud("Bob  6 m");
        rig.Say("F6");
        rig.WaitHud("Ghost off");
        Assert.DoesNotContain("Bob  6 m", rig.Hud);
    }

    [Fact]
    public void SplitsPanelComparesWithTheRivalAtTheSameLevel()
    {
        using var rig = new Rig();
        rig.Race(Rig.Duel());
        rig.Send(new OpponentSplit { Racer = 1, Attempt = 1, Index = 1, Level = Rig.Level(1), RaceTimeMs = 1 });
        rig.Frames(5);
        rig.Say("next");
        // A line starting with +0. compares the player with Bob's split at the same level, shown
        // under its short label.
        string label = Labels.Short(Rig.Level(1));
        rig.Until(() => rig.Host.Hud().Any(l => l.StartsWith("+0.")) && rig.Hud.Contains(label));
        // F7 hides the panel, and the level label goes with it.
        rig.Say("F7");
        rig.Until(() => !rig.Hud.Contains(label));
    }

    [Fact]
    public void RivalEventsShowAsToasts()
    {
        using var rig = new Rig();
        rig.Race(Rig.Duel());
        // 61500 ms shows as 1:01.50, and the level name shortens to Storage 02.
        rig.Send(new OpponentSplit { Racer = 1, Attempt = 1, Index = 1, Level = "M1_Silos_Storage_02", RaceTimeMs = 61500 });
        rig.WaitHud("Bob reached Storage 02 at 1:01.50");
        rig.Send(new OpponentAttempt { Racer = 1, Attempt = 2, RaceTimeMs = 62000 });
        rig.WaitHud("Bob reset (attempt 2)");
        // 95000 ms shows as 1:35.00.
        rig.Send(new OpponentFinished { Racer = 1, Attempt = 2, RaceTimeMs = 95000 });
        rig.WaitHud("Bob finished in 1:35.00");
    }

    [Fact]
    public void ChatSendsAndShowsLinesWhileTheGameHearsNoKeys()
    {
        using var rig = new Rig();
        var jump = InputManager.instance.Button("Jump");
        // T opens chat, and a Space typed while it is open must not reach the Jump button.
        rig.Say("T");
        rig.Say("Space");
        Assert.False(jump.Pressed || jump.Down);
        rig.Say("type gl hf");
        Assert.Equal("gl hf", rig.Wait<ChatSend>().Text);
        rig.Send(new ChatMessage { From = "Bob", Text = "you too" });
        rig.WaitHud("Bob: you too");
        // After the line is sent, two frames pass; then Space reaches Jump again.
        rig.Frames(2);
        rig.Say("Space");
        Assert.True(jump.Down);
    }

    [Fact]
    public void VoiceActivityLightsTheSpeaker()
    {
        using var rig = new Rig();
        // Me marks the local player's own voice, shown as a lit speaker; another player's voice
        // shows the plain speaker.
        rig.Send(new VoiceActivity { On = true, Me = true });
        rig.WaitHud("(speaker, lit)");
        rig.Send(new VoiceActivity { On = true, Me = false });
        rig.WaitHud("(speaker)");
    }

    [Fact]
    public void ForfeitNeedsTwoPresses()
    {
        using var rig = new Rig();
        rig.Practice(700);
        rig.Race();
        rig.Say("F10");
        rig.WaitHud("Press F10 again to end the practice run.");
        // The first press only warns; nothing has been sent yet.
        Assert.False(rig.Sent<PlayerForfeit>());
        rig.Say("F10");
        rig.Wait<PlayerForfeit>();
        rig.WaitHud("RUN ENDED");
    }

    [Fact]
    public void RaceWorldsKeepTheCuratedGuarantees()
    {
        using var rig = new Rig();
        // The checks read the loaded levels. The second level is a Silos Storage one with food or
        // pills active, and no secret is active. A vending machine offers Item_BlinkEye, the perk
        // page offers one of two perks, the hammer spawn is on and the gamemode unlock is set.
        rig.Race(Rig.Duel(31337, MatchRules.CuratedSeeds));
        rig.Frames(5);
        var levels = WorldLoader.instance.GetCurrentBranch().levelTracker.Select(l => l.GetLevel()).ToList();
        Assert.StartsWith("M1_Silos_Storage_", levels[1].levelName);
        Assert.Contains(levels[1].GetComponentsInChildren<UT_SpawnChance>(true), s => s.name is "Item_Food_Bar" or "Item_Pillbottle" && s.gameObject.activeSelf);
        Assert.DoesNotContain(levels.SelectMany(l => l.GetComponentsInChildren<UT_SpawnChance>(true)), s => s.name.StartsWith("Level_Secret") && s.gameObject.activeSelf);
        Assert.Contains(levels.SelectMany(l => l.GetComponentsInChildren<ENV_VendingMachine>(true)), v => v.buttons.Any(b => b.label == "Item_BlinkEye"));
        var perks = levels[0].GetComponentsInChildren<App_PerkPage>(true).Single();
        Assert.Contains(Cards(perks), t => t is "Conditioned Polyphagia" or "Metabolic Overdrive");
        Assert.True(levels[0].GetComponentsInChildren<UT_SpawnChance>(true).Single(s => s.name == "Item_Hammer").gameObject.activeSelf);
        Assert.True(Resources.FindObjectsOfTypeAll<GamemodeSetting>().Single().unlock.state);
    }

    /// <summary>
    /// cards is a private instance field of App_PerkPage, so it is read by reflection.
    /// </summary>
    private static IEnumerable<string> Cards(App_PerkPage page) =>
        ((List<App_PerkPage_Card>)typeof(App_PerkPage).GetField("cards", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(page)).Select(c => c.perk.title);

    [Fact]
    public void HudScreenshotsAreSavedWhenTurnedOn()
    {
        using var rig = new Rig();
        // With the option on, one incoming chat line must save exactly one *-chat.png under the
        // rig's root.
        RaceConfig.AutoScreenshots.Value = true;
        rig.Send(new ChatMessage { From = "Bob", Text = "hi" });
        var folder = Path.Combine(rig.Root, "FenroNor-screenshots");
        rig.Until(() => Directory.Exists(folder) && Directory.GetFiles(folder, "*-chat.png").Length == 1);
    }

    [Fact]
    public void HudScaleSizesTheCanvas()
    {
        using var rig = new Rig();
        // At a HUD scale of 1.5, the test expects a reference resolution of 1280 by 720 after two
        // frames.
        RaceConfig.HudScale.Value = 1.5f;
        rig.Frames(2);
        var scaler = Resources.FindObjectsOfTypeAll<CanvasScaler>().Single();
        Assert.Equal((1280f, 720f), (scaler.referenceResolution.x, scaler.referenceResolution.y));
    }
}
