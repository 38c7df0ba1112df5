using System.Reflection;
using HarmonyLib;
using UnityEngine;
using FenroNor.Protocol;

namespace FenroNor.Mod;

/// <summary>
/// The game hooks the race controller relies on: run start, level entered, run won, death, the
/// game's restart and the timescale. Also the seed mixing shared by every seeded choice.
/// </summary>
internal static class Patches
{
    /// <summary>
    /// The death-cause key of the last death, looked up in the "deathmessages" table.
    /// </summary>
    public static string LastDeathCause = "";

    public static void Apply(Harmony harmony)
    {
        Patch(harmony, AccessTools.Method(typeof(GameLoop), nameof(GameLoop.StartRun)), nameof(BeforeStartRun), null);
        Patch(harmony, AccessTools.Method(typeof(M_Level), nameof(M_Level.OnEnter)), null, nameof(AfterLevelEntered));
        Patch(harmony, AccessTools.Method(typeof(CL_GameManager), nameof(CL_GameManager.Win)), null, nameof(AfterWin));
        Patch(harmony, AccessTools.Method(typeof(ENT_Player), nameof(ENT_Player.Kill)), null, nameof(AfterKill));
        Patch(harmony, AccessTools.Method(typeof(CL_GameManager), nameof(CL_GameManager.Restart)), nameof(BeforeRestart), null);
        Patch(harmony, AccessTools.Method(typeof(CL_GameManager), nameof(CL_GameManager.RefreshTimescale)), null, nameof(AfterRefreshTimescale));
    }

    private static void Patch(Harmony harmony, MethodBase? target, string? prefix, string? postfix)
    {
        if (target == null)
        {
            Plugin.Log.LogError($"Patch target missing for {prefix ?? postfix}. The game may have been updated.");
            return;
        }
        harmony.Patch(target,
            prefix: prefix == null ? null : new HarmonyMethod(typeof(Patches), prefix),
            postfix: postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));
    }

    /// <summary>
    /// Same on every machine and never negative, so it can index lists and seed terminals.
    /// </summary>
    public static int MixSeed(int seed, string label) => Mix(Fnv1a.Add(Fnv1a.Add(Fnv1a.Offset, seed), label));

    /// <summary>
    /// Spreads the bits of an FNV hash over the whole word before it seeds Random.
    /// </summary>
    public static int Mix(uint hash)
    {
        hash ^= hash >> 16;
        hash *= 0x7feb352d;
        hash ^= hash >> 15;
        hash *= 0x846ca68b;
        hash ^= hash >> 16;
        return (int)(hash & 0x7fffffff);
    }

    // Before the world is populated: a run's seeding starts from nothing.
    private static void BeforeStartRun()
    {
        RaceGuarantees.Reset();
        SpawnSeeding.Reset();
        RaceController.Current?.OnWorldInitializing();
    }

    private static void AfterLevelEntered(M_Level __instance) => RaceController.Current?.OnLevelEntered(__instance);

    private static void AfterWin() => RaceController.Current?.OnLocalWin();

    private static void AfterKill(string cause)
    {
        LastDeathCause = cause;
        RaceController.Current?.OnLocalDeath();
    }

    private static bool BeforeRestart() => RaceController.Current == null || RaceController.Current.AllowGameRestart();

    // The world stays stopped while a match holds it.
    private static void AfterRefreshTimescale()
    {
        if (GameBridge.Frozen)
        {
            Time.timeScale = 0f;
        }
    }
}
