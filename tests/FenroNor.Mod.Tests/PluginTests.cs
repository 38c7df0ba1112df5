/*
 * Loads the mod plug-in in a test rig and checks it from outside. The tests confirm its Harmony
 * patches are applied, its link to WKSR opens with a hello and the key bindings, and messages from
 * WKSR change the HUD and config. The test plays WKSR's side through rig.Send and reads what the
 * mod sent from rig.FromMod. With connect: false, the test itself decides when the link is
 * accepted.
 */
using BepInEx;
using BepInEx.Bootstrap;
using FenroNor.Protocol;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FenroNor.Mod.Tests;

/// <summary>
/// A second plug-in in the test assembly; one test loads it through Chainloader so the mod has
/// another mod to report.
/// </summary>
[BepInPlugin("test.other", "Other Mod", "1.2.3")]
public sealed class OtherMod : BaseUnityPlugin { }

// The plug-in as BepInEx loads it, and its link to WKSR.
public class PluginTests
{
    [Fact]
    public void PluginLoadsAndAppliesEveryPatch()
    {
        using var rig = new Rig(connect: false);
        Assert.NotNull(RaceController.Current);
        // One target of each Apply: ArtifactBans, ChatInputBlock, CompetitiveUnlock, RaceUnlocks,
        // RaceGuarantees, SpawnSeeding and Patches.
        foreach (var target in new[]
        {
            AccessTools.Method(typeof(ENV_ArtifactDevice), "Start"), AccessTools.Method(typeof(InputManager), "UpdateInputs"),
            AccessTools.Method(typeof(ProgressionUnlock), "CheckUnlock"), AccessTools.Method(typeof(SpawnTable.SpawnSettings), "GetEffectiveSpawnChance"),
            AccessTools.Method(typeof(M_Subregion), "GetGenerationLevels"), AccessTools.Method(typeof(UT_SpawnChance), "Check"),
            AccessTools.Method(typeof(GameLoop), "StartRun"),
        })
        {
            // GetPatchInfo lists the ids of the owners that patched a method, so the plug-in's
            // Guid appearing there shows that patch class ran.
            Assert.Contains(PluginInfo.Guid, Harmony.GetPatchInfo(target).Owners);
        }
        // With no link accepted, the HUD says the client is not running.
        rig.WaitHud("WKSR client not running");
    }

    [Fact]
    public void LinkOpensWithHelloAndKeysAndHandsOnWhatWksrSends()
    {
        using var rig = new Rig();
        var hello = Assert.IsType<ModHello>(rig.FromMod[0]);
        Assert.Equal((8, "0.9.1", "1.0"), (hello.ProtocolVersion, hello.ModVersion, hello.GameVersion));
        var keys = Assert.IsType<ModKeys>(rig.FromMod[1]).Keys;
        // Before any ModSettings arrives, the reported keys equal a default KeyBindings.
        Assert.True(keys.Same(new KeyBindings()));

        rig.Send(new ClientStatus { Phase = ClientPhase.Idle, PlayerName = "Ann", Rating = 1500 });
        rig.WaitHud("WKSR: Ann (1500) - Idle");
        Assert.DoesNotContain("VERSION MISMATCH", rig.Hud);

        // A single byte the mod cannot decode; the HUD then names the problem.
        rig.SendRaw(new byte[] { 250 });
        rig.WaitHud("cannot read what WKSR sends");
    }

    [Fact]
    public void SettingsFromWksrSetGhostOpacityAndKeys()
    {
        using var rig = new Rig();
        rig.Send(new ModSettings
        {
            GhostOpacityPercent = 70,
            Keys = new KeyBindings { Ready = (int)KeyCode.F5, Forfeit = (int)KeyCode.F4, Splits = (int)KeyCode.F3, Ghost = (int)KeyCode.F2, Chat = (int)KeyCode.Y },
        });
        rig.Send(Rig.Duel());
        // The hint line shows the keys just sent, by their Unity KeyCode names, once a duel has
        // been found.
        rig.WaitHud("F5 start   F4 x2 forfeit   F3 splits   F2 ghost   Y chat");
        // 70 percent becomes an opacity of 0.7, compared to three decimal places.
        Assert.Equal(0.7f, RaceConfig.GhostOpacity.Value, 3);
    }

    [Fact]
    public void OtherLoadedModsAreReportedOnConnect()
    {
        using var rig = new Rig(connect: false);
        // Loaded before the link is accepted, so the report sent on connect includes it.
        Chainloader.Load(typeof(OtherMod).Assembly);
        rig.Accept();
        var mod = Assert.Single(rig.Wait<LoadedMods>().Mods);
        Assert.Equal(("test.other", "Other Mod", "1.2.3"), (mod.Id, mod.Name, mod.Version));
    }

    [Fact]
    public void WksrVerdictsAndALostLinkShowAsBannersUntilItReconnects()
    {
        using var rig = new Rig();
        // An Info beginning with MismatchPrefix puts its verdict text on the HUD.
        rig.Send(new ClientStatus { Info = ClientStatus.MismatchPrefix + ": WKSR 0.9.3 needs mod 0.9.3." });
        rig.WaitHud("WKSR 0.9.3 needs mod 0.9.3.");
        rig.Send(Rig.Duel());
        rig.Wait<MatchReady>();

        // After the drop, the lost-link banner shows and no version-mismatch banner does.
        rig.Drop();
        rig.WaitHud("LOST CONNECTION TO WKSR");
        Assert.DoesNotContain("VERSION MISMATCH", rig.Hud);
        rig.Accept();
        // A second ModHello after Accept shows the mod opened the link again by itself.
        Assert.Equal(2, rig.FromMod.OfType<ModHello>().Count());
        rig.Until(() => !rig.Hud.Contains("LOST CONNECTION TO WKSR"));
    }
}
