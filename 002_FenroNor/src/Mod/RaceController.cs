/*
 * Runs a race match inside the game from messages the local WKSR client sends over LocalLink, and
 * reports this player's side back. Each frame, Update drains up to 256 received messages into
 * Handle, whose per-type handlers change the one current RaceSession. UpdateSession then moves
 * that session through its phases and resends ready, state and finish reports on timers. Public
 * entry points let game hooks report world loading, level entry, wins, deaths and restarts. The
 * world is frozen and thawed as ready checks, countdowns and holds come and go, and LateUpdate
 * draws the HUD from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using FenroNor.Protocol;

namespace FenroNor.Mod {
    // Owns the match lifecycle:
    //   found -> bans (WKSR) -> loading -> reported -> waiting -> countdown -> racing -> finished
    internal sealed class RaceController : MonoBehaviour {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance, so a
        /// destroyed controller never clears its replacement.
        /// </summary>
        public static RaceController Current { get; private set; }

        private readonly Hud _hud = new Hud();
        private readonly ChatBox _chat = new ChatBox();
        /// <summary>
        /// Created in Start; Update returns early while it is still null, so no session logic runs
        /// before the link exists.
        /// </summary>
        private LocalLink _link;
        /// <summary>
        /// The one match or practice run in progress, or null. A MatchFound with a new id replaces
        /// it; EndSession, or reaching the menu once it is Done, sets it back to null.
        /// </summary>
        private RaceSession _session;
        /// <summary>
        /// Latest status from WKSR. It is dropped when the link goes down, so VersionMismatch never
        /// shows a verdict from an earlier connection.
        /// </summary>
        private ClientStatus _clientStatus;

        /// <summary>
        /// Seconds between party ranking updates. OnOpponentSplit and ShowPartyGaps also move
        /// _nextRanking forward, so all three share one throttle.
        /// </summary>
        private const float RankingInterval = 0.25f;
        private const float GapSeconds = 6f;
        /// <summary>
        /// Player state is sent at most 15 times a second, one send every 1/15 s (about 67 ms).
        /// </summary>
        private const float StateInterval = 1f / 15f;
        private const float RetryInterval = 2f;
        /// <summary>
        /// Used both as the double-press window for the join and forfeit keys and as the length of
        /// their prompts, so the prompt disappears when the window closes.
        /// </summary>
        private const float ConfirmWindow = 3f;
        /// <summary>
        /// How long the result stays up after MatchResult before a match session ends or a practice
        /// result is marked closed.
        /// </summary>
        private const float ResultSeconds = 25f;
        /// <summary>
        /// All deadlines here are in Time.unscaledTime, which Time.timeScale does not affect.
        /// _nextRetry is shared by the Waiting and Finished resends and is also pushed back by
        /// PressReady and OnLocalWin.
        /// </summary>
        private float _nextRanking, _nextState, _nextRetry, _nextAutoStart;
        /// <summary>
        /// Double-press deadlines. Zero means no pending confirmation, because unscaledTime is
        /// never below it.
        /// </summary>
        private float _joinConfirmUntil, _forfeitConfirmUntil;
        /// <summary>
        /// Only the most recent mark is kept, and OnMatchFound uses it only when its MatchId
        /// matches the match being announced.
        /// </summary>
        private PracticeMark _practiceMark;
        private bool _practiceRestartPending;   // a restart is waiting for the server's new bans
        /// <summary>
        /// One instance is filled by GameBridge.TryReadPlayer and sent for every state update,
        /// rather than a new message each time.
        /// </summary>
        private readonly PlayerState _stateMessage = new PlayerState();
        /// <summary>
        /// Pending screenshots, each keyed by the unscaled time at which it becomes due.
        /// </summary>
        private readonly List<KeyValuePair<float, string>> _shots = new List<KeyValuePair<float, string>>();
        /// <summary>
        /// The link state from the previous frame. It lets Update act only on the frame the
        /// connection goes up or down.
        /// </summary>
        private bool _linkWasUp;

        /// <summary>
        /// The last ghost colour text that was parsed. _ghostColor is parsed again only when the
        /// config text changes.
        /// </summary>
        private string _ghostColorText;
        private Color _ghostColor;

        /// <summary>
        /// Entry n of the ban pool is picked with key n+1. Both arrays hold nine keys, so
        /// UpdateBans can index them with the same n.
        /// </summary>
        private static readonly KeyCode[] NumberKeys = {
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
            KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9,
        };
        private static readonly KeyCode[] KeypadKeys = {
            KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4, KeyCode.Keypad5,
            KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8, KeyCode.Keypad9,
        };

        private void Awake() { Current = this; }

        /// <summary>
        /// The link is built from the configured port, the mod's version and the game's version,
        /// and is then started before the scene hook is added.
        /// </summary>
        private void Start() {
            _link = new LocalLink(RaceConfig.LinkPort.Value, PluginInfo.Version, GameBridge.GameVersion());
            _link.Start();
            // Removed again in OnDestroy, so a destroyed controller gets no more scene callbacks.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Tears down in reverse: scene hook, link, ghost objects, HUD and chat. It then clears the
        /// game-side freeze flags and race rules so the game is not left frozen or under match
        /// rules.
        /// </summary>
        private void OnDestroy() {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (_link != null) _link.Stop();
            DestroyGhosts(_session);
            _hud.Destroy();
            _chat.Close();
            GameBridge.ClearFreezeFlags();
            RaceRules.End();
            if (Current == this) Current = null;
        }

        private void Update() {
            if (_link == null) return;
            bool up = _link.Connected;
            // Acts only on a change of link state, not on every frame the link stays up or down.
            if (up != _linkWasUp) {
                _linkWasUp = up;
                // On a lost link, OnLinkLost may hold an active match. On a new link, the other
                // loaded mods are reported in chunks from LoadedMods.Split.
                if (!up) { _clientStatus = null; OnLinkLost(); }
                else {
                    var mods = ModList.Loaded();
                    foreach (var chunk in LoadedMods.Split(mods)) _link.Send(chunk);
                    if (mods.Count > 0)
                        Plugin.Log.LogInfo("Reported " + mods.Count + (mods.Count == 1 ? " other mod" : " other mods") + " to WKSR.");
                }
            }

            Message message;
            // Bound this: during a stall messages queue up, and handling them all in one frame
            // would freeze the game for as long as it takes to work through the queue.
            for (int limit = 256; limit > 0 && _link.TryReceive(out message); limit--) {
                // Each message is handled in its own try, so one failing handler is logged and the
                // rest of the queue is still processed.
                try { Handle(message); }
                catch (Exception e) { Plugin.Log.LogError("Failed to handle " + message.Type + ": " + e); }
            }

            // The Perf calls time everything from chat to screenshots as this frame's update cost;
            // LateUpdate times the HUD separately.
            Perf.Frame();
            long mark = Perf.Start();
            UpdateChat();
            HandleHotkeys();

            // Session logic runs after the messages, so phase changes from this frame's messages
            // take effect in the same frame.
            if (_session != null) UpdateSession(_session);
            RaceGuarantees.Update();
            InventoryLayout.Update();
            UpdateGhost();
            UpdateShots();
            Perf.Update(mark);
        }

        /// <summary>
        /// The HUD is drawn in LateUpdate, after every Update for the frame, so it shows the state
        /// as it stands after this frame's messages and hotkeys.
        /// </summary>
        private void LateUpdate() {
            long mark = Perf.Start();
            _hud.Draw(_session, _chat, _clientStatus, _link != null && _link.Connected, GameBridge.InMenu, VersionMismatch());
            Perf.Hud(mark);
        }

        /// <summary>
        /// Returns the text to show, or null. The server's own verdict wins over the local sign
        /// that something it sent could not be read.
        /// </summary>
        private string VersionMismatch() {
            if (_link == null || !_link.Connected) return null;
            // WKSR compares the versions and sends the verdict.
            if (_clientStatus != null && _clientStatus.Info != null && _clientStatus.Info.StartsWith("VERSION MISMATCH", StringComparison.Ordinal))
                return _clientStatus.Info;
            // Or it cannot read what we send.
            if (_link.SawUnreadable)
                return "VERSION MISMATCH: this WK Race mod (" + PluginInfo.Version + ") cannot read what WKSR sends. Install the same version of both.";
            return null;
        }

        // ------------------------------------------------------------------
        // Screenshots, for checking the HUD without playing every state by hand.
        // ------------------------------------------------------------------

        private void Shot(string tag, float delay) {
            // Does nothing unless AutoScreenshots is on. The delay lets the HUD settle:
            // Shot("countdown", 1.5f) captures 1.5 s after the countdown begins.
            if (RaceConfig.AutoScreenshots.Value)
                _shots.Add(new KeyValuePair<float, string>(Time.unscaledTime + delay, tag));
        }

        private void UpdateShots() {
            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = _shots.Count - 1; i >= 0; i--) {
                if (Time.unscaledTime < _shots[i].Key) continue;
                string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "FenroNor-screenshots");
                Directory.CreateDirectory(dir);
                // Files go under the BepInEx root as HHmmss-tag.png; the directory is created if
                // it is missing.
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, DateTime.Now.ToString("HHmmss") + "-" + _shots[i].Value + ".png"));
                _shots.RemoveAt(i);
            }
        }

        // ------------------------------------------------------------------
        // Per frame
        // ------------------------------------------------------------------

        private void UpdateSession(RaceSession s) {
            // Marks the session at most once. This happens only in the race world, before Done,
            // and when cheats are not allowed. The Cheated flag is later sent with PlayerFinished.
            if (RaceRules.InRaceWorld && !s.Cheated && CommandConsole.hasCheated && s.Phase != RacePhase.Done && !RaceConfig.CheatsAllowed) {
                s.Cheated = true;
                _hud.Toast("Cheats detected: this run will be disqualified.", Hud.DeltaColor(1), 8f);
            }

            // Frozen: watch for a resume whatever the phase was, and keep the world
            // down while it lasts.
            if (s.Held) {
                // UpdateHold may release the hold this frame, so s.Held is checked again. Only
                // Starting, Countdown and Racing stop here; other phases carry on while held.
                UpdateHold(s);
                if (s.Held && (s.Phase == RacePhase.Starting || s.Phase == RacePhase.Countdown || s.Phase == RacePhase.Racing))
                    return;
            }

            switch (s.Phase) {
                case RacePhase.Banning: UpdateBans(s); break;
                case RacePhase.Starting:
                    // Back on the menu after a reported restart: in ranked that is the next
                    // run, so press the button ourselves.
                    if (s.AutoStartPending && RaceConfig.AutoStartFromMenu.Value && GameBridge.InMenu
                        && _link.Connected && Time.unscaledTime >= _nextAutoStart) {
                        // At most one automatic start attempt per second. The pending flag is
                        // cleared only when StartRun succeeds, so a failed attempt is tried again.
                        _nextAutoStart = Time.unscaledTime + 1f;
                        if (StartRun()) s.AutoStartPending = false;
                    }
                    break;

                case RacePhase.Loading:
                    // OnWorldInitializing sets WorldInitialized, and OnWorldReady clears it. This
                    // makes OnWorldReady run once per world load, not every frame.
                    if (s.WorldInitialized && GameBridge.IsWorldReady()) OnWorldReady(s);
                    break;

                case RacePhase.Waiting:
                    // Keep telling the server until it confirms everyone.
                    if (Time.unscaledTime >= _nextRetry) {
                        _nextRetry = Time.unscaledTime + RetryInterval;
                        SendReady(s);
                        // The player's own ready press is also resent until a roster confirms this
                        // racer as Ready or Racing.
                        if (s.ReadyPressed && !s.ReadyConfirmed)
                            _link.Send(new PlayerReady { MatchId = s.MatchId });
                    }
                    break;

                case RacePhase.Countdown:
                    // GO happens on the first frame that RaceMs is no longer negative.
                    if (s.RaceMs >= 0) GoNow(s);
                    break;

                case RacePhase.Racing:
                    // The match clock runs for this player only while the level is
                    // running - the game's gamemode freezes at pause menus and
                    // between levels, so advance it by hand there.
                    if (!s.Practice && s.OnGameClock && RaceRules.InRaceWorld && GameBridge.GamePaused)
                        GameBridge.AddPausedTime(Time.unscaledDeltaTime);
                    // BeginAttempt adds the start split only if it finds a current level. Until
                    // one is found, this tries again each frame.
                    if (s.MySplits.Count == 0) {
                        var level = CurrentLevel();
                        if (level != null) AddSplit(s, level, isStart: true);
                    }
                    SendState(s);
                    // Solo races have no ranking; party races recompute it at most every
                    // RankingInterval.
                    if (s.Party && Time.unscaledTime >= _nextRanking) {
                        _nextRanking = Time.unscaledTime + RankingInterval;
                        UpdateRanking(s);
                    }
                    break;

                case RacePhase.Finished:
                    // The finish or death report is resent every RetryInterval. This stops only
                    // when OnMatchResult moves the session to Done.
                    if (Time.unscaledTime >= _nextRetry) {
                        _nextRetry = Time.unscaledTime + RetryInterval;
                        if (s.Died) SendDied(s); else SendFinish(s);
                    }
                    break;

                case RacePhase.Done:
                    // After ResultSeconds, a practice session stays alive with its result marked
                    // closed, while a match session is ended.
                    if (Time.unscaledTime >= s.DoneUntil) {
                        if (s.Practice) s.ResultClosed = true;
                        else EndSession();
                    }
                    break;
            }
        }

        private void UpdateGhost() {
            // Compares text rather than colours so the colour is parsed only when the setting
            // changes.
            if (_ghostColorText != RaceConfig.GhostColor.Value) {
                _ghostColorText = RaceConfig.GhostColor.Value;
                _ghostColor = RaceConfig.ParseGhostColor();
            }

            var s = _session;
            if (s == null) return;

            // Ghosts tick every frame but are shown only while racing in the race world with
            // ghosts enabled. Rivals who are out are always hidden.
            bool racing = RaceConfig.ShowGhost.Value && s.Phase == RacePhase.Racing && RaceRules.InRaceWorld;
            var player = ENT_Player.playerObject;
            foreach (var rival in s.Rivals.Values)
                rival.Ghost.Tick(racing && !rival.IsOut, _ghostColor, RaceConfig.GhostOpacity.Value, player != null ? player.cam : null);
        }

        /// <summary>
        /// Clear is used when the session lives on, for example after a result or on the menu.
        /// DestroyGhosts is used when the session is dropped or replaced.
        /// </summary>
        private static void ClearGhosts(RaceSession s) {
            if (s == null) return;
            foreach (var rival in s.Rivals.Values) rival.Ghost.Clear();
        }

        private static void DestroyGhosts(RaceSession s) {
            if (s == null) return;
            foreach (var rival in s.Rivals.Values) rival.Ghost.Destroy();
        }

        private void UpdateRanking(RaceSession s) {
            // PlaceOf gives a 1-based place. For example, third of five yields place 3 and
            // order.Count 5 for the HUD.
            var order = s.Ranking();
            int place = RaceSession.PlaceOf(order, s.YourRacer);
            _hud.SetPlace(place, order.Count, s.MyProgress().OnShortcut);

            // Compare against the racer just above you so the gaps lead somewhere;
            // when you are 1st, against the racer in 2nd.
            int ahead = place >= 2 ? place - 2 : 1;
            // The Racer check stops the player from being compared with themself, which can happen
            // when PlaceOf does not give a place of 2 or more.
            s.Compare = ahead < order.Count && order[ahead].Racer != s.YourRacer ? s.RivalFor((byte)order[ahead].Racer) : null;
        }

        // ------------------------------------------------------------------
        // Chat
        // ------------------------------------------------------------------

        private void UpdateChat() {
            // _chat.Update returns the text of a submitted line, or null when nothing was sent
            // this frame.
            var text = _chat.Update();
            if (text == null) return;
            // The line is not kept for later; the player is only told it could not be sent.
            if (_link == null || !_link.Connected) {
                _chat.Note("WKSR is not running, so chat cannot be sent.");
                return;
            }
            _link.Send(new ChatSend { Text = text });
        }

        // ------------------------------------------------------------------
        // Messages from WKSR
        // ------------------------------------------------------------------

        private void OnModSettings(ModSettings settings) {
            // Opacity is the authoritative percentage; the 0-1 value is derived from it
            // so there is no rounding drift between the mod and WKSR.
            float fromPercent = Mathf.Clamp01(settings.GhostOpacityPercent / 100f);
            // Writes only when the value differs by more than 0.001. A repeated message with the
            // same percentage, such as 50 (stored as 0.5), leaves the config untouched.
            if (Mathf.Abs(RaceConfig.GhostOpacity.Value - fromPercent) > 0.001f)
                RaceConfig.GhostOpacity.Value = fromPercent;

            // Key bindings are applied only when the message carries them.
            if (settings.Keys != null) RaceConfig.ApplyKeys(settings.Keys);
        }

        private void OnRoster(MatchRoster roster) {
            var s = _session;
            // Rosters for any other match are ignored.
            if (s == null || s.MatchId != roster.MatchId) return;

            s.Roster = roster;
            // A negative ReadySecondsLeft means there is no ready deadline, stored as -1.
            // Otherwise 12 seconds left becomes now + 12.
            s.ReadyDeadline = roster.ReadySecondsLeft >= 0 ? Time.unscaledTime + roster.ReadySecondsLeft : -1f;

            foreach (var entry in roster.Racers) {
                // The player's own entry can only set ReadyConfirmed, never clear it. It is then
                // skipped so this racer never gets a Rival.
                if (entry.Racer == s.YourRacer) {
                    if (entry.Status == RacerStatus.Ready || entry.Status == RacerStatus.Racing)
                        s.ReadyConfirmed = true;
                    continue;
                }
                // RivalFor is used for every other racer, so a roster entry is enough to create a
                // rival that no other message has mentioned yet.
                var rival = s.RivalFor(entry.Racer);
                bool wasOut = rival.IsOut;
                rival.Name = entry.Name;
                rival.Rating = entry.Rating;
                rival.Status = entry.Status;
                // OutMs is refreshed from every roster while the racer is Out or Left.
                if (entry.Status == RacerStatus.Out || entry.Status == RacerStatus.Left)
                    rival.OutMs = entry.TimeMs;
                // Only the first finish is recorded, whether it comes from a roster or from
                // OnOpponentFinished, so later reports never move the time.
                if (entry.Status == RacerStatus.Finished && !rival.Finished) {
                    rival.Finished = true;
                    rival.FinishMs = entry.TimeMs;
                }
                // The ghost is cleared only on the change to out, not on every roster that repeats
                // it.
                if (!wasOut && rival.IsOut) rival.Ghost.Clear();
            }
        }

        private void Handle(Message message) {
            // Tests the message type by type and stops at the first match. A type that matches
            // none of these is dropped without a log.
            var status = message as ClientStatus;
            if (status != null) { _clientStatus = status; return; }

            var found = message as MatchFound;
            if (found != null) { OnMatchFound(found); return; }

            var countdown = message as StartCountdown;
            if (countdown != null) { OnStartCountdown(countdown); return; }

            var state = message as OpponentState;
            if (state != null) { OnOpponentState(state); return; }

            var split = message as OpponentSplit;
            if (split != null) { OnOpponentSplit(split); return; }

            var attempt = message as OpponentAttempt;
            if (attempt != null) { OnOpponentAttempt(attempt); return; }

            var finished = message as OpponentFinished;
            if (finished != null) { OnOpponentFinished(finished); return; }

            var paused = message as RacePaused;
            if (paused != null) { OnRacePaused(paused); return; }

            var resumed = message as RaceResumed;
            if (resumed != null) { OnRaceResumed(resumed); return; }

            var result = message as MatchResult;
            if (result != null) { OnMatchResult(result); return; }

            var bans = message as BanState;
            if (bans != null) { OnBanState(bans); return; }

            var practice = message as PracticeMark;
            if (practice != null) { _practiceMark = practice; return; }

            var roster = message as MatchRoster;
            if (roster != null) { OnRoster(roster); return; }

            var chat = message as ChatMessage;
            if (chat != null) { _chat.Add(chat); Shot("chat", 0.4f); return; }

            var settings = message as ModSettings;
            if (settings != null) { OnModSettings(settings); return; }

            var voice = message as VoiceActivity;
            if (voice != null) { _hud.SetVoice(voice); return; }

            var error = message as ErrorMessage;
            if (error != null) _hud.Toast(error.Text, Hud.DeltaColor(1), 6f);
        }

        private void OnMatchFound(MatchFound found) {
            // Re-announcement of the same match (WKSR lost our ready and sent it again).
            if (_session != null && _session.MatchId == found.MatchId) {
                // A re-announced match keeps its session. A solo match updates its opponent's
                // details, and a player who had pressed ready is marked unconfirmed so Waiting
                // sends PlayerReady again.
                if (!_session.Party) { _session.OpponentName = found.OpponentName; _session.OpponentRating = found.OpponentRating; }
                if (_session.ReadyPressed) _session.ReadyConfirmed = false;
                // Sends this player's current attempt and splits again, because the server may
                // have lost them along with the ready.
                ReplayRun(_session);
                return;
            }

            // The old session's ghost objects are destroyed before it is replaced, since nothing
            // refers to them afterwards.
            DestroyGhosts(_session);
            _session = new RaceSession(found);
            RaceGuarantees.Rules = found.Rules;
            // A session becomes practice only through a PracticeMark already received for the same
            // match id; otherwise it is a normal match.
            if (_practiceMark != null && found.MatchId == _practiceMark.MatchId) {
                _session.Practice = true;
                _session.RankedSolo = _practiceMark.Ranked;
                _session.PracticeBestMs = _practiceMark.BestTimeMs;
                _session.PracticeBestFinished = _practiceMark.BestFinished;
                _session.PracticeBestLevels = _practiceMark.BestLevels;
            }
            // Bans and freeze flags from any earlier match are cleared. Race rules begin now if
            // the Campaign gamemode is found, and StartRun and OnWorldInitializing begin them
            // again later.
            ArtifactBans.Clear();
            GameBridge.ClearFreezeFlags();
            var campaign = GameBridge.FindCampaign();
            if (campaign != null) RaceRules.Begin(campaign, found.Seed, found.Competitive);

            if (_session.RankedSolo)
                _hud.Toast("Ranked solo run on seed " + found.Seed + ". A restart gives a new seed.", 6f);
            else if (_session.Practice)
                _hud.Toast("Unranked run on seed " + found.Seed + (_session.PracticeBestMs >= 0 ? ", against your best (" + _session.PracticeBestText.ToLowerInvariant() + ")" : ""), 6f);
            else if (found.Party)
                _hud.Toast("Party match with " + found.PlayerCount + " players. " + RulesText.Describe(found.Rules) + ".", 6f);
            else _hud.Toast((found.Ranked ? "Match found vs " : "Friendly match vs ") + found.OpponentName
                            + " (" + found.OpponentRating + "). " + RulesText.Describe(found.Rules) + ".", 6f);
            // The log shows the first 8 of the 32 hex digits that the "N" format gives the match
            // id.
            Plugin.Log.LogInfo((_session.RankedSolo ? "Ranked solo run " : _session.Practice ? "Unranked solo run " : "Match ")
                + found.MatchId.ToString("N").Substring(0, 8) + " "
                + (found.Party ? "party of " + found.PlayerCount : "vs " + found.OpponentName)
                + ", seed " + found.Seed + ", rules " + found.Rules + (found.ResumeElapsedMs >= 0 ? " (resumed)" : ""));

            // Any restart left over from a practice run does not carry into a real match.
            if (!_session.Practice) {
                _practiceRestartPending = false;
                return;
            }
            // A restart waits for the server's new ban sequence; with bans off (the
            // solo default) there is none, so the run can start right here.
            if (_practiceRestartPending && !found.ArtifactBans)
                StartRestartedRun();
        }

        // The server has reported the finished run and sent the restarted one, so the
        // new seed can start now.
        private void StartRestartedRun() {
            // Cleared before StartRun, so a failed start does not leave a restart pending for a
            // later MatchFound or BanState.
            _practiceRestartPending = false;
            if (!StartRun()) _hud.Toast("Could not find the Campaign gamemode.", Hud.DeltaColor(1), 5f);
        }

        private void OnStartCountdown(StartCountdown countdown) {
            var s = _session;
            // The go time is updated in every phase, but only Waiting moves to Countdown; a
            // session still Loading keeps its phase until the world is ready.
            if (s == null || s.MatchId != countdown.MatchId) return;
            s.SetGoIn(countdown.MsUntilGo);
            if (s.Phase == RacePhase.Waiting) { s.Phase = RacePhase.Countdown; Shot("countdown", 1.5f); }
        }

        private static Rival RivalOf(RaceSession s, byte racer) {
            // In a party the player's own racer number has no rival, and others map by number. In
            // a solo match every racer number maps to the single Primary rival.
            if (s == null || (racer == s.YourRacer && s.Party)) return null;
            return s.Party ? s.RivalFor(racer) : s.Primary;
        }

        private void OnOpponentState(OpponentState state) {
            var rival = RivalOf(_session, state.Racer);
            if (rival == null) return;
            // Attempt numbers only move forward. A rival on attempt 2 ignores attempt-1 states,
            // and an attempt-3 state resets the rival before it is applied.
            if (state.Attempt < rival.Attempt) return; // stale, from before a reset
            if (state.Attempt > rival.Attempt) rival.Reset(state.Attempt);
            rival.Last = state;
            rival.LastTime = Time.unscaledTime;
            rival.Ghost.SetTarget(state);
        }

        private void OnOpponentSplit(OpponentSplit split) {
            var s = _session;
            var rival = RivalOf(s, split.Racer);
            if (rival == null || split.Attempt < rival.Attempt) return;
            if (split.Attempt > rival.Attempt) rival.Reset(split.Attempt);

            // The earlier split at this index is looked up before SetSplit replaces it, so a
            // resend with the same time can be spotted afterwards.
            var existing = rival.Find(split.Index);
            var record = new SplitRecord { Index = split.Index, Level = split.Level, Region = split.Region, TimeMs = split.RaceTimeMs };
            rival.SetSplit(record);

            // Resends after a reconnection arrive for splits already on the books.
            if (existing != null && existing.TimeMs == split.RaceTimeMs) return;

            // Index 0 is the start split, and splits outside Racing are stored but not announced.
            if (s.Phase != RacePhase.Racing || split.Index <= 0) return;

            string key = rival.KeyOf(record);
            if (s.Party) {
                if (Time.unscaledTime >= _nextRanking) { _nextRanking = Time.unscaledTime + RankingInterval; UpdateRanking(s); }
                var mine = FindMine(s, key);
                // The gap is shown only while the player leads and this rival is the one they are
                // compared with. For example, they reach a split at 65000 ms and the player
                // reached it at 62000 ms, giving +3000.
                if (mine != null && _hud.CurrentPlace == 1 && s.Compare == rival)
                    _hud.Gaps(new[] { new Hud.Gap(rival.Name + " (2nd)", split.RaceTimeMs - mine.TimeMs, true) }, GapSeconds);
            }
            else if (!s.HaveReached(key)) {
                _hud.Toast(rival.Name + " reached " + Labels.Level(split.Level) + " at " + RaceFormat.Time(split.RaceTimeMs, 2), 4f);
            }
        }

        /// <summary>
        /// Returns the first of the player's splits with this key, or null when the player has not
        /// reached it.
        /// </summary>
        private static SplitRecord FindMine(RaceSession s, string key) {
            foreach (var mine in s.MySplits) if (mine.Key == key) return mine;
            return null;
        }

        private void OnOpponentAttempt(OpponentAttempt attempt) {
            var rival = RivalOf(_session, attempt.Racer);
            // Only a newer attempt resets the rival. Duplicates and stale attempts are ignored, so
            // the toast appears once per reset.
            if (rival == null || attempt.Attempt <= rival.Attempt) return;
            rival.Reset(attempt.Attempt);
            rival.Ghost.Clear();
            _hud.Toast(rival.Name + " reset (attempt " + attempt.Attempt + ")", 5f);
        }

        private void OnOpponentFinished(OpponentFinished finished) {
            var s = _session;
            var rival = RivalOf(s, finished.Racer);
            // The first finish report wins, matching the rule in OnRoster.
            if (rival == null || rival.Finished) return;
            rival.Finished = true;
            rival.FinishMs = finished.RaceTimeMs;
            rival.Status = RacerStatus.Finished;
            if (s.Party) {
                // The place is the number of finished rivals, including this one, plus the player
                // if they finished alive. For example, the player and one earlier rival finished,
                // so this rival is 3rd.
                int others = 0;
                foreach (var r in s.Rivals.Values) if (r.Finished) others++;
                if (s.MyFinishMs >= 0 && !s.Died && (s.Phase == RacePhase.Finished || s.Phase == RacePhase.Done)) others++;
                _hud.Toast(rival.Name + " finished " + Standings.Ordinal(others) + " in " + RaceFormat.Time(finished.RaceTimeMs, 2), 6f);
            }
            else _hud.Toast(rival.Name + " finished in " + RaceFormat.Time(finished.RaceTimeMs, 2), Hud.DeltaColor(1), 8f);
        }

        private void OnRacePaused(RacePaused paused) {
            var s = _session;
            if (s == null || s.MatchId != paused.MatchId || !s.IsActive) return;
            bool wasHeld = s.Held;
            // A RaceTimeMs of -1 means the pause carries no race time. Repeated pause messages
            // update the hold, but only the first one is logged and captured.
            s.Hold(paused.Reason, paused.SecondsLeft, paused.RaceTimeMs, paused.RaceTimeMs != -1);
            ApplyHold(s);
            if (!wasHeld) {
                Plugin.Log.LogInfo("Match paused: " + paused.Reason + " (" + paused.SecondsLeft + " s left)");
                Shot("paused", 1f);
            }
        }

        private void OnRaceResumed(RaceResumed resumed) {
            var s = _session;
            if (s == null || s.MatchId != resumed.MatchId || !s.IsActive) return;
            // Without a hold, a resume with no delay is taken as a new go time; any other resume
            // is ignored.
            if (!s.Held) {
                if (resumed.MsUntilResume <= 0) s.SetGoIn(resumed.MsUntilGo);
                return;
            }
            s.ScheduleResume(resumed.MsUntilGo, resumed.MsUntilResume);
            Plugin.Log.LogInfo("Match resumes in " + resumed.MsUntilResume + " ms at " + RaceFormat.Time(Math.Max(0, s.HeldRaceMs), 2));
            Shot("resuming", 0.5f);
        }

        private void OnLinkLost() {
            var s = _session;
            // Finished already: the result is what counts, and it has been reported.
            if (s == null || !s.IsActive || !s.HasGo || s.Phase == RacePhase.Finished) return;
            // The local hold lasts for the session's grace seconds and carries no race time from
            // the server.
            s.Hold("Lost connection to the WKSR client", s.GraceSeconds, 0, false);
            ApplyHold(s);
            Plugin.Log.LogInfo("Match paused: lost the WKSR client.");
        }

        private void UpdateHold(RaceSession s) {
            // The freeze is applied again every frame, so a hold that began before the world was
            // ready still freezes it once the world is ready.
            ApplyHold(s);
            if (!s.TryRelease()) return;
            Plugin.Log.LogInfo("Match resumed at " + RaceFormat.Time(Math.Max(0, s.RaceMs), 2));
            // The world is thawed only when released while racing in the race world. Waiting and
            // Countdown stay frozen until GoNow.
            if (s.Phase == RacePhase.Racing && RaceRules.InRaceWorld) GameBridge.ThawWorld();
        }

        private static void ApplyHold(RaceSession s) {
            // Does nothing outside the race world or before the world is ready, and freezes only
            // in Racing, Countdown or Waiting.
            if (!s.Held || !RaceRules.InRaceWorld || !GameBridge.IsWorldReady()) return;
            if (s.Phase == RacePhase.Racing || s.Phase == RacePhase.Countdown || s.Phase == RacePhase.Waiting)
                GameBridge.FreezeWorld();
        }

        private void ReplayRun(RaceSession s) {
            // Nothing is replayed until an attempt has begun and the run is racing or finished.
            if (!s.AttemptBegun || (s.Phase != RacePhase.Racing && s.Phase != RacePhase.Finished)) return;
            // Attempt 1 is not announced, matching BeginAttempt, which sends AttemptStarted only
            // for later attempts.
            if (s.Attempt > 1) _link.Send(new AttemptStarted { Attempt = s.Attempt, RaceTimeMs = s.AttemptStartMs });
            foreach (var split in s.MySplits)
                _link.Send(new SplitReached { Attempt = s.Attempt, Index = split.Index, Level = split.Level, Region = split.Region, RaceTimeMs = split.TimeMs });
            if (RaceConfig.Verbose) Plugin.Log.LogDebug("Replayed attempt " + s.Attempt + " with " + s.MySplits.Count + " splits.");
        }

        private void OnMatchResult(MatchResult result) {
            var s = _session;
            if (s == null || s.MatchId != result.MatchId) return;
            // The race time is fixed at the result, never below zero.
            s.EndRaceMs = Math.Max(0, s.RaceMs);
            s.Result = result;
            s.Phase = RacePhase.Done;
            // Clearing the hold and any pending resume stops UpdateHold from freezing the world
            // again after the thaw.
            s.Held = false;
            s.ResumePending = false;
            s.DoneUntil = Time.unscaledTime + ResultSeconds;
            GameBridge.ThawWorld();
            ClearGhosts(s);
            Shot("result", 1f);
            Plugin.Log.LogInfo("Match over: " + result.Outcome + " - " + result.Reason);
        }

        // ------------------------------------------------------------------
        // Running the race
        // ------------------------------------------------------------------

        private bool StartRun() {
            // Returns false when there is no session or no Campaign gamemode; callers then show a
            // toast or try again later.
            var s = _session;
            var gamemode = GameBridge.FindCampaign();
            if (s == null || gamemode == null) return false;

            RaceRules.Begin(gamemode, s.Seed, s.Competitive);
            RaceGuarantees.Rules = s.Rules;
            // Two static CL_SaveManager fields are reset by name through reflection. SetStatic
            // skips any field it cannot find.
            SetStatic(typeof(CL_SaveManager), "isSavedRun", false);
            SetStatic(typeof(CL_SaveManager), "loadSessionSaveOnLoad", false);
            GameBridge.ClearFreezeFlags();

            s.WorldInitialized = false;
            // Loading waits for OnWorldInitializing to set WorldInitialized and for the world to
            // report ready.
            s.Phase = RacePhase.Loading;
            GameBridge.BeginSeededRun(gamemode, s.Seed);
            return true;
        }

        // Fires inside GameLoop.StartRun, before the world is populated.
        public void OnWorldInitializing() {
            // Cleared first, so a run rejected below is never treated as the race world.
            RaceRules.InRaceWorld = false;

            var s = _session;
            // A run started outside any match must not inherit one.
            if (s == null || s.Phase == RacePhase.Done) { RaceRules.End(); return; }

            var gamemode = CL_GameManager.gamemode;
            // Another gamemode gets a toast and is left out of the race world; the session's phase
            // does not change.
            if (gamemode == null || !string.Equals(gamemode.gamemodeName, GameBridge.CampaignModeName, StringComparison.OrdinalIgnoreCase)) {
                _hud.Toast("Matches are played on the Campaign gamemode.", Hud.DeltaColor(1), 6f);
                return;
            }

            RaceRules.Begin(gamemode, s.Seed, s.Competitive);
            RaceGuarantees.Rules = s.Rules;
            // The match seed is applied here, before the world is populated, so every racer's
            // world is built from the same seed.
            GameBridge.ApplySeed(s.Seed);
            RaceRules.InRaceWorld = true;
            GameBridge.ClearFreezeFlags();
            s.AutoStartPending = false;
            s.WorldInitialized = true;
            // A finished run keeps its phase; anything else waits for the world to load.
            if (s.Phase != RacePhase.Finished) s.Phase = RacePhase.Loading;
            // Held matches freeze once the world is ready, via ApplyHold.
        }

        private void OnWorldReady(RaceSession s) {
            // Cleared so the Loading check in UpdateSession calls this only once per load.
            s.WorldInitialized = false;
            int count;
            // The fingerprint and level count go to the server in MatchReady.
            s.WorldHash = GameBridge.WorldFingerprint(out count);
            s.LevelCount = count;
            Plugin.Log.LogInfo("World ready: " + count + " levels, fingerprint " + s.WorldHash.ToString("X8"));
            RaceGuarantees.LogFirstLevel();

            // There are three cases: a first load waits frozen for everyone, a load after GO
            // starts racing at once, and a reload before GO goes back to Countdown or Waiting.
            if (!s.ReadySent && !s.HasGo) {
                // First time the world is ready: report it and wait for the others.
                s.Phase = RacePhase.Waiting;
                GameBridge.FreezeWorld();
                // A zero retry time makes the Waiting branch resend on its first frame.
                _nextRetry = 0f;
                SendReady(s);
                // Screenshot the ready check only when there is one to show.
                if (s.ReadySeconds > 0) Shot("ready-check", 2f);
            }
            else if (s.HasGo && s.RaceMs >= 0) {
                // Resume path: the match has already begun, so just go.
                BeginAttempt(s);
            }
            else {
                // A known go time that is still in the future means Countdown; with no go time yet
                // the session waits.
                s.Phase = s.HasGo ? RacePhase.Countdown : RacePhase.Waiting;
                GameBridge.FreezeWorld();
                if (!s.ReadySent) SendReady(s);
            }
            // A hold that arrived during loading freezes the new world here.
            ApplyHold(s);
        }

        private void GoNow(RaceSession s) {
            // The world was frozen in OnWorldReady, so it is thawed just before the attempt
            // begins.
            GameBridge.ThawWorld();
            _hud.Flash(s.RankedSolo ? "RANKED SOLO" : s.Practice ? "UNRANKED" : "MATCH STARTED", "GO!", Hud.DeltaColor(-1));
            BeginAttempt(s);
            Shot("racing", 5f);
            Shot("racing-later", 20f);
        }

        private void BeginAttempt(RaceSession s) {
            // The first attempt keeps its number, and every later one counts up: a run begun twice
            // is on attempt 2, and the server is told with AttemptStarted.
            bool wasBegun = s.AttemptBegun;
            if (wasBegun) s.Attempt++;
            s.AttemptBegun = true;
            s.Phase = RacePhase.Racing;
            s.ClearMySplits();
            s.SeenLevels.Clear();
            s.MyFinishMs = -1;
            // The game clock starts at the match's real time.
            GameBridge.SetGameTime(Math.Max(0, s.RealMs));
            s.OnGameClock = true;
            s.AttemptStartMs = Math.Max(0, s.RaceMs);
            // A zero send time makes SendState send right away on the first Racing frame.
            _nextState = 0f;
            if (wasBegun) _link.Send(new AttemptStarted { Attempt = s.Attempt, RaceTimeMs = s.AttemptStartMs });

            // The level we start in.
            var start = CurrentLevel();
            if (start != null) AddSplit(s, start, isStart: true);
        }

        // Called by Patches.
        public void OnLevelEntered(M_Level level) {
            var s = _session;
            // Level entries count only while racing in the race world.
            if (s == null || s.Phase != RacePhase.Racing || level == null || !RaceRules.InRaceWorld) return;
            AddSplit(s, level, isStart: false);
        }

        private void AddSplit(RaceSession s, M_Level level, bool isStart) {
            int id = level.GetInstanceID();
            // Levels are keyed by Unity instance id, so entering a level again adds no second
            // split.
            if (!s.SeenLevels.Add(id)) return; // already recorded

            // Splits are numbered in order, starting at 0. The region falls back from subregion to
            // region to an empty string.
            var split = new SplitRecord {
                Index = s.MySplits.Count,
                Level = level.levelName,
                Region = level.subRegion != null ? level.subRegion.subregionName : level.region != null ? level.region.regionName : "",
                TimeMs = Math.Max(0, s.RaceMs),
            };
            s.AddMySplit(split);
            _link.Send(new SplitReached { Attempt = s.Attempt, Index = split.Index, Level = split.Level, Region = split.Region, RaceTimeMs = split.TimeMs });
            if (!isStart) Shot("split", 0.8f);

            // Party gaps are shown on level entries, not on the start split.
            if (!isStart && s.Party) ShowPartyGaps(s, split);
        }

        private void ShowPartyGaps(RaceSession s, SplitRecord mine) {
            // Moves the shared ranking throttle forward, since the ranking is recomputed here.
            _nextRanking = Time.unscaledTime + RankingInterval;
            UpdateRanking(s);
            var order = s.Ranking();
            int place = RaceSession.PlaceOf(order, s.YourRacer);
            // Place 1 means there is no one ahead; place 0 means the player is not in the order.
            if (place <= 1) return; // leading the field: nothing ahead to gap against

            var gaps = new List<Hud.Gap>();
            // order is 0-based and places are 1-based, so order[place - 2] is the racer just
            // ahead. Place 3 compares with order[1] (2nd) and also with order[0] (1st).
            var compare = s.RivalFor((byte)order[place - 2].Racer);
            string key = mine.Key;
            var theirs = compare.FindAt(key);
            // A positive gap means the player is behind: 62000 ms against their 60000 ms shows
            // +2000. A rival with no split at this key gets no gap.
            if (theirs != null) gaps.Add(new Hud.Gap(compare.Name + " (" + Standings.Ordinal(place - 1) + ")", mine.TimeMs - theirs.TimeMs, false));

            // From 3rd place down the leader is also shown; in 2nd, the racer just ahead already
            // is the leader.
            if (place > 2) {
                var leader = s.RivalFor((byte)order[0].Racer);
                var leaders = leader.FindAt(key);
                if (leaders != null) gaps.Add(new Hud.Gap(leader.Name + " (1st)", mine.TimeMs - leaders.TimeMs, false));
            }

            if (gaps.Count > 0) _hud.Gaps(gaps.ToArray(), GapSeconds);
        }

        // Called by Patches when the run is won.
        public void OnLocalWin() {
            var s = _session;
            // Wins outside Racing are ignored, so a finish is reported once.
            if (s == null || s.Phase != RacePhase.Racing) return;
            // On the game clock the finish time comes from the game itself; otherwise it is the
            // match race time.
            s.MyFinishMs = s.OnGameClock ? GameBridge.FinishTimeMs() : Math.Max(0, s.RaceMs);
            s.MyFinishRealMs = Math.Max(0, s.RealMs);
            s.Phase = RacePhase.Finished;
            // The first send happens now, and the Finished phase resends every RetryInterval until
            // a result comes.
            _nextRetry = Time.unscaledTime + RetryInterval;
            SendFinish(s);
            _hud.Flash("FINISHED", RaceFormat.Time(s.MyFinishMs, 2), Hud.DeltaColor(-1));
        }

        // Called by Patches when the player dies.
        public void OnLocalDeath() {
            var s = _session;
            // Deaths are ignored while held, as well as outside Racing or the race world.
            if (s == null || s.Phase != RacePhase.Racing || !RaceRules.InRaceWorld || s.Held) return;
            s.Died = true;
            s.DeathCause = Patches.LastDeathCause ?? "";
            s.DeathText = GameBridge.DeathText(s.DeathCause);
            s.MyFinishMs = Math.Max(0, s.RaceMs);
            s.Phase = RacePhase.Finished;
            _nextRetry = Time.unscaledTime + RetryInterval;
            SendDied(s);
            _hud.Flash(string.IsNullOrEmpty(s.DeathText) ? "YOU DIED" : s.DeathText, RaceFormat.Time(s.MyFinishMs, 2), Hud.DeltaColor(1));
            Plugin.Log.LogInfo("Died at " + RaceFormat.Time(s.MyFinishMs, 2) + " (" + s.DeathCause + ": " + s.DeathText + ")");
        }

        // A restart counts as a reset, and match resetting is off: one attempt.
        public bool AllowGameRestart() {
            var s = _session;
            // Returning true lets the game restart as usual; this is always the case with no
            // session or outside the race world.
            if (s == null || !RaceRules.InRaceWorld) return true;
            // Practice restarts never run locally. The server is asked for a new run instead, and
            // the game's restart is blocked.
            if (s.Practice) {
                RequestPracticeRestart(s);
                return false;
            }
            if (s.Phase == RacePhase.Done) return true;
            _hud.Toast("Restarts are off in matches: one run, finish it or die trying. " + RaceConfig.ForfeitKey.Value + " twice forfeits.", Hud.DeltaColor(1), 5f);
            return false;
        }

        // A resettable run ends here: the servers restart it on a new seed.
        private void RequestPracticeRestart(RaceSession s) {
            // Needs a live link, and is refused during bans.
            if (!_link.Connected) {
                _hud.Toast("WKSR is not connected, so the run cannot restart.", Hud.DeltaColor(1), 4f);
                return;
            }
            if (s.Phase == RacePhase.Banning) {
                _hud.Toast("Artifact bans first.", Hud.DeltaColor(1), 3f);
                return;
            }
            // Marks a restart as pending. StartRestartedRun starts the new run when MatchFound or
            // a finished BanState comes in.
            _practiceRestartPending = true;
            _link.Send(new PracticeRestart { MatchId = s.MatchId });
            Plugin.Log.LogInfo("Restart requested for " + (s.RankedSolo ? "the ranked solo run" : "the unranked run") + " on seed " + s.Seed + ".");
            _hud.Toast("Restarting the run...", 3f);
        }

        private void EndSession() {
            // Ghost objects are destroyed before the session is dropped, and the world is thawed
            // in case a hold or ready check left it frozen.
            DestroyGhosts(_session);
            _session = null;
            GameBridge.ThawWorld();
        }

        // Back to the main menu while the match is still on. Say so.
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
            // Only the menu scene matters. Leaving the race world clears the race flag, freezes
            // and ghosts for any session.
            if (scene.name != GameBridge.MenuScene) return;
            RaceRules.InRaceWorld = false;
            GameBridge.ClearFreezeFlags();
            ClearGhosts(_session);
            var s = _session;
            // A session with no session or one that is Done ends here, along with its rules.
            if (s == null || s.Phase == RacePhase.Done) { _session = null; RaceRules.End(); return; }
            // Banning, Starting and Finished keep their phase, so a finished run stays finished
            // and keeps resending its result.
            if (s.Phase == RacePhase.Banning || s.Phase == RacePhase.Starting || s.Phase == RacePhase.Finished) return;

            // Other phases drop back to Starting, and auto-start is cancelled until a reported
            // restart asks for it again.
            s.Phase = RacePhase.Starting;
            s.AutoStartPending = false;
            string key = RaceConfig.JoinKey.Value.ToString();
            if (s.Practice) _hud.Toast("Back on the menu. Press " + key + " for a fresh practice run.", 8f);
            else if (s.AttemptBegun) _hud.Toast("You left the match world, and restarts are off in matches. Press " + RaceConfig.ForfeitKey.Value + " twice to forfeit.", Hud.DeltaColor(1), 10f);
            else _hud.Toast("Back on the menu. Press " + key + " to rejoin the match.", 8f);
            // The match continues; stay in Starting and let the run be started again.
        }

        private void SendReady(RaceSession s) {
            // ReadySent tells OnWorldReady whether this load is the first one.
            s.ReadySent = true;
            _link.Send(new MatchReady { MatchId = s.MatchId, WorldHash = s.WorldHash, LevelCount = s.LevelCount });
        }

        private void PressReady(RaceSession s) {
            if (!_link.Connected) { _hud.Toast("WKSR is not connected.", Hud.DeltaColor(1), 3f); return; }
            s.ReadyPressed = true;
            // Moves the Waiting resend back a full interval, since PlayerReady goes out right now.
            _nextRetry = Time.unscaledTime + RetryInterval;
            _link.Send(new PlayerReady { MatchId = s.MatchId });
            _hud.Toast("Ready! The countdown starts when everyone is ready.", Hud.DeltaColor(-1), ConfirmWindow);
        }

        private void SendDied(RaceSession s) {
            _link.Send(new PlayerDied { Attempt = s.Attempt, RaceTimeMs = s.MyFinishMs, Cause = s.DeathCause ?? "", Text = s.DeathText ?? "" });
        }

        private void SendFinish(RaceSession s) {
            _link.Send(new PlayerFinished { Attempt = s.Attempt, RaceTimeMs = s.MyFinishMs, RealTimeMs = s.MyFinishRealMs, Cheated = s.Cheated });
        }

        private void SendState(RaceSession s) {
            // Sends at most once per StateInterval, and only while connected. Nothing is sent when
            // the player cannot be read.
            if (Time.unscaledTime < _nextState || !_link.Connected) return;
            _nextState = Time.unscaledTime + StateInterval;
            if (!GameBridge.TryReadPlayer(_stateMessage)) return;
            _stateMessage.Attempt = s.Attempt;
            _stateMessage.RaceTimeMs = Math.Max(0, s.RaceMs);
            _link.Send(_stateMessage);
        }

        // ------------------------------------------------------------------
        // Artifact bans (server-managed sequence)
        // ------------------------------------------------------------------

        private void OnBanState(BanState state) {
            var s = _session;
            if (s == null || s.MatchId != state.MatchId) return;
            // A turn prompt is shown only on the change to the player's turn, not on every
            // repeated state during it.
            bool wasMyTurn = s.Bans != null && s.Bans.YourTurn;
            s.Bans = state;
            s.BansReceivedAt = Time.unscaledTime;
            // Every new state allows a new pick, so a pick is sent at most once per state
            // received.
            s.BanPickSent = false;
            if (state.YourTurn && !wasMyTurn) {
                s.BanCursor = FirstBannable(state, 0, 1);
                _hud.Toast("Your turn to ban an artifact.", Hud.DeltaColor(-1), 4f);
            }

            // Bans apply only when the sequence is done. A session that has already left Banning,
            // such as after a relayed restart, keeps its phase.
            if (!state.Done) return;
            ArtifactBans.Set(state.Banned);
            if (s.Phase != RacePhase.Banning) return; // already past it (a relayed restart)

            s.Phase = RacePhase.Starting;
            // A restarted run can follow the old one straight back to the menu.
            if (s.Practice && _practiceRestartPending) StartRestartedRun();
            var banned = new List<string>();
            // Banned and BannedBy are read as parallel lists, paired by index.
            for (int i = 0; i < state.Banned.Count; i++)
                banned.Add(ArtifactBans.Label(state.Banned[i]) + " (" + state.BannedBy[i] + ")");
            string text = banned.Count == 0 ? "No artifacts banned." : "Banned: " + string.Join(", ", banned);
            _hud.Toast(text, 8f);
            Plugin.Log.LogInfo("Artifact bans done. " + text);
        }

        private void UpdateBans(RaceSession s) {
            // Restarted runs arrive with no bans pending, so a player who is already
            // here has no pool. Re-report on a timer until WKSR has one for us.
            if ((s.Bans == null || (!s.Bans.Done && s.Bans.Pool.Count == 0)) && Time.unscaledTime >= s.NextBanReady && _link.Connected) {
                // The timer moves forward even when Pool returns null, so the pool is checked
                // again at most every 3 seconds.
                var pool = ArtifactBans.Pool();
                s.NextBanReady = Time.unscaledTime + 3f;
                if (pool != null) _link.Send(new BanReady { MatchId = s.MatchId, Pool = new List<string>(pool) });
            }

            var bans = s.Bans;
            if (bans == null || bans.Done || !bans.YourTurn || s.BanPickSent || bans.Pool.Count == 0) return;
            if (ChatInputBlock.Active) return; // the chat box owns the keyboard

            // Number keys pick straight from the list. The top row and the keypad both
            // work, and jump straight to that entry rather than moving the cursor.
            int count = bans.Pool.Count;
            // Only as many keys work as there are pool entries. With 12 entries only the first 9
            // can be picked by number; the rest use the cursor.
            for (int n = 0; n < NumberKeys.Length && n < count; n++) {
                if (Input.GetKeyDown(NumberKeys[n]) || Input.GetKeyDown(KeypadKeys[n])) { PickBan(s, n); return; }
            }

            // An empty item tells the server this player bans nothing.
            if (Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Keypad0) || Input.GetKeyDown(KeyCode.Backspace)) {
                SendBan(s, ""); // no ban
                return;
            }

            // The cursor wraps around and skips banned entries in the direction it moves.
            if (Input.GetKeyDown(KeyCode.UpArrow)) s.BanCursor = FirstBannable(bans, s.BanCursor - 1, -1);
            if (Input.GetKeyDown(KeyCode.DownArrow)) s.BanCursor = FirstBannable(bans, s.BanCursor + 1, +1);
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) PickBan(s, s.BanCursor);
        }

        private void PickBan(RaceSession s, int index) {
            var bans = s.Bans;
            // Out-of-range or already banned entries are ignored, so a bad key press sends
            // nothing.
            if (index < 0 || index >= bans.Pool.Count || bans.Banned.Contains(bans.Pool[index])) return;
            SendBan(s, bans.Pool[index]);
        }

        private void SendBan(RaceSession s, string item) {
            s.BanPickSent = true;
            _link.Send(new BanPick { MatchId = s.MatchId, Item = item });
        }

        private static int FirstBannable(BanState state, int from, int step) {
            int n = state.Pool.Count;
            for (int i = 0; i < n; i++) {
                // Wraps in both directions. With n = 5, from = -1 and step -1, the first index is
                // ((-1 % 5) + 5) % 5 = 4. Returns 0 when the pool is empty or everything in it is
                // banned.
                int index = ((from + i * step) % n + n) % n;
                if (!state.Banned.Contains(state.Pool[index])) return index;
            }
            return 0;
        }

        private void HandleHotkeys() {
            // Typing a message: the keys belong to the chat box, not to the race.
            if (_chat.Typing || ChatInputBlock.Active) return;

            // The chat key does nothing while the console is open or the game is paused.
            if (Input.GetKeyDown(RaceConfig.ChatKey.Value) && !CommandConsole.IsConsoleVisible()
                && !(CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused)) {
                _chat.Open();
                Shot("chat-typing", 1.5f);
                return;
            }

            if (Input.GetKeyDown(RaceConfig.SplitsKey.Value)) RaceConfig.ShowSplits.Value = !RaceConfig.ShowSplits.Value;
            // Ghost visibility is read from the config each frame by UpdateGhost, so toggling it
            // takes effect on the next frame.
            if (Input.GetKeyDown(RaceConfig.GhostKey.Value)) { RaceConfig.ShowGhost.Value = !RaceConfig.ShowGhost.Value; _hud.Toast("Ghost " + (RaceConfig.ShowGhost.Value ? "on" : "off"), 2f); }

            if (Input.GetKeyDown(RaceConfig.JoinKey.Value)) OnJoinKey();
            if (Input.GetKeyDown(RaceConfig.ForfeitKey.Value)) OnForfeitKey();
        }

        private void OnJoinKey() {
            // Practice sessions have their own rules. Otherwise the checks run in order: no match,
            // finished, bans, ready check, countdown, hold, and attempt already begun.
            var session = _session;
            if (session != null && session.Practice) { OnPracticeJoinKey(session); return; }
            if (session == null || session.Phase == RacePhase.Done) {
                _hud.Toast("No active match. Use the WKSR client to find a match.", 4f);
                return;
            }
            if (session.Phase == RacePhase.Finished) return;
            if (session.Phase == RacePhase.Banning) {
                _hud.Toast("Artifact bans first. The match world loads when they are done.", Hud.DeltaColor(1), ConfirmWindow);
                return;
            }
            // Ready check: the same key reports you ready (no extra confirmation -
            // the wait is the deterrent for pressing it without being there).
            if (session.Phase == RacePhase.Waiting && session.ReadySeconds > 0) {
                if (!session.ReadyPressed) PressReady(session);
                else _hud.Toast("You are ready. Waiting for the others.", 2f);
                return;
            }
            if (session.Phase == RacePhase.Countdown) return; // reporting ready already, or waiting for GO!

            // Paused: nothing can restart until the match resumes.
            if (session.Held) {
                _hud.Toast("The match is paused. You can restart once it resumes.", Hud.DeltaColor(1), 3f);
                return;
            }
            // Mid-match and alive: resetting is out, per the rules.
            if (session.AttemptBegun) {
                _hud.Toast("Restarts are off in matches: one run, finish it or die trying. " + RaceConfig.ForfeitKey.Value + " twice forfeits.", Hud.DeltaColor(1), 4f);
                Plugin.Log.LogInfo("Restart key pressed during a match: restarts are off.");
                return;
            }
            // Guard against pressing it in the race map by accident.
            if (GameBridge.InMenu || Time.unscaledTime < _joinConfirmUntil) {
                _joinConfirmUntil = 0f;
                if (!StartRun()) _hud.Toast("Could not find the Campaign gamemode.", Hud.DeltaColor(1), 5f);
            }
            else {
                _joinConfirmUntil = Time.unscaledTime + ConfirmWindow;
                _hud.Toast("Press " + RaceConfig.JoinKey.Value + " again to leave this run and join the match.", Hud.DeltaColor(1), ConfirmWindow);
            }
        }

        // In a practice run the join key does what the button advertises: it starts
        // this mode's run, and once one is in progress it starts a fresh one.
        private void OnPracticeJoinKey(RaceSession s) {
            if (s.Phase == RacePhase.Banning) {
                _hud.Toast("Artifact bans first. The world loads when they are done.", Hud.DeltaColor(1), ConfirmWindow);
                return;
            }
            // Before any attempt, the key starts this run the same way as in a match.
            if (!s.AttemptBegun && (GameBridge.InMenu || Time.unscaledTime < _joinConfirmUntil)) {
                _joinConfirmUntil = 0f;
                if (!StartRun()) _hud.Toast("Could not find the Campaign gamemode.", Hud.DeltaColor(1), 5f);
                return;
            }
            // Once an attempt has begun, a restart goes through at once from the menu or after the
            // run ends; mid-run it needs a second press.
            if (s.AttemptBegun && (GameBridge.InMenu || s.Phase == RacePhase.Done || s.Phase == RacePhase.Finished
                || Time.unscaledTime < _joinConfirmUntil)) {
                _joinConfirmUntil = 0f;
                RequestPracticeRestart(s);
            }
            else {
                _joinConfirmUntil = Time.unscaledTime + ConfirmWindow;
                _hud.Toast("Press " + RaceConfig.JoinKey.Value + " again for a fresh run.", ConfirmWindow);
            }
        }

        private void OnForfeitKey() {
            var s = _session;
            if (s == null || s.Phase == RacePhase.Done) return;
            // Forfeit always needs a second press within ConfirmWindow, and it does nothing
            // without a session or after Done.
            if (Time.unscaledTime < _forfeitConfirmUntil) {
                _forfeitConfirmUntil = 0f;
                _link.Send(new PlayerForfeit());
                _hud.Toast(s.Practice ? "Ending the practice run..." : "Forfeiting...", Hud.DeltaColor(1), 4f);
            }
            else {
                _forfeitConfirmUntil = Time.unscaledTime + ConfirmWindow;
                _hud.Toast("Press " + RaceConfig.ForfeitKey.Value + (s.Practice ? " again to end the practice run." : " again to forfeit the match."), Hud.DeltaColor(1), ConfirmWindow);
            }
        }

        // ------------------------------------------------------------------

        private static M_Level CurrentLevel() {
            // Returns null when the loader, its current level info or the level is missing.
            var loader = WorldLoader.instance;
            if (loader == null) return null;
            var info = loader.GetCurrentLevel();
            return info != null ? info.GetLevel() : null;
        }

        private static void SetStatic(Type type, string field, object value) {
            // A field that cannot be found is skipped without any error.
            var f = AccessTools.Field(type, field);
            if (f != null) f.SetValue(null, value);
        }
    }
}
