/*
 * Makes each race run play out the same for every player by turning the shared match seed into
 * fixed choices about spawns, vending stock, perk offers and level order. Harmony postfixes on
 * spawn checks and vending generation only record, per level, the frame of its latest roll. Update
 * polls those records each frame and runs spawn and vending enforcement once per level, after
 * rolling has settled. Perk-page patches seed terminals and edit cards as they are generated, and
 * a postfix on generation levels reorders the level list before the game uses it. Reset must run
 * between runs to clear the per-run state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FenroNor.Mod
{
    // Deterministic world tweaks.
    //
    // 1. Guaranteed spawns. With the modifier on, one UT_SpawnChance holder of each
    //    listed item is forced active in each matching level when none is. The
    //    holder is picked from a seed derived from the match seed, the level name
    //    and the item name. The check runs a couple of frames after the level's
    //    spawn chances roll.
    //
    // 2. Guaranteed vending stock. For a listed item, a level whose vending machines
    //    already sell it satisfies the rule. Otherwise, on one of the listed levels
    //    and at most once per run, a machine that can offer the item gets it put in
    //    a seeded slot, and its buttons are updated.
    internal static class RaceGuarantees
    {
        public const int RulesVersion = 3;
        /// <summary>
        /// A name prefix, matched with StartsWith ignoring case, so it covers every level whose
        /// name begins with it.
        /// </summary>
        private const string DeepStorageLevels = "M1_Silos_Storage_";

        /// <summary>
        /// Level is a level-name prefix, and Item is compared exactly against the BaseName of a
        /// holder object's name. The rule only applies while its Modifier flag is on.
        /// </summary>
        private sealed class SpawnRule
        {
            public readonly string Level;
            public readonly string Item;
            public readonly Protocol.MatchRules Modifier;
            public SpawnRule(string level, string item, Protocol.MatchRules modifier)
            {
                Level = level; Item = item; Modifier = modifier;
            }
        }

        // Perks to force onto a level's perk page. A null PageType matches any page.
        // All places every title; otherwise one is placed when none is showing.
        private sealed class PerkRule
        {
            public readonly string Level;
            public readonly App_PerkPage.PerkPageType? PageType;
            public readonly bool All;
            public readonly string[] Titles;
            public PerkRule(string level, App_PerkPage.PerkPageType? pageType, bool all, params string[] titles)
            {
                Level = level; PageType = pageType; All = all; Titles = titles;
            }
        }

        /// <summary>
        /// Satisfied is shared across all levels for the whole run, so once it is set no later
        /// level is stocked. The order of Levels matters: every level but the last may defer to a
        /// later one.
        /// </summary>
        private sealed class VendingRule
        {
            public readonly string Item;
            public readonly string[] Levels;
            public bool Satisfied;
            public VendingRule(string item, params string[] levels) { Item = item; Levels = levels; }
        }

        /// <summary>
        /// Keyed by level instance ID. A LastRollFrame of -1 means no roll has been seen yet, and
        /// Update skips the level. The two Done flags make each enforcement one-shot for that level
        /// instance.
        /// </summary>
        private sealed class LevelState
        {
            public M_Level Level;
            public bool SpawnsDone, VendingDone;
            public int LastRollFrame = -1;
        }

        /// <summary>
        /// A flags value: On checks for any overlapping bit, so a single rule is on whenever its
        /// bit is set here.
        /// </summary>
        public static Protocol.MatchRules Rules = Protocol.MatchRules.Ranked;

        /// <summary>
        /// Each Storage food item has its own rule, so one level can be forced to show both a bar
        /// and a pill bottle.
        /// </summary>
        private static readonly SpawnRule[] SpawnRules =
        {
            new SpawnRule("M1_Silos_Storage_", "Item_Food_Bar", Protocol.MatchRules.DeepStorageFood),
            new SpawnRule("M1_Silos_Storage_", "Item_Pillbottle", Protocol.MatchRules.DeepStorageFood),
            new SpawnRule("Campaign_Interlude_Silo_To_Pipeworks_01", "Denizen_SlugGrub", Protocol.MatchRules.GuaranteedItems),
        };

        private static readonly PerkRule[] PerkRules =
        {
            new PerkRule("M1_Silos_SafeArea_01", App_PerkPage.PerkPageType.special, false,
                new[] { "Conditioned Polyphagia", "Metabolic Overdrive" }),
            new PerkRule("Campaign_Interlude_Silo_To_Pipeworks_01", App_PerkPage.PerkPageType.regular, false,
                new[] { "Metabolic Stasis" }),
            new PerkRule("Campaign_Interlude_Chute_To_Habitation", null, true, new[] { "Rabbit DNA", "Pulse Organ" }),
            new PerkRule("Campaign_Interlude_Diver_To_Nest_Intro_01", null, true, new[] { "Rabbit DNA", "Pulse Organ" }),
            new PerkRule("Campaign_Interlude_Abyss_To_Nest_01_SafeArea", null, false, new[] { "Rabbit DNA", "Pulse Organ" }),
        };

        /// <summary>
        /// Used both to detect food spots when choosing levels and by the first-level audit.
        /// </summary>
        private static readonly string[] FoodItems = { "Item_Food_Bar", "Item_Pillbottle" };

        // Holders of the walls that block the Storage levels' secret rooms.
        private static readonly string[] SecretRoomWalls = { "Level_Secret_entrace_Blocked", "Level_Secret_Entrance_Blocked" };

        private static readonly VendingRule[] VendingRules =
        {
            new VendingRule("Item_BlinkEye", "M1_Silos_SafeArea_01", "Campaign_Interlude_Silo_To_Pipeworks_01"),
        };

        /// <summary>
        /// Reads the private os field of a window; ComputerOf uses it to get from a perk page to
        /// its terminal.
        /// </summary>
        private static readonly AccessTools.FieldRef<OS_Window, OS_Manager> WindowOs =
            AccessTools.FieldRefAccess<OS_Window, OS_Manager>("os");
        private static readonly AccessTools.FieldRef<App_PerkPage, List<App_PerkPage_Card>> PageCards =
            AccessTools.FieldRefAccess<App_PerkPage, List<App_PerkPage_Card>>("cards");
        /// <summary>
        /// Null if the method isn't found; EnforceVending checks for this before invoking it.
        /// </summary>
        private static readonly System.Reflection.MethodInfo VendingUpdateButtons =
            AccessTools.Method(typeof(ENV_VendingMachine), "UpdateButtons");

        // level instance ID -> state
        private static readonly Dictionary<int, LevelState> Levels = new Dictionary<int, LevelState>();
        // level name -> whether the level has a food spot
        private static readonly Dictionary<string, bool> FoodLevels = new Dictionary<string, bool>();

        private static bool On(Protocol.MatchRules rule)
        {
            return (Rules & rule) != 0;
        }

        /// <summary>
        /// The spawn and vending postfixes only timestamp levels; the actual enforcement happens
        /// later in Update.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            Patch(harmony, AccessTools.Method(typeof(UT_SpawnChance), "Check"), null, "AfterSpawnCheck");
            Patch(harmony, AccessTools.Method(typeof(ENV_VendingMachine), "GenerateOptions"), null, "AfterVendingGenerated");
            Patch(harmony, AccessTools.Method(typeof(App_PerkPage), "Start"), "BeforePerkPageStart", null);
            Patch(harmony, AccessTools.Method(typeof(App_PerkPage), "GenerateCards"),
                "BeforePerkCards", "AfterPerkCards");
            // The postfix edits the level list before the caller sees it.
            Patch(harmony, AccessTools.Method(typeof(M_Subregion), "GetGenerationLevels"), null, "AfterGenerationLevels");
        }

        /// <summary>
        /// A missing target is logged and skipped, so the remaining patches still apply.
        /// </summary>
        private static void Patch(Harmony harmony, System.Reflection.MethodBase target,
            string prefix, string postfix)
        {
            if (target == null)
            {
                Plugin.Log.LogError("Patch target missing for " + (prefix ?? postfix) + ". The game may have been updated.");
                return;
            }
            harmony.Patch(target,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(RaceGuarantees), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(RaceGuarantees), postfix));
        }

        /// <summary>
        /// Without clearing Satisfied, a vending rule met in one run would suppress stocking in the
        /// next one.
        /// </summary>
        public static void Reset()
        {
            Levels.Clear();
            FoodLevels.Clear();
            foreach (var r in VendingRules) r.Satisfied = false;
        }

        // Enforces once per level, two frames after its last roll and once it is
        // active in the hierarchy.
        public static void Update()
        {
            if (!RaceRules.InRaceWorld || Levels.Count == 0) return;
            int frame = Time.frameCount;
            foreach (var state in Levels.Values)
            {
                if (state.Level == null || state.LastRollFrame < 0) continue;
                // Each new roll in a level moves LastRollFrame forward, so enforcement waits for
                // the last roll. For example, a last roll at frame 100 is acted on at frame 102 or
                // later.
                if (frame < state.LastRollFrame + 2) continue;
                if (!state.Level.gameObject.activeInHierarchy) continue;
                if (!state.SpawnsDone)
                {
                    // The flag is set before the call, so an exception inside Safe can't make the
                    // same enforcement retry every frame.
                    state.SpawnsDone = true;
                    Safe(() => EnforceSpawns(state.Level));
                }
                if (!state.VendingDone)
                {
                    state.VendingDone = true;
                    Safe(() => EnforceVending(state.Level));
                }
            }
        }

        /// <summary>
        /// Creates the state lazily the first time a level reports a roll.
        /// </summary>
        private static LevelState StateFor(M_Level level)
        {
            int id = level.GetInstanceID();
            LevelState state;
            if (!Levels.TryGetValue(id, out state))
            {
                state = new LevelState { Level = level };
                Levels[id] = state;
            }
            return state;
        }

        // Runs for every UT_SpawnChance.Check in the race world.
        private static void AfterSpawnCheck(UT_SpawnChance __instance)
        {
            if (!RaceRules.InRaceWorld || __instance == null) return;
            M_Level level = __instance.GetComponentInParent<M_Level>(true);
            if (level == null) return;
            // Every check in the level moves the frame forward, which pushes back Update's
            // enforcement.
            StateFor(level).LastRollFrame = Time.frameCount;

            // Open the Storage levels' secret rooms by disabling the walls that block them.
            if (On(Protocol.MatchRules.DeepStorageFood) &&
                __instance.gameObject.activeSelf && Matches(level, DeepStorageLevels) &&
                IsSecretRoomWall(__instance.gameObject.name))
            {
                __instance.gameObject.SetActive(false);
                Plugin.Log.LogInfo("Guarantee: the secret room in " + level.levelName + " is open");
            }
        }

        /// <summary>
        /// Prefix match ignoring case, against both spellings in SecretRoomWalls.
        /// </summary>
        private static bool IsSecretRoomWall(string name)
        {
            foreach (var wall in SecretRoomWalls)
                if (name != null && name.StartsWith(wall, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// __result is the list the game gets back, so editing it in place changes which levels are
        /// generated.
        /// </summary>
        private static void AfterGenerationLevels(M_Subregion __instance,
            List<M_Level.LevelAssetHolder> __result)
        {
            if (!RaceRules.InRaceWorld || !On(Protocol.MatchRules.DeepStorageFood) ||
                __instance == null || __result == null) return;
            Safe(() => FoodFirst(__instance, __result));
        }

        // Makes the first generated level of a deep Storage subregion one with a food
        // spot: a later level with food is moved up, or else an unused pool level
        // with food (of similar length when possible) replaces it.
        private static void FoodFirst(M_Subregion subregion, List<M_Level.LevelAssetHolder> levels)
        {
            // Start levels come before the rolled body and end levels after it. For example, 1
            // start, 1 end and 5 levels in total give first=1 and end=4, so the body is indices 1
            // to 3.
            int first = subregion.startLevelReferences != null ? subregion.startLevelReferences.Count : 0;
            int end = levels.Count - (subregion.endLevelReferences != null ? subregion.endLevelReferences.Count : 0);
            // Needs at least one body level to work on.
            if (first < 0 || end - first < 1 || end > levels.Count) return;

            var pool = PoolOf(subregion);
            // Only the deep Storage pool is affected: this runs for every subregion
            // GetGenerationLevels serves.
            if (!pool.Exists(h => NameOf(h).StartsWith(DeepStorageLevels,
                    StringComparison.OrdinalIgnoreCase))) return;

            var roll = levels[first];
            // The first body level already has food, so nothing changes.
            if (HasFoodSpot(roll)) return;
            // Takes the earliest later body level with food. RemoveAt followed by Insert shifts
            // the levels in between down by one and keeps their order.
            for (int i = first + 1; i < end; i++)
            {
                if (!HasFoodSpot(levels[i])) continue;
                var chosen = levels[i];
                levels.RemoveAt(i);
                levels.Insert(first, chosen);
                Plugin.Log.LogInfo("Guarantee: " + NameOf(chosen) + " moved to the start of " +
                    subregion.subregionName + " (it has food)");
                return;
            }

            // Candidates are pool levels not already generated, deduplicated by name, not disabled
            // by a zero spawn chance, and with a food spot.
            var candidates = new List<M_Level.LevelAssetHolder>();
            foreach (var holder in pool)
            {
                if (levels.Contains(holder) || candidates.Exists(c => NameOf(c) == NameOf(holder))) continue;
                if (holder.spawnSettings != null && holder.spawnSettings.spawnChance <= 0f) continue;
                if (HasFoodSpot(holder)) candidates.Add(holder);
            }
            if (candidates.Count == 0) return;

            // Prefers levels close in length to the one replaced. A roll of length 3 keeps
            // candidates between 2.5 and 3.5, exclusive.
            var sameLength = candidates.FindAll(c => Mathf.Abs(c.length - roll.length) < 0.5f);
            if (sameLength.Count > 0) candidates = sameLength;
            // Sorting by name makes the seeded index land on the same level for every player,
            // whatever the pool order.
            candidates.Sort((a, b) => string.CompareOrdinal(NameOf(a), NameOf(b)));
            var replacement = candidates[Pick("firstlevel/" + subregion.subregionName, candidates.Count)];
            levels[first] = replacement;
            Plugin.Log.LogInfo("Guarantee: " + NameOf(replacement) + " replaces " + NameOf(roll) +
                " at the start of " + subregion.subregionName + " (it has food)");
        }

        // One-line audit of whether the first Deep Storage level has a food spot.
        public static void LogFirstLevel()
        {
            if (!RaceRules.InRaceWorld || !On(Protocol.MatchRules.DeepStorageFood)) return;
            Safe(() =>
            {
                var wl = WorldLoader.instance;
                var branch = wl != null ? wl.GetCurrentBranch() : null;
                if (branch == null || branch.levelTracker == null) return;
                foreach (var info in branch.levelTracker)
                {
                    M_Level level = info != null ? info.GetLevel() : null;
                    if (level == null || !Matches(level, DeepStorageLevels)) continue;
                    bool hasFood = false;
                    // Inspects the live level's own spawn holders rather than the FoodLevels memo.
                    foreach (var sc in level.GetComponentsInChildren<UT_SpawnChance>(true))
                        if (Array.IndexOf(FoodItems, BaseName(sc.gameObject.name)) >= 0) { hasFood = true; break; }
                    if (hasFood)
                        Plugin.Log.LogInfo("Guarantee: the first Deep Storage level is " + level.levelName +
                            " (it has food)");
                    else
                        Plugin.Log.LogWarning("Guarantee: the first Deep Storage level is " + level.levelName +
                            " and has no food bar or pill bottle spot");
                    return;
                }
            });
        }

        // Every holder a subregion can draw a level from: its level groups'
        // references and its own.
        private static List<M_Level.LevelAssetHolder> PoolOf(M_Subregion subregion)
        {
            var pool = new List<M_Level.LevelAssetHolder>();
            if (subregion.levelGroups != null)
                foreach (var group in subregion.levelGroups)
                    if (group != null && group.levelReferences != null) pool.AddRange(group.levelReferences);
            if (subregion.levelReferences != null) pool.AddRange(subregion.levelReferences);
            pool.RemoveAll(h => h == null);
            return pool;
        }

        // Level name of a holder: its asset's levelName, else the asset's name,
        // else the holder's id.
        private static string NameOf(M_Level.LevelAssetHolder holder)
        {
            // Returns an empty string when the holder itself is null.
            M_Level asset = holder != null ? holder.GetLevel() : null;
            if (asset == null) return holder != null && holder.id != null ? holder.id : "";
            return !string.IsNullOrEmpty(asset.levelName) ? asset.levelName : asset.name;
        }

        // Whether a holder's level has a UT_SpawnChance for a food bar or pill bottle,
        // memoized by level name.
        private static bool HasFoodSpot(M_Level.LevelAssetHolder holder)
        {
            string name = NameOf(holder);
            bool found;
            if (FoodLevels.TryGetValue(name, out found)) return found;
            found = false;
            M_Level asset = holder != null ? holder.GetLevel() : null;
            if (asset != null)
                foreach (var sc in asset.GetComponentsInChildren<UT_SpawnChance>(true))
                    if (Array.IndexOf(FoodItems, BaseName(sc.gameObject.name)) >= 0) { found = true; break; }
            return FoodLevels[name] = found;
        }

        /// <summary>
        /// For each rule that is on and matches the level, gathers holders of the item whose parent
        /// is active. If none of them is active itself, one chosen by the seed is switched on.
        /// </summary>
        private static void EnforceSpawns(M_Level level)
        {
            foreach (var rule in SpawnRules)
            {
                if (!On(rule.Modifier) || !Matches(level, rule.Level)) continue;
                var live = new List<UT_SpawnChance>();
                bool already = false;
                foreach (var sc in level.GetComponentsInChildren<UT_SpawnChance>(true))
                {
                    if (BaseName(sc.gameObject.name) != rule.Item) continue;
                    var parentTransform = sc.transform.parent;
                    // Holders under an inactive parent stay hidden even when activated, so they
                    // can't satisfy the guarantee.
                    if (parentTransform != null && !parentTransform.gameObject.activeInHierarchy) continue;
                    if (sc.gameObject.activeSelf) already = true;
                    live.Add(sc);
                }
                if (already || live.Count == 0) continue;

                // Sorting by path within the level gives the same list order for every player
                // before the seeded pick.
                live.Sort((a, b) => string.CompareOrdinal(
                    PathOf(level.transform, a.transform), PathOf(level.transform, b.transform)));
                var chosen = live[Pick(level.levelName + "/" + rule.Item, live.Count)];
                chosen.gameObject.SetActive(true);
                // Runs the holder's success callback as if its roll had passed.
                chosen.onSuccess?.Invoke();
                Plugin.Log.LogInfo("Guarantee: " + rule.Item + " spawned in " + level.levelName + " at " +
                    PathOf(level.transform, chosen.transform));
            }
        }

        // Marks the machine's level for the vending check.
        private static void AfterVendingGenerated(ENV_VendingMachine __instance)
        {
            if (!RaceRules.InRaceWorld || __instance == null) return;
            M_Level level = __instance.GetComponentInParent<M_Level>(true);
            if (level != null) StateFor(level).LastRollFrame = Time.frameCount;
        }

        // Stocks each VendingRules item on one of its levels, unless a machine there
        // already sells it.
        private static void EnforceVending(M_Level level)
        {
            if (!On(Protocol.MatchRules.GuaranteedItems)) return;
            foreach (var rule in VendingRules)
            {
                // Index of the first listed prefix that matches this level; -1 means the rule
                // doesn't apply here.
                int index = Array.FindIndex(rule.Levels, l => Matches(level, l));
                if (index < 0 || rule.Satisfied) continue;

                var candidates = new List<ENV_VendingMachine>();
                bool notOffered = false;
                // Only active machines are considered.
                foreach (var candidate in level.GetComponentsInChildren<ENV_VendingMachine>(false))
                {
                    // A machine qualifies only if it has buttons and its purchaseList contains the
                    // item.
                    if (candidate.buttons == null || candidate.buttons.Length == 0 ||
                        FindPurchase(candidate, rule.Item) == null) continue;
                    candidates.Add(candidate);
                    // Any qualifying machine already showing the item on a button meets the rule
                    // for the whole run.
                    foreach (var button in candidate.buttons)
                        if (button?.purchase?.itemObject != null &&
                            button.purchase.itemObject.name == rule.Item)
                            rule.Satisfied = true;
                }
                if (rule.Satisfied)
                {
                    Plugin.Log.LogInfo("Guarantee: " + rule.Item + " already sold in " +
                        level.levelName);
                    continue;
                }
                if (candidates.Count == 0) continue;

                // Each listed level but the last defers to a later one about half the time.
                bool lastLevel = index == rule.Levels.Length - 1;
                if (!lastLevel && !notOffered &&
                    Pick(rule.Item + "/defer/" + level.levelName, 2) == 0)
                {
                    Plugin.Log.LogInfo("Guarantee: " + rule.Item + " not sold in " +
                        level.levelName + "; a later level will provide it");
                    continue;
                }

                candidates.Sort((a, b) => string.CompareOrdinal(
                    PathOf(level.transform, a.transform), PathOf(level.transform, b.transform)));
                var machine = candidates[Pick(rule.Item + "/machine/" + level.levelName, candidates.Count)];
                // Any slot may be picked, and it overwrites whatever purchase that button held.
                int slot = Pick(rule.Item + "/slot/" + level.levelName, machine.buttons.Length);
                machine.buttons[slot].purchase = FindPurchase(machine, rule.Item);
                // Refreshes the machine's buttons so they show the new purchase.
                if (VendingUpdateButtons != null) VendingUpdateButtons.Invoke(machine, null);
                rule.Satisfied = true;
                Plugin.Log.LogInfo("Guarantee: " + rule.Item + " stocked in " + level.levelName +
                    " at " + PathOf(level.transform, machine.transform) + " slot " + slot);
            }
        }

        /// <summary>
        /// Matches by the item object's exact name and returns the first hit in purchaseList order.
        /// </summary>
        private static ENV_VendingMachine.Purchase FindPurchase(ENV_VendingMachine machine, string item)
        {
            if (machine.purchaseList == null) return null;
            foreach (var purchase in machine.purchaseList)
                if (purchase != null && purchase.itemObject != null && purchase.itemObject.name == item)
                    return purchase;
            return null;
        }

        // Seeds an unseeded terminal (-1) from the match seed and the terminal's
        // identity (level, path and computer ID), so its perk page is the same for
        // every player.
        private static void BeforePerkPageStart(App_PerkPage __instance)
        {
            if (!RaceRules.InRaceWorld) return;
            var computer = ComputerOf(__instance);
            if (computer == null || computer.GetSeed() != -1) return;
            var level = computer.GetComponentInParent<M_Level>(true);
            // With level "A", path "/B/C" and computer ID 7, the identity is "A/B/C/7".
            string identity = (level != null ? level.levelName + PathOf(level.transform, computer.transform)
                : computer.name) + "/" + computer.computerID;
            computer.SetSeed(Pick("computer/" + identity, int.MaxValue));
        }

        // Captures the titles on the page before GenerateCards rerolls it.
        private static void BeforePerkCards(App_PerkPage __instance, bool refresh,
            out List<string> __state)
        {
            __state = null;
            if (!refresh || !RaceRules.InRaceWorld || __instance == null) return;
            try
            {
                var cards = PageCards(__instance);
                if (cards == null) return;
                __state = new List<string>();
                foreach (var card in cards)
                    if (card != null && card.perk != null && card.perk.title != null)
                        __state.Add(card.perk.title);
            }
            catch (Exception) { __state = null; }
        }

        /// <summary>
        /// Card logging runs even when GuaranteedPerks is off.
        /// </summary>
        private static void AfterPerkCards(App_PerkPage __instance, List<string> __state)
        {
            if (!RaceRules.InRaceWorld) return;
            if (On(Protocol.MatchRules.GuaranteedPerks)) Safe(() => EnforcePerks(__instance, __state));
            Safe(() => LogCards(__instance));
        }

        // What's on offer per visit, with level, page type and terminal.
        private static void LogCards(App_PerkPage page)
        {
            var computer = ComputerOf(page);
            var level = computer != null ? computer.GetComponentInParent<M_Level>(true) : null;
            var cards = PageCards(page);
            if (cards == null) return;
            var titles = new List<string>();
            foreach (var card in cards)
                if (card != null && card.perk != null) titles.Add(card.perk.title + " (" + card.perk.cost + ")");
            Plugin.Log.LogInfo("Perk page at " + (level != null ? level.levelName : "?") + " [" +
                page.perkPageType + ", computer " + (computer != null ? computer.computerID + " seed " +
                computer.GetSeed() : "?") + "]: " + string.Join(", ", titles.ToArray()));
        }

        // Forces each matching rule's perks onto the page: all of them, or one when
        // none of the rule's titles is showing. Titles shown before GenerateCards
        // reran, and perks the player holds and can't stack further, are skipped.
        private static void EnforcePerks(App_PerkPage page, List<string> justShown)
        {
            var computer = ComputerOf(page);
            var level = computer != null ? computer.GetComponentInParent<M_Level>(true) : null;
            var cards = PageCards(page);
            if (level == null || cards == null || cards.Count == 0) return;

            foreach (var rule in PerkRules)
            {
                if (!Matches(level, rule.Level)) continue;
                if (rule.PageType.HasValue && rule.PageType.Value != page.perkPageType) continue;

                var perks = new List<Perk>();
                foreach (var title in rule.Titles)
                {
                    // Skipping titles just shown stops a reroll from handing back the perk the
                    // player rerolled away.
                    if (justShown != null && justShown.Exists(t => SameTitle(t, title))) continue;
                    Perk perk = PerkByTitle(title);
                    if (perk == null) { Plugin.Log.LogWarning("Guarantee: no perk titled \"" + title + "\""); continue; }
                    ENT_Player player = ENT_Player.playerObject;
                    Perk held = player != null ? player.GetPerk(perk.id) : null;
                    // A stackMax of 0 or less means no cap. With stackMax 3, a held stack of 2 is
                    // still offered but a stack of 3 isn't.
                    if (held == null || (perk.canStack && (perk.stackMax <= 0 || held.stackAmount < perk.stackMax)))
                        perks.Add(perk);
                }
                if (perks.Count == 0) continue;

                // Each missing perk is placed separately, and each placement replaces a different
                // non-rule card.
                if (rule.All)
                {
                    foreach (var perk in perks)
                        if (!Offered(cards, perk.title)) PlacePerk(page, cards, perk, rule, level);
                }
                else
                {
                    // Any of the rule's titles showing counts, even one that was filtered out
                    // above.
                    if (cards.Exists(c => c != null && c.perk != null &&
                            Array.Exists(rule.Titles, t => SameTitle(c.perk.title, t))))
                        continue; // some primary is showing
                    // The perk chosen depends only on the seed, the level and the page type, so
                    // all players get the same one.
                    PlacePerk(page, cards, perks[Pick("perk/" + level.levelName + "/" +
                        page.perkPageType, perks.Count)], rule, level);
                }
            }
        }

        private static bool Offered(List<App_PerkPage_Card> cards, string title)
        {
            return cards.Exists(c => c != null && c.perk != null && SameTitle(c.perk.title, title));
        }

        // Replaces the last card that isn't one of the rule's perks, preferring one
        // that is free or paid like the chosen perk. The new card keeps the replaced
        // card's price difference from its base asset, capped at 99; card 0 is
        // submitted again.
        private static void PlacePerk(App_PerkPage page, List<App_PerkPage_Card> cards,
            Perk chosen, PerkRule rule, M_Level level)
        {
            // The first pass wants a card with a perk that is paid or free like the chosen perk;
            // the second takes any card that isn't one of the rule's titles. Cards without a perk
            // can only be taken in the second pass.
            int index = -1;
            bool pass, match;
            for (int attempt = 0; attempt < 2 && index < 0; attempt++)
                for (int i = cards.Count - 1; i >= 0; i--)
                {
                    var c = cards[i];
                    if (c == null || c.perk != null &&
                        Array.Exists(rule.Titles, t => SameTitle(c.perk.title, t))) continue;
                    pass = attempt == 0;
                    match = !pass || c.perk != null && c.perk.cost > 0 == chosen.cost > 0;
                    if (!match) continue;
                    index = i; break;
                }
            if (index < 0) return;
            var existing = cards[index];

            // A card costing 5 whose base asset costs 8 gives a discount of -3, so a chosen perk
            // costing 10 is offered at 7.
            int discount = 0;
            if (existing.perk != null)
            {
                Perk original = CL_AssetManager.GetPerkAsset(existing.perk.id, "");
                if (original != null) discount = existing.perk.cost - original.cost;
            }
            // The copy carries the adjusted cost, so the shared perk asset keeps its own cost.
            var copy = UnityEngine.Object.Instantiate(chosen);
            copy.cost = Mathf.Min(chosen.cost + discount, 99);
            existing.Initialize(page, copy);
            if (index == 0) page.SubmitCard(existing);
            Plugin.Log.LogInfo("Guarantee: perk \"" + chosen.title + "\" offered at " + level.levelName +
                " (" + page.perkPageType + " page, card " + index + ")");
        }

        /// <summary>
        /// Returns null if the window, its os or the interface is missing.
        /// </summary>
        private static OS_Computer_Interface ComputerOf(App_PerkPage page)
        {
            var window = page.GetComponent<OS_Window>();
            var os = window != null ? WindowOs(window) : null;
            return os != null ? os.worldInterface : null;
        }

        /// <summary>
        /// Returns the first matching perk in the combined database. Any exception gives null,
        /// which EnforcePerks logs as a warning.
        /// </summary>
        private static Perk PerkByTitle(string title)
        {
            try
            {
                foreach (var perk in CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets)
                    if (perk != null && SameTitle(perk.title, title)) return perk;
            }
            catch (Exception) { }
            return null;
        }

        private static bool Matches(M_Level level, string prefix)
        {
            return level != null && level.levelName != null &&
                level.levelName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        // Perk titles compared ignoring spaces and case.
        private static bool SameTitle(string a, string b)
        {
            return a != null && b != null &&
                string.Equals(a.Replace(" ", ""), b.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "Item_Food_Bar (Clone)" becomes "Item_Food_Bar", and "Item_Pillbottle.2" becomes
        /// "Item_Pillbottle". The suffix is only cut when a digit follows the last dot.
        /// </summary>
        private static string BaseName(string name)
        {
            string cleaned = name.Replace("(Clone)", "").Trim();
            int dot = cleaned.LastIndexOf('.');
            if (dot > 0 && dot < cleaned.Length - 1 && char.IsDigit(cleaned[dot + 1]))
                cleaned = cleaned.Substring(0, dot);
            return cleaned;
        }

        /// <summary>
        /// A count of 1 or less returns 0 without hashing. The same seed and label always give the
        /// same index, which keeps choices equal across players.
        /// </summary>
        private static int Pick(string label, int count)
        {
            if (count <= 1) return 0;
            return Patches.MixSeed(RaceRules.Seed, "guarantee/" + label) % count;
        }

        /// <summary>
        /// For a transform at root/A/B the result is "/A/B". If the transform isn't under root, the
        /// walk continues to the top of the hierarchy.
        /// </summary>
        private static string PathOf(Transform root, Transform t)
        {
            string path = "";
            while (t != null && t != root) { path = "/" + t.name + path; t = t.parent; }
            return path;
        }

        /// <summary>
        /// Logs and swallows exceptions, so one failed guarantee doesn't break the other levels in
        /// the Update loop or the patched game method.
        /// </summary>
        private static void Safe(Action action)
        {
            try { action(); }
            catch (Exception e) { Plugin.Log.LogError("Guarantee failed: " + e); }
        }
    }
}
