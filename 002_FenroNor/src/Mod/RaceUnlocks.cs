using HarmonyLib;

namespace FenroNor.Mod
{
  // Fair runs need everything the player can reach, not what their save file says has been won so far.
  internal static class RaceUnlocks
  {
    static int _depth;
    static int _perkDepth;
    static int _savedExperience;

    public static void Apply(Harmony harmony)
    {
      var spawnSettings = AccessTools.Inner(typeof(SpawnTable), "SpawnSettings");
      Wrap(harmony, spawnSettings == null ? null : AccessTools.Method(spawnSettings, "GetEffectiveSpawnChance"),
        "Enter", "Exit");
      Wrap(harmony, AccessTools.Method(typeof(Perk), "CanSpawn"), "EnterPerk", "ExitPerk");
      Wrap(harmony, AccessTools.Method(typeof(CL_ProgressionManager), "HasProgressionUnlock"), null, "Unlocked");
      Wrap(harmony, AccessTools.Method(typeof(M_Gamemode), "HasWonGamemode"), null, "Unlocked");
    }

    // With a prefix, the second callback runs as its finalizer; without one, it runs as a postfix.
    static void Wrap(Harmony harmony, System.Reflection.MethodBase target, string prefix,
      string postfixOrFinalizer)
    {
      if (target == null)
      {
        Plugin.Log.LogError("Patch target missing for " + (prefix ?? postfixOrFinalizer) +
          ". The game may have been updated.");
        return;
      }
      var hasPrefix = prefix != null;
      harmony.Patch(target,
        prefix: prefix == null ? null : new HarmonyMethod(typeof(RaceUnlocks), prefix),
        postfix: hasPrefix ? null : new HarmonyMethod(typeof(RaceUnlocks), postfixOrFinalizer),
        finalizer: hasPrefix ? new HarmonyMethod(typeof(RaceUnlocks), postfixOrFinalizer) : null);
    }

    static void Enter(out bool __state)
    {
      __state = RaceRules.InRaceWorld;
      // Depth counts nested checks, so unlocks hold until the outermost check returns.
      if (__state) _depth++;
    }

    static void Exit(bool __state)
    {
      if (__state) _depth--;
    }

    // Perk checks also look at the player's experience, which is raised for the duration of
    // the check and restored afterwards.
    static void EnterPerk(out bool __state)
    {
      __state = RaceRules.InRaceWorld;
      if (!__state) return;
      _depth++;
      // Only the outermost perk check saves the real experience, so nested checks never save the
      // raised value.
      if (_perkDepth++ == 0) _savedExperience = CL_ProgressionManager.playerExperience;
      // Large enough to pass any experience threshold while leaving room to add to it without
      // overflowing.
      CL_ProgressionManager.playerExperience = 1073741823;
    }

    static void ExitPerk(bool __state)
    {
      if (!__state) return;
      _depth--;
      // Restored only when the last nested perk check exits.
      if (--_perkDepth == 0) CL_ProgressionManager.playerExperience = _savedExperience;
    }

    static void Unlocked(ref bool __result)
    {
      // Runs as a postfix and only forces true during a wrapped spawn or perk check; otherwise the
      // game's answer stands.
      if (_depth > 0) __result = true;
    }
  }
}
