// Stand-in for the game's assets and scenes: the Campaign gamemode and its competitive setting,
// the items, perks and artifacts, two subregions of levels named like the game's, and what the
// menu and run scenes hold. Level art is left out: a level is its spawn spots, vending machines,
// terminals and artifact device.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Boot has to run before the rest: it resets the static state that other classes keep, then fills
/// the items, the perk assets in CL_AssetManager.database and the subregions, whose level recipes
/// pass through Holder into Spawn and come back as inactive level objects kept across scene loads.
/// Play picks Campaign and loads its scene. Build fills a loaded scene: on the menu it checks the
/// unlock of each GamemodeSetting that Resources finds, and on the run scene it adds the world,
/// loader, player with camera, and GameLoop. Spawn builds a level from a holder's spots, choosing
/// on the part before each spot's first colon.
/// </summary>
public static class GameData
{
    public const string MenuScene = "Main-Menu";
    public const string RunScene = "Game-Main";

    internal static readonly List<M_Subregion> Subregions = new List<M_Subregion>();
    private static readonly Dictionary<string, ItemObject> Items = new Dictionary<string, ItemObject>();
    public static M_Gamemode Campaign { get; private set; }

    // A level: its name, length, then its spots. "Item:chance[:unlock]" is a spawn spot;
    // "Vending", "Terminal:pageType" and "Artifacts" are devices.
    private static readonly (string Region, int Body, string[][] Start, string[][] Pool, string[][] End)[] Regions =
    {
        ("Silos", 2,
            new[] { new[] { "M1_Silos_SafeArea_01", "1", "Vending", "Terminal:special", "Artifacts", "Item_Hammer:1:hammer" } },
            new[]
            {
                new[] { "M1_Silos_Storage_01", "2", "Item_Rope:0.5" },
                new[] { "M1_Silos_Storage_02", "2", "Item_Food_Bar:0.3", "Item_Food_Bar:0.3", "Level_Secret_Entrance_Blocked:1" },
                new[] { "M1_Silos_Storage_03", "3", "Item_Pillbottle:0.4", "Level_Secret_entrace_Blocked:1" },
                new[] { "M1_Silos_Storage_04", "2", "Item_Rope:0.5" },
            },
            new[] { new[] { "Campaign_Interlude_Silo_To_Pipeworks_01", "1", "Denizen_SlugGrub:0.3", "Vending", "Terminal:regular" } }),
        ("Pipeworks", 1,
            new string[0][],
            new[]
            {
                new[] { "M2_Pipeworks_Drainage_01", "2", "Item_Rope:0.5" },
                new[] { "M2_Pipeworks_Drainage_02", "2", "Item_Food_Bar:0.5" },
                new[] { "M2_Pipeworks_Pumps_01", "3" },
            },
            new[] { new[] { "M2_Pipeworks_Top_01", "1" } }),
    };

    private static readonly string[] Stock = { "Item_Food_Bar", "Item_Pillbottle", "Item_Rope", "Item_BlinkEye" };
    private static readonly string[] Artifacts = { "Item_Artifact_Grappler:Grappler", "Item_Artifact_Lantern:Lantern", "Item_Artifact_Spikes:Climbing Spikes", "Item_Artifact_Flare:Flare Gun" };

    // Perks needing experience are out of a fresh save's reach.
    private static readonly (string Title, int Cost, int Experience)[] Perks =
    {
        ("Conditioned Polyphagia", 3, 5000), ("Metabolic Overdrive", 4, 5000), ("Metabolic Stasis", 2, 5000),
        ("Rabbit DNA", 3, 5000), ("Pulse Organ", 5, 5000),
        ("Light Step", 2, 0), ("Steady Grip", 0, 0), ("Deep Lungs", 3, 0), ("Thick Skin", 4, 0),
    };

    // The game's assets, loaded once at start.
    public static void Boot()
    {
        CL_GameManager.gamemode = null;
        WorldLoader.presetSeed = null;
        WorldLoader.isLoaded = false;
        CommandConsole.hasCheated = false;
        CommandConsole.visible = false;
        CL_ProgressionManager.playerExperience = 0;
        CL_ProgressionManager.unlocks.Clear();
        Subregions.Clear();
        Items.Clear();

        Campaign = new M_Gamemode { name = "GM_Campaign", gamemodeName = "Campaign", gamemodeScene = RunScene, baseGamemode = true, allowCompetitive = true, allowCheats = true };
        new GamemodeSetting { id = "competitive", unlock = new ProgressionUnlock { experience = 10000 } };
        foreach (var item in Stock.Concat(Artifacts))
        {
            var parts = item.Split(':');
            Items[parts[0]] = new ItemObject { name = parts[0], itemData = new ItemData { itemName = parts.Length > 1 ? parts[1] : parts[0] } };
        }
        CL_AssetManager.database = new CL_AssetManager.AssetDatabase();
        foreach (var perk in Perks)
            CL_AssetManager.database.perkAssets.Add(new Perk { id = perk.Title.Replace(" ", "").ToLowerInvariant(), name = perk.Title, title = perk.Title, cost = perk.Cost, requiredExperience = perk.Experience });
        foreach (var region in Regions)
        {
            var subregion = new M_Subregion { name = region.Region, subregionName = region.Region, bodyLevels = region.Body };
            subregion.startLevelReferences.AddRange(region.Start.Select(l => Holder(l, subregion)));
            subregion.levelReferences.AddRange(region.Pool.Select(l => Holder(l, subregion)));
            subregion.endLevelReferences.AddRange(region.End.Select(l => Holder(l, subregion)));
            Subregions.Add(subregion);
        }

        var managers = new GameObject("Managers");
        Object.DontDestroyOnLoad(managers);
        managers.AddComponent<InputManager>();
        managers.AddComponent<CommandConsole>();
    }

    // The menu's play button: a Campaign run.
    public static void Play()
    {
        CL_GameManager.gamemode = Campaign;
        SceneManager.LoadScene(Campaign.gamemodeScene);
    }

    // What a scene holds once loaded.
    public static void Build(string scene)
    {
        if (scene == MenuScene)
        {
            // The menu lists which gamemode settings are unlocked.
            foreach (var setting in Resources.FindObjectsOfTypeAll<GamemodeSetting>()) setting.unlock.CheckUnlock();
            return;
        }
        if (scene != RunScene) return;
        var world = new GameObject("World");
        var manager = world.AddComponent<CL_GameManager>();
        world.AddComponent<WorldLoader>();
        var player = new GameObject("Player").AddComponent<ENT_Player>();
        var eye = new GameObject("Main Camera");
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.cam = eye.AddComponent<Camera>();
        manager.localPlayer = player;
        world.AddComponent<GameLoop>();
    }

    private static M_Level.LevelAssetHolder Holder(string[] recipe, M_Subregion subregion)
    {
        var holder = new M_Level.LevelAssetHolder
        {
            id = recipe[0], length = float.Parse(recipe[1], CultureInfo.InvariantCulture), spots = recipe.Skip(2).ToArray(), subregion = subregion,
        };
        holder.prefab = Spawn(holder);
        holder.prefab.gameObject.SetActive(false);
        Object.DontDestroyOnLoad(holder.prefab);
        CL_AssetManager.database.levelAssets.Add(holder);
        return holder;
    }

    // A level built from its asset: the asset itself at start, a live copy for each run.
    internal static M_Level Spawn(M_Level.LevelAssetHolder holder)
    {
        var level = new GameObject(holder.id).AddComponent<M_Level>();
        level.levelName = holder.id;
        level.subRegion = holder.subregion;
        level.region = new M_Region { regionName = holder.subregion.subregionName };
        int terminals = 0;
        foreach (var spot in holder.spots)
        {
            var parts = spot.Split(':');
            var go = new GameObject(parts[0]);
            go.transform.SetParent(level.transform, false);
            go.transform.localPosition = new Vector3(level.transform.childCount * 2f, 1f, 3f);
            switch (parts[0])
            {
                case "Vending":
                    go.AddComponent<ENV_VendingMachine>().purchaseList.AddRange(Stock.Select(s => new ENV_VendingMachine.Purchase { itemObject = Items[s] }));
                    break;
                case "Terminal":
                    go.AddComponent<OS_Computer_Interface>().computerID = ++terminals;
                    go.AddComponent<OS_Manager>();
                    var window = new GameObject("Perks");
                    window.transform.SetParent(go.transform, false);
                    window.AddComponent<OS_Window>();
                    window.AddComponent<App_PerkPage>().perkPageType = parts[1] == "special" ? App_PerkPage.PerkPageType.special : App_PerkPage.PerkPageType.regular;
                    break;
                case "Artifacts":
                    var device = go.AddComponent<ENV_ArtifactDevice>();
                    device.artifacts.AddRange(Artifacts.Select(a => Items[a.Split(':')[0]]));
                    for (int i = 1; i <= 2; i++)
                    {
                        var spawner = new GameObject("Spawner " + i);
                        spawner.transform.SetParent(go.transform, false);
                        device.artifactSpawners.Add(spawner.transform);
                    }
                    break;
                default:
                    go.AddComponent<UT_SpawnChance>().spawnSettings = new SpawnTable.SpawnSettings
                    {
                        spawnChance = float.Parse(parts[1], CultureInfo.InvariantCulture), unlock = parts.Length > 2 ? parts[2] : "",
                    };
                    break;
            }
        }
        return level;
    }
}
