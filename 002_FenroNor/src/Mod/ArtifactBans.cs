using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using FenroNor.Protocol;

namespace FenroNor.Mod;

/// <summary>
/// Racers can ban artifacts out of a race before it starts. The ban is applied in a prefix on the
/// artifact device's Start, so the banned items are removed from its list before it places them.
/// </summary>
internal static class ArtifactBans
{
    /// <summary>
    /// Prefab name to the item's own name, filled while the pool is read; names missing here fall
    /// back to RaceFormat.ItemLabel.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new();

    /// <summary>The artifact names from every level, cached once read.</summary>
    private static List<string>? _pool;

    /// <summary>The banned prefab names, as the host's lobby has them.</summary>
    private static readonly HashSet<string> Banned = new();

    public static void Apply(Harmony harmony)
    {
        var method = AccessTools.Method(typeof(ENV_ArtifactDevice), nameof(ENV_ArtifactDevice.Start));
        if (method == null)
        {
            Plugin.Log.LogError("Patch target missing for artifact bans. The game may have been updated.");
            return;
        }
        harmony.Patch(method, prefix: new HarmonyMethod(typeof(ArtifactBans), nameof(BeforeDeviceStart)));
    }

    /// <summary>
    /// The artifact pool, read from the game's levels. The prefab name is the key; the item's own
    /// name is kept as its label.
    /// </summary>
    public static List<string>? Pool()
    {
        // A failed or empty read leaves the cache null, so the next call tries the levels again.
        if (_pool != null)
        {
            return _pool;
        }
        try
        {
            var names = new List<string>();
            var database = CL_AssetManager.GetFullCombinedAssetDatabase();
            // Returning null rather than an empty list keeps the pool unread until the levels are
            // loaded.
            if (database == null || database.levelAssets == null || database.levelAssets.Count == 0)
            {
                return null;
            }
            foreach (var holder in database.levelAssets)
            {
                var level = holder?.GetLevel();
                if (level == null)
                {
                    continue;
                }
                foreach (var device in level.GetComponentsInChildren<ENV_ArtifactDevice>(true))
                {
                    if (device.artifacts == null)
                    {
                        continue;
                    }
                    foreach (var artifact in device.artifacts)
                    {
                        // The same artifact can sit on devices in several levels; the first one
                        // seen keeps its label.
                        if (artifact == null || names.Contains(artifact.name))
                        {
                            continue;
                        }
                        names.Add(artifact.name);
                        var title = artifact.itemData?.itemName;
                        if (!string.IsNullOrEmpty(title))
                        {
                            Labels[artifact.name] = title;
                        }
                    }
                }
            }
            _pool = names;
            Plugin.Log.LogInfo($"Artifact pool: {string.Join(", ", names)}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not read the artifact pool: {e.Message}");
        }
        return _pool;
    }

    /// <summary>
    /// A null item skips the label lookup, since Dictionary keys cannot be null.
    /// </summary>
    public static string Label(string item)
        => item != null && Labels.TryGetValue(item, out var title) ? title : RaceFormat.ItemLabel(item);

    /// <summary>The banned set for the next race, as the host's lobby has it.</summary>
    public static void Set(IEnumerable<string>? items)
    {
        // Each call replaces the whole set; a null list leaves nothing banned.
        Banned.Clear();
        if (items == null)
        {
            return;
        }
        foreach (var item in items)
        {
            Banned.Add(item);
        }
    }

    public static void Clear() => Banned.Clear();

    /// <summary>
    /// Ordinal sort gives the same order on every machine regardless of culture.
    /// </summary>
    public static IEnumerable<string> Current() => Banned.OrderBy(b => b, StringComparer.Ordinal);

    /// <summary>
    /// Removes banned artifacts from the device's list and trims the spawner list so it is no
    /// longer than the artifacts left.
    /// </summary>
    private static void BeforeDeviceStart(ENV_ArtifactDevice __instance)
    {
        try
        {
            // Outside a race world the device keeps its full list even when bans are set.
            if (!RaceRules.InRaceWorld || Banned.Count == 0 || __instance.artifacts == null)
            {
                return;
            }
            var kept = __instance.artifacts.Where(a => a != null && !Banned.Contains(a.name)).ToList();
            // Nothing was removed, so the spawner list is left as it was.
            if (kept.Count == __instance.artifacts.Count)
            {
                return;
            }
            // Spawners beyond the artifacts left are dropped from the end, so the device has no
            // more spawn points than items; a longer artifact list is never padded.
            if (__instance.artifactSpawners != null && kept.Count < __instance.artifactSpawners.Count)
            {
                __instance.artifactSpawners = __instance.artifactSpawners.Take(kept.Count).ToList();
            }
            __instance.artifacts = kept;
            Plugin.Log.LogInfo($"Artifact bans applied: {string.Join(", ", Banned)} ({kept.Count} left)");
        }
        catch (Exception e)
        {
            // A failure leaves the device unchanged and lets the game's own Start run.
            Plugin.Log.LogWarning($"Artifact bans failed: {e.Message}");
        }
    }
}
