using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FenroNor.Mod;

/// <summary>
/// The BepInEx entry point: binds the settings, applies every patch on its own so one failing
/// target leaves the rest in place, keeps the race controller alive across scenes and opens WKSR.
/// </summary>
[BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
internal sealed class Plugin : BaseUnityPlugin
{
    public static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        RaceConfig.Bind(Config);

        var harmony = new Harmony(PluginInfo.Guid);
        Apply(harmony, ArtifactBans.Apply, nameof(ArtifactBans));
        Apply(harmony, ChatInputBlock.Apply, nameof(ChatInputBlock));
        Apply(harmony, CompetitiveUnlock.Apply, nameof(CompetitiveUnlock));
        Apply(harmony, RaceUnlocks.Apply, nameof(RaceUnlocks));
        Apply(harmony, RaceGuarantees.Apply, nameof(RaceGuarantees));
        Apply(harmony, SpawnSeeding.Apply, nameof(SpawnSeeding));
        Apply(harmony, Patches.Apply, nameof(Patches));
        Log.LogInfo($"{PluginInfo.Name} {PluginInfo.Version}: {harmony.GetPatchedMethods().Count()} game methods patched.");

        var keeper = new GameObject("FenroNor");
        DontDestroyOnLoad(keeper);
        keeper.AddComponent<RaceController>();

        ClientStarter.OpenIfInstalled(Info.Location);
    }

    private static void Apply(Harmony harmony, Action<Harmony> apply, string name)
    {
        try
        {
            apply(harmony);
        }
        catch (Exception e)
        {
            Log.LogError($"{name} could not be applied: {e.Message}");
        }
    }
}
