using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using UnityEngine;
using FenroNor.Protocol;
using Random = UnityEngine.Random;

namespace FenroNor.Mod
{
  // Spawn methods that roll Unity's global RNG are found by scanning the game's own IL and
  // wrapped so that, inside a race world, their rolls come from a state seeded by the match
  // seed, the level and where the instance sits in it. The game's RNG state is restored
  // afterwards.
  internal static class SpawnSeeding
  {
    static int _wrapped;
    public static int SeededCalls;
    /// <summary>
    /// One pushed state per seeded call in progress, so nested seeded calls restore in reverse
    /// order.
    /// </summary>
    static readonly Stack<Random.State> Saved = new Stack<Random.State>();
    /// <summary>
    /// Keyed by the 32-bit identity hash; a collision only shares a counter.
    /// </summary>
    static readonly Dictionary<int, int> CallCounts = new Dictionary<int, int>();
    public static bool Enabled = true;

    // Method names that are candidates for seeding.
    static readonly HashSet<string> EntryPoints = new HashSet<string>
      { "Awake", "Start", "OnEnable", "Initialize", "Setup", "Randomize", "Check", "Spawn",
        "SpawnCustom", "SpawnItem", "SpawnDrops", "SpawnObject", "SpawnPolyps" };

    // Whole type families left random.
    static readonly string[] SkippedPrefixes =
      { "UI_", "App_", "HandItem", "Perk", "ENT_Player", "CL_GameManager", "WorldLoader",
        "Projectile", "OS_" };

    public static void Apply(Harmony harmony)
    {
      var prefix = new HarmonyMethod(typeof(SpawnSeeding), "Prefix");
      var finalizer = new HarmonyMethod(typeof(SpawnSeeding), "Finalizer");
      var cache = new Dictionary<MethodBase, bool>();
      var assembly = typeof(M_Level).Assembly;
      Type[] types;
      try { types = assembly.GetTypes(); }
      catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }

      foreach (var type in types)
      {
        // Open generic types cannot be patched; non-MonoBehaviours have no level to seed from.
        if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.IsGenericTypeDefinition) continue;
        if (Skipped(type.Name)) continue;
        foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public |
          BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
          if (!EntryPoints.Contains(method.Name) || method.IsAbstract ||
              method.ContainsGenericParameters || method.GetMethodBody() == null) continue;
          if (!Rolls(method, cache)) continue;
          try
          {
            harmony.Patch(method, prefix: prefix, finalizer: finalizer);
            _wrapped++;
            if (RaceConfig.Verbose)
              Plugin.Log.LogDebug("Seeding " + type.Name + "." + method.Name);
          }
          catch (Exception e)
          {
            Plugin.Log.LogWarning("Could not seed " + type.Name + "." + method.Name + ": " + e.Message);
          }
        }
      }
      Plugin.Log.LogInfo("Level contents: " + _wrapped + " spawn methods will roll from the match seed.");
    }

    public static void Reset()
    {
      CallCounts.Clear();
      Saved.Clear();
      // Instance ids differ between worlds, so the sibling cache must not outlive one.
      SiblingCache.Clear();
      SeededCalls = 0;
    }

    static bool Skipped(string name)
    {
      foreach (var prefix in SkippedPrefixes)
        if (name.StartsWith(prefix, StringComparison.Ordinal)) return true;
      return false;
    }

    // Static analysis of ORIGINAL method bodies: does this method, or its own callees, call
    // Random or one of the game's spawn rolls? Interface and delegate calls are invisible to
    // this scan.
    static bool Rolls(MethodBase method, Dictionary<MethodBase, bool> cache, int depth = 0)
    {
      bool result;
      if (cache.TryGetValue(method, out result)) return result;
      // Marked false before scanning, so a method reached again during its own scan reads as not
      // rolling.
      cache[method] = false; // break recursion cycles conservatively

      var rolls = false;
      IList<CodeInstruction> code;
      try { code = PatchProcessor.GetOriginalInstructions(method); }
      catch (Exception) { return false; }
      foreach (var ins in code)
      {
        var callee = ins.operand as MethodBase;
        if (callee == null || (ins.opcode != OpCodes.Call && ins.opcode != OpCodes.Callvirt)) continue;
        var declaring = callee.DeclaringType;
        if (declaring == typeof(Random) || IsSpawnRoll(callee)) { rolls = true; break; }
        // Follow game code up to three calls deep, within the same assembly and only into
        // the method's own type or its base types.
        if (depth < 3 && declaring != null && declaring.Assembly == method.DeclaringType.Assembly &&
            callee.GetMethodBody() != null &&
            (declaring == method.DeclaringType || declaring.IsAssignableFrom(method.DeclaringType)))
        {
          if (Rolls(callee, cache, depth + 1)) { rolls = true; break; }
        }
      }
      // A "no" found below the top is cut short by the depth limit, so only the top keeps it.
      if (rolls || depth == 0) cache[method] = rolls; else cache.Remove(method);
      return rolls;
    }

    static bool IsSpawnRoll(MethodBase callee)
    {
      var owner = callee.DeclaringType != null ? callee.DeclaringType.Name : "";
      return (owner == "SpawnSettings" && callee.Name == "RandomCheck") ||
             (owner == "SpawnTable" && callee.Name == "GetRandomSpawnObject") ||
             (owner == "SpawnTableAsset" && callee.Name == "GetRandomPrefab");
    }

    // Seed identity: the level the instance belongs to and its position, where in that
    // level's hierarchy the instance sits, the wrapped method, and how many times this exact
    // identity has already rolled this attempt. Everything keys on names and positions only,
    // never instance ids.
    static void Prefix(MethodBase __originalMethod, object __instance, out bool __state)
    {
      __state = false;
      // Outside a race world the game's own RNG is left alone.
      if (!Enabled || !RaceRules.InRaceWorld) return;
      var component = __instance as Component;
      if (component == null) return;
      try
      {
        var level = component.GetComponentInParent<M_Level>(true);
        // Components outside any level have no stable identity and roll as normal.
        if (level == null) return;
        long perf = Perf.Start();
        var seed = SeedFor(level, component.transform, __originalMethod);
        Perf.Seed(perf);
        // The current state is pushed only once seeding is certain, keeping Saved in step with
        // __state.
        Saved.Push(Random.state);
        Random.InitState(seed);
        SeededCalls++;
        __state = true;
      }
      catch (Exception e)
      {
        if (RaceConfig.Verbose) Plugin.Log.LogDebug("Seeding skipped for " + __originalMethod.Name + ": " + e.Message);
      }
    }

    static void Finalizer(bool __state)
    {
      // Runs as a finalizer so the game's RNG is restored even when the wrapped method throws.
      if (__state && Saved.Count > 0) Random.state = Saved.Pop();
    }

    static int SeedFor(M_Level level, Transform target, MethodBase method)
    {
      // Rounding to whole units keeps tiny float differences from changing the seed.
      var origin = GameBridge.ToShared(level.transform.position);
      var identity = Fnv1a.Add(Fnv1a.Offset, level.levelName);
      identity = Fnv1a.Add(identity, Mathf.RoundToInt(origin.x));
      identity = Fnv1a.Add(identity, Mathf.RoundToInt(origin.y));
      identity = Fnv1a.Add(identity, Mathf.RoundToInt(origin.z));
      identity = Fnv1a.Add(identity, PathInLevel(level.transform, target));
      identity = Fnv1a.Add(identity, method.DeclaringType.Name);
      identity = Fnv1a.Add(identity, method.Name);

      int seen;
      var key = (int)identity;
      CallCounts.TryGetValue(key, out seen);
      // Every repeat of the same identity rolls differently but in the same order for every racer,
      // as long as calls happen in the same order.
      CallCounts[key] = seen + 1;
      return Patches.Mix(Fnv1a.Add(Fnv1a.Add(identity, seen), RaceRules.Seed));
    }

    // Identity of an item by where it sits in the level's hierarchy: each segment is its name
    // and its occurrence among same-named siblings. Segments are cached per parent and rebuilt
    // when the parent's child count or the item's sibling index changes.
    static readonly Dictionary<int, Siblings> SiblingCache = new Dictionary<int, Siblings>();
    static readonly Dictionary<string, int> NameCounts = new Dictionary<string, int>();
    static readonly StringBuilder KeyBuilder = new StringBuilder(256);

    sealed class Siblings
    {
      public int ChildCount;
      public readonly Dictionary<int, KeyValuePair<int, string>> Pieces =
        new Dictionary<int, KeyValuePair<int, string>>();
    }

    static string PathInLevel(Transform root, Transform target)
    {
      KeyBuilder.Length = 0;
      // Segments are prepended while walking up, so the path reads from the level down; the level
      // itself is left out.
      for (var t = target; t != null && t != root; t = t.parent) KeyBuilder.Insert(0, Piece(t));
      return KeyBuilder.ToString();
    }

    static string Piece(Transform t)
    {
      var parent = t.parent;
      // An object with no parent is always occurrence zero.
      if (parent == null) return "/" + t.name + "#0";
      var id = t.GetInstanceID();
      var children = parent.childCount;
      var parentId = parent.GetInstanceID();
      Siblings siblings;
      KeyValuePair<int, string> piece;
      if (SiblingCache.TryGetValue(parentId, out siblings))
      {
        if (siblings.ChildCount == children && siblings.Pieces.TryGetValue(id, out piece) &&
            piece.Key == t.GetSiblingIndex()) return piece.Value;
      }
      else
      {
        SiblingCache[parentId] = siblings = new Siblings();
      }
      siblings.ChildCount = children;
      siblings.Pieces.Clear();
      NameCounts.Clear();
      // Same-named siblings are told apart by occurrence index, so adding or removing one
      // elsewhere keeps every other name's seed stable.
      for (var i = 0; i < children; i++)
      {
        var child = parent.GetChild(i);
        var childName = child.name;
        int n;
        NameCounts.TryGetValue(childName, out n);
        NameCounts[childName] = n + 1;
        // Each piece remembers its sibling index so a reorder can be spotted.
        siblings.Pieces[child.GetInstanceID()] = new KeyValuePair<int, string>(i, "/" + childName + "#" + n);
      }
      // Fallback if the instance is not among its parent's children.
      if (!siblings.Pieces.TryGetValue(id, out piece)) return "/" + t.name + "#0";
      return piece.Value;
    }
  }
}
