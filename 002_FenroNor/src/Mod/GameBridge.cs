using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using FenroNor.Protocol;

namespace FenroNor.Mod
{
    // Adapter over the game's state, used on the game thread.

    internal static class GameBridge
    {
        public const string MenuScene = "Main-Menu";
        public const string RunScene = "Game-Main";
        public const string CampaignModeName = "Campaign";
        private const string CampaignAssetName = "GM_Campaign";

        // Freeze state. When frozen, the local player is locked and its velocity is saved, so thawing
        // can restore it; the game's timescale is refreshed on both transitions.
        public static bool Frozen;
        private static bool _lockedByUs;
        private static Vector3 _savedVelocity;

        /// <summary>
        /// A null FieldRef means the field was not found. Users check for null and skip the
        /// velocity save or restore.
        /// </summary>
        private static readonly AccessTools.FieldRef<ENT_Player, Vector3> PlayerVelocity =
            SafeFieldRef("vel");
        private static readonly AccessTools.FieldRef<CL_GameManager, float> GameTime = SafeFloatRef("gameTime");
        private static readonly AccessTools.FieldRef<CL_GameManager, float> TimerFactor = SafeFloatRef("checkpointSpacewarp");

        public static bool InMenu
        {
            get { return SceneManager.GetActiveScene().name == MenuScene; }
        }

        public static bool InRunScene
        {
            get { return SceneManager.GetActiveScene().name == RunScene; }
        }

        public static string GameVersion()
        {
            try
            {
                // If the game's version call throws, Unity's application version is used instead.
                return DarkMachineFunctions.GetVersionName("").Trim();
            }
            catch (Exception)
            {
                return Application.version;
            }
        }

        private static int _lastGameMs;

        // Run-relative milliseconds. Outside a race world the last sampled value is returned, so a read
        // on the frame the run ends still sees the run's time. Negative times are clamped to zero.
        public static int GameTimeMs()
        {
            CL_GameManager gm = CL_GameManager.gMan;
            if (gm == null || !RaceRules.InRaceWorld)
            {
                return _lastGameMs;
            }
            double ms = gm.GetGameTime() * 1000.0;
            // The value is clamped to [0, int.MaxValue] before the cast, because casting an
            // out-of-range double to int is not defined to saturate.
            int clamped = ms <= 0 ? 0 : (ms >= int.MaxValue ? int.MaxValue : (int)ms);
            _lastGameMs = clamped;
            return clamped;
        }

        // The raw timer is sampled every frame, so it carries frame jitter. Round to whole hundredths
        // of a second once, here, so the finish time is reported at a fixed resolution.
        public static int FinishTimeMs()
        {
            CL_GameManager gm = CL_GameManager.gMan;
            if (gm == null || !RaceRules.InRaceWorld)
            {
                return _lastGameMs;
            }
            double cs = Math.Round(gm.GetGameTime() * 100.0, MidpointRounding.AwayFromZero);
            // Rounding is done on hundredths before scaling to milliseconds. For example, 12.3456
            // s becomes 1234.56, then 1235, then 12350 ms.
            int clamped = cs <= 0 ? 0 : (int)Math.Min(int.MaxValue, cs * 10.0);
            _lastGameMs = clamped;
            return clamped;
        }

        // Overwrites the run timer and the last sampled value.
        public static void SetGameTime(int ms)
        {
            CL_GameManager gm = CL_GameManager.gMan;
            // If the field could not be bound, the call does nothing.
            if (gm == null || GameTime == null)
            {
                return;
            }
            // Negative input is stored as 0 in both the timer and the cached sample.
            GameTime(gm) = Math.Max(0, ms) / 1000f;
            _lastGameMs = Math.Max(0, ms);
        }

        public static bool GamePaused
        {
            get { return CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused; }
        }

        // Credits real seconds back to the run timer, scaled by the timer factor so the multiplier
        // still applies.
        public static void AddPausedTime(float realSeconds)
        {
            CL_GameManager gm = CL_GameManager.gMan;
            if (gm == null || GameTime == null || realSeconds <= 0f)
            {
                return;
            }
            float multiplier = TimerFactor != null ? TimerFactor(gm) : 1f;
            if (multiplier <= 0f)
            {
                multiplier = 1f;
            }
            // The credited time is scaled by the timer factor. For example, 2 real seconds at a
            // factor of 0.5 adds 1 second, and a factor of 0 or below counts as 1.
            GameTime(gm) += realSeconds * multiplier;
        }

        private static AccessTools.FieldRef<CL_GameManager, float> SafeFloatRef(string name)
        {
            try
            {
                return AccessTools.FieldRefAccess<CL_GameManager, float>(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Campaign is the canonical mode. The top-level asset is "GM_Campaign". Fall back to the
        // first base, non-dev, competitive Campaign-named mode in case the asset name ever shifts.
        public static M_Gamemode FindCampaign()
        {
            // An exact asset-name match returns at once. Otherwise the first fallback that
            // qualifies is kept.
            M_Gamemode fallback = null;
            foreach (M_Gamemode gm in Resources.FindObjectsOfTypeAll<M_Gamemode>())
            {
                if (gm.name == CampaignAssetName)
                {
                    return gm;
                }
                if (fallback == null
                    && gm.baseGamemode
                    && !gm.devOnly
                    && gm.allowCompetitive
                    && string.Equals(gm.gamemodeName, CampaignModeName, StringComparison.OrdinalIgnoreCase))
                {
                    fallback = gm;
                }
            }
            return fallback;
        }

        // Launch a Campaign run with WorldLoader's seed preset set first, so level generation is
        // reproducible from the seed alone.
        public static void BeginSeededRun(M_Gamemode gamemode, int seed)
        {
            // The seed is formatted invariantly so every peer passes the same preset string
            // regardless of locale.
            WorldLoader.SetPresetSeed(seed.ToString(CultureInfo.InvariantCulture));
            CL_GameManager.gamemode = gamemode;
            SceneManager.LoadScene(gamemode.gamemodeScene);
        }

        // Install the preset seed without launching a scene, for when the game itself drives the
        // transition into the run scene.
        public static void ApplySeed(int seed)
        {
            WorldLoader.SetPresetSeed(seed.ToString(CultureInfo.InvariantCulture));
        }

        public static bool IsWorldReady()
        {
            return InRunScene
                && WorldLoader.instance != null
                && WorldLoader.isLoaded
                && CL_GameManager.gMan != null
                && CL_GameManager.gMan.localPlayer != null
                && !CL_GameManager.IsLoading();
        }

        public static ENT_Player Player
        {
            get { return ENT_Player.playerObject; }
        }

        // The game's own death wording for the cause. Fall back to the generic 'basic' message for a
        // cause the table does not know.
        public static string DeathText(string cause)
        {
            try
            {
                // A null cause is looked up as an empty key, which then falls through to "basic".
                string message = CL_LocalizationManager.GetLocalization("deathmessages", cause ?? "");
                if (string.IsNullOrEmpty(message))
                {
                    message = CL_LocalizationManager.GetLocalization("deathmessages", "basic");
                }
                return message ?? "";
            }
            catch (Exception)
            {
                // Any lookup failure yields an empty string, not an exception.
                return "";
            }
        }

        // Shared state is expressed in the origin level's coordinate frame, so it does not depend on
        // where the world origin lands in each client's streamed chunks. Each client holds the inverse.
        public static Vector3 OriginOffset()
        {
            CL_GameManager gm = CL_GameManager.gMan;
            if (gm == null)
            {
                return Vector3.zero;
            }
            // This is the inverse of ToShared applied to the origin, so adding it maps shared
            // coordinates back to local ones.
            return -gm.GetCorrectedPosition(Vector3.zero);
        }

        public static Vector3 ToShared(Vector3 local)
        {
            CL_GameManager gm = CL_GameManager.gMan;
            // Without a game manager, the local coordinates are returned unchanged.
            return gm == null ? local : gm.GetCorrectedPosition(local);
        }

        // Name of the level N steps ahead of the one being played.
        public static string LevelNameAhead(int steps)
        {
            WorldLoader wl = WorldLoader.instance;
            if (wl == null)
            {
                return "";
            }
            WorldLoader.BranchInfo branch = wl.GetCurrentBranch();
            WorldLoader.LevelInfo current = wl.GetCurrentLevel();
            if (branch == null || branch.levelTracker == null || current == null)
            {
                return "";
            }
            int index = branch.levelTracker.IndexOf(current) + steps;
            if (index < steps || index >= branch.levelTracker.Count)
            {
                return "";
            }
            M_Level next = branch.levelTracker[index].GetLevel();
            return next != null ? next.levelName : "";
        }

        // Seed-independent hash of the level layout, so two peers can confirm they share the course.
        // 0 when there is no usable course to describe.
        public static uint WorldFingerprint(out int levelCount)
        {
            levelCount = 0;
            WorldLoader wl = WorldLoader.instance;
            if (wl == null)
            {
                return 0;
            }
            WorldLoader.BranchInfo branch = wl.GetCurrentBranch();
            if (branch == null || branch.levelTracker == null)
            {
                return 0;
            }
            uint hash = Fnv1a.Add(Fnv1a.Offset, RaceGuarantees.RulesVersion);
            // The rule set and artifact bans are folded in before any levels. Peers on different
            // rules therefore mismatch even on an identical layout.
            hash = Fnv1a.Add(hash, (int)RaceGuarantees.Rules);
            foreach (string line in ArtifactBans.Current())
            {
                hash = Fnv1a.Add(hash, line);
            }
            foreach (WorldLoader.LevelInfo info in branch.levelTracker)
            {
                M_Level level = info.GetLevel();
                if (level == null)
                {
                    continue;
                }
                M_Level.LevelAssetHolder asset = info.GetLevelAssetReference();
                Vector3 p = ToShared(level.transform.position);
                // The asset id is used when present, and the level name only as a fallback.
                hash = Fnv1a.Add(hash, asset != null ? asset.id : level.levelName);
                // Positions are hashed at 0.1-unit resolution, so float noise smaller than that
                // does not change the fingerprint between peers.
                hash = Fnv1a.Add(hash, Mathf.RoundToInt(p.x * 10f));
                hash = Fnv1a.Add(hash, Mathf.RoundToInt(p.y * 10f));
                hash = Fnv1a.Add(hash, Mathf.RoundToInt(p.z * 10f));
                // A negative X scale marks a mirrored level. Two courses with the same placement
                // but different mirroring hash differently.
                hash = Fnv1a.Add(hash, level.transform.localScale.x < 0f ? 1 : 0);
                levelCount++;
            }
            // 0 is reserved for "no usable course", so a real hash that lands on 0 is reported as
            // 1.
            return hash != 0 ? hash : 1u;
        }

        public static bool TryReadPlayer(PlayerState state)
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || CL_GameManager.gMan == null)
            {
                return false;
            }
            Transform cam = player.cam != null ? player.cam.transform : player.transform;
            Vector3 pos = ToShared(cam.position);
            state.X = pos.x;
            state.Y = pos.y;
            state.Z = pos.z;
            Vector3 euler = cam.eulerAngles;
            state.Yaw = euler.y;
            // Euler X comes in as 0..360. Mapping it to a signed pitch turns 350 into -10, so
            // values just above and below level stay close.
            state.Pitch = euler.x > 180f ? euler.x - 360f : euler.x;

            StateFlags flags = StateFlags.None;
            if (player.dead)
            {
                flags |= StateFlags.Dead;
            }
            // This reports Loading whenever the world is not fully ready, even though the pose
            // above was still read.
            if (!IsWorldReady())
            {
                flags |= StateFlags.Loading;
            }
            ENT_Player.Hand[] hands = player.hands;
            // The left and right hold points are written only while held. The flags tell the
            // reader which coordinates are current.
            if (hands != null && hands.Length >= 2)
            {
                if (hands[0] != null && hands[0].IsHolding())
                {
                    Vector3 hold = ToShared(hands[0].GetHoldWorldPosition());
                    state.LeftX = hold.x;
                    state.LeftY = hold.y;
                    state.LeftZ = hold.z;
                    flags |= StateFlags.LeftHold;
                }
                if (hands[1] != null && hands[1].IsHolding())
                {
                    Vector3 hold = ToShared(hands[1].GetHoldWorldPosition());
                    state.RightX = hold.x;
                    state.RightY = hold.y;
                    state.RightZ = hold.z;
                    flags |= StateFlags.RightHold;
                }
            }
            state.Flags = flags;
            return true;
        }

        public static void FreezeWorld()
        {
            // A second freeze returns early so it cannot overwrite the saved velocity with the
            // locked, near-still one.
            if (Frozen)
            {
                return;
            }
            Frozen = true;
            ENT_Player player = ENT_Player.playerObject;
            if (player != null)
            {
                if (PlayerVelocity != null)
                {
                    // Velocity is saved before Lock, in case locking alters it.
                    _savedVelocity = PlayerVelocity(player);
                }
                player.Lock();
                _lockedByUs = true;
            }
            CL_GameManager.RefreshTimescale();
        }

        public static void ThawWorld()
        {
            Frozen = false;
            ENT_Player player = ENT_Player.playerObject;
            // The player is unlocked only if this class locked it, so a lock held by the game is
            // left alone.
            if (_lockedByUs && player != null)
            {
                player.UnLock();
                if (PlayerVelocity != null)
                {
                    // Velocity is restored after UnLock, so the player resumes moving as it was
                    // before the freeze.
                    PlayerVelocity(player) = _savedVelocity;
                }
            }
            _lockedByUs = false;
            _savedVelocity = Vector3.zero;
            if (CL_GameManager.gMan != null)
            {
                // The timescale is refreshed only while a game manager exists.
                CL_GameManager.RefreshTimescale();
            }
        }

        private static AccessTools.FieldRef<ENT_Player, Vector3> SafeFieldRef(string name)
        {
            try
            {
                return AccessTools.FieldRefAccess<ENT_Player, Vector3>(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Resets the freeze state without unlocking the player, restoring velocity or refreshing the
        // timescale.
        public static void ClearFreezeFlags()
        {
            // This is for when the player or manager is already gone, so nothing is touched but
            // the flags.
            Frozen = false;
            _lockedByUs = false;
            _savedVelocity = Vector3.zero;
        }
    }
}
