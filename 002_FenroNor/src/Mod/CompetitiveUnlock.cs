using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FenroNor.Mod;

/// <summary>
/// Makes the mod's competitive game mode selectable by unlocking its setting.
/// </summary>
internal static class CompetitiveUnlock
{
    private const string SettingId = "competitive";

    private static readonly HashSet<int> Unlocks = new();
    private static float _nextSearch;

    public static void Apply(Harmony harmony)
    {
        var method = AccessTools.Method(typeof(ProgressionUnlock), nameof(ProgressionUnlock.CheckUnlock));
        if (method == null)
        {
            Plugin.Log.LogError("Patch target missing for the competitive unlock. The game may have been updated.");
            return;
        }

        harmony.Patch(method,
            postfix: new HarmonyMethod(typeof(CompetitiveUnlock), nameof(AfterCheckUnlock)));
    }

    /// <summary>
    /// Reports the competitive setting's unlock as unlocked and sets its state; every other
    /// unlock keeps the game's answer.
    /// </summary>
    private static void AfterCheckUnlock(ProgressionUnlock __instance, ref bool __result)
    {
        // Unlocks the game already grants are left alone, and nothing is looked up for them.
        if (__result || __instance == null)
        {
            return;
        }
        try
        {
            if (!IsCompetitive(__instance))
            {
                return;
            }
            // The state is set as well so code reading it directly sees the unlock too.
            __instance.state = true;
            __result = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The setting may not exist yet when an unlock is first checked, so the lookup is repeated
    /// every two seconds until one is found.
    /// </summary>
    private static bool IsCompetitive(ProgressionUnlock unlock)
    {
        // Once any matching setting is found the search stops for good; until then it runs at most
        // every two unscaled seconds.
        if (Unlocks.Count == 0 && Time.unscaledTime >= _nextSearch)
        {
            _nextSearch = Time.unscaledTime + 2f;
            foreach (var setting in Resources.FindObjectsOfTypeAll<GamemodeSetting>())
            {
                if (setting != null && setting.unlock != null
                    && string.Equals(setting.id, SettingId, StringComparison.OrdinalIgnoreCase))
                {
                    // Unlock objects are matched by Unity instance ID.
                    Unlocks.Add(setting.unlock.GetInstanceID());
                }
            }
            if (Unlocks.Count > 0)
            {
                Plugin.Log.LogInfo("Competitive mode is unlocked while the mod is loaded.");
            }
        }
        return Unlocks.Contains(unlock.GetInstanceID());
    }
}
