// Stand-in for the game's own classes (its Assembly-CSharp): the members the mod calls, doing
// the game's part plainly. The mod patches these methods, so none of them is inlined:
//   GameLoop.StartRun                    run start, before the world is populated
//   M_Level.OnEnter                      a level entered
//   CL_GameManager.Win                   the run won
//   ENT_Player.Kill                      the player died
//   CL_GameManager.Restart               the game's restart
//   CL_GameManager.RefreshTimescale      the timescale
//   ENV_ArtifactDevice.Start, InputManager.UpdateInputs, CommandConsole.LateUpdate,
//   ProgressionUnlock.CheckUnlock, CL_ProgressionManager.HasProgressionUnlock,
//   M_Gamemode.HasWonGamemode, Perk.CanSpawn, SpawnTable.SpawnSettings.GetEffectiveSpawnChance,
//   UT_SpawnChance.Check, ENV_VendingMachine.GenerateOptions, App_PerkPage.Start and
//   GenerateCards, M_Subregion.GetGenerationLevels; and the Start of every spawn spot.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class GameLoop : MonoBehaviour
{
    private void Start() => StartRun();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRun() => WorldLoader.instance.Generate();
}

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public static M_Gamemode gamemode { get; set; }
    public bool isPaused;
    public ENT_Player localPlayer;
    private float gameTime;
    private float checkpointSpacewarp = 1f;
    private bool won;

    private void Awake() => gMan = this;

    private void Update()
    {
        if (InputManager.instance != null && InputManager.instance.Button("Pause").Down)
        {
            isPaused = !isPaused;
            RefreshTimescale();
        }
        if (!won && !IsLoading()) gameTime += Time.deltaTime * checkpointSpacewarp;
    }

    public static bool IsLoading() => !WorldLoader.isLoaded;
    public float GetGameTime() => gameTime;
    public Vector3 GetCorrectedPosition(Vector3 position) => position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RefreshTimescale() => Time.timeScale = gMan != null && gMan.isPaused ? 0f : 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Win() => won = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Restart() => SceneManager.LoadScene(gamemode.gamemodeScene);
}

public class ENT_Player : MonoBehaviour
{
    public static ENT_Player playerObject;
    public Camera cam;
    public bool dead;
    public bool locked;
    public Hand[] hands = { new Hand(), new Hand() };
#pragma warning disable CS0169 // read and written by name only
    private Vector3 vel;
#pragma warning restore CS0169
    private readonly List<Perk> perks = new List<Perk>();

    public sealed class Hand
    {
        public bool holding;
        public Vector3 holdPosition;
        public bool IsHolding() => holding;
        public Vector3 GetHoldWorldPosition() => holdPosition;
    }

    private void Awake() => playerObject = this;
    public void Lock() => locked = true;
    public void UnLock() => locked = false;
    public Perk GetPerk(string id) => perks.Find(p => p.id == id);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill(string cause) => dead = true;
}

public class WorldLoader : MonoBehaviour
{
    public static WorldLoader instance;
    public static bool isLoaded;
    internal static string presetSeed;
    private BranchInfo branch;
    private int current;

    public sealed class BranchInfo
    {
        public List<LevelInfo> levelTracker = new List<LevelInfo>();
    }

    public sealed class LevelInfo
    {
        private readonly M_Level level;
        private readonly M_Level.LevelAssetHolder asset;

        public LevelInfo(M_Level level, M_Level.LevelAssetHolder asset)
        {
            this.level = level;
            this.asset = asset;
        }

        public M_Level GetLevel() => level;
        public M_Level.LevelAssetHolder GetLevelAssetReference() => asset;
    }

    private void Awake()
    {
        instance = this;
        isLoaded = false;
    }

    public static void SetPresetSeed(string seed) => presetSeed = seed;
    public BranchInfo GetCurrentBranch() => branch;
    public LevelInfo GetCurrentLevel() => branch?.levelTracker[current];

    // The run's levels, one above the other, from the preset seed (taken once) or a fresh one.
    public void Generate()
    {
        Random.InitState(presetSeed != null ? int.Parse(presetSeed, CultureInfo.InvariantCulture) : Environment.TickCount);
        presetSeed = null;
        branch = new BranchInfo();
        float height = 0f;
        foreach (var subregion in GameData.Subregions)
        {
            foreach (var holder in subregion.GetGenerationLevels())
            {
                var level = GameData.Spawn(holder);
                level.transform.position = new Vector3(0f, height, 0f);
                height += holder.length * 40f;
                branch.levelTracker.Add(new LevelInfo(level, holder));
            }
        }
        current = 0;
        isLoaded = true;
        branch.levelTracker[0].GetLevel().OnEnter();
    }

    // The player climbs into the next level: not past the top, nor while locked or dead.
    public bool EnterNext()
    {
        var player = ENT_Player.playerObject;
        if (branch == null || current + 1 >= branch.levelTracker.Count || player == null || player.dead || player.locked) return false;
        current++;
        branch.levelTracker[current].GetLevel().OnEnter();
        return true;
    }
}

public sealed class M_Region
{
    public string regionName;
}

public class M_Level : MonoBehaviour
{
    public string levelName;
    public M_Region region;
    public M_Subregion subRegion;

    public sealed class LevelAssetHolder
    {
        public string id;
        public float length;
        public SpawnTable.SpawnSettings spawnSettings = new SpawnTable.SpawnSettings();
        internal M_Level prefab;
        internal M_Subregion subregion;
        internal string[] spots;
        public M_Level GetLevel() => prefab;
    }

    // The player stands at the foot of the level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnter()
    {
        if (ENT_Player.playerObject != null) ENT_Player.playerObject.transform.position = transform.position;
    }
}

public sealed class M_Subregion : Object
{
    public string subregionName;
    public int bodyLevels;
    public List<M_Level.LevelAssetHolder> startLevelReferences = new List<M_Level.LevelAssetHolder>();
    public List<M_Level.LevelAssetHolder> endLevelReferences = new List<M_Level.LevelAssetHolder>();
    public List<M_Level.LevelAssetHolder> levelReferences = new List<M_Level.LevelAssetHolder>();
    public List<LevelGroup> levelGroups = new List<LevelGroup>();

    public sealed class LevelGroup
    {
        public List<M_Level.LevelAssetHolder> levelReferences = new List<M_Level.LevelAssetHolder>();
    }

    // The start levels, bodyLevels drawn from the pool, then the end levels.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<M_Level.LevelAssetHolder> GetGenerationLevels()
    {
        var levels = new List<M_Level.LevelAssetHolder>(startLevelReferences);
        var pool = levelGroups.SelectMany(g => g.levelReferences).Concat(levelReferences).ToList();
        for (int i = 0; i < bodyLevels && pool.Count > 0; i++)
        {
            var pick = pool[Random.Range(0, pool.Count)];
            pool.Remove(pick);
            levels.Add(pick);
        }
        levels.AddRange(endLevelReferences);
        return levels;
    }
}

public class SpawnTable
{
    public sealed class SpawnSettings
    {
        public float spawnChance = 1f;
        public string unlock = "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetEffectiveSpawnChance() => unlock.Length == 0 || CL_ProgressionManager.HasProgressionUnlock(unlock) ? spawnChance : 0f;

        public bool RandomCheck() => Random.value < GetEffectiveSpawnChance();
    }
}

// A spawn spot: its roll keeps it (and runs its success) or switches it off.
public class UT_SpawnChance : MonoBehaviour
{
    public SpawnTable.SpawnSettings spawnSettings = new SpawnTable.SpawnSettings();
    public UnityEvent onSuccess = new UnityEvent();

    private void Start() => Check();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Check()
    {
        if (spawnSettings.RandomCheck()) onSuccess.Invoke();
        else gameObject.SetActive(false);
    }
}

public sealed class ItemData
{
    public string itemName;
}

public sealed class ItemObject : Object
{
    public ItemData itemData;
}

public class ENV_VendingMachine : MonoBehaviour
{
    public Slot[] buttons = { new Slot(), new Slot(), new Slot() };
    public List<Purchase> purchaseList = new List<Purchase>();

    public sealed class Purchase
    {
        public Object itemObject;
    }

    public sealed class Slot
    {
        public Purchase purchase;
        public string label = "";
    }

    private void Start() => GenerateOptions();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GenerateOptions()
    {
        foreach (var button in buttons) button.purchase = purchaseList[Random.Range(0, purchaseList.Count)];
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        foreach (var button in buttons) button.label = button.purchase?.itemObject != null ? button.purchase.itemObject.name : "";
    }
}

// Places a different random artifact on each spawner.
public class ENV_ArtifactDevice : MonoBehaviour
{
    public List<ItemObject> artifacts = new List<ItemObject>();
    public List<Transform> artifactSpawners = new List<Transform>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        var left = new List<ItemObject>(artifacts);
        foreach (var spawner in artifactSpawners)
        {
            if (left.Count == 0) break;
            var pick = left[Random.Range(0, left.Count)];
            left.Remove(pick);
            new GameObject(pick.name).transform.SetParent(spawner, false);
        }
    }
}

public class OS_Computer_Interface : MonoBehaviour
{
    public int computerID;
    private int seed = -1;
    public int GetSeed() => seed;
    public void SetSeed(int value) => seed = value;
}

public class OS_Manager : MonoBehaviour
{
    public OS_Computer_Interface worldInterface;
    private void Awake() => worldInterface = GetComponent<OS_Computer_Interface>();
}

public class OS_Window : MonoBehaviour
{
    private OS_Manager os;
    private void Awake() => os = GetComponentInParent<OS_Manager>(true);
}

public sealed class App_PerkPage_Card
{
    public Perk perk;
    public App_PerkPage page;

    public void Initialize(App_PerkPage page, Perk perk)
    {
        this.page = page;
        this.perk = perk;
    }
}

// A terminal's perk page: a card per slot from the perks that can spawn, dealt off the
// terminal's seed when it has one.
public class App_PerkPage : MonoBehaviour
{
    public enum PerkPageType { regular, special }
    public PerkPageType perkPageType;
    public App_PerkPage_Card chosen;
    private List<App_PerkPage_Card> cards = new List<App_PerkPage_Card> { new App_PerkPage_Card(), new App_PerkPage_Card(), new App_PerkPage_Card() };
    private int deals;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => GenerateCards(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GenerateCards(bool refresh)
    {
        var computer = GetComponentInParent<OS_Computer_Interface>(true);
        var saved = Random.state;
        bool seeded = computer != null && computer.GetSeed() != -1;
        if (seeded) Random.InitState(computer.GetSeed() + deals++);
        var offer = CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets.Where(p => p.CanSpawn()).ToList();
        foreach (var card in cards)
        {
            if (offer.Count == 0) break;
            var perk = offer[Random.Range(0, offer.Count)];
            offer.Remove(perk);
            card.Initialize(this, perk);
        }
        if (seeded) Random.state = saved;
    }

    public void SubmitCard(App_PerkPage_Card card) => chosen = card;
}

public sealed class Perk : Object
{
    public string id;
    public string title;
    public int cost;
    public bool canStack;
    public int stackMax;
    public int stackAmount;
    public int requiredExperience;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSpawn() => CL_ProgressionManager.playerExperience >= requiredExperience;
}

// The save's progress: a fresh save, with no unlocks.
public static class CL_ProgressionManager
{
    public static int playerExperience;
    internal static readonly HashSet<string> unlocks = new HashSet<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HasProgressionUnlock(string id) => unlocks.Contains(id);
}

public sealed class ProgressionUnlock : Object
{
    public int experience;
    public bool state;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckUnlock() => state = CL_ProgressionManager.playerExperience >= experience;
}

public sealed class GamemodeSetting : Object
{
    public string id;
    public ProgressionUnlock unlock;
}

public sealed class M_Gamemode : Object
{
    public string gamemodeName;
    public string gamemodeScene;
    public bool allowCheats;
    public bool allowCompetitive;
    public bool baseGamemode;
    public bool devOnly;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasWonGamemode() => CL_ProgressionManager.HasProgressionUnlock(name + "/won");
}

public static class CL_AssetManager
{
    public sealed class AssetDatabase
    {
        public List<M_Level.LevelAssetHolder> levelAssets = new List<M_Level.LevelAssetHolder>();
        public List<Perk> perkAssets = new List<Perk>();
    }

    internal static AssetDatabase database;
    public static AssetDatabase GetFullCombinedAssetDatabase() => database;
    public static Perk GetPerkAsset(string id, string variant) => database.perkAssets.Find(p => p.id == id);
}

public static class CL_LocalizationManager
{
    private static readonly Dictionary<string, string> DeathMessages = new Dictionary<string, string>
    {
        ["basic"] = "You died",
        ["fall"] = "You fell to your death",
        ["crushed"] = "Crushed by the machinery",
    };

    public static string GetLocalization(string table, string key) =>
        table == "deathmessages" && DeathMessages.TryGetValue(key, out var text) ? text : "";
}

public static class CL_SaveManager
{
    public static bool isSavedRun;
    public static bool loadSessionSaveOnLoad;
}

public static class DarkMachineFunctions
{
    public static string GetVersionName(string prefix) => prefix + Application.version;
}

// The console reads its own keys: the back quote opens and closes it, and a line entered while
// it is open counts as a cheat command, so it sets hasCheated as the game does when one is used.
public class CommandConsole : MonoBehaviour
{
    public static bool hasCheated;
    internal static bool visible;
    public static bool IsConsoleVisible() => visible;
    private string line = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (Input.GetKeyDown(KeyCode.BackQuote)) visible = !visible;
        if (!visible) return;
        foreach (var ch in Input.inputString)
        {
            if (ch != '\r' && ch != '\n') line += ch;
            else { if (line.Trim().Length > 0) hasCheated = true; line = ""; }
        }
    }
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    private List<ButtonInput> buttonInputs = new List<ButtonInput>
    {
        new ButtonInput("Jump", KeyCode.Space), new ButtonInput("Interact", KeyCode.E), new ButtonInput("Pause", KeyCode.Escape),
    };
    private List<VectorInput> vectorInputs = new List<VectorInput> { new VectorInput() };

    public sealed class ButtonInput
    {
        public readonly string name;
        public readonly KeyCode key;
        public bool Pressed, Down, Up;

        public ButtonInput(string name, KeyCode key)
        {
            this.name = name;
            this.key = key;
        }
    }

    // Movement from W, A, S and D.
    public sealed class VectorInput
    {
        public Vector2 vector;
        public float axis;
        public bool Pressed, Down, Up;
    }

    private void Awake() => instance = this;
    private void Update() => UpdateInputs();
    public ButtonInput Button(string name) => buttonInputs.Find(b => b.name == name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInputs()
    {
        foreach (var button in buttonInputs) Set(ref button.Pressed, ref button.Down, ref button.Up, Input.GetKey(button.key));
        var move = vectorInputs[0];
        move.vector = new Vector2(Axis(KeyCode.D, KeyCode.A), Axis(KeyCode.W, KeyCode.S));
        move.axis = move.vector.y;
        Set(ref move.Pressed, ref move.Down, ref move.Up, move.vector.sqrMagnitude > 0f);
    }

    private static float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);

    private static void Set(ref bool pressed, ref bool down, ref bool up, bool now)
    {
        down = now && !pressed;
        up = !now && pressed;
        pressed = now;
    }
}
