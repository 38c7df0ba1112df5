/*
 * Draws the race overlay on a screen-space canvas that this class creates and owns. Other code
 * pushes state in through SetVoice, SetPlace, Gaps, Toast and Flash, then calls Draw once per
 * frame. Draw sizes the canvas and resets the pools in Begin, walks the session phase into the
 * matching Draw* helpers, and hides unused pool entries in End. Labels, panels and speaker icons
 * are reused by position in each frame's draw order. Strings that would otherwise be rebuilt every
 * frame are cached in Memo fields, on the rival, or in static per-value caches.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using FenroNor.Protocol;

namespace FenroNor.Mod
{
    // The on-screen race overlay: one screen-space canvas of its own, redrawn
    // immediate-mode every frame. Labels, panels and icons are pooled and
    // reused in draw order; whatever a frame does not use is hidden.
    internal sealed class Hud
    {
        // The game's own font, looked up by name.
        private const string GameFontName = "Ticketing SDF";

        // Palette: green when ahead, red when behind, each in a strong and a
        // muted shade.
        private static readonly Color AheadGaining = new Color(0.16f, 0.90f, 0.36f);
        private static readonly Color AheadLosing = new Color(0.50f, 0.86f, 0.60f);
        private static readonly Color BehindGaining = new Color(0.90f, 0.50f, 0.46f);
        private static readonly Color BehindLosing = new Color(1.00f, 0.22f, 0.16f);
        /// <summary>
        /// Ahead and Behind are the strong shades. They are used wherever only the sign of a gap
        /// matters, not its trend.
        /// </summary>
        private static readonly Color Ahead = AheadGaining;
        private static readonly Color Behind = BehindLosing;

        private static readonly Color Neutral = new Color(0.92f, 0.92f, 0.92f);
        private static readonly Color Dim = new Color(1f, 1f, 1f, 0.5f);
        private static readonly Color Warning = new Color(1f, 0.8f, 0.30f);
        /// <summary>
        /// Translucent blue bar behind the selected or current row: the ban cursor, the split in
        /// progress and your line in party standings.
        /// </summary>
        private static readonly Color CurrentRow = new Color(0.25f, 0.50f, 1f, 0.3f);
        private static readonly Color SpeakerLit = new Color(1f, 0.85f, 0.40f, 1f);
        private static readonly Color SpeakerDim = new Color(1f, 1f, 1f, 0.3f);

        /// <summary>
        /// Newest last, at most four entries. Toast drops the oldest and DrawToasts drops the
        /// expired ones.
        /// </summary>
        private readonly List<ToastEntry> _toasts = new List<ToastEntry>();
        /// <summary>
        /// Never null: Gaps swaps a null argument for an empty array, so DrawPosition can iterate
        /// without a check.
        /// </summary>
        private Gap[] _gaps = new Gap[0];
        /// <summary>
        /// Unscaled time at which the gap lines vanish. The same value drives their fade.
        /// </summary>
        private float _gapsUntil;
        private VoiceActivity _voice;
        /// <summary>
        /// Party placing as last reported by SetPlace. It is only read while drawing a party race.
        /// </summary>
        private int _place;
        private int _placeOf;
        private bool _placeUnknown;
        /// <summary>
        /// The big centered message set by Flash. It shows until _flashUntil, three seconds after
        /// the call.
        /// </summary>
        private string _flashTitle = "";
        private string _flashValue = "";
        private Color _flashColor;
        private float _flashUntil;

        /// <summary>
        /// Owns every pooled label, panel, icon and the arrow as children, so destroying it removes
        /// them all.
        /// </summary>
        private GameObject _root;
        private RectTransform _canvas;
        private CanvasScaler _scaler;
        private TMP_FontAsset _font;
        private Material _material;
        private Sprite _speakerQuiet;
        private Sprite _speakerLoud;
        /// <summary>
        /// Canvas size in reference units, recomputed every frame in EnsureCanvas. All layout
        /// coordinates are measured from the top-left, with y running down.
        /// </summary>
        private float _vw;
        private float _vh;

        /// <summary>
        /// Cached strings, each rebuilt only when the values it was keyed on change. These are
        /// mutable structs in non-readonly fields, so Is/Set act on the field itself rather than on
        /// a copy.
        /// </summary>
        private Memo _header;
        private Memo _attempt;
        private Memo _placeText;
        private Memo _partyText;
        private Memo _versus;
        /// <summary>
        /// The ClientStatus object _statusText was built from. It is compared by reference, so the
        /// text is rebuilt only when a different object is passed in.
        /// </summary>
        private ClientStatus _statusFor;

        public int CurrentPlace { get { return _place; } }

        public void SetVoice(VoiceActivity voice) { _voice = voice; }

        /// <summary>
        /// Reads _voice into a local once, so the null check and the lookup use the same object.
        /// </summary>
        private bool Talking(byte racer)
        {
            VoiceActivity voice = _voice;
            return voice != null && voice.Racers.Contains(racer);
        }

        /// <summary>
        /// The unknown flag takes precedence over the number when drawing: the place shows as "?"
        /// in amber.
        /// </summary>
        public void SetPlace(int place, int of, bool unknown)
        {
            _place = place;
            _placeOf = of;
            _placeUnknown = unknown;
        }

        /// <summary>
        /// seconds is a lifetime from now on the unscaled clock. For example, 4 gives four seconds
        /// of gap lines, the last 0.6 s fading out.
        /// </summary>
        public void Gaps(Gap[] gaps, float seconds)
        {
            _gaps = gaps ?? new Gap[0];
            _gapsUntil = Time.unscaledTime + seconds;
        }

        public void Toast(string text, float seconds = 5f) { Toast(text, Neutral, seconds); }
        /// <summary>
        /// The list is capped at four. A fifth toast pushes out the oldest one even if it has not
        /// expired.
        /// </summary>
        public void Toast(string text, Color color, float seconds = 5f)
        {
            _toasts.Add(new ToastEntry { Text = text, Color = color, Until = Time.unscaledTime + seconds });
            if (_toasts.Count > 4) _toasts.RemoveAt(0);
        }

        /// <summary>
        /// Each call replaces any flash still showing and restarts its three-second lifetime.
        /// </summary>
        public void Flash(string title, string value, Color color)
        {
            _flashTitle = title;
            _flashValue = value;
            _flashColor = color;
            _flashUntil = Time.unscaledTime + 3f;
        }

        // Ahead is green, behind is red.
        public static Color DeltaColor(int deltaMs) { return deltaMs <= 0 ? Ahead : Behind; }

        /// <summary>
        /// Clears _root so the next EnsureCanvas builds a fresh canvas and empties the pools that
        /// pointed at the destroyed children.
        /// </summary>
        public void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _root = null;
        }

        // Call once per frame.
        public void Draw(RaceSession s, ChatBox chat, ClientStatus client, bool linkUp, bool inMenu, string mismatch)
        {
            // EnsureCanvas also recomputes _vw/_vh from the current screen and HUD scale, so every
            // helper below lays out against this frame's canvas size.
            if (!EnsureCanvas()) return;

            // Begin must pair with End. The try/finally makes End run even if a draw step throws,
            // so stale entries from the previous frame are still hidden.
            Begin();
            try
            {
                // The mismatch banner is independent of the session and shows on top of whatever
                // else this frame draws.
                if (mismatch != null) DrawMismatch(mismatch);
                // Without a session, the status line is drawn only in the menus. In-game with no
                // session, only chat, voice and toasts remain.
                if (s == null)
                {
                    if (inMenu) DrawClientStatus(linkUp, client);
                }
                else DrawSession(s, linkUp, inMenu);

                // Chat, the voice icon and toasts are drawn in every state, after the session
                // content.
                DrawChat(chat);
                DrawVoice();
                DrawToasts();
            }
            finally
            {
                // Hides every pooled element with an index at or above this frame's use count.
                End();
            }
        }

        // A version mismatch differs from an ordinary refusal in that there is
        // nothing to queue: every queue would be refused the same way until one
        // side updates. Tell the racer which side is old.
        private void DrawMismatch(string text)
        {
            // A dark red panel 840 wide, centered at the top of the canvas, with a title line and
            // one detail line.
            float center = _vw / 2f;
            Panel(center - 420, 14, 840, 58, new Color(0.35f, 0.02f, 0.02f, 0.85f));
            Label(center - 420, 18, 840, 26, "VERSION MISMATCH", 22, Behind, TextAlignmentOptions.Center);
            // Strips a leading "VERSION MISMATCH" and any following colons or spaces, so the title
            // is not repeated. For example, "VERSION MISMATCH: update the mod" becomes "update the
            // mod". Any other text is shown whole.
            string detail = text.StartsWith("VERSION MISMATCH", StringComparison.Ordinal)
                ? text.Substring("VERSION MISMATCH".Length).TrimStart(':', ' ') : text;
            Label(center - 410, 44, 820, 22, detail, 14, Neutral, TextAlignmentOptions.Center);
        }

        // The one line shown in the menus when no race is loaded.
        private void DrawClientStatus(bool linkUp, ClientStatus client)
        {
            // Three cases: no link, link without a status object, and a full status built from
            // name, rating and either Info or the phase name when Info is empty.
            string text;
            if (!linkUp) text = "WKSR client not running";
            else if (client == null) text = "WKSR client connected";
            else
            {
                if (!ReferenceEquals(_statusFor, client))
                {
                    _statusFor = client;
                    _statusText = "WKSR: " + client.PlayerName + " (" + client.Rating + ") - "
                        + (string.IsNullOrEmpty(client.Info) ? client.Phase.ToString() : client.Info);
                }
                text = _statusText;
            }

            // Fixed top-left line at 55% white. Client-supplied text goes through Label, which
            // drops any '<'.
            Label(16, 10, 700, 20, text, 14, new Color(1, 1, 1, 0.55f), TextAlignmentOptions.Left);
        }

        private void DrawSession(RaceSession s, bool linkUp, bool inMenu)
        {
            // The phase chain draws at most one pre-race screen. The splits, result, pause,
            // markers, banners and footer blocks below are checked separately and can stack with
            // it.
            float center = _vw / 2f;

            if (s.Phase == RacePhase.Banning)
            {
                DrawBans(s, center);
            }
            else if (s.Phase == RacePhase.Starting)
            {
                Panel(center - 290, 56, 580, 70, new Color(0, 0, 0, 0.5f));
                Label(center - 290, 62, 580, 30, s.MatchLabel(true), 22, Neutral, TextAlignmentOptions.Center);
                // The hint depends on practice and whether an attempt has begun. The order of the
                // checks matters: an attempt already under way in a match wins over the menu case.
                string what = s.Practice && s.AttemptBegun ? "Press " + RaceConfig.JoinKey.Value + " for a fresh run"
                    : !s.Practice && s.AttemptBegun ? "You left the match world. Restarts are off in matches: "
                        + RaceConfig.ForfeitKey.Value + " twice forfeits"
                    : inMenu ? "Press " + RaceConfig.JoinKey.Value + " to start your run"
                    : "Press " + RaceConfig.JoinKey.Value + " twice to leave this run and join the match";
                Label(center - 290, 94, 580, 24, what, 15, Warning, TextAlignmentOptions.Center);
            }
            else if (s.Phase == RacePhase.Loading)
            {
                Label(center - 400, _vh * 0.4f, 800, 36, "LOADING MATCH WORLD...", 26, Neutral, TextAlignmentOptions.Center);
            }
            else if (s.Phase == RacePhase.Waiting)
            {
                // A positive ReadySeconds means the match uses a ready check. Otherwise the racer
                // only waits for the start.
                if (s.ReadySeconds > 0) DrawReadyCheck(s, center);
                else
                {
                    Label(center - 500, _vh * 0.36f, 1000, 40, "GET READY", 28, Neutral, TextAlignmentOptions.Center);
                    Label(center - 500, _vh * 0.36f + 42, 1000, 24, "Your world is loaded. The run starts in a moment.", 15, new Color(1, 1, 1, 0.7f), TextAlignmentOptions.Center);
                }
            }
            else if (s.Phase == RacePhase.Countdown && !s.Held)
            {
                // Whole seconds left, rounded up and never below 1. RaceMs -2300 shows 3, -100
                // shows 1, and 0 still shows 1.
                int n = Mathf.Max(1, Mathf.CeilToInt(-s.RaceMs / 1000f));
                Label(center - 150, _vh * 0.30f, 300, 120, n.ToString(), 100, Warning, TextAlignmentOptions.Center);
                Label(center - 300, _vh * 0.30f + 116, 600, 30, "GET READY", 22, Neutral, TextAlignmentOptions.Center);
            }

            // The splits column and the flash belong to the race and after it, not to the setup
            // phases.
            if (s.Phase == RacePhase.Racing || s.Phase == RacePhase.Finished || s.Phase == RacePhase.Done)
            {
                // After the match the splits show even when the racer has hidden them with the
                // config setting.
                if (RaceConfig.ShowSplits.Value || s.Phase == RacePhase.Done) DrawSplits(s);
                DrawFlash(center);
            }

            // The result panel stays until the session marks it closed.
            if (s.Phase == RacePhase.Done && !s.ResultClosed) DrawResult(s, center);
            // The pause screen needs both a hold and an active session, so a hold after the match
            // ends draws nothing.
            if (s.Held && s.IsActive) DrawPause(s, center);
            // DrawGhostMarkers checks the phase itself and returns early outside an unpaused race.
            DrawGhostMarkers(s);

            // Banners and footer are drawn for every session phase. DrawFooter skips itself once
            // the match is done.
            DrawBanners(s, linkUp, center);
            DrawFooter(s);
        }

        // The ready check. The clock is WKSR's, not the racer's.
        private void DrawReadyCheck(RaceSession s, float center)
        {
            // The panel's top sits at 30% of the canvas height and grows downward with the roster
            // rows.
            float top = _vh * 0.30f;
            MatchRoster roster = s.Roster;
            // Either flag counts, so the panel switches to READY as soon as the key is pressed,
            // before confirmation arrives.
            bool pressed = s.ReadyPressed || s.ReadyConfirmed;
            // -1 means no deadline yet; it selects the "waiting for every game to load" line
            // below. Otherwise it is whole seconds rounded up: a deadline 4.2 s away shows 5.
            int left = s.ReadyDeadline >= 0f ? Mathf.Max(0, Mathf.CeilToInt(s.ReadyDeadline - Time.unscaledTime)) : -1;
            // The roster count is preferred. PlayerCount stands in while no roster has arrived,
            // and then the ready and loaded counts stay at 0.
            int total = roster != null ? roster.Racers.Count : s.PlayerCount;

            // ready counts only Ready; loadedOrReady counts Ready and Loaded. A racer who left
            // adds to neither, but still adds to total.
            int ready = 0, loadedOrReady = 0;
            if (roster != null) foreach (RosterEntry r in roster.Racers)
            {
                if (r.Status == RacerStatus.Ready) ready++;
                if (r.Status == RacerStatus.Ready || r.Status == RacerStatus.Loaded) loadedOrReady++;
            }

            // Shown bounded so a full roster cannot run off the bottom.
            const int shownMax = 15;
            // With no roster, no rows are drawn and the panel keeps its 132-unit base height.
            int shown = roster != null ? Mathf.Min(roster.Racers.Count, shownMax) : 0;
            // 21 units per row under a 132-unit header, so a full 15-row list gives a 447-unit
            // panel.
            float height = 132 + shown * 21;
            Panel(center - 330, top, 660, height, new Color(0, 0, 0, 0.6f));

            Label(center - 330, top + 10, 660, 40, pressed ? "READY" : "PRESS " + RaceConfig.JoinKey.Value + " WHEN READY",
                32, pressed ? Ahead : Warning, TextAlignmentOptions.Center);

            // "N of M ready" appears only once a deadline is known. In a party race it adds that
            // the match starts anyway when time runs out.
            string counts = left >= 0
                ? ready + " of " + total + " ready.  " + left + " s left" + (s.Party ? " (then the match starts anyway)" : "")
                : "Waiting for every game to load (" + loadedOrReady + " of " + total + ")...";
            Label(center - 330, top + 54, 660, 24, counts, 17, Neutral, TextAlignmentOptions.Center);
            Label(center - 330, top + 80, 660, 22, s.MatchLabel(false) + "  -  " + RulesText.Describe(s.Rules), 14, Dim, TextAlignmentOptions.Center);

            // The header lines above are drawn even without a roster. Only the per-racer list
            // needs it.
            if (roster == null) return;
            float y = top + 112;
            for (int i = 0; i < shown; i++)
            {
                RosterEntry r = roster.Racers[i];
                // Your own entry is found by racer id and tagged before Shorten, so a long name
                // can lose the tag to the 28-character cut.
                string name = r.Racer == s.YourRacer ? r.Name + " (you)" : r.Name;
                string status;
                Color color;
                // Any status other than Ready, Loaded or Loading is drawn as LEFT in red.
                switch (r.Status)
                {
                    case RacerStatus.Ready: status = "READY"; color = Ahead; break;
                    case RacerStatus.Loaded: status = "LOADED"; color = Warning; break;
                    case RacerStatus.Loading: status = "LOADING"; color = Dim; break;
                    default: status = "LEFT"; color = Behind; break;
                }
                Label(center - 250, y, 340, 21, Shorten(name, 28), 15, Neutral, TextAlignmentOptions.Left);
                Label(center + 90, y, 160, 21, status, 15, color, TextAlignmentOptions.Right);
                y += 21;
            }
        }

        // The artifact ban phase. Everyone sees the same pool and the same
        // bans; only the player whose turn it is can act.
        private void DrawBans(RaceSession s, float center)
        {
            // The panel grows with the pool size, 30 units a row under a 118-unit header. An empty
            // pool still reserves one row for the waiting message.
            const float width = 620;
            float left = center - width / 2;
            float top = _vh * 0.18f;
            BanState bans = s.Bans;
            // rows is 0 whenever bans is null, so the early return below also guards every later
            // use of bans.
            int rows = bans != null ? bans.Pool.Count : 0;
            float height = 118 + Mathf.Max(1, rows) * 30;
            Panel(left, top, width, height, new Color(0, 0, 0, 0.72f));

            Label(left, top + 12, width, 34, "ARTIFACT BANS", 28, Neutral, TextAlignmentOptions.Center);
            Label(left, top + 46, width, 22, s.MatchLabel(false), 15, Dim, TextAlignmentOptions.Center);

            float y = top + 78;
            // An empty pool means either nothing is left to ban (Done) or the ban state has not
            // arrived or is still filling.
            if (rows == 0)
            {
                Label(left, y, width, 30, bans != null && bans.Done ? "Nothing to ban." : "Waiting for both games to be ready...",
                    18, Neutral, TextAlignmentOptions.Center);
                return;
            }

            for (int i = 0; i < rows; i++)
            {
                string artifact = bans.Pool[i];
                // Banned and BannedBy are read as parallel lists: the index found here picks the
                // name of whoever banned this artifact.
                int ban = bans.Banned.IndexOf(artifact);
                float yy = y + i * 30;

                // The highlight bar only shows while it is your turn to pick.
                if (bans.YourTurn && !s.BanPickSent && ban < 0 && i == s.BanCursor) Panel(left + 20, yy, width - 40, 28, CurrentRow);

                // Only the first nine rows get a number key, matching the "press 1-N" prompt,
                // which caps N at 9. Later rows are reachable only with the cursor keys.
                string number = i < 9 ? (i + 1).ToString() : " ";
                Label(left + 34, yy + 2, 30, 30, number, 18, ban < 0 ? Warning : Dim, TextAlignmentOptions.Left);
                Label(left + 70, yy + 2, 300, 30, ArtifactBans.Label(artifact), 19, ban < 0 ? Neutral : Dim, TextAlignmentOptions.Left);
                if (ban >= 0) Label(left + 330, yy + 2, 260, 30, "BANNED BY " + bans.BannedBy[ban].ToUpperInvariant(),
                    15, Behind, TextAlignmentOptions.Right);
            }

            float status = y + rows * 30 + 8;
            // Counts down locally from the last ban message. With SecondsLeft 30 received 4.7 s
            // ago, floor(4.7) = 4, so 26 is shown. It never goes below 0.
            int seconds = Mathf.Max(0, bans.SecondsLeft - Mathf.FloorToInt(Time.unscaledTime - s.BansReceivedAt));
            Color color = Neutral;
            string what;
            // The status line's checks run in priority order: done, your pick in flight, your turn
            // (amber), another racer's turn by name, then the fallback.
            if (bans.Done) what = "Bans done. Loading the match...";
            else if (bans.YourTurn && s.BanPickSent) what = "Sending your ban...";
            else if (bans.YourTurn) { what = "YOUR BAN: press 1-" + Mathf.Min(rows, 9) + " (or Up/Down + Enter). 0 = no ban.  " + seconds + " s"; color = Warning; }
            else if (bans.TurnName.Length > 0) what = "Waiting for " + bans.TurnName + " to ban...  " + seconds + " s";
            else what = "Waiting for both games to be ready...";
            Label(left, status, width, 24, what, 16, color, TextAlignmentOptions.Center);
        }

        private void DrawSplits(RaceSession s)
        {
            // The whole overlay stays left of the game's own per-level split
            // HUD, so the run's debrief is not painted over.
            float x = _vw - 340 - 22;
            // With _vw 1920 the column starts at x = 1558 and is 340 wide. It stops 22 units short
            // of the right edge.
            float y = 130;
            // RaceMs is negative during the countdown, and negative values would give false deltas
            // and clock readings, so it is clamped to 0 here.
            int raceMs = Math.Max(0, s.RaceMs);

            // Party races replace the opponent header with the place block. DrawPosition returns
            // the y where the split rows continue.
            if (s.Party)
            {
                y = DrawPosition(s, x, y, 340);
            }
            else
            {
            // The header text is cached until what it shows changes.
            const float pw = 340;
            // The header is dim during the race and turns red once the opponent has finished.
            Color oppColor = s.OpponentFinished ? Behind : Dim;
            // Packs what the header depends on into one number. The rating is shifted up 34 bits,
            // the finish time plus one is shifted up 3, so "not finished" (0) differs from a
            // finish at 0 ms. The low three bits hold the practice, ranked and has-best flags, and
            // bit 62 holds ranked solo.
            long headerKey = (long)s.OpponentRating << 34 ^ (long)(s.OpponentFinished ? s.OpponentFinishMs + 1 : 0) << 3
                ^ (s.Practice ? 4 : 0) ^ (s.Ranked ? 2 : 0) ^ (s.PracticeBestMs >= 0 ? 1 : 0)
                ^ (s.RankedSolo ? 0x4000000000000000 : 0);
            // The name and best-time strings are compared by reference, not content, so a new
            // string instance also rebuilds the header.
            if (!_header.Is(s.OpponentName, s.PracticeBestText, headerKey))
            {
                // Practice headers read RANKED SOLO, VS YOUR BEST or VS a named ghost with its
                // time, or UNRANKED. Match headers read VS the opponent with their rating, adding
                // FRIENDLY when unranked.
                string h = s.Practice
                    ? (s.RankedSolo ? "RANKED SOLO"
                        : s.PracticeBestMs >= 0 ? (s.GhostIsMine ? "VS YOUR BEST " : "VS " + s.OpponentName.ToUpperInvariant() + " ") + s.PracticeBestText
                        : "UNRANKED")
                    : "VS " + s.OpponentName.ToUpperInvariant() + "  " + s.OpponentRating + (s.Ranked ? "" : "  FRIENDLY");
                // Once the opponent has finished, their finishing time replaces whichever header
                // was chosen above.
                if (s.OpponentFinished) h = s.OpponentName.ToUpperInvariant() + " FINISHED " + RaceFormat.Time(s.OpponentFinishMs, 2);
                _header.Set(s.OpponentName, s.PracticeBestText, headerKey, h);
            }

            Label(x, y, pw, 20, _header.Text, 13, oppColor, TextAlignmentOptions.Left);
            y += 18;

            // Where the opponent is now, off their latest split.
            SplitRecord oppNow = s.Compare != null ? s.Compare.Latest() : null;
            // The opponent's current level is shown only mid-run: not once they have finished, and
            // not before their first split past index 0.
            if (!s.OpponentFinished && oppNow != null && oppNow.Index > 0)
            {
                Label(x, y, pw, 18, Labels.At(oppNow.Level), 12, Dim, TextAlignmentOptions.Left);
            }
            y += 20;
            }

            int mineCount = s.MySplits.Count;
            // Party races show one finished and one upcoming split.
            int previousKept = s.Party ? 1 : RaceConfig.SplitRows.Value;
            int upcomingKept = s.Party ? 1 : RaceConfig.UpcomingSplits.Value;
            // Split 0 is never listed. With 7 splits and 3 kept rows, splits 4, 5 and 6 are shown;
            // with 2 splits, only split 1.
            int firstShown = Math.Max(1, mineCount - previousKept);

            // The delta of the split just before the first one shown, which
            // the first shown delta is colored against.
            int prevDelta = int.MinValue;
            // The delta of the split just above the visible window is recovered here so the first
            // shown row still gets a trend color.
            if (firstShown > 1)
            {
                SplitRecord prev = s.FindMySplit(firstShown - 1);
                SplitRecord oppPrev = prev != null ? s.FindOpponentAt(prev.Key) : null;
                if (prev != null && oppPrev != null) prevDelta = prev.TimeMs - oppPrev.TimeMs;
            }

            // Finished splits, one per line, vs the same level at the same step
            // on the opponent's clock.
            int lastDelta = int.MinValue;
            // Each row shows the level, then the gap against the opponent's split with the same
            // key (if any), then your own split time.
            for (int i = firstShown; i < mineCount; i++)
            {
                SplitRecord mine = s.MySplits[i];
                SplitRecord opp = s.FindOpponentAt(mine.Key);

                Label(x + 6, y, 180, 23, Labels.Short(mine.Level), 16, Neutral, TextAlignmentOptions.Left);
                if (opp != null)
                {
                    // Negative means you reached this split first. The previous delta then moves
                    // forward so each row is colored against the one above it.
                    int delta = mine.TimeMs - opp.TimeMs;
                    Label(x + 180, y, 80, 23, DeltaText(delta), 16, GapColor(delta, prevDelta), TextAlignmentOptions.Right);
                    prevDelta = delta;
                    lastDelta = delta;
                }

                Label(x + 180 + 80, y, 74, 23, TimeText(mine.TimeMs), 16, Neutral, TextAlignmentOptions.Right);
                y += 23;
            }

            // The split in progress, with what it is currently costing.
            bool showCurrent = s.Phase == RacePhase.Racing;
            int currentDelta = int.MinValue;
            if (showCurrent)
            {
                // LevelNameAhead(1) is read as the level now being run. An empty name leaves the
                // row without opponent data.
                string level = GameBridge.LevelNameAhead(1);
                SplitRecord oppAtNext = string.IsNullOrEmpty(level) ? null : s.FindOpponentAt(s.NextKey(level));

                Panel(x, y, 340, 23, CurrentRow);
                Label(x + 6, y, 180, 23, Labels.Short(level), 16, Color.white, TextAlignmentOptions.Left);
                // A live gap shows only once your clock has already passed the opponent's time at
                // the next split. You are then behind by at least that much, so it is always red.
                // Below that point it would be unknown.
                if (oppAtNext != null && raceMs > oppAtNext.TimeMs && !s.Held)
                {
                    currentDelta = raceMs - oppAtNext.TimeMs;
                    Label(x + 180, y, 80, 23, DeltaText(currentDelta), 16, BehindLosing, TextAlignmentOptions.Right);
                }
                // The right column holds the opponent's time at that split in dim text, or "-" if
                // they have none there.
                string oppText = oppAtNext != null ? TimeText(oppAtNext.TimeMs) : "-";
                Label(x + 180 + 80, y, 74, 23, oppText, 16, Dim, TextAlignmentOptions.Right);
                y += 23;

                // What is coming, off the opponent's clock.
                for (int k = 1; k <= upcomingKept; k++)
                {
                    // Upcoming rows stop at the first missing level name, so fewer than
                    // UpcomingSplits rows can appear.
                    string levelAhead = GameBridge.LevelNameAhead(1 + k);
                    if (string.IsNullOrEmpty(levelAhead)) break;

                    SplitRecord atNext = s.FindOpponentAt(s.NextKey(levelAhead));
                    Label(x + 6, y, 180, 23, Labels.Short(levelAhead), 16, Dim, TextAlignmentOptions.Left);
                    Label(x + 180 + 80, y, 74, 23, atNext != null ? TimeText(atNext.TimeMs) : "-", 16, Dim, TextAlignmentOptions.Right);
                    y += 23;
                }
            }

            // The big clock shows the official time after the match, your own finishing time once
            // finished, and the clamped live race time otherwise.
            int clock;
            if (s.Phase == RacePhase.Done)
            {
                // A missing result or a negative result time falls back to the session's end time.
                clock = s.Result != null && s.Result.YourTimeMs >= 0 ? s.Result.YourTimeMs : s.EndRaceMs;
            }
            else if (s.Phase == RacePhase.Finished && s.MyFinishMs >= 0)
            {
                clock = s.MyFinishMs;
            }
            else
            {
                clock = raceMs;
            }

            // Color priority: amber while held, red while the live gap is showing, then green or
            // red from the last completed split's sign, and neutral if no split has been compared.
            Color clockColor = Neutral;
            if (s.Held) clockColor = Warning;
            else if (currentDelta != int.MinValue) clockColor = BehindLosing;
            else if (lastDelta != int.MinValue) clockColor = lastDelta <= 0 ? AheadGaining : BehindLosing;

            // The clock is the only label drawn with rich text, so its smaller-size fraction tag
            // is kept.
            y += 4;
            Label(x, y, 334, 44, ClockText(clock), 38, clockColor, TextAlignmentOptions.Right, true);
            // The attempt tag appears from the second attempt on. Its string is rebuilt only when
            // the attempt number changes.
            if (s.Attempt > 1)
            {
                if (!_attempt.Is(null, null, s.Attempt)) _attempt.Set(null, null, s.Attempt, "ATTEMPT " + s.Attempt);
                Label(x + 6, y + 8, 140, 20, _attempt.Text, 13, Dim, TextAlignmentOptions.Left);
            }
        }

        // Party races are won on position, so the overlay leads with it: your
        // place, then the gaps to the racers around you for a few seconds.
        private float DrawPosition(RaceSession s, float x, float y, float width)
        {
            // The key is -1 while the place is unknown, so switching between unknown and a known
            // place always rebuilds the text. Place 0 or below shows "-".
            if (!_placeText.Is(null, null, _placeUnknown ? -1 : _place))
                _placeText.Set(null, null, _placeUnknown ? -1 : _place,
                    _placeUnknown ? "?" : _place > 0 ? Standings.Ordinal(_place).ToUpperInvariant() : "-");
            if (!_partyText.Is(null, null, _placeOf))
                _partyText.Set(null, null, _placeOf, "PARTY  " + _placeOf + " PLAYERS");

            // Amber when unknown, green in first, neutral otherwise.
            Color placeColor = _placeUnknown ? Warning : _place == 1 ? Ahead : Neutral;
            Label(x, y - 18, width - 6, 64, _placeText.Text, 58, placeColor, TextAlignmentOptions.Right);
            Label(x, y + 2, width - 130, 20, _partyText.Text, 13, Dim, TextAlignmentOptions.Left);
            if (_placeUnknown) Label(x, y + 22, width - 130, 18, "SHORTCUT: PLACE UNKNOWN", 12, Warning, TextAlignmentOptions.Left);
            y += 50;

            // Despite its name this is the time left before the gaps expire. Dividing it by 0.6
            // gives full opacity until the last 0.6 s, then a linear fade to nothing.
            float age = _gapsUntil - Time.unscaledTime;
            if (age > 0)
            {
                float fade = Mathf.Clamp01(age / 0.6f);
                foreach (Gap gap in _gaps)
                {
                    // A racer behind you is always green. A gap to a racer ahead is green only
                    // when Ms is zero or negative.
                    Color color = gap.Behind ? Ahead : gap.Ms <= 0 ? Ahead : Behind;
                    color.a = fade;
                    string text = gap.Behind
                        ? Shorten(gap.Name, 20) + " BEHIND BY " + RaceFormat.Time(Math.Max(0, gap.Ms), 1)
                        : RaceFormat.Delta(gap.Ms, 1) + "  TO " + Shorten(gap.Name, 22).ToUpperInvariant();
                    Label(x, y, width - 6, 24, text, 18, color, TextAlignmentOptions.Right);
                    y += 24;
                }
            }

            // Names the racer whose splits are used for the comparison rows. The name is compared
            // by reference for the cached text.
            if (s.Compare != null)
            {
                if (!_versus.Is(s.Compare.Name, null, 0)) _versus.Set(s.Compare.Name, null, 0, "SPLITS VS " + Shorten(s.Compare.Name, 20).ToUpperInvariant());
                Label(x, y, width, 18, _versus.Text, 12, Dim, TextAlignmentOptions.Left);
            }
            // Leaves 20 units under the last line so the split rows that follow in DrawSplits do
            // not overlap it.
            return y + 20;
        }

        // Green when ahead, red when behind. The strong shade means the delta
        // moved the same way as its sign (gaining while ahead, losing while
        // behind); the muted one means it is turning.
        private static Color GapColor(int delta, int previousDelta)
        {
            // "Gaining" means the delta did not grow. Examples: -300 after -100 is AheadGaining
            // and -50 after -100 is AheadLosing. +100 after +200 is BehindGaining and +200 after
            // +100 is BehindLosing. With no previous delta, the strong shade is used.
            bool gaining = previousDelta == int.MinValue || delta <= previousDelta;
            if (delta <= 0) return gaining ? AheadGaining : AheadLosing;
            return gaining ? BehindGaining : BehindLosing;
        }

        // The clock reads to the hundredth of a second and is cached at that
        // resolution, so the string only changes when the shown value does.
        // Format: 1:13.42 / 1:01:13.42, with the fraction in a smaller face
        // (TMP rich text).
        private static readonly char[] ClockChars = new char[48];
        /// <summary>
        /// Static, so the one-entry cache and the char buffer are shared by every Hud. The
        /// hundredths count last formatted is stored in _clockFor; -1 matches no value.
        /// </summary>
        private static int _clockFor = -1;
        private static string _clockText = "";

        private static string ClockText(int ms)
        {
            // Negative times read as 0:00.00.
            if (ms < 0) ms = 0;
            // Only a change in the hundredth rebuilds the string. Calls 73421 and 73429 both
            // return the text built for 7342.
            if (ms / 10 == _clockFor) return _clockText;
            _clockFor = ms / 10;
            // Example: 73420 ms gives s = 73, hundredths = 42, min = 1, sec = 13, so the result is
            // "1:13<size=65%>.42</size>".
            int s = ms / 1000;
            int hundredths = ms % 1000 / 10;
            int hours = s / 3600;
            int min = (s / 60) % 60;
            int sec = s % 60;

            // The decimal point sits inside the size tag, so the point and the hundredths both
            // render smaller.
            const string open = "<size=65%>.";
            const string close = "</size>";
            int n = 0;
            // With hours, minutes are zero-padded to two digits (1:01:13.42). Without them, the
            // minutes take as many digits as needed.
            if (hours > 0)
            {
                n = Digits(ClockChars, n, hours, 1);
                ClockChars[n++] = ':';
                n = Digits(ClockChars, n, min, 2);
            }
            else n = Digits(ClockChars, n, min, 1);
            ClockChars[n++] = ':';
            n = Digits(ClockChars, n, sec, 2);
            // Even the largest int time (596 hours) fills only 29 of the 48 chars, so the buffer
            // cannot overflow.
            for (int i = 0; i < open.Length; i++) ClockChars[n++] = open[i];
            n = Digits(ClockChars, n, hundredths, 2);
            for (int i = 0; i < close.Length; i++) ClockChars[n++] = close[i];
            // Assigns the cache and returns it in one step.
            return _clockText = new string(ClockChars, 0, n);
        }

        // Writes value as decimal digits, zero-padded to minDigits, and
        // returns the index after them.
        private static int Digits(char[] buffer, int at, int value, int minDigits)
        {
            // Counts the digits of value, then widens to minDigits. For example, 7 with minDigits
            // 2 writes "07".
            int digits = 1;
            for (int v = value; v >= 10; v /= 10) digits++;
            if (digits < minDigits) digits = minDigits;
            // Fills from the right so the lowest digit lands last. The callers pass only
            // non-negative values.
            for (int i = digits - 1; i >= 0; i--)
            {
                buffer[at + i] = (char)('0' + value % 10);
                value /= 10;
            }
            return at + digits;
        }

        // Cache by coarse value, so a text is built once rather than every
        // frame it is shown.
        private static readonly Dictionary<long, string> TimeTexts = new Dictionary<long, string>();
        private static readonly Dictionary<long, string> DeltaTexts = new Dictionary<long, string>();

        private static string TimeText(int ms)
        {
            // Keyed by whole seconds, so 61999 ms and 61000 ms share one entry. Negative values
            // share key 0.
            long key = Math.Max(0, ms) / 1000;
            string text;
            if (TimeTexts.TryGetValue(key, out text)) return text;
            // The cache is emptied rather than trimmed once it passes 2000 entries, which bounds
            // its memory over a long session.
            if (TimeTexts.Count > 2000) TimeTexts.Clear();
            return TimeTexts[key] = RaceFormat.Time(ms, 0);
        }

        private static string DeltaText(int ms)
        {
            // Keyed by tenths with the sign kept apart. -250 maps to -3 and 250 to 2, and -50 maps
            // to -1 so it does not share key 0 with +50.
            long magnitude = Math.Abs((long)ms) / 100;
            // The -1 offset keeps every negative key below 0.
            long key = ms < 0 ? -magnitude - 1 : magnitude;
            string text;
            if (DeltaTexts.TryGetValue(key, out text)) return text;
            if (DeltaTexts.Count > 4000) DeltaTexts.Clear();
            return DeltaTexts[key] = RaceFormat.Delta(ms, 1);
        }

        private void DrawFlash(float center)
        {
            // Nothing is drawn once the flash has expired. Its fields are left as they are until
            // the next Flash call.
            float left = _flashUntil - Time.unscaledTime;
            if (left <= 0) return;

            // Full opacity until the last 0.6 s, then title and value fade out together. The value
            // keeps the color passed to Flash.
            float fade = Mathf.Clamp01(left / 0.6f);
            Color titleColor = Neutral;
            titleColor.a = fade;
            Color valueColor = _flashColor;
            valueColor.a = fade;

            Label(center - 400, _vh * 0.6f, 800, 26, _flashTitle, 18, titleColor, TextAlignmentOptions.Center);
            Label(center - 400, _vh * 0.6f + 26, 800, 50, _flashValue, 40, valueColor, TextAlignmentOptions.Center);
        }

        private void DrawResult(RaceSession s, float center)
        {
            // A Done session without a result yet draws no panel.
            MatchResult r = s.Result;
            if (r == null) return;

            // A party match reports your place, not your rating.
            if (s.Party && r.Outcome != MatchOutcome.Aborted) { DrawPartyResult(s, r, center); return; }

            string title;
            Color color;
            switch (r.Outcome)
            {
                case MatchOutcome.Win:
                    // A practice win whose reason begins with "New best" is titled NEW BEST; any
                    // other practice win is FINISHED.
                    title = s.Practice ? (r.Reason.StartsWith("New best", StringComparison.Ordinal) ? "NEW BEST" : "FINISHED") : "VICTORY";
                    color = Ahead;
                    break;
                case MatchOutcome.Loss:
                    // A practice loss is DIED when the run ended by death, and NOT COUNTED
                    // otherwise.
                    title = s.Practice ? (r.End == MatchEnd.Death ? "DIED" : "NOT COUNTED") : "DEFEAT";
                    color = Behind;
                    break;
                default:
                    title = s.Practice ? "RUN ENDED" : "MATCH ABORTED";
                    color = Warning;
                    break;
            }

            const float w = 580;
            float left = center - w / 2;
            float top = _vh * 0.30f;
            Panel(left, top, w, 186, new Color(0, 0, 0, 0.55f));

            Label(left, top + 10, w, 48, title, 42, color, TextAlignmentOptions.Center);
            Label(left + 16, top + 62, w - 32, 22, r.Reason, 15, new Color(1, 1, 1, 0.8f), TextAlignmentOptions.Center);

            string yours = r.YourTimeMs >= 0 ? RaceFormat.Time(r.YourTimeMs, 2) : "-";
            string theirs = r.OpponentTimeMs >= 0 ? RaceFormat.Time(r.OpponentTimeMs, 2) : "-";
            // Matches name the opponent. Practice shows the best time only when there is one;
            // otherwise only your own time is shown.
            string line = !s.Practice ? "You " + yours + "     " + s.OpponentName + " " + theirs
                : r.OpponentTimeMs >= 0 ? "You " + yours + "     Best " + theirs : "You " + yours;
            Label(left, top + 92, w, 24, line, 18, Neutral, TextAlignmentOptions.Center);

            string ratingLine;
            Color ratingColor = Dim;
            if (s.Practice)
            {
                ratingLine = s.RankedSolo ? "Ranked solo: your best finished time counts" : "Unranked run: nothing is uploaded";
            }
            else if (r.Outcome == MatchOutcome.Aborted) ratingLine = null;
            else if (!s.Ranked) ratingLine = "Friendly match: no rating change";
            else
            {
                // Example: 1500 to 1488 prints "Rating 1500 > 1488  (-12)" in red. A zero change
                // prints "+0" in green.
                int delta = r.NewRating - r.OldRating;
                ratingLine = "Rating " + r.OldRating + " > " + r.NewRating + "  (" + (delta >= 0 ? "+" : "") + delta + ")";
                ratingColor = delta >= 0 ? Ahead : Behind;
            }
            if (ratingLine != null)
                Label(left, top + 122, w, 22, ratingLine, 16, ratingColor, TextAlignmentOptions.Center);

            // Whole seconds until DoneUntil, rounded up and never below 0.
            int close = Mathf.Max(0, Mathf.CeilToInt(s.DoneUntil - Time.unscaledTime));
            string where = s.Practice
                ? "Press " + RaceConfig.JoinKey.Value + " (or your restart bind) for a fresh run. This closes in "
                : "Queue for another match in the WKSR client. This closes in ";
            Label(left, top + 154, w, 20, where + close + " s.", 13, new Color(1, 1, 1, 0.55f), TextAlignmentOptions.Center);
        }

        private void DrawPartyResult(RaceSession s, MatchResult r, float center)
        {
            // Every racer gets a row, up to 15 so the panel stays on the canvas.
            int shown = Mathf.Min(r.Standings.Count, 15);

            // A 640-wide panel. Its height grows by 23 units a row under a 150-unit frame.
            float left = center - 320;
            float top = _vh * 0.18f;
            const float w = 640;
            Panel(left, top, w, 150 + shown * 23, new Color(0, 0, 0, 0.6f));

            // First place gets its own title; any other place reads like "3RD OF 8".
            string title = r.Place == 1 ? "1ST PLACE!" : Standings.Ordinal(r.Place).ToUpperInvariant() + " OF " + r.Standings.Count;
            // Green for first, amber for second and third, neutral otherwise.
            Label(left, top + 10, w, 48, title, 42, r.Place == 1 ? Ahead : r.Place <= 3 ? Warning : Neutral, TextAlignmentOptions.Center);
            Label(left + 16, top + 62, w - 32, 22, r.Reason, 14, new Color(1, 1, 1, 0.8f), TextAlignmentOptions.Center);

            float y = top + 94;
            for (int i = 0; i < shown; i++)
            {
                Standing st = r.Standings[i];
                // Your own row gets the highlight bar, matched by racer id.
                if (st.Racer == s.YourRacer) Panel(left + 20, y, w - 40, 22, CurrentRow);
                string time;
                // Finishers show their time. An Out racer shows the note, or OUT when none is
                // given. Left and any other status show a tag and how many levels were completed.
                switch (st.Status)
                {
                    case RacerStatus.Finished: time = RaceFormat.Time(st.TimeMs, 1); break;
                    case RacerStatus.Out: time = (string.IsNullOrEmpty(st.Note) ? "OUT" : Shorten(st.Note, 26)) + "  " + st.Levels + " LV"; break;
                    case RacerStatus.Left: time = "LEFT  " + st.Levels + " LV"; break;
                    default: time = "DNF  " + st.Levels + " LV"; break;
                }
                Label(left + 30, y, 60, 22, Standings.Ordinal(st.Place), 16, st.Place == 1 ? Ahead : Neutral, TextAlignmentOptions.Left);
                Label(left + 90, y, 300, 22, Shorten(st.Name, 26), 16, Neutral, TextAlignmentOptions.Left);
                Label(left + 330, y, w - 360, 22, time, 16, Dim, TextAlignmentOptions.Right);
                y += 23;
            }

            int close = Mathf.Max(0, Mathf.CeilToInt(s.DoneUntil - Time.unscaledTime));
            Label(left, y + 10, w, 20, "Party match: no rating change. Back to the lobby in WKSR for a rematch. This closes in " + close + " s.", 13, new Color(1, 1, 1, 0.55f), TextAlignmentOptions.Center);
        }

        // The hold screen: a countdown while the match resumes, otherwise why
        // it is held and how long is left before it counts as a forfeit.
        private void DrawPause(RaceSession s, float center)
        {
            const float width = 580;
            float left = center - width / 2;
            float top = _vh * 0.32f;
            Panel(left, top, width, 128, new Color(0, 0, 0, 0.55f));

            if (s.ResumePending)
            {
                // Whole seconds until resume, rounded up and never below 1. 2400 ms left shows 3.
                int n = Mathf.Max(1, Mathf.CeilToInt(s.MsUntilResume / 1000f));
                Label(left, top + 10, width, 40, "RESUMING", 32, Ahead, TextAlignmentOptions.Center);
                Label(left, top + 52, width, 66, n.ToString(), 58, Warning, TextAlignmentOptions.Center);
                return;
            }

            Label(left, top + 10, width, 40, "MATCH PAUSED", 32, Warning, TextAlignmentOptions.Center);
            Label(left + 16, top + 56, width - 32, 26, s.HoldReason, 18, Neutral, TextAlignmentOptions.Center);

            // When the deadline passes, the screen switches to waiting for the server rather than
            // showing 0.
            int secondsLeft = Mathf.Max(0, Mathf.CeilToInt(s.HoldDeadline - Time.unscaledTime));
            string what = secondsLeft > 0
                ? "The match clock is stopped. Not back within " + secondsLeft + " s counts as a forfeit."
                : "Time is up. Waiting for the server's decision...";
            Label(left + 16, top + 92, width - 32, 22, what, 14, new Color(1, 1, 1, 0.75f), TextAlignmentOptions.Center);
        }

        // A floating label over each visible rival: name, distance and height
        // difference, gold while they are talking.
        private void DrawGhostMarkers(RaceSession s)
        {
            // Markers appear only during an unpaused race.
            if (s.Phase != RacePhase.Racing || s.Held) return;
            // Smaller labels in big races.
            float size = s.PlayerCount > 8 ? 14f * 0.6f : 14f;
            // Only rivals whose ghost is visible get a marker. Off-screen arrows are allowed only
            // outside party races.
            foreach (Rival rival in s.Rivals.Values)
            {
                if (rival.Ghost.Visible) DrawGhostMarker(rival, !s.Party, size, Talking(rival.Racer));
            }
        }

        private void DrawGhostMarker(Rival rival, bool arrow, float size, bool talking)
        {
            // Markers track the ghost's eye point, raised a little above its head.
            Ghost ghost = rival.Ghost;
            Camera cam = Viewer();
            if (cam == null) return;

            // The marker is anchored 0.45 m above the ghost's eye point. Distance and rise are
            // measured to the eye point itself.
            Vector3 at = ghost.EyeWorld + Vector3.up * 0.45f;
            Vector3 screen = cam.WorldToScreenPoint(at);

            // The text is cached by rounded distance and rise, so it is rebuilt
            // only when those change.
            float distance = Vector3.Distance(cam.transform.position, ghost.EyeWorld);
            // Positive rise means the rival is above the camera.
            float rise = ghost.EyeWorld.y - cam.transform.position.y;
            int iDistance = Mathf.RoundToInt(distance), iRise = Mathf.RoundToInt(rise);
            // The cached text lives on the rival. It is rebuilt when either rounded number
            // changes, or when Name is a different string instance.
            if (rival.MarkerText == null || rival.MarkerMetres != iDistance || rival.MarkerRise != iRise || !ReferenceEquals(rival.MarkerName, rival.Name))
            {
                rival.MarkerMetres = iDistance;
                rival.MarkerRise = iRise;
                rival.MarkerName = rival.Name;
                rival.MarkerText = rival.Name
                    + "  " + iDistance + " m" + (iRise != 0 ? ", " + Mathf.Abs(iRise) + " m " + (iRise > 0 ? "above" : "below") : "");
            }
            string text = rival.MarkerText;
            // Gold while the rival is talking, otherwise a fixed light blue.
            Color color = talking ? SpeakerLit : new Color(0.7f, 0.9f, 1f, 0.95f);

            // Canvas units, not screen pixels: the canvas is scaled to _vh in height.
            float scale = _vh / Screen.height;
            // Screen pixels become canvas units, and y is flipped because screen y runs up and
            // canvas y runs down. With a 1440-pixel-high screen and _vh 1080, the scale is 0.75.
            float x = screen.x * scale, y = (Screen.height - screen.y) * scale;
            // A point behind the camera (z <= 0) or within 30 units of any edge counts as
            // off-screen.
            bool onScreen = screen.z > 0f && x > 30 && x < _vw - 30 && y > 30 && y < _vh - 30;
            if (onScreen)
            {
                Label(x - 200, y - 22, 400, 20, text, size, color, TextAlignmentOptions.Center);
                if (talking)
                {
                    // The speaker icon above the label is 26 units at the normal text size and 18
                    // at the reduced size.
                    float marker = size >= 14f ? 26f : 18f;
                    Speaker(x - marker / 2f, y - 24 - marker, marker, true);
                }
                return;
            }
            if (!arrow) return;

            // Behind the camera WorldToScreenPoint returns a mirrored point, so flip it.
            Vector2 dir = new Vector2(x - _vw / 2f, y - _vh / 2f);
            if (screen.z < 0) dir = -dir;
            // A rival straight behind projects near the center and gives no direction. Pointing
            // down (canvas y runs down) stands in, and Normalize then has a nonzero vector to
            // work on.
            if (dir.sqrMagnitude < 1f) dir = new Vector2(0f, 1f);
            dir.Normalize();

            // Places the arrow on an ellipse inset 50 units from the canvas edge. The horizontal
            // radius follows the width, and the vertical one uses the smaller side.
            Vector2 edge = new Vector2(_vw / 2f + dir.x * (_vw / 2f - 50f),
                                       _vh / 2f + dir.y * (Mathf.Min(_vw, _vh) / 2f - 50f));
            // The canvas has a single arrow, so when several rivals are off-screen only the last
            // one drawn this frame keeps it. Each of them still gets its own label.
            Arrow(edge, dir, 28, color);
            Label(edge.x - 150, edge.y + 18, 300, 20, text, 13, color, TextAlignmentOptions.Center);
        }

        private void DrawBanners(RaceSession s, bool linkUp, float center)
        {
            // Banners stack upward from 86 units above the bottom, 24 units apart.
            float y = _vh - 86;
            // Both banners need an active session. The connection banner is also suppressed while
            // the match is held.
            if (s.Cheated && s.IsActive)
            {
                Label(center - 600, y, 1200, 22, "CHEATS DETECTED - THIS RUN WILL BE DISQUALIFIED", 16, Behind, TextAlignmentOptions.Center);
                y -= 24;
            }
            // The connection banner sits in the cheat banner's slot when there is no cheat banner,
            // or one row above it when there is.
            if (!linkUp && s.IsActive && !s.Held)
            {
                Label(center - 600, y, 1200, 22, "LOST CONNECTION TO WKSR", 15, Behind, TextAlignmentOptions.Center);
            }
        }

        // The start key begins a match and restarts a run. What it means right
        // now is stated here in words rather than left to the binding names
        // alone.
        private void DrawFooter(RaceSession s)
        {
            // Done has its own instructions in the result panel.
            if (s.Phase == RacePhase.Done) return;
            // The start key is labelled "ready" during a ready check, "restart" in practice and
            // "start" otherwise.
            string what = s.Phase == RacePhase.Waiting && s.ReadySeconds > 0 ? " ready   "
                : s.Practice ? " restart   " : " start   ";
            string text = RaceConfig.JoinKey.Value + what + RaceConfig.ForfeitKey.Value + " x2 forfeit   "
                        + RaceConfig.SplitsKey.Value + " splits   " + RaceConfig.GhostKey.Value + " ghost   "
                        + RaceConfig.ChatKey.Value + " chat";
            // A single 35%-white line at the bottom left, built from the current key bindings.
            Label(46, _vh - 26, 900, 18, text, 12, new Color(1, 1, 1, 0.35f), TextAlignmentOptions.Left);
        }

        // The speaker in the lower left lights up while your own mic is
        // sending; talking rivals light up their markers instead.
        private void DrawVoice()
        {
            // Read once, as in Talking. With voice off, no icon is drawn at all, not even a dim
            // one.
            VoiceActivity voice = _voice;
            if (voice == null || !voice.On) return;
            // Lit while your own voice is active, dim otherwise.
            Speaker(14, _vh - 36, 26, voice.Me);
        }

        private void Speaker(float x, float y, float size, bool lit)
        {
            // Two sprites: the quiet one has no sound waves.
            if (_speakerQuiet == null)
            {
                // Both sprites are built together on first use and kept for the life of this
                // object.
                _speakerQuiet = MakeSpeakerSprite(false);
                _speakerLoud = MakeSpeakerSprite(true);
            }

            // Reuses the next pooled icon, or creates one with the same top-left placement as
            // labels.
            Image icon;
            if (_iconsUsed < _icons.Count) icon = _icons[_iconsUsed];
            else
            {
                var go = new GameObject("Speaker", typeof(RectTransform));
                go.transform.SetParent(_canvas, false);
                icon = go.AddComponent<Image>();
                icon.raycastTarget = false;
                Place(icon.rectTransform);
                _icons.Add(icon);
            }
            // Counted even when the icon already existed, so End knows which icons stay visible
            // this frame.
            _iconsUsed++;

            icon.rectTransform.anchoredPosition = new Vector2(x, -y);
            icon.rectTransform.sizeDelta = new Vector2(size, size);
            icon.sprite = lit ? _speakerLoud : _speakerQuiet;
            icon.color = lit ? SpeakerLit : SpeakerDim;
            if (!icon.enabled) icon.enabled = true;
        }

        // The chat box over the footer: the newest line at the bottom, up to
        // eight lines (fourteen while typing). Lines fade out 14 s after they
        // arrived unless the box is open; system lines are amber.
        private void DrawChat(ChatBox chat)
        {
            // A null chat box draws nothing.
            if (chat == null) return;
            float now = Time.unscaledTime;
            float bottom = _vh - 60;
            // While typing, the draft line takes the bottom slot and history starts one row
            // higher.
            if (chat.Typing)
            {
                Panel(12, bottom - 2, 620, 25, new Color(0, 0, 0, 0.65f));
                // The cursor alternates every half second on the unscaled clock.
                string cursor = (int)(now * 2) % 2 == 0 ? "_" : " ";
                Label(20, bottom, 608, 21, "SAY: " + chat.Draft + cursor, 16,
                    Color.white, TextAlignmentOptions.Left);
                bottom -= 27;
            }

            // The loop walks from the newest line upward, drawing each one higher than the last.
            int shown = 0;
            // Typing raises the cap to 14 lines; otherwise ChatBox.ShownLines applies.
            int maxShown = chat.Typing ? 14 : ChatBox.ShownLines;
            for (int i = chat.Lines.Count - 1; i >= 0 && shown < maxShown; i--)
            {
                ChatBox.Line line = chat.Lines[i];
                float age = now - line.At;
                // The first line older than LineSeconds ends the loop, so every line stored before
                // it is skipped as well.
                if (!chat.Typing && age > ChatBox.LineSeconds) break;

                // Closed, a line fades over its last 1.5 s. Open, every line is fully opaque.
                float fade = chat.Typing ? 1f : Mathf.Clamp01((ChatBox.LineSeconds - age) / 1.5f);
                Color color = line.System ? Warning : Neutral;
                color.a = fade;
                string text = line.System ? line.Text : line.From + ": " + line.Text;
                // Only the open box puts a dark strip behind each history line.
                if (chat.Typing)
                    Panel(12, bottom - 1, 620, 21, new Color(0, 0, 0, 0.4f));
                Label(20, bottom, 608, 21, Shorten(text, 90), 15, color, TextAlignmentOptions.Left);
                bottom -= 21;
                shown++;
            }
        }

        private void DrawToasts()
        {
            float now = Time.unscaledTime;
            // Expired toasts are removed here, once per frame, rather than when they are added.
            _toasts.RemoveAll(t => t.Until < now);

            float y = 22;
            for (int i = 0; i < _toasts.Count; i++)
            {
                ToastEntry toast = _toasts[i];
                Color color = toast.Color;
                // Each toast keeps its own color and fades over its last 0.6 s.
                color.a = Mathf.Clamp01((toast.Until - now) / 0.6f);
                Label(_vw / 2f - 520, y, 1040, 22, toast.Text, 16, color, TextAlignmentOptions.Center);
                y += 22;
            }
        }

        private static Camera Viewer()
        {
            // Prefers the player's camera and falls back to Camera.main. Either may be null, which
            // DrawGhostMarker checks for.
            ENT_Player player = ENT_Player.playerObject;
            if (player != null && player.cam != null) return player.cam;
            return Camera.main;
        }

        private static string Shorten(string text, int max)
        {
            // Null or empty gives "".
            if (string.IsNullOrEmpty(text)) return "";
            // Text over max is cut to max - 1 characters plus a period, so the result never
            // exceeds max. For example, "Alexander" with max 5 gives "Alex.".
            return text.Length <= max ? text : text.Substring(0, max - 1) + ".";
        }

        private bool EnsureCanvas()
        {
            // The root is built lazily and again after Destroy or after anything else removed it.
            if (_root == null)
            {
                _root = new GameObject("FenroNor HUD");
                // Kept across scene loads, so the overlay survives level changes.
                UnityEngine.Object.DontDestroyOnLoad(_root);

                var canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Drawn above the game's own canvases.
                canvas.sortingOrder = 30000;

                // The scaler matches height only (matchWidthOrHeight 1). Its reference resolution
                // is set every frame below.
                _scaler = _root.AddComponent<CanvasScaler>();
                _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                _scaler.matchWidthOrHeight = 1f;
                _canvas = (RectTransform)_root.transform;
                // The pools held children of the old root, so they are emptied here before new
                // elements are created.
                _labels.Clear(); _panels.Clear(); _icons.Clear(); _arrow = null;
            }

            // Vertical scale from the config; horizontal follows the aspect so
            // text is not stretched.
            float scale = Mathf.Max(0.1f, RaceConfig.HudScale.Value);
            // HudScale divides the canvas size, so larger values make everything bigger. Values
            // under 0.1 are raised to 0.1.
            _vh = 1080f / scale;
            // Width follows the screen's aspect. At 2560x1440 with HudScale 1.5, _vh is 720 and
            // _vw is 1280. With a zero-height screen it falls back to 1920 / scale.
            _vw = Screen.height > 0 ? Screen.width * _vh / Screen.height : 1920f / scale;
            _scaler.referenceResolution = new Vector2(_vw, _vh);

            // While the game font is missing, the search runs at most once a second. Labels use
            // the default font until it is found.
            if (_font == null && Time.unscaledTime >= _nextFontSearch) FindFont();
            return true;
        }

        private void FindFont()
        {
            // The retry time is set first, so a failed search also waits a second before the next
            // one.
            _nextFontSearch = Time.unscaledTime + 1f;
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                // Only an exact match on the asset's name is used.
                if (font.name != GameFontName) continue;
                _font = font;
                // A copy of the font's material, so the outline and shadow changes do not touch
                // the game's own text. This copy is destroyed in Destroy.
                _material = new Material(font.material) { name = "FenroNor HUD text" };
                _material.DisableKeyword("GLOW_ON");
                // A soft shadow keeps text legible without a background panel.
                _material.EnableKeyword("UNDERLAY_ON");
                _material.SetColor("_UnderlayColor", new Color(0, 0, 0, 0.85f));
                _material.SetFloat("_UnderlayOffsetX", 0.7f);
                _material.SetFloat("_UnderlayOffsetY", -0.7f);
                _material.SetFloat("_UnderlayDilate", 0.3f);
                _material.SetFloat("_UnderlaySoftness", 0.25f);
                // Labels created before the font was found are switched over here; later labels
                // get it in Label.
                foreach (TextMeshProUGUI label in _labels) ApplyFont(label);
                break;
            }
        }

        private void ApplyFont(TextMeshProUGUI label)
        {
            // Leaves the label on its default font until FindFont has succeeded.
            if (_font == null) return;
            label.font = _font;
            label.fontSharedMaterial = _material;
        }

        // --- Immediate-mode drawing --------------------------------------

        private readonly List<TextMeshProUGUI> _labels = new List<TextMeshProUGUI>();
        private readonly List<Image> _panels = new List<Image>();
        private readonly List<Image> _icons = new List<Image>();
        /// <summary>
        /// How many pool entries this frame has used so far. Each counter is reset in Begin and
        /// compared against the pool size in End.
        /// </summary>
        private int _labelsUsed;
        private int _panelsUsed;
        private int _iconsUsed;
        /// <summary>
        /// The cached text for _statusFor.
        /// </summary>
        private string _statusText = "";
        private float _nextFontSearch;
        /// <summary>
        /// Created once on first use and not part of any pool.
        /// </summary>
        private Image _arrow;

        // Frame start: reset the pool counters. End() hides whatever this
        // frame did not reuse.
        private void Begin()
        {
            // The counters restart at 0, so the first Label call of the frame reuses _labels[0],
            // and so on down the list.
            _labelsUsed = 0;
            _panelsUsed = 0;
            _iconsUsed = 0;
            // The arrow is hidden up front, because End does not cover it. Arrow turns it back on
            // if it is drawn this frame.
            if (_arrow != null) _arrow.enabled = false;
        }

        // Hide whatever was not used this frame.
        private void End()
        {
            // Elements are only disabled, never destroyed, so a busy frame's extra labels stay in
            // the pool for later frames.
            for (int i = _labelsUsed; i < _labels.Count; i++)
                if (_labels[i].enabled) _labels[i].enabled = false;
            for (int i = _panelsUsed; i < _panels.Count; i++)
                if (_panels[i].enabled) _panels[i].enabled = false;
            for (int i = _iconsUsed; i < _icons.Count; i++)
                if (_icons[i].enabled) _icons[i].enabled = false;
        }

        private void Label(float x, float y, float w, float h, string text, float size, Color color, TextAlignmentOptions alignment, bool rich = false)
        {
            // Plain text (names, chat) may not carry rich-text tags: every '<'
            // is dropped unless the caller passes rich.
            if (!rich && text != null && text.IndexOf('<') >= 0)
            {
                // For example, "a<b>" becomes "ab>". This is enough to break any tag, since TMP
                // tags need the opening '<'.
                text = text.Replace("<", "");
            }

            TextMeshProUGUI label;
            // Pool entries are reused by call order, not by what they showed the previous frame.
            if (_labelsUsed < _labels.Count) label = _labels[_labelsUsed];
            else
            {
                var go = new GameObject("Label", typeof(RectTransform));
                go.transform.SetParent(_canvas, false);
                label = go.AddComponent<TextMeshProUGUI>();
                label.raycastTarget = false;
                // No wrapping and overflow allowed: text that is too long runs past its rect
                // rather than onto a second line.
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Overflow;
                label.richText = true;
                ApplyFont(label);
                Place(label.rectTransform);
                _labels.Add(label);
            }
            // Incremented whether the label was reused or created.
            _labelsUsed++;

            // With the top-left pivot set in Place, this puts the rect's top-left corner at canvas
            // (x, y) measured downward.
            label.rectTransform.anchoredPosition = new Vector2(x, -y);
            label.rectTransform.sizeDelta = new Vector2(w, h);
            // Assigning TMP's string property marks the mesh dirty even when
            // the value is unchanged.
            if (label.text != text) label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            // The enabled flag is written only when it changes.
            if (!label.enabled) label.enabled = true;
        }

        private void Panel(float x, float y, float w, float h, Color color)
        {
            Image panel;
            // Panels are pooled like labels, with their own counter.
            if (_panelsUsed < _panels.Count) panel = _panels[_panelsUsed];
            else
            {
                var go = new GameObject("Panel", typeof(RectTransform));
                go.transform.SetParent(_canvas, false);
                // Above the earlier panels, behind the text that later draws into the same canvas.
                go.transform.SetSiblingIndex(_panels.Count);
                panel = go.AddComponent<Image>();
                panel.raycastTarget = false;
                Place(panel.rectTransform);
                _panels.Add(panel);
            }
            _panelsUsed++;

            panel.rectTransform.anchoredPosition = new Vector2(x, -y);
            panel.rectTransform.sizeDelta = new Vector2(w, h);
            panel.color = color;
            if (!panel.enabled) panel.enabled = true;
        }

        private void Arrow(Vector2 center, Vector2 dir, float size, Color color)
        {
            // Created lazily and parented to the canvas. Unlike the pooled elements it has a
            // centered pivot, so it rotates about its middle.
            if (_arrow == null)
            {
                var go = new GameObject("Arrow", typeof(RectTransform));
                go.transform.SetParent(_canvas, false);
                _arrow = go.AddComponent<Image>();
                _arrow.raycastTarget = false;
                _arrow.sprite = MakeArrowSprite();
                // Anchored to the top-left like the others, so anchoredPosition (x, -y) places its
                // center at canvas (x, y).
                _arrow.rectTransform.anchorMin = _arrow.rectTransform.anchorMax = new Vector2(0, 1);
                _arrow.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            }

            _arrow.rectTransform.anchoredPosition = new Vector2(center.x, -center.y);
            _arrow.rectTransform.sizeDelta = new Vector2(size, size);
            // The sprite points up; turn it toward dir (canvas y runs down).
            _arrow.transform.localEulerAngles = new Vector3(0, 0, Mathf.Atan2(-dir.x, -dir.y) * Mathf.Rad2Deg);
            _arrow.color = color;
            // Set every call. Begin turns it off again each frame.
            _arrow.enabled = true;
        }

        private static void Place(RectTransform rt)
        {
            // Every pooled element is anchored and pivoted at the top-left, which is what the (x,
            // -y) positioning in Label, Panel and Speaker relies on.
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
        }

        private static Sprite MakeSpeakerSprite(bool loud)
        {
            // Drawn once into a 64x64 texture. HideAndDontSave keeps it out of the scene and out
            // of scene unloads.
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            Color32[] pixels = new Color32[64 * 64];
            Color32 opaque = new Color32(255, 255, 255, 255);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Distance from the vertical middle row, which shapes the body, the cone and
                    // the wave wedge.
                    float spread = Mathf.Abs(y - 31.5f);
                    // The body is a 12-pixel-wide bar, 18 pixels tall around the middle.
                    bool body = x >= 6 && x < 18 && spread <= 9f;
                    // The cone widens by 0.875 pixels per column from x = 18 to x = 33.
                    bool cone = x >= 18 && x < 34 && spread <= 9f + (x - 18) * 0.875f;
                    bool wave = false;
                    // The loud sprite adds two arcs, of radius 16 and 26 around (30, 31.5), each 4
                    // pixels thick. They are kept inside a wedge that opens to the right.
                    if (loud && x > 36)
                    {
                        float radius = Mathf.Sqrt((x - 30f) * (x - 30f) + (y - 31.5f) * (y - 31.5f));
                        wave = spread <= (x - 30f) * 1.2f && (Mathf.Abs(radius - 16f) <= 2f || Mathf.Abs(radius - 26f) <= 2f);
                    }
                    pixels[y * 64 + x] = body || cone || wave ? opaque : new Color32(0, 0, 0, 0);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        private static Sprite MakeArrowSprite()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                // Row 0 is the bottom of a texture, so the half-width runs from 32 at the bottom
                // to 0 at the top. The result is a triangle pointing up, which Arrow rotates.
                float half = (63 - y) / 63f * 32;
                for (int x = 0; x < 64; x++)
                    pixels[y * 64 + x] = Mathf.Abs(x - 31.5f) <= half ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// One line of the party gap list passed to Gaps.
        /// </summary>
        public struct Gap
        {
            public string Name;
            public int Ms;
            /// <summary>
            /// True when the named racer is behind you; the line then reads "BEHIND BY" with Ms
            /// clamped to 0 or more. False means Ms is your gap to them, drawn as a signed delta.
            /// </summary>
            public bool Behind;

            public Gap(string name, int ms, bool behind)
            {
                Name = name;
                Ms = ms;
                Behind = behind;
            }
        }

        // A text cached against the values it was built from.
        private struct Memo
        {
            private object _a;
            private object _b;
            private long _n;
            private bool _set;
            public string Text;

            public bool Is(object a, object b, long n)
            {
                // a and b are compared as objects, that is by reference. A string with equal
                // content but a different instance does not match, and _set keeps a fresh Memo
                // from matching (null, null, 0).
                return _set && _a == a && _b == b && _n == n;
            }

            /// <summary>
            /// Stores the key and the text together, so Text always belongs to the key that Is last
            /// accepted.
            /// </summary>
            public void Set(object a, object b, long n, string text)
            {
                _a = a;
                _b = b;
                _n = n;
                _set = true;
                Text = text;
            }
        }

        /// <summary>
        /// Until is an unscaled-time deadline. DrawToasts removes the entry once the clock has
        /// passed it.
        /// </summary>
        private struct ToastEntry
        {
            public string Text;
            public Color Color;
            public float Until;
        }
    }
}
