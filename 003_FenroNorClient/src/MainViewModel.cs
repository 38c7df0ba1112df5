/*
 * Runs the client window: one view model between the match server connection, the local socket to
 * the game's mod, and the screen's bound properties and commands. Server messages are posted to
 * the UI dispatcher and routed by Dispatch, except opponent positions, which go straight to the
 * mod and the voice engine from the network thread. Mod messages reach OnModMessage the same way,
 * except player state, which is recorded and relayed to the server from the mod's thread. Run
 * messages go through ToHost: to a local SoloHost during an unranked run, to the server otherwise.
 * A 100 ms timer drives clocks, countdowns, watchdogs and command refreshes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using FenroNor.Protocol;

namespace FenroNor.Client
{
    /// <summary>Everything the window shows, and everything a click can do.</summary>
    sealed class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Rows asked for in each leaderboard request, and the step of the up and down paging
        /// commands; BoardRangeText also uses it to work out the last rank shown on a page.
        /// </summary>
        const int BoardPageRows = 12;
        /// <summary>
        /// Saved replays shown per page. ShowReplayPage pages over the locally loaded list in steps
        /// of this size and clamps its offset to the start of the last page.
        /// </summary>
        const int ReplayPageRows = 8;
        /// <summary>
        /// Games below which the record is tagged PROVISIONAL: 6 wins and 3 losses make 9 games and
        /// show the tag, and a tenth game removes it.
        /// </summary>
        const int ProvisionalGames = 10;
        /// <summary>
        /// Mod rows asked for in each ModsRequest, and the step of the mod list's up and down
        /// paging commands.
        /// </summary>
        const int ModPageRows = 10;
        const string ShortcutHint = "Open WKSR from your desktop without starting the game first. LAUNCH GAME then starts it with the mod.";

        /// <summary>
        /// How long the server must stay unreachable before the package record is asked for a newer
        /// version. The time is measured from the last timer tick that still saw a connected link.
        /// </summary>
        static readonly TimeSpan OfflineBeforeAsking = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Minimum gap between two package record queries. It is counted from when the previous
        /// query began, whether that query succeeded or failed.
        /// </summary>
        static readonly TimeSpan AskAgainAfter = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Window after the mod's socket drops mid-run during which CheckGameGone polls whether the
        /// game process still exists.
        /// </summary>
        static readonly TimeSpan WatchForClosedGame = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The leaderboard page last received: its first row offset, the board's total rows, and
        /// the player's rank, which is zero when the player is not on the board. All three drive
        /// the paging and find-me commands.
        /// </summary>
        int _boardOffset;
        int _boardTotal;
        int _boardYourRank;
        /// <summary>
        /// A replay download in progress: the row asked for, its board, the chunks collected so far
        /// and when it was asked. OnReplayChunk matches chunks against these, and
        /// CheckReplayDownload uses the ask time to give up.
        /// </summary>
        BoardRow? _replayWanted;
        BoardKind _replayBoard;
        byte[][]? _replayPieces;
        DateTime _replayAskedAt;
        /// <summary>
        /// The run that just ended and is offered for saving, and whether the offer was taken.
        /// OfferReplay resets both.
        /// </summary>
        RunRecording? _endedRun;
        bool _endedRunSaved;
        /// <summary>
        /// A recording to race against. StartPractice only uses it when its seed equals the chosen
        /// seed, and drops it otherwise.
        /// </summary>
        RunRecording? _soloAgainst;
        int _replayOffset;
        /// <summary>
        /// The screen of cards currently open. Set only through Menu, so the visibility properties
        /// are raised with each change.
        /// </summary>
        ConsoleMenu _menu;

        /// <summary>
        /// Null while offline and after Disconnect. Many commands and handlers test it before
        /// sending anything.
        /// </summary>
        ServerConnection? _server;
        /// <summary>
        /// _link is the socket's state; _phase is what the client is doing. A link change leaves an
        /// InMatch phase as it is.
        /// </summary>
        LinkState _link;
        ClientPhase _phase;
        /// <summary>
        /// Server clock minus local clock in milliseconds. OnPong estimates it, and ServerNow adds
        /// it to local time.
        /// </summary>
        long _offsetMs;
        /// <summary>
        /// The match being played or last played. It stays set after the result, so the result
        /// screen, the replay offer and RUN THIS SEED can still read it.
        /// </summary>
        MatchFound? _match;
        /// <summary>
        /// Volatile because OnModThread reads it on the mod's thread while the UI thread writes it.
        /// </summary>
        volatile bool _matchActive;
        /// <summary>
        /// Turns true with MatchStart or MatchResumed and false with a result. _goServerMs is the
        /// server time the race clock began; countdowns and the timer subtract it from ServerNow.
        /// </summary>
        bool _started;
        long _goServerMs;
        MatchRoster? _roster;
        /// <summary>
        /// Local time when the roster's ready check runs out. It is set only when the roster
        /// reports a countdown.
        /// </summary>
        DateTime _readyDeadline;
        bool _myDied;
        DateTime _nextStandings;
        /// <summary>
        /// The server's last pause notice for this match, null while the race runs.
        /// </summary>
        MatchPaused? _paused;
        bool _steamAvailable;
        bool _steamLinked;
        bool _steamRequired;
        BanState? _banState;
        /// <summary>
        /// A pause caused by losing the server link itself, as opposed to a pause notice from the
        /// server. _serverLostAt starts the local grace countdown.
        /// </summary>
        bool _serverLost;
        DateTime _serverLostAt;
        /// <summary>
        /// Server time at which a resumed race continues. While ServerNow is below it, the timer
        /// shows a resume countdown.
        /// </summary>
        long _resumeServerMs;
        /// <summary>
        /// The last result, sent again to a mod that connects after the match ended.
        /// </summary>
        MatchResult? _lastResult;
        /// <summary>
        /// The name the server welcomed this player under, which can differ from the typed name. It
        /// identifies your own chat lines, lobby row and pause notices.
        /// </summary>
        string? _welcomeName;
        /// <summary>
        /// The local host of an unranked run, set while such a run is hosted here. Solo counts it
        /// as a solo run, and match traffic from the server is dropped while it is set.
        /// </summary>
        SoloHost? _practice;
        bool _rankedSolo;
        /// <summary>
        /// True when the seed was chosen rather than drawn, so a restart keeps the seed instead of
        /// drawing a new one.
        /// </summary>
        bool _soloSeedTyped;
        /// <summary>
        /// Records the player's run for replays and bests. A new one is made with each new match,
        /// and it is dropped on a restart or a result.
        /// </summary>
        RunRecorder? _recorder;
        readonly PracticeStore _practiceStore;
        readonly ReplayStore _replayStore;
        /// <summary>
        /// Whether the current or last match was solo. It keeps the BEST column label, and it lets
        /// a restart through after the run has ended.
        /// </summary>
        bool _lastWasPractice;
        /// <summary>
        /// Id of the lobby joined or created. A LobbyClosed for any other id is ignored.
        /// </summary>
        uint _lobbyId;
        DateTime _lobbyExpires;
        DateTime _copiedUntil;
        DateTime _searchStarted;
        DateTime _nextGameCheck;
        /// <summary>
        /// Null until the mod's hello arrives, and again after it disconnects. CheckGameGone and
        /// CheckLaunch treat a non-null value as a live game.
        /// </summary>
        string? _modVersion;
        /// <summary>
        /// Set when the mod reports a different protocol version; ToMod then sends it nothing but
        /// ClientStatus.
        /// </summary>
        bool _modIncompatible;
        string? _gameVersion;
        /// <summary>
        /// Starts one search as soon as the first welcome arrives while idle, then clears itself so
        /// later welcomes do not search again.
        /// </summary>
        bool _autoSearch;

        /// <summary>
        /// _gameMods is the last complete list from the game. _pendingMods collects the parts of an
        /// incoming list, with the expected part count and the index of the next part to accept.
        /// </summary>
        List<ModEntry>? _gameMods;
        List<ModEntry>? _pendingMods;
        int _pendingModParts;
        int _pendingModNext;
        /// <summary>
        /// Taken from the last verdict: whether the server marks any mod, and whether this player
        /// may mark mods.
        /// </summary>
        bool _modsMarked;
        bool _modsManager;
        int _unapprovedCount;
        /// <summary>
        /// Set when a welcome arrives while a list from the game is already held. The next verdict
        /// then counts only for its marks, not for the unapproved names.
        /// </summary>
        bool _verdictBeforeList;
        int _modsOffset;
        int _modsTotal;
        /// <summary>
        /// Names the server reports as unapproved. The count can exceed the names held, and
        /// UnapprovedNames shows the difference as "and N more".
        /// </summary>
        List<string> _unapproved = new();
        string _modsStatus = "";

        List<SavedReplay> _replays = new();
        string _replayStatus = "";
        string _shortcutText = ShortcutHint;
        KeyBindings _keys = new();
        /// <summary>
        /// -1 until the server reports a count; OnlineText then leaves the number out.
        /// </summary>
        int _playersOnline = -1;
        /// <summary>
        /// MinValue means no watch for a closed game is armed. CheckGameGone sets it back to
        /// MinValue when a watch ends.
        /// </summary>
        DateTime _gameGoneUntil = DateTime.MinValue;
        /// <summary>
        /// Earliest time of the next process probe, so an armed watch checks at most twice a
        /// second.
        /// </summary>
        DateTime _nextGameProbe = DateTime.MinValue;
        /// <summary>
        /// MaxValue means no launch check is pending. WatchLaunch sets a time, and CheckLaunch
        /// resets it to MaxValue once it has fired.
        /// </summary>
        DateTime _launchCheckAt = DateTime.MaxValue;
        /// <summary>
        /// The dispatcher of the thread that built this object. Handlers called from other threads
        /// post their work to it.
        /// </summary>
        readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
        readonly ModBridge _mod = new();
        /// <summary>
        /// Created on the same thread as the dispatcher above, so its ticks run OnTimer on the UI
        /// thread.
        /// </summary>
        readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
        /// <summary>
        /// Up to eight recent clock samples, each a round trip paired with the clock offset it
        /// implied.
        /// </summary>
        readonly List<KeyValuePair<long, long>> _clockSamples = new();
        /// <summary>
        /// Three-part assembly version, e.g. 1.2.3. It goes into hello messages, update checks,
        /// build tags and mismatch text.
        /// </summary>
        readonly string _version = typeof(MainViewModel).Assembly.GetName().Version!.ToString(3);
        /// <summary>
        /// Latest race time the game reported, -1 before any. It is written on the mod's thread as
        /// well as the UI thread, hence volatile.
        /// </summary>
        volatile int _gameMs = -1;
        /// <summary>
        /// The player's current attempt number. It is sent back in MatchFound when a reconnecting
        /// mod is brought up to date.
        /// </summary>
        int _attempt = 1;
        /// <summary>
        /// Opponent splits keyed by SplitKey, so entries sort by racer, then by index, and a resent
        /// split overwrites its own entry.
        /// </summary>
        readonly SortedDictionary<long, OpponentSplit> _oppSplits = new();
        /// <summary>
        /// Your own splits by index, used to place you in party standings.
        /// </summary>
        readonly SortedDictionary<int, SplitReached> _mySplits = new();
        /// <summary>
        /// Level names by split index for each side. KeyAt builds from them the key that puts your
        /// split and the opponent's split for the same level in one table row.
        /// </summary>
        readonly SortedDictionary<int, string> _myLevels = new();
        readonly SortedDictionary<int, string> _oppLevels = new();
        /// <summary>
        /// The finish notice for each racer, kept so it can be sent again to a reconnecting mod.
        /// </summary>
        readonly Dictionary<byte, OpponentFinished> _oppFinished = new();
        string _practiceSeed = "";
        string _chatDraft = "";
        /// <summary>
        /// Every run finished this session, oldest first, for the export and the session total.
        /// Recent shows only the newest few.
        /// </summary>
        readonly List<RaceRecord> _records = new();

        public ObservableCollection<ReplayRowModel> ReplayRows { get; } = new();
        public ObservableCollection<LobbyMemberRow> LobbyMembers { get; } = new();
        public ObservableCollection<StandingRow> StandingsRows { get; } = new();
        public ObservableCollection<ChatLine> ChatLines { get; } = new();
        public ObservableCollection<SplitRow> Splits { get; } = new();
        public ObservableCollection<RaceRecord> Recent { get; } = new();
        /// <summary>
        /// A plain list, so the view is not told of new entries; LastEvent carries the latest entry
        /// instead.
        /// </summary>
        public List<string> LogLines { get; } = new();
        public ObservableCollection<ModRowModel> ModRows { get; } = new();

        public MainViewModel(ClientSettings settings, ServerEndpoint endpoint, bool autoSearch)
        {
            // These fields are read by InitConsole for the saved keys, by the command predicates
            // and by the ClientHello, so they are assigned before anything else.
            _settings = settings;
            _endpoint = endpoint;
            _playerName = settings.Name;
            _autoSearch = autoSearch;
            // Both stores are placed relative to the settings file's path.
            _practiceStore = PracticeStore.For(settings.FilePath);
            _replayStore = ReplayStore.For(settings.FilePath);

            // FIND selects its card and toggles the search, so a second press leaves the queue. It
            // is enabled only while connected and not in a match.
            FindCardCommand = new RelayCommand(() => { Show(ConsoleCard.Find); ToggleSearch(); },
                () => _link == LinkState.Connected && _phase != ClientPhase.InMatch);
            JoinCardCommand = new RelayCommand(SelectJoin, () => _phase != ClientPhase.InMatch);
            LobbyCardCommand = new RelayCommand(() => Show(ConsoleCard.Lobby), () => _phase != ClientPhase.InMatch);
            // InitConsole reads the saved key bindings from _settings, so it runs after _settings
            // is assigned.
            InitConsole();
            InitBoards();
            InitMods();

            // A lobby can only be opened while connected, outside a match, and without a lobby
            // already held.
            OpenLobbyCommand = new RelayCommand(CreateLobby, () => _phase != ClientPhase.InMatch && !_hasLobby && _link == LinkState.Connected);
            // Only the host of a lobby that is not racing, with at least two members and no match
            // running here, can start it.
            StartLobbyCommand = new RelayCommand(StartLobbyRace,
                () => _hasLobby && _lobbyState != null && _lobbyState.YouAreHost && !_lobbyState.Racing && _lobbyState.Members.Count >= 2 && !_matchActive);
            ReadyCommand = new RelayCommand(PressReady, () => ShowReady);
            SendChatCommand = new RelayCommand(SendChatFromBox, () => !string.IsNullOrWhiteSpace(_chatDraft));
            // Each change of lobby modifiers or mode is written to the settings at once. Practice
            // rules keep only their modifiers and always use the duel mode.
            LobbyRules = new RulesModel((MatchRules)settings.LobbyRules, (MatchMode)settings.LobbyMode, true,
                r => { _settings.LobbyRules = (int)r.Stored; _settings.LobbyMode = (int)r.Mode; _settings.Save(); });
            PracticeRules = new RulesModel((MatchRules)settings.PracticeRules, MatchMode.Duel, false,
                r => { _settings.PracticeRules = (int)r.Stored; _settings.Save(); });

            LaunchCommand = new RelayCommand(LaunchGame, null);
            // Enabled only during an active match. In a solo run the same message ends the run, so
            // the log wording follows the kind of run that was going.
            ForfeitCommand = new RelayCommand(
                () => { if (_matchActive) { bool solo = Solo; ToHost(new PlayerForfeit()); Log(solo ? "Run ended." : "Forfeit requested."); } },
                () => _matchActive);
            DismissCommand = new RelayCommand(DismissMatch, () => HasMatch && !_matchActive);
            JoinLobbyCommand = new RelayCommand(JoinLobby, () => _phase != ClientPhase.InMatch && !string.IsNullOrWhiteSpace(_joinCode));
            CopyCodeCommand = new RelayCommand(CopyCode, () => _hasLobby);
            CancelLobbyCommand = new RelayCommand(CancelLobby, () => _hasLobby);
            ExportCommand = new RelayCommand(ExportMatchData, null);
            RetryCommand = new RelayCommand(ConnectToServer, () => _server == null);
            PrivacyCommand = new RelayCommand(OpenPrivacy, null);
            PracticeCommand = new RelayCommand(() => StartPractice(null, fromBox: true), () => _phase != ClientPhase.InMatch && !_matchActive);
            // Runs the last match's seed again with its rules and, when bans were completed, the
            // same banned artifacts. Clearing _soloAgainst keeps any loaded recording out of this
            // run.
            PracticeSeedCommand = new RelayCommand(
                () => { _soloAgainst = null; StartPractice(seed: _match!.Seed, presetBans: LastBans(), rules: _match.Rules); },
                () => !_matchActive && _match != null && HasMatch);
            // Disabled when the endpoint has no report address.
            ReportBugCommand = new RelayCommand(ReportBug, () => _endpoint.ReportUrl != null);
            LinkSteamCommand = new RelayCommand(StartSteamLink, () => _link == LinkState.Connected && _steamAvailable && _phase != ClientPhase.InMatch);

            // Volumes are saved as percentages from 0 to 200 and given to the engine as factors,
            // so a saved 150 becomes 1.5.
            _voice = new VoiceEngine(Log);
            _voice.Device = settings.VoiceDevice ?? "";
            _voice.MicVolume = settings.VoiceMicVolume / 100f;
            _voice.OutputVolume = settings.VoiceOutVolume / 100f;
            _voice.PushToTalk = settings.VoicePushToTalk;
            _voice.PushToTalkKey = settings.VoiceKey;
            _voice.SetMuted(settings.VoiceMuted);
            _voice.Enabled = settings.VoiceEnabled;
            VoiceCommand = new RelayCommand(() => OpenVoice?.Invoke(), null);

            // Mod messages go straight to OnModThread, which decides per message which thread
            // handles it. Connection changes are posted to the UI dispatcher.
            _mod.Received += OnModThread;
            _mod.ConnectionChanged += connected => _ui.BeginInvoke(() => OnModConnection(connected));
            // Listening fails when the port is already taken, for example by another client. The
            // window still opens, only without the game link.
            try { _mod.Start(settings.ModPort); }
            catch (Exception e)
            {
                Log($"Could not listen for the game on port {settings.ModPort}: {e.Message} (is another client running?)");
            }
            _timer.Tick += (s, e) => OnTimer();
            _timer.Start();
            // Sets the game text before the first timer tick, so it is not blank at start.
            UpdateGameText();
            // Connecting last means every handler and command exists before the first server
            // message can arrive.
            ConnectToServer();
        }

        /// <summary>Which screen of cards is open.</summary>
        public ConsoleMenu Menu
        {
            get => _menu;
            set
            {
                // Set returns false for an unchanged value, so the card properties are raised only
                // on a real change.
                if (!Set(ref _menu, value)) return;
                RaiseCards();
            }
        }

        /// <summary>Starts a ranked solo run now (the old SOLO button, moved behind the RANKED card).</summary>
        void StartRankedSolo()
        {
            // Nothing starts while offline or while any match is active.
            if (_server == null || _matchActive || _phase == ClientPhase.InMatch) return;
            // Whether Steam is required comes from the server's welcome. The player is asked to
            // link here instead of sending a request the server would refuse.
            if (_steamRequired && !_steamLinked)
            {
                Log("Ranked solo runs need your Steam account linked: press LINK STEAM under your name (only once).");
                return;
            }
            // RankedModsAllowed logs the reason and shows it under the queue when any mod in the
            // game is unapproved.
            if (!RankedModsAllowed("Ranked solo runs")) return;
            // A ranked run is on the ladder, so leave the other commitments first: a lobby, or a queue.
            if (_phase == ClientPhase.Searching)
            {
                _server.Send(new QueueLeave());
                _phase = ClientPhase.Idle;
                QueueText = "";
                UpdateFindTitle();
            }
            if (_hasLobby)
            {
                CancelLobby();
                Log("Left the lobby for a ranked solo run.");
            }
            // A lobby join waiting for the connection is dropped, so it cannot pull the player out
            // of the run once connected.
            _pendingJoin = 0;
            // The build tag combines the game's build and the mod version, from MyBuildTag.
            _server.Send(new SoloStart { GameBuild = MyBuildTag() });
            Log("Starting a ranked solo run...");
        }

        /// <summary>Selects a card and opens the screen that holds it.</summary>
        void Show(ConsoleCard card)
        {
            Selected = card;
            // Find and RankedSolo open the ranked screen, Join and Lobby the lobby screen, and
            // every other card the unranked screen.
            Menu = card switch
            {
                ConsoleCard.Find or ConsoleCard.RankedSolo => ConsoleMenu.Ranked,
                ConsoleCard.Join or ConsoleCard.Lobby => ConsoleMenu.Lobby,
                _ => ConsoleMenu.Unranked,
            };
        }

        /// <summary>
        /// All menu visibility depends on ShowCards, which is false while a match or a lobby is
        /// shown; HasMatch and HasLobby raise these through RaiseCards for that reason.
        /// </summary>
        public bool ShowMainCards => ShowCards && _menu == ConsoleMenu.Main;
        public bool ShowSubCards => ShowCards && _menu != ConsoleMenu.Main;
        public bool IsRankedMenu => ShowCards && _menu == ConsoleMenu.Ranked;
        public bool IsLobbyMenu => ShowCards && _menu == ConsoleMenu.Lobby;
        public bool IsUnrankedMenu => ShowCards && _menu == ConsoleMenu.Unranked;

        void RaiseCards()
        {
            Raise(nameof(ShowCards));
            Raise(nameof(ShowMainCards));
            Raise(nameof(ShowSubCards));
            Raise(nameof(IsRankedMenu));
            Raise(nameof(IsLobbyMenu));
            Raise(nameof(IsUnrankedMenu));
        }
        public bool IsRankedSoloSelected => _selected == ConsoleCard.RankedSolo;
        public bool IsUnrankedSoloSelected => _selected == ConsoleCard.UnrankedSolo;
        public bool IsReplaysSelected => _selected == ConsoleCard.Replays;
        /// <summary>
        /// Shown on the ranked menu button while the queue is running.
        /// </summary>
        public string RankedTitle => _phase == ClientPhase.Searching ? "SEARCHING" : "RANKED";

        public ICommand ShortcutCommand { get; private set; } = null!;
        public string ShortcutText { get => _shortcutText; private set => Set(ref _shortcutText, value); }

        void CreateShortcut()
        {
            try
            {
                // Prefer the path the running process reports; if it does not point at this
                // program, fall back to the copy in the program's own directory.
                var exe = Environment.ProcessPath;
                // A process path that is empty or has another file name falls back to WKSR.exe in
                // the program's base directory.
                if (string.IsNullOrEmpty(exe) ||
                    !string.Equals(Path.GetFileName(exe), "WKSR.exe", StringComparison.OrdinalIgnoreCase))
                    exe = Path.Combine(AppContext.BaseDirectory, "WKSR.exe");
                // Without the program file there is nothing for a shortcut to point at, so none is
                // made.
                if (!File.Exists(exe))
                {
                    ShortcutText = "WKSR.exe was not found, so no shortcut was made.";
                    return;
                }
                Shortcut.Create(Shortcut.OnDesktop("WKSR"), exe, "WKSR - White Knuckle SpeedRun");
                ShortcutText = "The WKSR shortcut is on your desktop.";
                Log($"Desktop shortcut created: it opens {exe}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException or InvalidCastException)
            {
                ShortcutText = $"The shortcut could not be made: {e.Message}";
                Log($"Desktop shortcut failed: {e.Message}");
            }
        }

        /// <summary>The version of the notice the player is asked to confirm. Bump this when
        /// players must be told about something new.</summary>
        const string NoticeVersion = "0.9.1";

        /// <summary>True until the player confirms the current version's notice settings.</summary>
        public bool NoticeDue => _settings.NoticeSeen != NoticeVersion;

        public void MarkNoticeSeen()
        {
            // Saves only when the stored version differs, so repeated calls do not rewrite the
            // settings.
            if (_settings.NoticeSeen == NoticeVersion) return;
            _settings.NoticeSeen = NoticeVersion;
            _settings.Save();
        }

        /// <summary>
        /// Key names follow the current bindings; RaiseKeys refreshes all of them when a binding
        /// changes.
        /// </summary>
        public string KeyReadyText => KeyNames.Name(_keys.Ready);
        public string KeyForfeitText => KeyNames.Name(_keys.Forfeit);
        public string KeySplitsText => KeyNames.Name(_keys.Splits);
        public string KeyGhostText => KeyNames.Name(_keys.Ghost);
        public string KeyChatText => KeyNames.Name(_keys.Chat);
        public string KeySplitsGhostText => $"{KeyNames.Name(_keys.Splits)} {KeyNames.Name(_keys.Ghost)}";

        // Thunderstore's public record of the package, asked while the match server cannot be reached.
        const string ThunderstorePackage = "https://thunderstore.io/api/experimental/package/WKSR/FenroNor/";

        /// <summary>
        /// HasUpdate follows the text's length, so it is raised whenever the text changes.
        /// </summary>
        public string UpdateText { get => _updateText; private set { if (Set(ref _updateText, value)) Raise(nameof(HasUpdate)); } }
        public bool HasUpdate => _updateText.Length > 0;

        string _updateText = "";

        DateTime _offlineSince = DateTime.UtcNow;
        DateTime _lastStoreCheck = DateTime.MinValue;

        void OnServerStatus(ServerStatus status)
        {
            // The player count is stored even while not connected, but Status only changes when
            // connected, so the offline text is not replaced.
            _playersOnline = status.PlayersOnline;
            if (_link == LinkState.Connected) Status = OnlineText();
            NoteLatestVersion(status.LatestVersion, "The match server");
        }

        /// <summary>
        /// With 1 player this reads ONLINE  -  1 PLAYER, with 5 it reads 5 PLAYERS, and with the
        /// count still unknown (-1) just ONLINE.
        /// </summary>
        string OnlineText() => _playersOnline >= 0
            ? $"ONLINE  -  {_playersOnline}{(_playersOnline == 1 ? " PLAYER" : " PLAYERS")}"
            : "ONLINE";

        void NoteLatestVersion(string? latest, string source)
        {
            // Both versions pass through BuildTag.ShortVersion and are compared as System.Version
            // values, numerically per part, so 0.9.10 counts as newer than 0.9.9. If either does
            // not parse, or the reported version is not newer, nothing is shown.
            if (!Version.TryParse(BuildTag.ShortVersion(latest ?? ""), out var l)) return;
            if (!Version.TryParse(BuildTag.ShortVersion(_version), out var mine)) return;
            if (l <= mine) return;
            // The banner is set on every newer report, but _announcedVersion lets the log entry
            // appear only once per version.
            UpdateText = $"UPDATE AVAILABLE: {l}";
            if (_announcedVersion == l.ToString()) return;
            _announcedVersion = l.ToString();
            Log($"{source} reports WKSR {l} (you have {_version}). Update the FenroNor mod in your mod manager, then start the game again.");
        }

        /// <summary>Asks Thunderstore only while the server cannot be reached, and at most once every
        /// ten minutes.</summary>
        void CheckForUpdateWhileOffline()
        {
            var now = DateTime.UtcNow;
            // While connected the offline clock keeps restarting, so the wait counts from the last
            // tick that saw the link up.
            if (_link == LinkState.Connected)
            {
                _offlineSince = now;
                return;
            }
            // A test build points at a server that may not even have this app to ask.
            if (_endpoint.Custom || _storeCheckRunning) return;
            // With the link lost at time t, the first query goes out at t+20 s at the earliest,
            // and the next no sooner than ten minutes after that one began.
            if (now - _offlineSince < OfflineBeforeAsking || now - _lastStoreCheck < AskAgainAfter) return;
            // The time is stored before the request, so a failed query also waits the full
            // interval before the next one.
            _lastStoreCheck = now;
            _storeCheckRunning = true;
            // The request runs on the thread pool, so the UI does not wait through the ten second
            // timeout.
            _ = Task.Run(async () =>
            {
                string? latest = null;
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    http.DefaultRequestHeaders.UserAgent.ParseAdd($"WKSR/{_version}");
                    using var doc = JsonDocument.Parse(await http.GetStringAsync(ThunderstorePackage).ConfigureAwait(false));
                    // Only the version number under latest is read. Any failure, including a
                    // timeout or a different JSON shape, leaves latest null.
                    if (doc.RootElement.TryGetProperty("latest", out var l) &&
                        l.TryGetProperty("version_number", out var n))
                        latest = n.GetString();
                }
                catch (Exception) { }
                // The flag is cleared and the result applied on the UI thread, where the rest of
                // the update state is read and written.
                _ui.BeginInvoke(() =>
                {
                    _storeCheckRunning = false;
                    if (latest != null) NoteLatestVersion(latest, "Thunderstore");
                });
            });
        }

        /// <summary>The mod's end of the socket dropped during a match. Watch briefly whether the
        /// game itself has closed.</summary>
        void OnGameLinkLost()
        {
            // Only a run whose countdown has begun is watched; before that a dropped socket has no
            // run to end.
            if (_matchActive && _started) _gameGoneUntil = DateTime.UtcNow + WatchForClosedGame;
        }

        /// <summary>Resolves a watch. If White Knuckle is still running the drop was something else to
        /// ride out; if it is not, this ends the run. A reconnecting mod cancels the watch.</summary>
        void CheckGameGone()
        {
            // MinValue means no watch is armed.
            if (_gameGoneUntil == DateTime.MinValue) return;
            var now = DateTime.UtcNow;
            // A reconnecting mod cancels the watch.
            if (_modVersion != null || !_matchActive || now > _gameGoneUntil) { _gameGoneUntil = DateTime.MinValue; return; }
            // Throttles the process probe to once every 500 ms.
            if (now < _nextGameProbe) return;
            _nextGameProbe = now.AddMilliseconds(500);
            // A game still running means the drop was something else, and the watch goes on until
            // it expires or the mod reconnects.
            if (GameLauncher.IsRunning()) return;
            _gameGoneUntil = DateTime.MinValue;
            Log(_practice != null ? "White Knuckle closed, so the run has ended." :
                "White Knuckle closed during the match, so your run has ended. In a match that counts as a forfeit.");
            // An unranked run is ended through its local host; any other run is forfeited to the
            // server.
            if (_practice != null) { _practice.GameClosed(); return; }
            _server?.Send(new PlayerForfeit());
        }

        /// <summary>Arms the launch checks for the seconds after LAUNCH GAME is pressed.</summary>
        void WatchLaunch() => _launchCheckAt = DateTime.UtcNow.AddSeconds(30);

        /// <summary>Once, if nothing has started the game by then: a Steam prompt left unanswered or a
        /// launch Steam rejected must not be a silent nothing. When the game did start, the arming
        /// clears unannounced.</summary>
        void CheckLaunch()
        {
            if (DateTime.UtcNow < _launchCheckAt) return;
            // Disarmed before checking, so the message appears at most once per press of LAUNCH
            // GAME.
            _launchCheckAt = DateTime.MaxValue;
            // A mod hello or a running game process counts as a launch that worked, and nothing is
            // logged.
            if (_modVersion != null || GameLauncher.IsRunning()) return;
            Log("Steam did not start White Knuckle. If Steam shows the game as running or asks a question, answer it there. If the game opened this WKSR window earlier, close WKSR, open it again and press LAUNCH GAME.");
        }

        /// <summary>
        /// Either kind of solo run: a local unranked one, or a server-hosted ranked one.
        /// </summary>
        bool Solo => _practice != null || _rankedSolo;

        public ObservableCollection<BoardRowModel> BoardRows { get; } = new();
        BoardKind _board = BoardKind.SoloTime;
        /// <summary>
        /// _boardSearch is the text in the box; _boardSearchShown is the filter actually sent, so
        /// typing alone changes neither the results nor the range text.
        /// </summary>
        string _boardSearch = "";
        string _boardSearchShown = "";
        string _boardStatus = "";
        string _boardNoteText = "";

        // ---- Leaderboards and run replays ----

        public ICommand BoardRatingCommand { get; private set; } = null!;
        public ICommand BoardDuelCommand { get; private set; } = null!;
        public ICommand BoardSoloCommand { get; private set; } = null!;
        public ICommand BoardUpCommand { get; private set; } = null!;
        public ICommand BoardDownCommand { get; private set; } = null!;
        public ICommand BoardTopCommand { get; private set; } = null!;
        public ICommand BoardFindMeCommand { get; private set; } = null!;
        public ICommand BoardSearchCommand { get; private set; } = null!;
        public ICommand BoardClearCommand { get; private set; } = null!;

        void InitBoards()
        {
            // Every leaderboard command needs the server; this predicate is shared by them.
            Func<bool> online = () => _link == LinkState.Connected;
            // Opening the screen loads the first page of the board that was open last.
            LeaderboardsCommand = new RelayCommand(() => { OpenLeaderboards?.Invoke(); RequestBoard(0); }, null);
            BoardRatingCommand = new RelayCommand(() => ShowBoard(BoardKind.Rating), online);
            BoardDuelCommand = new RelayCommand(() => ShowBoard(BoardKind.DuelTime), online);
            BoardSoloCommand = new RelayCommand(() => ShowBoard(BoardKind.SoloTime), online);
            // Up goes back one page and stops at 0: from offset 5 it goes to 0, not -7.
            BoardUpCommand = new RelayCommand(() => RequestBoard(Math.Max(0, _boardOffset - BoardPageRows)),
                () => online() && _boardOffset > 0);
            // Down stays enabled while rows remain past this page: offset 12 with 30 rows allows
            // it, offset 24 with 30 rows does not.
            BoardDownCommand = new RelayCommand(() => RequestBoard(_boardOffset + BoardPageRows),
                () => online() && _boardOffset + BoardPageRows < _boardTotal);
            BoardTopCommand = new RelayCommand(() => RequestBoard(0), () => online() && _boardOffset > 0);
            // Find-me drops any search and lets the server pick the page holding the player's
            // rank; it needs a known rank.
            BoardFindMeCommand = new RelayCommand(() => { _boardSearchShown = ""; BoardSearch = ""; RequestBoard(0, findMe: true); },
                () => online() && _boardYourRank > 0);
            // The trimmed box text becomes the applied filter, and the results restart at the
            // first row.
            BoardSearchCommand = new RelayCommand(() => { _boardSearchShown = (_boardSearch ?? "").Trim(); RequestBoard(0); }, online);
            BoardClearCommand = new RelayCommand(() => { BoardSearch = ""; _boardSearchShown = ""; RequestBoard(0); },
                () => online() && _boardSearchShown.Length > 0);

            // The replays list is read from disk each time the card opens.
            ReplaysCardCommand = new RelayCommand(() => { Show(ConsoleCard.Replays); LoadReplays(); OpenReplays?.Invoke(); }, () => _phase != ClientPhase.InMatch);
            // Saving is offered only once per ended run.
            SaveReplayCommand = new RelayCommand(SaveEndedRun, () => _endedRun != null && !_endedRunSaved);
            // Replay paging works over the locally loaded list, so it needs no connection.
            ReplaysUpCommand = new RelayCommand(() => ShowReplayPage(_replayOffset - ReplayPageRows), () => _replayOffset > 0);
            ReplaysDownCommand = new RelayCommand(() => ShowReplayPage(_replayOffset + ReplayPageRows),
                () => _replayOffset + ReplayPageRows < _replays.Count);
            ReplaysFolderCommand = new RelayCommand(OpenReplaysFolder, null);
        }

        public bool IsRatingBoard => _board == BoardKind.Rating;
        public bool IsDuelTimeBoard => _board == BoardKind.DuelTime;
        public bool IsSoloTimeBoard => _board == BoardKind.SoloTime;
        public bool IsTimeBoard => _board != BoardKind.Rating;
        public string BoardValueHeader => _board == BoardKind.Rating ? "RATING" : "TIME";
        public string BoardDetailHeader => _board == BoardKind.Rating ? "RECORD" : "VERSION";
        public string BoardSearch
        {
            get => _boardSearch;
            set => Set(ref _boardSearch, value ?? "");
        }
        public string BoardStatus
        {
            get => _boardStatus;
            private set => Set(ref _boardStatus, value);
        }
        public string BoardTitle => _board switch
        {
            BoardKind.Rating => "RANKED 1V1: RATING",
            BoardKind.DuelTime => "RANKED 1V1: FASTEST TIME",
            _ => "RANKED SOLO: FASTEST TIME",
        };
        public string BoardRangeText
        {
            get
            {
                // With 30 rows at offset 12 this reads 13-24 OF 30; at offset 24 it reads 25-30 OF
                // 30, since the last rank shown is capped at the total.
                if (_boardTotal == 0) return _boardSearchShown.Length > 0 ? "NOBODY FOUND" : "NO ENTRIES YET";
                var shown = Math.Min(_boardTotal, _boardOffset + BoardPageRows);
                return $"{_boardOffset + 1}-{shown} OF {_boardTotal}{(_boardSearchShown.Length > 0 ? " FOUND" : "")}";
            }
        }
        public string BoardYouText => _boardYourRank > 0 ? $"YOU: #{_boardYourRank}" : "YOU ARE NOT ON THIS BOARD";

        void ShowBoard(BoardKind kind)
        {
            // A board switch clears both the typed and the applied search, raises every header,
            // and asks for the first page.
            _board = kind;
            _boardSearchShown = "";
            BoardSearch = "";
            RaiseBoard();
            RequestBoard(0);
        }

        void RequestBoard(int offset, bool findMe = false)
        {
            // Offline, the page is emptied at once with a message instead of waiting for an answer
            // that cannot come.
            if (_server == null || _link != LinkState.Connected)
            {
                BoardRows.Clear();
                _boardTotal = 0;
                BoardStatus = "Not connected to the match server.";
                RaiseBoard();
                return;
            }
            BoardStatus = "";
            // The answer arrives later as a BoardPage; the stored offset only changes then, to the
            // server's own offset.
            _server.Send(new BoardRequest
            {
                Board = _board,
                Offset = Math.Max(0, offset),
                Count = BoardPageRows,
                Search = _boardSearchShown,
                FindMe = findMe,
            });
        }

        void OnBoardPage(BoardPage page)
        {
            if (page.Board != _board) return; // an answer to a board the player has already left
            // Offset, total and rank come from the answer, since a find-me request lets the server
            // choose the page.
            _boardOffset = page.Offset;
            _boardTotal = page.Total;
            _boardYourRank = page.YourRank;
            BoardRows.Clear();
            foreach (var row in page.Rows)
            {
                // A copy of the board for each row, so a row's command asks for this page's board
                // even after the player switches boards.
                var board = page.Board;
                BoardRows.Add(new BoardRowModel
                {
                    Rank = $"#{row.Rank}",
                    Name = row.Name,
                    // Ranked compares ratings; the clocks compare fastest times, MM:SS.cc.
                    Value = board == BoardKind.Rating
                        ? row.Value.ToString(CultureInfo.InvariantCulture)
                        : RaceFormat.Time(row.Value, 2),
                    Detail = row.Detail,
                    Brush = row.You ? Theme.Good : row.Rank <= 3 ? Theme.Warn : Theme.Accent,
                    CanPlay = row.Replay,
                    PlayCommand = new RelayCommand(
                        () => RequestReplay(board, row),
                        () => row.Replay && !_matchActive && _replayWanted == null),
                });
            }
            RaiseBoard();
        }

        void RaiseBoard()
        {
            Raise(nameof(IsRatingBoard));
            Raise(nameof(IsDuelTimeBoard));
            Raise(nameof(IsSoloTimeBoard));
            Raise(nameof(IsTimeBoard));
            Raise(nameof(BoardValueHeader));
            Raise(nameof(BoardDetailHeader));
            Raise(nameof(BoardTitle));
            Raise(nameof(BoardRangeText));
            Raise(nameof(BoardYouText));
            // Paging commands depend on the new offset and total, so WPF is asked to query them
            // again.
            CommandManager.InvalidateRequerySuggested();
        }

        void OnBoardNote(BoardNote note)
        {
            // Only the duel time board is called 1v1; every other board is named solo in the
            // message.
            var kind = note.Board == BoardKind.DuelTime ? "1v1" : "solo";
            string line;
            // A problem text wins, then a new personal best, then an unchanged best when BestMs is
            // not negative. With none of these nothing is logged and the shown note stays as it
            // was.
            if (!string.IsNullOrEmpty(note.Problem))
                line = note.Problem;
            else if (note.PersonalBest)
                line = $"{RaceFormat.Time(note.TimeMs, 2)} is your best on the {kind} board, rank #{note.Rank}.";
            else if (note.BestMs >= 0)
                line = $"Your best on the {kind} board stays {RaceFormat.Time(note.BestMs, 2)} (rank #{note.Rank}).";
            else return;
            Log($"Leaderboard: {line}");
            BoardNoteText = $"Leaderboard: {line}";
        }

        public bool HasBoardNote => _boardNoteText.Length > 0;
        public string BoardNoteText
        {
            get => _boardNoteText;
            private set { if (Set(ref _boardNoteText, value ?? "")) Raise(nameof(HasBoardNote)); }
        }

        /// <summary>Asks for one board row's replay; it arrives in chunks that are put back together
        /// into a recording.</summary>
        void RequestReplay(BoardKind board, BoardRow row)
        {
            // Refused while offline or during a match, the same states in which the row's button
            // is disabled.
            if (_server == null || _link != LinkState.Connected || _matchActive) return;
            _replayWanted = row;
            _replayBoard = board;
            // Earlier pieces are dropped, and the ask time starts the thirty second timeout.
            _replayPieces = null;
            _replayAskedAt = DateTime.UtcNow;
            BoardStatus = $"Getting the replay of {row.Name}...";
            _server.Send(new ReplayRequest { Board = board, Rank = row.Rank });
        }

        /// <summary>One chunk of a requested replay: chunks of anything but the replay the player
        /// is waiting for are ignored.</summary>
        void OnReplayChunk(ReplayChunk chunk)
        {
            var wanted = _replayWanted;
            // Chunks are matched by board and rank against the single pending request, so late
            // chunks of an abandoned download are discarded.
            if (wanted == null || chunk.Board != _replayBoard || chunk.Rank != wanted.Rank) return;
            // A count of zero means the server has no replay for that run; the page is reloaded so
            // its play buttons reflect that.
            if (chunk.Count == 0)
            {
                _replayWanted = null;
                BoardStatus = "That run has no replay any more. Only the 20 fastest keep one.";
                RequestBoard(_boardOffset);
                return;
            }
            // The piece array is made on the first chunk, and made again when a chunk reports a
            // different count, which restarts the collection.
            if (_replayPieces == null || _replayPieces.Length != chunk.Count)
                _replayPieces = new byte[chunk.Count][];
            // Indexes past the count are ignored. A chunk sent twice overwrites its slot and is
            // not counted twice.
            if (chunk.Index >= _replayPieces.Length) return;
            _replayPieces[chunk.Index] = chunk.Bytes;
            var have = _replayPieces.Count(p => p != null);
            if (have < _replayPieces.Length)
            {
                // Progress counts filled slots: 3 of 4 pieces shows 75%.
                BoardStatus = $"Getting the replay of {wanted.Name}... {have * 100 / _replayPieces.Length}%";
                return;
            }
            _replayWanted = null;
            RunRecording recording;
            // Pieces are joined in index order and unpacked with a 16 MiB limit; a
            // ProtocolException means the data could not be read into a recording.
            try { recording = RunRecording.FromPacked(_replayPieces.SelectMany(p => p).ToArray(), 16 * 1024 * 1024); }
            catch (ProtocolException e)
            {
                BoardStatus = $"The replay could not be read: {e.Message}";
                _replayPieces = null;
                return;
            }
            _replayPieces = null;
            BoardStatus = $"Running against {wanted.Name} ({RaceFormat.Time(recording.EndMs, 2)}), " +
                $"unranked, on seed {recording.Seed}.";
            // Only now, with a whole recording, does the unranked run start.
            RunAgainst(recording, $"{wanted.Name}'s {RaceFormat.Time(recording.EndMs, 2)}");
        }

        /// <summary>Forgets a download the server never answered, so the row's play button does not
        /// stay disabled for the rest of the session.</summary>
        void CheckReplayDownload()
        {
            // Thirty seconds counted from the request, not from the last chunk, so a slow download
            // still in progress is abandoned too.
            if (_replayWanted == null || DateTime.UtcNow - _replayAskedAt < TimeSpan.FromSeconds(30)) return;
            _replayWanted = null;
            _replayPieces = null;
            BoardStatus = "The replay did not arrive. Try again.";
        }

        /// <summary>Starts an unranked solo run on a recording: the same seed and modifiers, and the
        /// recording as the ghost and as the best to beat.</summary>
        void RunAgainst(RunRecording replay, string what)
        {
            // StartPractice would refuse these states silently; this check logs why instead.
            if (_matchActive || _phase == ClientPhase.InMatch)
            { Log("Finish or end your current run first."); return; }
            Log($"Unranked run against {what}: seed {replay.Seed}, {RulesText.Describe(replay.Rules).ToLowerInvariant()}.");
            _soloAgainst = replay;
            // Bans are copied only when the recording's rules use artifact bans, so later changes
            // to the list cannot reach the recording. fromBox is false, so the _soloAgainst just
            // set survives, and StartPractice uses it because its seed is the chosen seed.
            StartPractice(replay.Seed, (replay.Rules & MatchRules.ArtifactBans) != 0 ? new List<string>(replay.Bans ?? new List<string>()) : null, replay.Rules, fromBox: false);
        }

        // ---- Saved solo replays ----

        public ICommand SaveReplayCommand { get; private set; } = null!;
        public ICommand ReplaysUpCommand { get; private set; } = null!;
        public ICommand ReplaysDownCommand { get; private set; } = null!;
        public ICommand ReplaysFolderCommand { get; private set; } = null!;

        /// <summary>The save offer: the run that just ended, until it is saved or
        /// replaced by the next run.</summary>
        public bool ShowSaveRow => _endedRun != null && HasResult;
        /// <summary>
        /// The prompt hides once the run is saved while the row stays, showing the saved text
        /// instead.
        /// </summary>
        public bool ShowSavePrompt => ShowSaveRow && !_endedRunSaved;
        public string SavePromptText => _endedRunSaved ? "Replay saved. Find it under UNRANKED, SAVED REPLAYS."
            : "Save this run's replay? It stays on this PC.";
        public string ReplayStatus { get => _replayStatus; private set => Set(ref _replayStatus, value); }
        /// <summary>
        /// 17 replays at offset 8 read 9-16 OF 17.
        /// </summary>
        public string ReplayRangeText => _replays.Count == 0 ? "NO SAVED REPLAYS"
            : $"{_replayOffset + 1}-{Math.Min(_replays.Count, _replayOffset + ReplayPageRows)} OF {_replays.Count}";

        void OfferReplay(RunRecording? run)
        {
            // Null withdraws any offer, as each new match does; a newer run replaces an older
            // offer even when it was not saved.
            _endedRun = run;
            _endedRunSaved = false;
            RaiseSaveReplay();
        }

        void RaiseSaveReplay()
        {
            Raise(nameof(ShowSaveRow));
            Raise(nameof(ShowSavePrompt));
            Raise(nameof(SavePromptText));
            CommandManager.InvalidateRequerySuggested();
        }

        void SaveEndedRun()
        {
            var run = _endedRun;
            // A saved run is not written again. A failed save leaves the offer open, so the player
            // can try once more.
            if (run == null || _endedRunSaved) return;
            try
            {
                _replayStore.Save(run);
                _endedRunSaved = true;
                Log("Replay saved. It is under UNRANKED, SAVED REPLAYS, and stays on this PC.");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log($"Could not save the replay: {e.Message}");
            }
            RaiseSaveReplay();
        }

        void LoadReplays()
        {
            // Read on each opening of the replays card, so files added or removed outside the
            // client are picked up.
            try { _replays = _replayStore.List(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _replays = [];
                ReplayStatus = $"Could not read the replays folder: {e.Message}";
            }
            ShowReplayPage(0);
        }

        void ShowReplayPage(int offset)
        {
            // The offset is clamped to the start of the last page: with 17 replays and 8 per page
            // that start is (17-1)/8*8 = 16, so asking for 24 gives 16, and an empty list gives 0.
            _replayOffset = Math.Max(0, Math.Min(offset,
                Math.Max(0, (_replays.Count - 1) / ReplayPageRows * ReplayPageRows)));
            ReplayRows.Clear();
            foreach (var saved in _replays.Skip(_replayOffset).Take(ReplayPageRows))
            {
                var run = saved.Run;
                // Bans are listed only when the run had any, each turned into its display label by
                // ItemLabel.
                string bans = run.Bans != null && run.Bans.Count > 0
                    ? $"  -  BANS: {string.Join(", ", run.Bans.Select(RaceFormat.ItemLabel)).ToUpperInvariant()}" : "";
                ReplayRows.Add(new ReplayRowModel
                {
                    When = run.RecordedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    Seed = $"SEED {run.Seed.ToString(CultureInfo.InvariantCulture)}",
                    Result = run.Finished ? RaceFormat.Time(run.EndMs, 2) : $"DIED, {run.Levels} {(run.Levels == 1 ? "LEVEL" : "LEVELS")}",
                    Detail = $"{KindText(run.Kind)}{(string.IsNullOrEmpty(run.Version) ? "" : $" {run.Version}")}  -  " +
                        $"{RulesText.Describe(run.Rules).ToUpperInvariant()}{bans}",
                    PlayCommand = new RelayCommand(
                        () => RunAgainst(saved.Run, "your saved run"),
                        () => !_matchActive && _phase != ClientPhase.InMatch),
                    DeleteCommand = new RelayCommand(() => DeleteReplay(saved), null),
                });
            }
            Raise(nameof(ReplayRangeText));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// RunKind values not listed here are shown as UNRANKED SOLO.
        /// </summary>
        static string KindText(RunKind kind) => kind switch
        {
            RunKind.Ranked => "RANKED SOLO",
            RunKind.RankedDuel => "RANKED 1V1",
            RunKind.Match => "LOBBY MATCH",
            _ => "UNRANKED SOLO",
        };

        void DeleteReplay(SavedReplay saved)
        {
            try
            {
                // The entry leaves the list only after the file delete succeeds. Redisplaying at
                // the same offset moves back a page when the last row of the last page went: 9
                // replays at offset 8 become 8 at offset 0.
                _replayStore.Delete(saved.Path);
                _replays.Remove(saved);
                ReplayStatus = "Replay deleted.";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ReplayStatus = $"Could not delete the replay: {e.Message}";
            }
            ShowReplayPage(_replayOffset);
        }

        void OpenReplaysFolder()
        {
            try
            {
                // The folder is created first, so the shell has a folder to open even before any
                // replay was saved.
                Directory.CreateDirectory(_replayStore.Folder);
                Process.Start(new ProcessStartInfo(_replayStore.Folder) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                ReplayStatus = $"Could not open the folder: {e.Message}";
            }
        }

        public event Action? OpenOptions;
        /// <summary>Opens the separate leaderboards and replays screen.</summary>
        public event Action? OpenLeaderboards;
        /// <summary>Opens the saved replays window.</summary>
        public event Action? OpenReplays;

        // ---- Console state: which card is showing and which card was last picked ----

        public ICommand RankedMenuCommand { get; private set; } = null!;
        public ICommand LobbyMenuCommand { get; private set; } = null!;
        public ICommand UnrankedMenuCommand { get; private set; } = null!;
        public ICommand BackCommand { get; private set; } = null!;
        public ICommand RankedSoloCardCommand { get; private set; } = null!;
        public ICommand UnrankedSoloCardCommand { get; private set; } = null!;
        public ICommand ReplaysCardCommand { get; private set; } = null!;
        public ICommand RankedSoloCommand { get; private set; } = null!;
        public ICommand LeaderboardsCommand { get; private set; } = null!;
        public ICommand OptionsCommand { get; private set; } = null!;
        public ICommand ModsCommand { get; private set; } = null!;

        void InitConsole()
        {
            // Menu and card commands are disabled only during a match.
            Func<bool> idle = () => _phase != ClientPhase.InMatch;
            RankedMenuCommand = new RelayCommand(() => { Menu = ConsoleMenu.Ranked; Selected = ConsoleCard.Find; }, idle);
            LobbyMenuCommand = new RelayCommand(() => { Menu = ConsoleMenu.Lobby; Selected = ConsoleCard.Lobby; }, idle);
            UnrankedMenuCommand = new RelayCommand(() => { Menu = ConsoleMenu.Unranked; Selected = ConsoleCard.UnrankedSolo; }, idle);
            BackCommand = new RelayCommand(() => Menu = ConsoleMenu.Main, null);
            RankedSoloCardCommand = new RelayCommand(() => Show(ConsoleCard.RankedSolo), idle);
            UnrankedSoloCardCommand = new RelayCommand(() => Show(ConsoleCard.UnrankedSolo), idle);
            // A ranked solo run also needs the server link and no active match.
            RankedSoloCommand = new RelayCommand(StartRankedSolo,
                () => _link == LinkState.Connected && _phase != ClientPhase.InMatch && !_matchActive);

            OptionsCommand = new RelayCommand(() => OpenOptions?.Invoke(), null);
            ShortcutCommand = new RelayCommand(CreateShortcut, null);

            // Read only when there are five numbers: any other set would bind the wrong keys.
            if (_settings.Keys is { Length: 5 } k)
                _keys = new KeyBindings { Ready = k[0], Forfeit = k[1], Splits = k[2], Ghost = k[3], Chat = k[4] };
        }

        void StartLobbyRace()
        {
            // The server decides whether the race starts; the command's predicate only offers it
            // to the host.
            if (_server == null || !_hasLobby) return;
            _server.Send(new LobbyStart());
        }

        // ---- The lobby card: one code, anyone with it can join any time --------

        public event Action? FocusJoinCode;
        public ICommand FindCardCommand { get; private set; } = null!;
        public ICommand JoinCardCommand { get; private set; } = null!;
        public ICommand LobbyCardCommand { get; private set; } = null!;
        public ICommand LaunchCommand { get; private set; } = null!;
        public ICommand ForfeitCommand { get; private set; } = null!;
        public ICommand DismissCommand { get; private set; } = null!;
        public ICommand JoinLobbyCommand { get; private set; } = null!;
        public ICommand CopyCodeCommand { get; private set; } = null!;
        public ICommand CancelLobbyCommand { get; private set; } = null!;
        public ICommand RetryCommand { get; private set; } = null!;
        public ICommand ExportCommand { get; private set; } = null!;
        public ICommand LinkSteamCommand { get; private set; } = null!;
        public ICommand PrivacyCommand { get; private set; } = null!;
        public ICommand PracticeCommand { get; private set; } = null!;
        public ICommand PracticeSeedCommand { get; private set; } = null!;
        public ICommand OpenLobbyCommand { get; private set; } = null!;
        public ICommand StartLobbyCommand { get; private set; } = null!;
        public ICommand ReadyCommand { get; private set; } = null!;
        public ICommand SendChatCommand { get; private set; } = null!;

        public RulesModel LobbyRules { get; private set; } = null!;
        public RulesModel PracticeRules { get; private set; } = null!;
        public string PracticeRulesText => "MODIFIERS";
        public bool ShowLobbyRoom => _hasLobby && !_hasMatch;
        public string LobbyTitle => _lobbyState == null ? "LOBBY"
            : $"{(_lobbyState.Mode == MatchMode.Party ? "PARTY LOBBY" : "1V1 LOBBY")}  {_lobbyState.Members.Count}/{_lobbyState.MaxPlayers}";
        public string LobbyRulesText => _lobbyState == null ? ""
            : RulesText.Describe(_lobbyState.Rules)
              + (_lobbyState.Mode == MatchMode.Party ? ". One life, no restarts, unranked." : ". Unranked.")
              + (_lobbyState.AllowUnapproved ? " Unapproved mods allowed." : "");
        public bool IsLobbyHost => _lobbyState != null && _lobbyState.YouAreHost;
        public string StartText => _lobbyState?.Mode == MatchMode.Duel ? "REMATCH" : "START MATCH";
        public bool IsPartyMatch => _match != null && _match.Party;
        public bool ShowSplitTable => !IsPartyMatch;
        public bool ShowReady
        {
            get
            {
                // Practice has no ready check: the race starts the moment the file loads.
                if (_match == null || !_matchActive || _practice != null || _started || _roster == null) return false;
                // The button shows only while your own racer has loaded and has not readied yet.
                var you = _roster.Find(_roster.YourRacer);
                return you != null && you.Status == RacerStatus.Loaded;
            }
        }
        public string ChatDraft { get => _chatDraft; set => Set(ref _chatDraft, value); }
        public bool ChatHasLines { get => _chatHasLines; private set => Set(ref _chatHasLines, value); }
        bool _chatHasLines;

        /// <summary>Clamped to 0..100, saved and handed to the mod only when the whole number
        /// changes, so dragging does not spam writes.</summary>
        public double GhostOpacity
        {
            get => _settings.GhostOpacity;
            set
            {
                // Rounded after clamping: 42.6 becomes 43, 150 becomes 100, -5 becomes 0. An equal
                // whole number stops here without saving.
                int v = (int)Math.Round(Math.Max(0, Math.Min(100, value)));
                if (_settings.GhostOpacity == v) return;
                _settings.GhostOpacity = v;
                _settings.Save();
                Raise(nameof(GhostOpacity));
                Raise(nameof(GhostOpacityText));
                ToMod(new ModSettings { GhostOpacityPercent = v });
            }
        }

        public string GhostOpacityText => $"{_settings.GhostOpacity}%";

        /// <summary>Validates and stores one just-captured key. Returns null on success, a message for
        /// the capture box otherwise.</summary>
        public string? SetKey(string action, int code)
        {
            // Zero and negative codes are not keys.
            if (code <= 0) return "That key cannot be used.";
            // Changes go into a clone, so a rejected key leaves the current bindings untouched.
            var candidate = _keys.Clone();
            switch (action)
            {
                case "Ready": candidate.Ready = code; break;
                case "Forfeit": candidate.Forfeit = code; break;
                case "Splits": candidate.Splits = code; break;
                case "Ghost": candidate.Ghost = code; break;
                case "Chat": candidate.Chat = code; break;
                default: return "Unknown hotkey.";
            }
            // Checks every pair of the five keys, ten comparisons. Setting Chat to the code
            // already on Ready is refused, with the new key's name in the message.
            var all = new[] { candidate.Ready, candidate.Forfeit, candidate.Splits, candidate.Ghost, candidate.Chat };
            for (int i = 0; i < all.Length; i++)
                for (int j = i + 1; j < all.Length; j++)
                    if (all[i] == all[j]) return $"{KeyNames.Name(code)} is already used by another hotkey.";
            _keys = candidate;
            // The array keeps the order Ready, Forfeit, Splits, Ghost, Chat, the same order
            // InitConsole reads it back in.
            _settings.Keys = all;
            _settings.Save();
            RaiseKeys();
            // The mod is sent the whole set, so the game uses the same keys.
            ToMod(new ModSettings { GhostOpacityPercent = _settings.GhostOpacity, Keys = _keys });
            return null;
        }

        void OnModKeys(KeyBindings fromGame)
        {
            if (_settings.Keys is { Length: 5 })
            {
                // The saved keys win: the game is told them again.
                if (!_keys.Same(fromGame)) ToMod(new ModSettings { GhostOpacityPercent = _settings.GhostOpacity, Keys = _keys });
                return;
            }
            // Without five saved keys the game's bindings are adopted and shown, but not saved.
            _keys = fromGame.Clone();
            RaiseKeys();
        }

        void RaiseKeys()
        {
            Raise(nameof(KeyReadyText));
            Raise(nameof(KeyForfeitText));
            Raise(nameof(KeySplitsText));
            Raise(nameof(KeyGhostText));
            Raise(nameof(KeyChatText));
            Raise(nameof(KeySplitsGhostText));
            Raise(nameof(ChatHintText));
            Raise(nameof(MatchChatHintText));
            Raise(nameof(ReadyTip));
        }

        /// <summary>The tip for the ready card: the same button the game's READY hotkey presses.</summary>
        public string ReadyTip => $"Same as {KeyNames.Name(_keys.Ready)} in the game: the countdown starts when everyone is ready";

        public string ChatHintText => $"Chat with the lobby here, or press {KeyNames.Name(_keys.Chat)} in the game.";
        public string MatchChatHintText => $"Match chat. In the game: {KeyNames.Name(_keys.Chat)}, then Enter.";

        /// <summary>
        /// PracticeSeedEmpty is raised with each change, so the view can show its placeholder.
        /// </summary>
        public string PracticeSeed { get => _practiceSeed; set { Set(ref _practiceSeed, value); Raise(nameof(PracticeSeedEmpty)); } }
        public bool PracticeSeedEmpty => string.IsNullOrEmpty(_practiceSeed);
        /// <summary>In practice the opposite column is the loaded run, shown as the target
        /// to beat: a field labelled OPPONENT would be a lie.</summary>
        public string OppColumnText => _lastWasPractice ? "BEST" : "OPPONENT";
        /// <summary>In a solo run there is no opponent and no forfeit: the button ends the run.</summary>
        public string ForfeitText => Solo ? "END RUN" : "FORFEIT";

        public ICommand ReportBugCommand { get; private set; } = null!;

        /// <summary>Opens the bug report dialog.</summary>
        internal event Action<BugReportContext>? OpenBugReport;

        public bool HasPrivacyPage => !_endpoint.Custom;

        void ReportBug()
        {
            byte[]? token = null;
            // The stored token is base64. Unreadable text, or a decoded length other than 32
            // bytes, is sent as no token.
            try { if (!string.IsNullOrEmpty(_settings.Token)) token = Convert.FromBase64String(_settings.Token); }
            catch (FormatException) { }
            if (token is { Length: not 32 }) token = null;
            OpenBugReport?.Invoke(new BugReportContext
            {
                Url = _endpoint.ReportUrl!,
                PlayerId = _settings.PlayerId,
                Token = token,
                Info = string.Join("\n",
                [
                    $"WKSR {_version}",
                    $"Build {MyBuildTag()}",
                    $"Mod {_modVersion ?? "not connected"}",
                    $"Game {(GameLauncher.IsRunning() ? "running" : "not running")}",
                    $"Windows {Environment.OSVersion.Version}",
                ]),
                SessionLog = BuildExport,
            });
        }

        void OpenPrivacy()
        {
            // Test endpoints have no privacy page.
            if (_endpoint.Custom) return;
            try { Process.Start(new ProcessStartInfo($"https://{_endpoint.Host}/privacy") { UseShellExecute = true }); }
            catch (Exception e) { Log($"Could not open your browser for the privacy notice: {e.Message}"); }
        }

        void StartSteamLink()
        {
            if (_server == null || _link != LinkState.Connected) return;
            _server.Send(new SteamLinkStart());
            SteamStatus = "Opening Steam...";
        }

        void OnSteamLinkUrl(SteamLinkUrl link)
        {
            // Only a page that SteamLinks accepts as Steam's OpenID page is opened in the browser;
            // any other address is logged and ignored.
            if (!SteamLinks.IsSteamOpenIdPage(link.Url))
            {
                Log("Ignored a link that is not Steam's.");
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(link.Url) { UseShellExecute = true });
                SteamStatus = "Continue in your browser...";
                Log("Steam opened in your browser to link your account.");
            }
            catch (Exception e)
            {
                SteamStatus = "Could not open the browser";
                Log($"Could not open your browser to link Steam: {e.Message}");
            }
        }

        void OnSteamLinkResult(SteamLinkResult result)
        {
            Log(result.Message);
            if (!result.Ok)
            {
                SteamStatus = "Not linked: see the last event";
                return;
            }
            // A different player id in the result means the linked account belongs to another
            // player record, which this client switches to. The settings are backed up first.
            var switched = result.PlayerId != _settings.PlayerId;
            if (switched) _settings.Backup("before-steam");
            _settings.PlayerId = result.PlayerId;
            // A token of any length other than 32 bytes leaves the saved token as it was.
            if (result.Token.Length == 32) _settings.Token = Convert.ToBase64String(result.Token);
            // Switching players takes on that player's name, rating and record.
            if (switched)
            {
                _settings.Name = result.Name;
                PlayerName = result.Name;
                _rating = result.Rating;
                _wins = result.Wins;
                _losses = result.Losses;
                Raise(nameof(RatingText));
                Raise(nameof(RecordText));
            }
            _settings.Save();
            SteamLinked = true;
            SteamStatus = switched ? "Player restored" : "";
            // The Steam-required message under the queue clears once the account is linked.
            if (_steamRequired) QueueText = "";
        }

        void OnBanState(BanState state)
        {
            // Ban states for other matches are ignored. The accepted state is kept for resyncing
            // the mod, and passed on to it.
            if (_match == null || state.MatchId != _match.MatchId) return;
            _banState = state;
            ToMod(state);
            if (state.Done)
            {
                BansText = "Artifact bans: " + BansSummary(state, "none");
                // MatchState moves on only while it still shows a ban step, so a later state is
                // not overwritten.
                if (MatchState.StartsWith("Artifact bans", StringComparison.Ordinal)) MatchState = "Waiting for your game";
                Log(BansText + ".");
                return;
            }
            // An empty pool means the artifacts to ban are not known yet.
            if (state.Pool.Count == 0)
            {
                BansText = "Artifact bans: waiting for both games";
                return;
            }
            string turn = state.YourTurn ? "your turn (ban in the game)" : $"waiting for {state.TurnName}";
            BansText = $"Artifact bans: {turn}{(state.Banned.Count > 0 ? "  -  banned " + BansSummary(state, "") : "")}";
            MatchState = state.YourTurn ? "Artifact bans: your turn (in the game)" : $"Artifact bans: waiting for {state.TurnName}";
        }

        static string BansSummary(BanState? state, string none)
        {
            // Pairs each banned artifact with who banned it by index: Banned[0] goes with
            // BannedBy[0].
            if (state == null || state.Banned.Count == 0) return none;
            var parts = new List<string>();
            for (int i = 0; i < state.Banned.Count; i++)
                parts.Add($"{RaceFormat.ItemLabel(state.Banned[i])} ({state.BannedBy[i]})");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Racer in the upper 32 bits, index in the lower: racer 2 with index 5 gives 2*2^32 + 5 =
        /// 8589934597. The uint cast keeps a negative index from filling the upper bits.
        /// </summary>
        static long SplitKey(byte racer, int index) => ((long)racer << 32) | (uint)index;

        /// <summary>A racer that ends an attempt forfeits that attempt's splits, including the ones they
        /// already sent.</summary>
        void DropSplitsOf(byte racer, int belowAttempt)
        {
            // The keys are copied to a list first, since a dictionary cannot change while being
            // enumerated.
            foreach (var key in _oppSplits.Where(p => p.Value.Racer == racer && p.Value.Attempt < belowAttempt)
                                          .Select(p => p.Key).ToList())
                _oppSplits.Remove(key);
        }

        void OnOpponentSplit(OpponentSplit split)
        {
            // Splits from this racer's earlier attempts go first: a split of attempt 3 removes
            // those of attempts 1 and 2.
            DropSplitsOf(split.Racer, split.Attempt);
            _oppSplits[SplitKey(split.Racer, split.Index)] = split;
            // Party matches show standings instead of the split table, so only other matches fill
            // its opponent column.
            if (!IsPartyMatch) SetOpponentSplit(split);
            ToMod(split);
        }

        void OnOpponentAttempt(OpponentAttempt attempt)
        {
            // attempt + 1 drops the reset attempt's splits as well: an attempt of 3 removes
            // attempts 1 to 3.
            DropSplitsOf(attempt.Racer, attempt.Attempt + 1);
            if (!IsPartyMatch) ClearOpponentTimes();
            ToMod(attempt);
            Log($"{RacerName(attempt.Racer)} reset.");
        }

        void OnOpponentFinished(OpponentFinished finished)
        {
            _oppFinished[finished.Racer] = finished;
            // In an unranked run the opponent is the loaded best, so the text names it as your
            // best.
            if (_practice != null) MatchState = $"Your best finished in {RaceFormat.Time(finished.RaceTimeMs, 2)}";
            else if (IsPartyMatch) MatchState = $"{RacerName(finished.Racer)} finished in {RaceFormat.Time(finished.RaceTimeMs, 2)}";
            else MatchState = $"Opponent finished in {RaceFormat.Time(finished.RaceTimeMs, 2)}";
            ToMod(finished);
        }

        string RacerName(byte racer)
        {
            var entry = _roster?.Find(racer);
            if (entry != null) return entry.Name;
            // Without a roster entry, party racers get a 1-based label, so racer 0 is Player 1,
            // and other matches use the opponent's name.
            return _match == null || _match.Party ? $"Player {racer + 1}" : _match.OpponentName;
        }

        void OnMatchPaused(MatchPaused paused)
        {
            if (_match == null || paused.MatchId != _match.MatchId) return;
            // Only the first pause notice is logged; later ones refresh the countdown. A server
            // pause notice replaces any pause for a lost server link.
            bool wasPaused = _paused != null;
            _paused = paused;
            _serverLost = false;
            MatchState = $"Paused - {PauseReason(paused)}";
            if (!wasPaused) Log($"Match paused: {PauseReason(paused)}.");
            SendPauseState();
        }

        void OnMatchResumed(MatchResumed resumed)
        {
            if (_match == null || resumed.MatchId != _match.MatchId) return;
            if (_paused != null || _serverLost) Log("Match resumes.");
            _paused = null;
            _serverLost = false;
            // The resume carries the go time again, so the race clock follows the server after the
            // pause, and _started is set even if no MatchStart was seen.
            _goServerMs = resumed.GoServerTimeMs;
            _resumeServerMs = resumed.ResumeServerTimeMs;
            _started = true;
            MatchState = "In progress";
            SendPauseState();
        }

        /// <summary>The link to the server dropped. A ranked solo run ends at once; a match run is
        /// paused in the game with a countdown against the match's grace.</summary>
        void OnServerLost()
        {
            // A synthetic aborted result ends the run here, with the rating unchanged on both
            // sides.
            if (_rankedSolo && _matchActive && _match != null)
            {
                // A ranked run is timed by the server, so there is no later time to report. The run is over.
                Log("The connection to the match server was lost, so this ranked solo run has ended.");
                OnMatchResult(new MatchResult
                {
                    MatchId = _match.MatchId,
                    Outcome = MatchOutcome.Aborted,
                    YourTimeMs = -1, OpponentTimeMs = -1,
                    OldRating = _rating, NewRating = _rating,
                    Reason = "The connection to the match server was lost.",
                    End = MatchEnd.Other,
                });
                return;
            }
            // Unranked runs are hosted locally and go on. A match before its countdown, or one
            // already paused for this, needs nothing.
            if (!_matchActive || !_started || _serverLost || _practice != null) return;
            _serverLost = true;
            // Starts the local grace countdown that SendPauseState shows.
            _serverLostAt = DateTime.UtcNow;
            MatchState = "Paused - reconnecting to the server";
            SendPauseState();
        }

        string PauseReason(MatchPaused paused)
        {
            if (string.IsNullOrEmpty(paused.AwayName)) return "a player is disconnected";
            // A pause naming your own welcome name means the server lost you.
            return paused.AwayName == _welcomeName ? "you are disconnected" : $"{paused.AwayName} disconnected";
        }

        void SendPauseState()
        {
            if (_match == null || !_matchActive || !_started) return;
            if (_serverLost)
            {
                // The server's grace has been running since it stopped hearing us; the countdown
                // here continues the same clock instead of inventing a second one.
                var total = _match.GraceSeconds;
                var elapsed = DateTime.UtcNow - _serverLostAt;
                // Counts down whole seconds from the match grace: with 60 seconds of grace and
                // 25.7 seconds elapsed, 35 are left; past the grace it stays at 0.
                var left = total - (int)elapsed.TotalSeconds;
                ToMod(new RacePaused
                {
                    MatchId = _match.MatchId,
                    Reason = "Lost connection to the match server. Reconnecting...",
                    SecondsLeft = Math.Max(0, left),
                    RaceTimeMs = -1,
                });
                return;
            }
            if (_paused != null)
            {
                ToMod(new RacePaused
                {
                    MatchId = _match.MatchId,
                    Reason = PauseReason(_paused),
                    SecondsLeft = _paused.SecondsLeft,
                    RaceTimeMs = _paused.RaceTimeMs,
                });
                return;
            }
            // With no pause the mod is told how long until go and until resume, both clamped to
            // fit an int; a go time already passed gives a negative value.
            var now = ServerNow();
            ToMod(new RaceResumed
            {
                MatchId = _match.MatchId,
                MsUntilGo = Clamp(_goServerMs - now),
                MsUntilResume = Clamp(Math.Max(0, _resumeServerMs - now)),
            });
        }

        /// <summary>
        /// Limits the value to -2^30..2^30-1, so the cast to int cannot overflow however far apart
        /// the clocks are.
        /// </summary>
        static int Clamp(long ms) => (int)Math.Max(-1_073_741_824, Math.Min(1_073_741_823, ms));

        SplitRow RowFor(string key, string level, int timeMs)
        {
            // Your split and the opponent's share a row when their keys match, so whichever side
            // arrives first creates it.
            foreach (var row in Splits)
                if (row.Key == key) return row;
            var fresh = new SplitRow { Key = key, Level = RaceFormat.LevelLabel(level) };
            int at = Splits.Count;
            while (at > 0 && Splits[at - 1].FirstMs > timeMs) at--;
            Splits.Insert(at, fresh);
            Renumber();
            return fresh;
        }

        void Renumber() { for (int i = 0; i < Splits.Count; i++) Splits[i].Index = i + 1; }

        static string? KeyAt(SortedDictionary<int, string> levels, int index)
        {
            // Keys are built from all levels in index order, and the key at the given index's
            // position is returned; null only when the index is absent.
            var keys = SplitKeys.Build(levels.Values);
            int n = 0;
            foreach (var i in levels.Keys)
            {
                if (i == index) return keys[n];
                n++;
            }
            return null;
        }

        void SetMySplit(SplitReached split)
        {
            // The level is stored before the key is built, so KeyAt always finds this index.
            _myLevels[split.Index] = split.Level ?? "";
            var row = RowFor(KeyAt(_myLevels, split.Index)!, split.Level!, split.RaceTimeMs);
            row.YouMs = split.RaceTimeMs;
            row.Refresh();
        }

        void SetOpponentSplit(OpponentSplit split)
        {
            _oppLevels[split.Index] = split.Level ?? "";
            var row = RowFor(KeyAt(_oppLevels, split.Index)!, split.Level!, split.RaceTimeMs);
            row.OppMs = split.RaceTimeMs;
            row.Refresh();
        }

        void ClearMyTimes()
        {
            _myLevels.Clear();
            // Walks backwards, so removals do not shift rows still to be visited. A row left with
            // neither time is removed, and the rest are renumbered.
            for (int i = Splits.Count - 1; i >= 0; i--)
            {
                Splits[i].YouMs = -1;
                if (Splits[i].OppMs < 0) Splits.RemoveAt(i);
                else Splits[i].Refresh();
            }
            Renumber();
        }

        void ClearOpponentTimes()
        {
            // The mirror of ClearMyTimes for the opponent column, used when the opponent resets.
            _oppLevels.Clear();
            for (int i = Splits.Count - 1; i >= 0; i--)
            {
                Splits[i].OppMs = -1;
                if (Splits[i].YouMs < 0) Splits.RemoveAt(i);
                else Splits[i].Refresh();
            }
            Renumber();
        }

        string _findTitle = "1V1";
        string _status = "Offline";
        Brush _statusBrush = Theme.Muted;
        string _queueText = "";
        string _opponentText = "", _seedText = "", _matchState = "", _timerText = "", _resultText = "";
        Brush _resultBrush = Theme.Muted;
        string _gameText = "";
        bool _hasResult;

        public ICommand VoiceCommand { get; private set; } = null!;
        public event Action? OpenVoice;

        public bool VoiceEnabled
        {
            get => _settings.VoiceEnabled;
            set
            {
                // Unchanged values return early. A change is saved, applied to the engine, told to
                // the server and raised.
                if (_settings.VoiceEnabled == value) return;
                _settings.VoiceEnabled = value;
                _settings.Save();
                _voice.Enabled = value;
                _server?.Send(new VoiceState { Enabled = value });
                RaiseVoice();
            }
        }

        public const string DefaultMicrophone = "Default microphone";

        /// <summary>The recording devices the player can choose, plus a remembered device the
        /// machine no longer has.</summary>
        public List<string> VoiceDevices
        {
            get
            {
                // A remembered device that is no longer present stays in the list, so the
                // selection still shows it.
                var list = new List<string> { DefaultMicrophone };
                list.AddRange(VoiceEngine.Devices());
                if (!string.IsNullOrEmpty(_settings.VoiceDevice) && !list.Contains(_settings.VoiceDevice))
                    list.Add(_settings.VoiceDevice);
                return list;
            }
        }

        public string VoiceDevice
        {
            get => string.IsNullOrEmpty(_settings.VoiceDevice) ? DefaultMicrophone : _settings.VoiceDevice;
            set
            {
                // The default entry is stored as an empty string.
                var device = value == DefaultMicrophone ? "" : value ?? "";
                if (_settings.VoiceDevice == device) return;
                _settings.VoiceDevice = device;
                _settings.Save();
                _voice.Device = device;
                Raise(nameof(VoiceDevice));
            }
        }

        public double VoiceMicVolume
        {
            get => _settings.VoiceMicVolume;
            set
            {
                // Clamped to 0..200 and rounded: 187.4 becomes 187, which the engine gets as a
                // gain of 1.87.
                int v = (int)Math.Round(Math.Max(0, Math.Min(200, value)));
                if (_settings.VoiceMicVolume == v) return;
                _settings.VoiceMicVolume = v;
                _settings.Save();
                _voice.MicVolume = v / 100f;
                Raise(nameof(VoiceMicVolume));
                Raise(nameof(VoiceMicVolumeText));
            }
        }

        public double VoiceOutVolume
        {
            get => _settings.VoiceOutVolume;
            set
            {
                // Same clamping as the microphone: 0..200 percent, passed on as a factor from 0 to
                // 2.
                int v = (int)Math.Round(Math.Max(0, Math.Min(200, value)));
                if (_settings.VoiceOutVolume == v) return;
                _settings.VoiceOutVolume = v;
                _settings.Save();
                _voice.OutputVolume = v / 100f;
                Raise(nameof(VoiceOutVolume));
                Raise(nameof(VoiceOutVolumeText));
            }
        }

        public string VoiceMicVolumeText => $"{_settings.VoiceMicVolume}%";
        public string VoiceOutVolumeText => $"{_settings.VoiceOutVolume}%";

        /// <summary>The two modes as exclusive radio buttons; both go through push-to-talk.</summary>
        public bool VoicePushToTalk
        {
            get => _settings.VoicePushToTalk;
            // Two radios bound to opposite properties. Unchecking push to talk never changes the
            // mode, because value || current keeps it on; only checking open mic turns it off.
            set => SetPushToTalk(value || _settings.VoicePushToTalk);
        }

        public bool VoiceOpenMic
        {
            get => !_settings.VoicePushToTalk;
            // Checking open mic gives !true, so push to talk turns off; unchecking open mic keeps
            // the current mode.
            set => SetPushToTalk(!value && _settings.VoicePushToTalk);
        }

        void SetPushToTalk(bool on)
        {
            if (_settings.VoicePushToTalk != on)
            {
                _settings.VoicePushToTalk = on;
                _settings.Save();
                _voice.PushToTalk = on;
            }
            // A radio that just became checked clears its siblings after this set ended, so the
            // update is raised afterwards to show the real selection.
            Application.Current?.Dispatcher.BeginInvoke(RaiseVoice);
        }

        public void SetVoiceKey(int vk)
        {
            // Zero and negative codes are ignored.
            if (vk <= 0) return;
            _settings.VoiceKey = vk;
            _settings.Save();
            _voice.PushToTalkKey = vk;
            RaiseVoice();
        }

        public string VoiceKeyText => KeyName(_settings.VoiceKey);

        /// <summary>Plain names for the extra mouse buttons; other keys use their key names,
        /// with digit keys shown as the digit.</summary>
        public static string KeyName(int vk)
        {
            switch (vk)
            {
                case 0x04: return "MIDDLE MOUSE";
                case 0x05: return "MOUSE 4";
                case 0x06: return "MOUSE 5";
                default:
                    // Other codes are mapped to WPF key names; digit keys such as D5 are shown as
                    // 5.
                    var name = KeyInterop.KeyFromVirtualKey(vk).ToString();
                    if (name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1])) name = name.Substring(1);
                    return name.ToUpperInvariant();
            }
        }

        /// <summary>
        /// Off wins over everything, then a missing voice server, then the mode, with the push to
        /// talk key named.
        /// </summary>
        public string VoiceStatusText => !_settings.VoiceEnabled ? "OFF"
            : !_voiceAvailable ? "NOT CONNECTED"
            : _settings.VoicePushToTalk ? $"PUSH TO TALK ({VoiceKeyText})"
            : "OPEN MIC";

        /// <summary>
        /// The mic level is clamped to 0..1 and scaled to 512 units: a level of 0.25 draws 128.
        /// </summary>
        public double VoiceMeterWidth => 512f * Math.Max(0f, Math.Min(1f, _voice.MicLevel));
        public Brush VoiceMeterBrush => _voice.Transmitting ? Theme.Good : Theme.Muted;
        /// <summary>True while your own microphone is sending.</summary>
        public bool VoiceTalking => _voice.Transmitting;

        public string VoiceHelpText => $"Your voice goes to the players in your lobby, and in a match to the players within {_voice.RangeMeters} m of you: they hear it from where you are. Nothing is recorded. Headphones keep others from hearing themselves.";

        void RaiseVoice()
        {
            Raise(nameof(VoiceEnabled));
            Raise(nameof(VoicePushToTalk));
            Raise(nameof(VoiceOpenMic));
            Raise(nameof(VoiceKeyText));
            Raise(nameof(VoiceStatusText));
            Raise(nameof(VoiceHelpText));
        }

        // ---- Muting people: plain string matching, nothing leaves this machine ----

        bool IsVoiceMuted(string name) => _settings.VoiceMuted.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

        void ToggleVoiceMute(string name)
        {
            bool was = IsVoiceMuted(name);
            // Removes every spelling of the name regardless of case, then adds it back only when
            // it was not muted, so the list holds at most one entry per name.
            _settings.VoiceMuted.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (!was) _settings.VoiceMuted.Add(name);
            _settings.Save();
            _voice.SetMuted(_settings.VoiceMuted);
            // Rows are updated in place, so the mute buttons change without rebuilding the member
            // list.
            foreach (var row in LobbyMembers)
                if (string.Equals(row.PlainName, name, StringComparison.OrdinalIgnoreCase)) row.Muted = !was;
            Log(was ? $"Unmuted {name}'s voice." : $"Muted {name}'s voice.");
        }

        DateTime _nextActivity;
        string _lastActivity = "";

        void UpdateVoice(DateTime now)
        {
            Raise(nameof(VoiceMeterWidth));
            Raise(nameof(VoiceMeterBrush));
            Raise(nameof(VoiceTalking));
            var talking = _voice.Speaking();
            HashSet<string> speakingNames = new(StringComparer.OrdinalIgnoreCase);
            List<byte> speakingRacers = new();
            foreach (ushort sender in talking)
            {
                var peer = _voice.Peer(sender);
                // Senders the engine has no peer for are skipped.
                if (peer == null) continue;
                speakingNames.Add(peer.Name);
                // NoRacer is a peer without a racer slot, such as a lobby member outside the match,
                // so it has no position in the game.
                if (peer.Racer != VoicePeer.NoRacer) speakingRacers.Add(peer.Racer);
            }
            // Your own row lights while your microphone sends, matched by your welcome name.
            foreach (var row in LobbyMembers)
                row.Speaking = speakingNames.Contains(row.PlainName ?? "") ||
                               (row.PlainName == _welcomeName && _voice.Transmitting);
            // Sorting makes the activity string depend only on who speaks, not on the order they
            // were reported.
            speakingRacers.Sort();
            bool active = _settings.VoiceEnabled && _voice.Connected;
            // Voice on, you talking and racers 1 and 3 speaking give on;me;1,3.
            var activity = $"{(active ? "on" : "off")};{(_voice.Transmitting ? "me" : "")};{string.Join(",", speakingRacers)}";
            // Once a second, and right away when anything changes.
            if (activity != _lastActivity || now >= _nextActivity)
            {
                _lastActivity = activity;
                _nextActivity = now.AddSeconds(1);
                ToMod(new VoiceActivity { On = active, Me = _voice.Transmitting, Racers = speakingRacers });
            }
        }

        void ToggleSearch()
        {
            if (_server == null || _link != LinkState.Connected || _phase == ClientPhase.InMatch) return;
            // Pressing while searching leaves the queue at once, without waiting for the server's
            // queue status.
            if (_phase == ClientPhase.Searching) { _server.Send(new QueueLeave()); _phase = ClientPhase.Idle; QueueText = ""; }
            else
            {
                if (!RankedModsAllowed("Ranked matches")) return;
                // A new search hides the previous result.
                HasResult = false;
                _searchStarted = DateTime.UtcNow;
                _phase = ClientPhase.Searching;
                // Searching takes you out of any lobby: the server would
                // drop both either way, so the screen must not keep a code
                // that no longer points at anyone
                if (_hasLobby) { HasLobby = false; LobbyText = "You left the lobby to search for a ranked match."; }
                _server.Send(new QueueJoin { GameBuild = MyBuildTag() });
            }
            UpdateFindTitle();
            PushStatus();
        }

        void UpdateFindTitle()
        {
            FindTitle = _phase == ClientPhase.Searching ? "SEARCHING" : "1V1";
            Raise(nameof(RankedTitle));
        }

        string _playerName;
        public string PlayerName { get => _playerName; set => Set(ref _playerName, value); }

        bool _canRename = true;
        /// <summary>
        /// Recomputed on every tick by OnTimer.
        /// </summary>
        public bool CanRename { get => _canRename; private set => Set(ref _canRename, value); }

        string _lastEvent = "";
        /// <summary>Shown under the log so the latest event is visible without opening it.</summary>
        public string LastEvent { get => _lastEvent; private set => Set(ref _lastEvent, value); }

        /// <summary>SEARCHING while queueing, so the player sees a search is going on.</summary>
        public string FindTitle { get => _findTitle; private set => Set(ref _findTitle, value); }

        /// <summary>The running total under MATCH HISTORY.</summary>
        public string SessionText => $"TOTAL {_records.Count}";
        public bool HasRecent => _records.Count > 0;
        public bool IsOffline => _server == null;

        public string VersionText => $"WKSR {_version}{(_endpoint.Custom ? " TEST" : "")}";

        ConsoleCard _selected = ConsoleCard.Find;
        public ConsoleCard Selected
        {
            get => _selected;
            set
            {
                // Only a real change raises the six card flags.
                if (!Set(ref _selected, value)) return;
                Raise(nameof(IsFindSelected));
                Raise(nameof(IsJoinSelected));
                Raise(nameof(IsLobbySelected));
                Raise(nameof(IsRankedSoloSelected));
                Raise(nameof(IsUnrankedSoloSelected));
                Raise(nameof(IsReplaysSelected));
            }
        }
        public bool IsFindSelected => _selected == ConsoleCard.Find;
        public bool IsJoinSelected => _selected == ConsoleCard.Join;
        public bool IsLobbySelected => _selected == ConsoleCard.Lobby;

        string _bansText = "";
        /// <summary>The state of the artifact bans of the current match.</summary>
        public string BansText { get => _bansText; private set => Set(ref _bansText, value); }

        public bool SteamAvailable
        {
            get => _steamAvailable;
            private set => Set(ref _steamAvailable, value);
        }

        public bool SteamLinked
        {
            get => _steamLinked;
            private set { if (Set(ref _steamLinked, value)) Raise(nameof(SteamButtonText)); }
        }

        public string SteamButtonText => _steamLinked ? "STEAM: LINKED" : "LINK STEAM";

        string _steamStatus = "";
        public string SteamStatus
        {
            get => _steamStatus;
            // Stored in upper case, with null kept as empty.
            private set => Set(ref _steamStatus, (value ?? "").ToUpperInvariant());
        }

        public string Status
        {
            get => _status;
            private set => Set(ref _status, (value ?? "").ToUpperInvariant());
        }

        public Brush StatusBrush { get => _statusBrush; private set => Set(ref _statusBrush, value); }

        public string QueueText { get => _queueText; private set => Set(ref _queueText, value); }

        bool _hasMatch;
        /// <summary>
        /// Raises the card visibility and the lobby room, which both depend on whether a match is
        /// shown.
        /// </summary>
        public bool HasMatch { get => _hasMatch; private set { if (Set(ref _hasMatch, value)) { RaiseCards(); Raise(nameof(ShowLobbyRoom)); } } }
        public bool ShowCards => !_hasMatch && !_hasLobby;

        public string OpponentText { get => _opponentText; private set => Set(ref _opponentText, value); }
        public string SeedText { get => _seedText; private set => Set(ref _seedText, value); }
        public string MatchState { get => _matchState; private set => Set(ref _matchState, value); }
        public string TimerText { get => _timerText; private set => Set(ref _timerText, value); }
        public bool HasResult { get => _hasResult; private set => Set(ref _hasResult, value); }
        public string ResultText { get => _resultText; private set => Set(ref _resultText, value); }
        public Brush ResultBrush { get => _resultBrush; private set => Set(ref _resultBrush, value); }
        public string GameText { get => _gameText; private set => Set(ref _gameText, value); }

        /// <summary>The last lobby message while there is no lobby, otherwise how joining works.</summary>
        public string JoinHint => (!string.IsNullOrEmpty(_lobbyText) && !_hasLobby)
            ? _lobbyText
            : "Paste the code your friend sent you and press JOIN. Friendly matches do not change ratings.";

        bool _hasLobby;
        public bool HasLobby
        {
            get => _hasLobby;
            private set
            {
                // Leaving a lobby drops its state and member rows and raises the lobby texts, so
                // no old code or member stays shown.
                if (!Set(ref _hasLobby, value)) return;
                Raise(nameof(JoinHint));
                RaiseCards();
                Raise(nameof(ShowLobbyRoom));
                if (!value) { _lobbyState = null; LobbyMembers.Clear(); RaiseLobby(); }
            }
        }

        LobbyState? _lobbyState;

        string _lobbyCode = "";
        public string LobbyCode { get => _lobbyCode; private set => Set(ref _lobbyCode, value); }

        string _lobbyText = "";
        public string LobbyText
        {
            get => _lobbyText;
            private set { if (Set(ref _lobbyText, value)) Raise(nameof(JoinHint)); }
        }

        string _joinCode = "";
        public string JoinCode
        {
            get => _joinCode;
            set => Set(ref _joinCode, value);
        }

        /// <summary>
        /// Shows COPIED! for two seconds after a copy; OnTimer raises it on each tick, so it
        /// reverts by itself.
        /// </summary>
        public string CopyText => DateTime.UtcNow < _copiedUntil ? "COPIED!" : "COPY CODE";

        /// <summary>The newer version last announced in the log, so it is announced once.</summary>
        string? _announcedVersion;
        /// <summary>At most one Thunderstore query in flight at once.</summary>
        bool _storeCheckRunning;

        int _rating, _wins, _losses;
        /// <summary>
        /// A rating of 0 means the server has not given one yet; the record text is hidden then
        /// too.
        /// </summary>
        public string RatingText => _rating == 0 ? "----" : _rating.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// 4W 3L makes 7 games, under 10, so the text ends in PROVISIONAL.
        /// </summary>
        public string RecordText => _rating == 0 ? "" : $"{_wins}W  {_losses}L{(_wins + _losses < ProvisionalGames ? "  PROVISIONAL" : "")}";

        readonly ClientSettings _settings;
        readonly ServerEndpoint _endpoint;
        /// <summary>
        /// A lobby id to join once the server welcomes this client, zero for none.
        /// </summary>
        uint _pendingJoin;

        readonly VoiceEngine _voice;
        bool _voiceAvailable;

        // ---- Server connection ----

        public void Shutdown()
        {
            // The timer stops first, so no tick runs against a stopped voice engine or connection.
            _timer.Stop();
            _voice.Dispose();
            _server?.Stop();
            _mod.Stop();
        }

        void ConnectToServer()
        {
            // An existing connection is kept; Disconnect must run first to reconnect.
            if (_server != null) return;
            // The typed name is saved before the hello can carry it.
            _settings.Name = _playerName;
            _settings.Save();
            // The hello is built by a function, so whenever the connection calls it, it reads the
            // current id, token, name and game connection.
            var server = _server = new ServerConnection(_endpoint.Host, _endpoint.Port, _endpoint.Tls, () => new ClientHello
            {
                PlayerId = _settings.PlayerId,
                Token = _settings.TokenBytes(),
                Name = _playerName,
                ClientVersion = _version,
                GameConnected = _mod.Connected,
            });
            _server.Received += OnServerThread;
            // State changes of a replaced connection are ignored, so after Disconnect and a new
            // connection the old one's late events cannot change the link.
            _server.StateChanged += (state, reason) => _ui.BeginInvoke(() => { if (server == _server) OnLinkState(state, reason); });
            _server.Start();
            Raise(nameof(IsOffline));
        }

        void Disconnect()
        {
            if (_server == null) return;
            _server.Stop();
            // Cleared before OnLinkState, so the status reads Offline rather than Offline -
            // retrying.
            _server = null;
            OnLinkState(LinkState.Disconnected, "");
            Raise(nameof(IsOffline));
        }

        public void CommitName()
        {
            var name = (_playerName ?? "").Trim();
            if (name != _playerName) PlayerName = name;
            // Nothing happens while renaming is blocked, or when the name is unchanged while
            // connected. An unchanged name while offline still saves and reconnects.
            if (!_canRename || (name == _settings.Name && _server != null)) return;
            // A name shorter than two characters is refused, and the saved name is shown again.
            if (name.Length < 2)
            {
                Log("Names need at least 2 characters.");
                PlayerName = _settings.Name;
                return;
            }
            _settings.Name = name;
            _settings.Save();
            Log($"Name changed to {name}. Reconnecting...");
            // The name is only sent in a hello, so the connection is rebuilt.
            Disconnect();
            ConnectToServer();
        }

        void OnLinkState(LinkState state, string reason)
        {
            _link = state;
            switch (state)
            {
                // Connecting and Connected only move the phase when no match is running.
                case LinkState.Connecting:
                    Status = "Connecting...";
                    StatusBrush = Theme.Warn;
                    if (_phase != ClientPhase.InMatch) _phase = ClientPhase.Connecting;
                    break;
                case LinkState.Connected:
                    Status = OnlineText();
                    StatusBrush = Theme.Good;
                    if (_phase != ClientPhase.InMatch) _phase = ClientPhase.Idle;
                    break;
                // Every state other than Connecting and Connected counts as lost: the run is
                // paused or ended, voice stops, the queue text clears and any lobby is gone.
                default:
                    Status = _server == null ? "Offline" : "Offline - retrying";
                    StatusBrush = Theme.Bad;
                    if (_phase != ClientPhase.InMatch) _phase = ClientPhase.Offline;
                    QueueText = "";
                    if (!string.IsNullOrEmpty(reason)) Log(reason);
                    OnServerLost();
                    _voice.Disconnect();
                    _voiceAvailable = false;
                    RaiseVoice();
                    if (_hasLobby)
                    {
                        HasLobby = false;
                        LobbyText = "Your lobby closed because the connection to the server was lost.";
                    }
                    // A join waiting for the link says so after the lobby messages above.
                    if (_pendingJoin != 0) LobbyText = "Waiting for the server connection to join the lobby...";
                    break;
            }
            UpdateFindTitle();
            PushStatus();
        }

        void OnServerThread(Message message)
        {
            // Positions arrive many times a second: handled on the network thread.
            if (message is OpponentState state)
            {
                // During an unranked run server positions are dropped; otherwise they feed voice
                // positioning and the mod without waiting for the UI thread.
                if (_practice == null)
                {
                    _voice.SetSource(state);
                    ToMod(message);
                }
                return;
            }
            // Every other message is handled on the UI thread in arrival order.
            _ui.BeginInvoke(() => OnServerMessage(message));
        }

        void OnServerMessage(Message message)
        {
            // Server match traffic is dropped while an unranked run is hosted locally, so it
            // cannot mix with that run's messages.
            if (_practice != null && IsMatchMessage(message)) return;
            Dispatch(message);
        }

        static bool IsMatchMessage(Message message) =>
            message is MatchFound or MatchStart or OpponentSplit or OpponentAttempt or OpponentFinished
                or MatchPaused or MatchResumed or BanState or MatchResult or OpponentState or MatchRoster;

        void Dispatch(Message message)
        {
            switch (message)
            {
                case ServerWelcome welcome:
                    // The server may give a different name than requested; that name is adopted
                    // and saved.
                    _welcomeName = welcome.Name;
                    if (welcome.Name.Length > 0 && welcome.Name != _settings.Name)
                    {
                        _settings.Name = welcome.Name;
                        _settings.Save();
                        PlayerName = welcome.Name;
                    }
                    _rating = welcome.Rating;
                    _wins = welcome.Wins;
                    _losses = welcome.Losses;
                    SteamAvailable = welcome.SteamAvailable;
                    SteamLinked = welcome.SteamLinked;
                    _steamRequired = welcome.SteamRequiredForRanked;
                    // The Steam status is blank when Steam is unavailable or already linked;
                    // otherwise it says whether ranked play needs it.
                    SteamStatus = !welcome.SteamAvailable ? "" : welcome.SteamLinked ? ""
                        : welcome.SteamRequiredForRanked ? "Needed for ranked" : "Optional";
                    _playersOnline = welcome.PlayersOnline;
                    Status = OnlineText();
                    Raise(nameof(RatingText));
                    Raise(nameof(RecordText));
                    PushStatus();
                    Log($"Connected to the match server as {welcome.Name}.");
                    // Set when a game list is already held, so the verdict after this welcome
                    // counts only for its marks, as OnModVerdict handles it.
                    _verdictBeforeList = _gameMods != null;
                    SendModsToServer();
                    // The one automatic search happens only when the client is idle at this
                    // welcome.
                    if (_autoSearch && _phase == ClientPhase.Idle)
                    {
                        _autoSearch = false;
                        ToggleSearch();
                    }
                    // A deferred join is sent now unless a match started; either way it is
                    // cleared.
                    if (_pendingJoin != 0 && _phase != ClientPhase.InMatch) SendLobbyJoin(_pendingJoin);
                    _pendingJoin = 0;
                    break;
                case LobbyCreated created:
                    OnLobbyCreated(created);
                    break;
                case LobbyState lobby:
                    OnLobbyState(lobby);
                    break;
                case LobbyClosed closed:
                    // A close for any lobby other than the current one is ignored.
                    if (closed.LobbyId != _lobbyId) break;
                    HasLobby = false;
                    LobbyText = closed.Reason;
                    Log(closed.Reason);
                    break;
                case MatchRoster roster:
                    OnRoster(roster);
                    break;
                case ChatMessage chat:
                    OnChat(chat);
                    break;
                case VoiceHello hello:
                    // A port of zero means the server offers no voice.
                    _voiceAvailable = hello.Port > 0;
                    _voice.Connect(hello, _endpoint.Host);
                    _server?.Send(new VoiceState { Enabled = _settings.VoiceEnabled });
                    RaiseVoice();
                    break;
                case VoicePeers peers:
                    _voice.SetPeers(peers);
                    break;
                case ServerStatus status:
                    OnServerStatus(status);
                    break;
                case BoardPage page:
                    OnBoardPage(page);
                    break;
                case ReplayChunk chunk:
                    OnReplayChunk(chunk);
                    break;
                case BoardNote note:
                    OnBoardNote(note);
                    break;
                case ModVerdict verdict:
                    OnModVerdict(verdict);
                    break;
                case ModsPage modsPage:
                    OnModsPage(modsPage);
                    break;
                case QueueStatus queue:
                    // Queue updates are ignored during a match.
                    if (_phase == ClientPhase.InMatch) break;
                    // On entering the queue the search clock is back-dated by the server's wait,
                    // so 45 seconds waited makes the shown time start at 45 seconds.
                    if (queue.Queued && _phase != ClientPhase.Searching)
                        _searchStarted = DateTime.UtcNow - TimeSpan.FromSeconds(queue.WaitSeconds);
                    _phase = queue.Queued ? ClientPhase.Searching : ClientPhase.Idle;
                    UpdateFindTitle();
                    if (!queue.Queued) QueueText = "";
                    PushStatus();
                    break;
                case MatchFound found:
                    OnMatchFound(found);
                    break;
                case MatchStart start:
                    OnMatchStart(start);
                    break;
                // Server positions never reach here through OnServerThread; this case serves
                // direct callers of Dispatch, and StartPractice hands Dispatch to the SoloHost.
                case OpponentState state:
                    ToMod(state);
                    break;
                case OpponentSplit split:
                    OnOpponentSplit(split);
                    break;
                case OpponentAttempt attempt:
                    OnOpponentAttempt(attempt);
                    break;
                case OpponentFinished finished:
                    OnOpponentFinished(finished);
                    break;
                case MatchPaused paused:
                    OnMatchPaused(paused);
                    break;
                case BanState bans:
                    OnBanState(bans);
                    break;
                case SteamLinkUrl url:
                    OnSteamLinkUrl(url);
                    break;
                case SteamLinkResult linkResult:
                    OnSteamLinkResult(linkResult);
                    break;
                case MatchResumed resumed:
                    OnMatchResumed(resumed);
                    break;
                case MatchResult result:
                    OnMatchResult(result);
                    break;
                case Pong pong:
                    OnPong(pong);
                    break;
                case ErrorMessage error:
                    OnServerError(error);
                    break;
            }
        }

        void OnMatchFound(MatchFound found)
        {
            // The same match id again updates the match without clearing splits, results, recorder
            // or clocks.
            bool again = _match != null && _match.MatchId == found.MatchId;
            _match = found;
            _matchActive = true;
            _phase = ClientPhase.InMatch;
            QueueText = "";
            // A solo-mode match counts as ranked solo only when it is not hosted locally.
            _rankedSolo = _practice == null && found.Mode == MatchMode.Solo;
            if (!again)
            {
                Splits.Clear();
                _myLevels.Clear();
                _oppLevels.Clear();
                _oppSplits.Clear();
                _oppFinished.Clear();
                _mySplits.Clear();
                _myDied = false;
                _roster = null;
                StandingsRows.Clear();
                _paused = null;
                _serverLost = false;
                _resumeServerMs = 0;
                _lastResult = null;
                _started = false;
                _goServerMs = 0;
                _gameMs = -1;
                // At least 1, even when the message carries 0.
                _attempt = Math.Max(1, found.Attempt);
                _banState = null;
                // A new recorder per match; a repeat of the same match keeps the one already
                // recording.
                _recorder = new RunRecorder(90);
                OfferReplay(null);
                BoardNoteText = "";
                // Solo reads _rankedSolo, set above, so the column label fits this match.
                _lastWasPractice = Solo;
                Raise(nameof(OppColumnText));
                Raise(nameof(ForfeitText));
                BansText = found.ArtifactBans ? "Artifact bans: waiting for both games" : "";
                HasResult = false;
                MatchState = found.ArtifactBans ? "Artifact bans (in the game)" : $"Start your run in the game ({KeyReadyText} on the menu)";
                Raise(nameof(IsPartyMatch));
                Raise(nameof(ShowSplitTable));
            }
            HasMatch = true;
            LobbyText = "";
            if (_practice != null)
            {
                var best = _practice.Best;
                // A loaded best is someone else's run when the opponent name is not the fixed
                // "Your best" label.
                bool theirs = best != null && found.OpponentName != "Your best";
                OpponentText = best == null ? "UNRANKED RUN"
                    : theirs ? $"UNRANKED VS {found.OpponentName.ToUpperInvariant()}" : "UNRANKED VS YOUR BEST";
                // Describes the target run; without one, a typed seed has no best yet, and a
                // random one is redrawn on restart.
                SeedText = $"Seed {found.Seed}  -  unranked" + (best != null
                    ? (theirs ? "  -  their run " : "  -  best ") + best.Describe()
                    : _soloSeedTyped ? "  -  no best yet" : "  -  new seed on restart");
                if (!again && !theirs)
                    Log($"Unranked run on seed {found.Seed}{(best != null ? $", against your best ({best.Describe()})" : "")}.");
            }
            else if (_rankedSolo)
            {
                OpponentText = "RANKED SOLO";
                SeedText = $"Seed {found.Seed}  -  {RulesText.Describe(found.Rules).ToLowerInvariant()}  -  ranked solo";
                if (!again) Log($"Ranked solo run on seed {found.Seed}. A restart in the game gives a new seed.");
            }
            else if (found.Party)
            {
                OpponentText = $"PARTY MATCH  {found.PlayerCount} PLAYERS";
                SeedText = $"Seed {found.Seed}  -  {RulesText.Describe(found.Rules).ToLowerInvariant()}  -  unranked";
                if (!again) Log($"Party match with {found.PlayerCount} players started. One life each, no restarts.");
            }
            else
            {
                OpponentText = $"VS {found.OpponentName}  ({found.OpponentRating})";
                SeedText = $"Seed {found.Seed}  -  {RulesText.Describe(found.Rules).ToLowerInvariant()}" +
                    (found.Ranked ? "  -  ranked" : "  -  friendly (unranked)");
                Log($"Match found against {found.OpponentName}.");
            }
            UpdateFindTitle();
            PushStatus();
            // With the mod connected it is marked for solo runs, sent the match, and given the
            // countdown if the race already began. With no game running the player is told how to
            // start it.
            if (_mod.Connected)
            {
                MarkPractice();
                ToMod(found);
                if (_started) SendCountdown();
            }
            else if (!GameLauncher.IsRunning())
            {
                Log("Start White Knuckle to play: LAUNCH GAME, or Start modded in your mod manager.");
            }
        }

        void OnMatchStart(MatchStart start)
        {
            // Starts for other matches are ignored.
            if (_match == null || _match.MatchId != start.MatchId) return;
            _goServerMs = start.GoServerTimeMs;
            _started = true;
            MatchState = "Countdown";
            SendCountdown();
        }

        void SendCountdown()
        {
            if (_match == null) return;
            // Negative once go has passed: -3000 means it passed three seconds ago.
            long untilGo = _goServerMs - ServerNow();
            ToMod(new StartCountdown { MatchId = _match.MatchId, MsUntilGo = Clamp(untilGo) });
        }

        void OnMatchResult(MatchResult result)
        {
            _voice.ClearPositions();
            // The solo flags are read before they are cleared below. KeepRun also reads
            // _rankedSolo and _practice for the run's kind, so it must run first.
            bool rankedSolo = _rankedSolo;
            bool solo = _practice != null || rankedSolo;
            bool newBest = KeepRun(result, solo);
            _practice = null;
            _rankedSolo = false;
            _recorder = null;
            Raise(nameof(ForfeitText));
            ToMod(result);
            _lastResult = result;
            _paused = null;
            _serverLost = false;
            _matchActive = false;
            TimerText = result.YourTimeMs >= 0 ? RaceFormat.Time(result.YourTimeMs, 2) : "";
            // After the match the phase follows the link: idle when connected, offline otherwise.
            _phase = _link == LinkState.Connected ? ClientPhase.Idle : ClientPhase.Offline;
            _started = false;
            // Only a non-solo match flagged ranked counts toward the local win and loss tally;
            // with no match held it counts as ranked.
            bool ranked = !solo && (_match == null || _match.Ranked);
            _rating = result.NewRating;
            if (ranked && result.Outcome == MatchOutcome.Win) _wins++;
            else if (ranked && result.Outcome == MatchOutcome.Loss) _losses++;
            // A death without a time that lost the match; only solo titles use it.
            bool died = result.End == MatchEnd.Death && result.YourTimeMs < 0 && result.Outcome == MatchOutcome.Loss;
            string title;
            // A place means a party result: 1ST PLACE, or the place's ordinal with the number of
            // racers. Places two and three get the warning colour.
            if (result.Place > 0)
            {
                title = result.Place == 1 ? "1ST PLACE"
                    : $"{Standings.Ordinal(result.Place).ToUpperInvariant()} OF {result.Standings.Count}";
                ResultBrush = result.Place == 1 ? Theme.Good : result.Place <= 3 ? Theme.Warn : Theme.Muted;
                ShowFinalStandings(result);
            }
            else
            {
                switch (result.Outcome)
                {
                    case MatchOutcome.Win:
                        // A local win that set a new best reads NEW BEST; ranked solo always reads
                        // FINISHED.
                        title = rankedSolo ? "FINISHED" : solo ? (newBest ? "NEW BEST" : "FINISHED") : "VICTORY";
                        ResultBrush = Theme.Good;
                        break;
                    case MatchOutcome.Loss:
                        // A local death that went furthest on this seed reads DIED - FURTHEST YET;
                        // a solo loss other than death reads NOT COUNTED.
                        title = solo ? (died ? (newBest && !rankedSolo ? "DIED - FURTHEST YET" : "DIED") : "NOT COUNTED") : "DEFEAT";
                        ResultBrush = Theme.Bad;
                        break;
                    default:
                        title = solo ? "RUN ENDED" : "MATCH ABORTED";
                        ResultBrush = Theme.Warn;
                        break;
                }
            }
            int change = result.NewRating - result.OldRating;
            // Rating text only for ranked duels that were not aborted: 1500 to 1516 reads Rating
            // 1500 > 1516 (+16), and a drop to 1490 reads (-10).
            string rating = result.Outcome == MatchOutcome.Aborted || solo ? ""
                : result.Place > 0 ? "   Party match: no rating change"
                : !ranked ? "   Friendly match: no rating change"
                : $"   Rating {result.OldRating} > {result.NewRating} ({(change >= 0 ? "+" : "")}{change})";
            ResultText = $"{title} - {result.Reason}{rating}";
            HasResult = true;
            RaiseSaveReplay();
            MatchState = "Finished";
            Log($"{title}: {result.Reason}");
            Record(result, ranked, solo, newBest, died, rankedSolo);
            Raise(nameof(RatingText));
            Raise(nameof(RecordText));
            UpdateFindTitle();
            PushStatus();
        }

        /// <summary>Offers the ended run as a replay and keeps it as the seed's best when it is one.</summary>
        bool KeepRun(MatchResult result, bool practice)
        {
            var recorder = _recorder;
            // No recorder, no match, or a recorder marked as cheated keeps nothing.
            if (recorder == null || _match == null || recorder.Cheated) return false;
            bool finished;
            int endMs;
            // A reported time on a result that was not aborted is a finish. A death ends at the
            // recorded death time, else at the last game time, at least 0. Anything else is not
            // kept.
            if (result.YourTimeMs >= 0 && result.Outcome != MatchOutcome.Aborted)
            {
                finished = true;
                endMs = result.YourTimeMs;
            }
            else if (result.End == MatchEnd.Death)
            {
                finished = false;
                endMs = recorder.DiedMs >= 0 ? recorder.DiedMs : Math.Max(0, _gameMs);
            }
            else return false;
            try
            {
                // The last argument is false for any solo run, ranked or not, and true for matches
                // against others.
                var run = recorder.Finish(_match.Seed, endMs, finished, !practice);
                run.Rules = _match.Rules;
                run.Bans = LastBans() ?? new List<string>();
                run.Player = _welcomeName ?? _playerName ?? "";
                run.Version = BuildTag.ShortVersion(_version);
                // Ranked solo, local unranked, ranked duel, else a lobby match.
                run.Kind = _rankedSolo ? RunKind.Ranked : _practice != null ? RunKind.Unranked
                    : _match.Ranked ? RunKind.RankedDuel : RunKind.Match;
                OfferReplay(run);
                // The store keeps the run only when it beats the seed's best; the caller uses this
                // for the NEW BEST and FURTHEST YET titles.
                bool kept = _practiceStore.SaveIfBest(run);
                if (kept && !practice) Log($"Your run on seed {_match.Seed} is kept: RUN THIS SEED plays against it.");
                return kept;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log($"Could not keep the run for practice: {e.Message}");
                return false;
            }
        }

        void Record(MatchResult result, bool ranked, bool practice, bool newBest, bool died, bool rankedSolo = false)
        {
            if (_match == null) return;
            // A snapshot of the split table goes with the record, so dismissing the match later
            // does not empty it.
            var record = new RaceRecord
            {
                When = DateTime.Now,
                Opponent = _match.OpponentName,
                OpponentRating = _match.OpponentRating,
                Seed = _match.Seed,
                Ranked = ranked,
                Competitive = _match.Competitive,
                Outcome = result.Outcome,
                Reason = result.Reason,
                YourTimeMs = result.YourTimeMs,
                OpponentTimeMs = result.OpponentTimeMs,
                OldRating = result.OldRating,
                NewRating = result.NewRating,
                Splits = Splits.ToList(),
                Bans = _match.ArtifactBans ? BansSummary(_banState, "none") : null,
                Practice = practice,
                RankedSolo = rankedSolo,
                NewBest = newBest,
                Died = died,
                Place = result.Place,
                Racers = result.Standings.Count,
                Rules = RulesText.Describe(_match.Rules),
            };
            _records.Add(record);
            Recent.Insert(0, record);
            while (Recent.Count > 6) Recent.RemoveAt(Recent.Count - 1);
            Raise(nameof(SessionText));
            Raise(nameof(HasRecent));
        }

        void DismissMatch()
        {
            // A running match cannot be dismissed.
            if (_matchActive) return;
            HasMatch = false;
            HasResult = false;
            Splits.Clear();
            _myLevels.Clear();
            _oppLevels.Clear();
            MatchState = "";
            TimerText = "";
        }

        void OnServerError(ErrorMessage error)
        {
            Log($"Server: {error.Text}");
            // Lobby errors go under the join card. For a ProtocolViolation only text mentioning "lobby"
            // counts.
            if (error.Code == ErrorCode.LobbyNotFound || error.Code == ErrorCode.LobbyFull || error.Code == ErrorCode.LobbyUnavailable ||
                error.Code == ErrorCode.LobbyBuildMismatch || (error.Code == ErrorCode.ProtocolViolation && error.Text.Contains("lobby")))
                LobbyText = error.Text;
            // A Steam requirement ends the search and explains it under the queue.
            if (error.Code == ErrorCode.SteamLinkRequired)
            {
                _phase = _link == LinkState.Connected ? ClientPhase.Idle : ClientPhase.Offline;
                QueueText = "Link your Steam account first: press LINK STEAM under your name (only once).";
                UpdateFindTitle();
                PushStatus();
            }
            if (error.Code == ErrorCode.ModsNotApproved)
            {
                // Only a search is stopped. When the refusal text mentions lobby it also shows
                // under the join card.
                if (_phase == ClientPhase.Searching)
                    _phase = _link == LinkState.Connected ? ClientPhase.Idle : ClientPhase.Offline;
                QueueText = error.Text;
                if (error.Text.Contains("lobby")) LobbyText = error.Text;
                UpdateFindTitle();
                PushStatus();
            }
            // These codes refuse the session, so the client disconnects and names the reason in
            // the status.
            if (error.Code == ErrorCode.VersionMismatch || error.Code == ErrorCode.BadToken ||
                error.Code == ErrorCode.InvalidName || error.Code == ErrorCode.RegistrationLimited)
            {
                Disconnect();
                Status = error.Code == ErrorCode.InvalidName ? "Name refused"
                    : error.Code == ErrorCode.VersionMismatch ? "Update needed"
                    : error.Code == ErrorCode.RegistrationLimited ? "Sign-up limit"
                    : "Refused by the server";
                StatusBrush = Theme.Bad;
                // When the refused name is not the one the server welcomed last, that earlier name
                // is restored and the client reconnects with it; otherwise it stays offline.
                if (error.Code == ErrorCode.InvalidName && !string.IsNullOrEmpty(_welcomeName) && _welcomeName != _settings.Name)
                {
                    _settings.Name = _welcomeName;
                    _settings.Save();
                    PlayerName = _welcomeName;
                    Log($"Keeping the name {_welcomeName}.");
                    ConnectToServer();
                }
            }
        }

        /// <summary>Estimates the server clock from the round trip with the shortest delay of the
        /// last eight.</summary>
        void OnPong(Pong pong)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long roundTrip = now - pong.ClientTimeMs;
            // Negative round trips and trips over five seconds are discarded.
            if (roundTrip < 0 || roundTrip > 5000) return;
            // The server stamp is taken as halfway through the trip: sent at 1000, back at 1100,
            // with server stamp 5000, the offset is 5000 + 50 - 1100 = 3950 ms.
            _clockSamples.Add(new KeyValuePair<long, long>(roundTrip, pong.ServerTimeMs + roundTrip / 2 - now));
            // Only the eight newest samples are kept, and the one with the shortest trip sets the
            // offset, since less delay leaves less room for error.
            if (_clockSamples.Count > 8) _clockSamples.RemoveAt(0);
            var best = _clockSamples[0];
            foreach (var sample in _clockSamples)
                if (sample.Key < best.Key) best = sample;
            _offsetMs = best.Value;
        }

        /// <summary>
        /// Local Unix milliseconds plus the estimated offset.
        /// </summary>
        long ServerNow() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _offsetMs;

        // ---- The game's mod ----

        void OnModThread(Message message)
        {
            if (message is PlayerState state)
            {
                // Game positions outside a match are dropped.
                if (!_matchActive) return;
                // Positions are handled on the mod's thread: the local host sees the time, voice
                // takes the listener position outside local runs, the recorder stores it, and a
                // server run relays it.
                _gameMs = state.RaceTimeMs;
                _practice?.NoteGameTime(_gameMs);
                if (_practice == null) _voice.SetListener(state);
                _recorder?.Add(message);
                var server = _server;
                if (_practice == null && server != null) server.Send(message);
                return;
            }
            // Everything else is posted to the UI thread.
            _ui.BeginInvoke(() => OnModMessage(message));
        }

        void OnModConnection(bool connected)
        {
            if (!connected)
            {
                // A disconnect forgets the mod and game versions and the game's mod list, and may
                // arm the closed-game watch.
                _modVersion = null;
                _gameVersion = null;
                if (_matchActive) Log("The game disconnected. The match is paused until it is back.");
                OnGameLinkLost();
                OnGameModsGone();
            }
            // The server is told of both connects and disconnects.
            _server?.Send(new GameStatus { Connected = connected });
            UpdateGameText();
        }

        /// <summary>Sends a run message to whoever hosts the run: the local solo host or the server.</summary>
        void ToHost(Message message)
        {
            if (_practice != null)
            {
                _practice.OnMessage(message);
                return;
            }
            _server?.Send(message);
        }

        void OnModMessage(Message message)
        {
            switch (message)
            {
                case ModHello hello:
                    _modVersion = hello.ModVersion;
                    _gameVersion = hello.GameVersion;
                    // A protocol version other than 8 marks the mod incompatible, after which
                    // ToMod sends it only client status.
                    _modIncompatible = hello.ProtocolVersion != 8;
                    // The mod version is saved so MyBuildTag can use it while the game is not
                    // running.
                    if (_settings.LastModVersion != hello.ModVersion)
                    {
                        _settings.LastModVersion = hello.ModVersion;
                        _settings.Save();
                    }
                    // Versions are compared after BuildTag.ShortVersion; a difference is logged,
                    // but the mod stays connected.
                    if (BuildTag.ShortVersion(hello.ModVersion) != BuildTag.ShortVersion(_version))
                        Log($"The WK Race mod in your game is version {hello.ModVersion} but WKSR is {_version}. Install the matching mod (Mod folder of the client package).");
                    UpdateGameText();
                    Log($"Game connected (mod {hello.ModVersion}).");
                    PushStatus();
                    ToMod(new ModSettings { GhostOpacityPercent = _settings.GhostOpacity });
                    // A mod joining mid-match is brought up to date; one joining after a match
                    // gets its result.
                    if (_match != null && _matchActive) SendMatchToMod();
                    else if (_lastResult != null) ToMod(_lastResult);
                    break;
                case ModKeys keys:
                    OnModKeys(keys.Keys);
                    break;
                case LoadedMods mods:
                    OnGameMods(mods);
                    break;
                case MatchReady ready:
                    if (!_matchActive) break;
                    // Ready goes to whichever host runs the match.
                    MatchState = Solo ? "Starting" : "Waiting for opponent";
                    ToHost(ready);
                    break;
                case SplitReached split:
                    if (!_matchActive) break;
                    // Your split goes to the standings store, the table, the recording and the
                    // host, in that order.
                    _mySplits[split.Index] = split;
                    SetMySplit(split);
                    _recorder?.Add(split);
                    ToHost(split);
                    break;
                case PlayerReady playerReady:
                    // Ready checks exist only in server matches.
                    if (!_matchActive || _practice != null) break;
                    _server?.Send(playerReady);
                    break;
                case ChatSend chat:
                    SendChat(chat.Text);
                    break;
                case AttemptStarted attempt:
                    if (!_matchActive) break;
                    // A new attempt clears your column; the opponent's stays.
                    _attempt = attempt.Attempt;
                    ClearMyTimes();
                    _recorder?.Add(attempt);
                    ToHost(attempt);
                    break;
                case PlayerFinished finished:
                    if (!_matchActive) break;
                    MatchState = "Finished - waiting for the result";
                    // The game's final time becomes the last known time.
                    _gameMs = finished.RaceTimeMs;
                    _recorder?.Add(finished);
                    ToHost(finished);
                    break;
                case PlayerDied died:
                    if (!_matchActive) break;
                    _myDied = true;
                    MatchState = Solo ? "You died" : "You died - waiting for the result";
                    _gameMs = died.RaceTimeMs;
                    _recorder?.Add(died);
                    ToHost(died);
                    break;
                case PracticeRestart restart:
                    OnPracticeRestart(restart);
                    break;
                // These pass straight through to the host during an active match.
                case PlayerForfeit or BanReady or BanPick:
                    if (_matchActive) ToHost(message);
                    break;
            }
        }

        /// <summary>Brings a game that (re)connected mid-match up to date.</summary>
        void SendMatchToMod()
        {
            var found = new MatchFound
            {
                MatchId = _match!.MatchId,
                Seed = _match.Seed,
                OpponentName = _match.OpponentName,
                OpponentRating = _match.OpponentRating,
                Competitive = _match.Competitive,
                TimeLimitSeconds = _match.TimeLimitSeconds,
                GraceSeconds = _match.GraceSeconds,
                Ranked = _match.Ranked,
                Attempt = _attempt,
                ResumeElapsedMs = _started && ServerNow() >= _goServerMs ? (int)(ServerNow() - _goServerMs) : -1,
                Rules = _match.Rules,
                Mode = _match.Mode,
                YourRacer = _match.YourRacer,
                PlayerCount = _match.PlayerCount,
                ReadySeconds = _match.ReadySeconds,
            };
            // Mark first, then the match, bans, roster, countdown, opponent splits and finishes,
            // and last the pause state, so the mod has the match before its progress.
            MarkPractice();
            ToMod(found);
            if (_banState != null) ToMod(_banState);
            if (_roster != null) ToMod(_roster);
            if (_started) SendCountdown();
            foreach (var split in _oppSplits.Values) ToMod(split);
            foreach (var finished in _oppFinished.Values) ToMod(finished);
            SendPauseState();
        }

        void MarkPractice()
        {
            if (_practice != null)
            {
                ToMod(_practice.Mark());
                return;
            }
            // A ranked solo run sends a mark built here with the ranked flag; other matches send
            // none.
            if (_rankedSolo && _match != null) ToMod(new PracticeMark { MatchId = _match.MatchId, Ranked = true });
        }

        void OnPracticeRestart(PracticeRestart restart)
        {
            // Restarts count only for the current match, and only when it was solo.
            if (_match == null || restart.MatchId != _match.MatchId || !_lastWasPractice) return;
            if (_rankedSolo)
            {
                // A ranked restart goes to the server, which sends the new seed; the recorder is
                // dropped so the abandoned run is not kept.
                if (!_matchActive || _server == null || _link != LinkState.Connected) return;
                Log("Ranked solo run restarted: a new seed is on its way.");
                _recorder = null;
                _server.Send(restart);
                return;
            }
            // Unranked: a typed seed is kept, and a random one is redrawn by passing null.
            int? seed = _soloSeedTyped ? _match.Seed : null;
            var bans = LastBans();
            var rules = _match.Rules;
            if (_practice != null)
                Log(seed.HasValue ? "Unranked run restarted on the same seed." : "Unranked run restarted on a new seed.");
            _practice = null;
            _recorder = null;
            // The run's state is released first, since StartPractice refuses during an active
            // match.
            _matchActive = false;
            _started = false;
            _phase = _link == LinkState.Connected ? ClientPhase.Idle : ClientPhase.Offline;
            StartPractice(seed, bans, rules, false);
        }

        List<string>? LastBans()
        {
            // Only completed bans of a match that uses them; the copy keeps callers from changing
            // the ban state.
            if (_match == null || !_match.ArtifactBans || _banState == null || !_banState.Done) return null;
            return new List<string>(_banState.Banned);
        }

        void StartPractice(int? seed, List<string>? presetBans = null, MatchRules? rules = null, bool fromBox = false)
        {
            if (_phase == ClientPhase.InMatch || _matchActive) return;
            // Unapproved mods block the run unless the player allowed them or the server marks no
            // mods.
            if (!SoloModsAllowed())
            {
                Log($"Your game has mods that are not approved ({UnapprovedNames()}). Tick ALLOW UNAPPROVED MODS under UNRANKED, SOLO UNRANKED to run with them.");
                return;
            }
            // Runs started from the box forget any loaded recording.
            if (fromBox) _soloAgainst = null;
            if (!seed.HasValue && fromBox)
            {
                var typed = (_practiceSeed ?? "").Trim();
                if (typed.Length > 0)
                {
                    // The box takes whole numbers only: 1234 works, 12.5 or abc are refused; a
                    // blank box means random.
                    if (!int.TryParse(typed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                    {
                        Log("A seed is a whole number (or leave the box blank for a random one).");
                        return;
                    }
                    seed = n;
                }
            }
            _soloSeedTyped = seed.HasValue;
            // Random seeds run from 1 to 99,999,999.
            int chosen = seed ?? new Random().Next(1, 100000000);
            if (_phase == ClientPhase.Searching)
            {
                _server?.Send(new QueueLeave());
                QueueText = "";
                Log("Stopped searching for a match.");
            }
            if (_hasLobby)
            {
                CancelLobby();
                Log("Left the lobby for a solo run.");
            }
            _pendingJoin = 0;
            // A loaded recording is raced only on its own seed.
            var against = _soloAgainst != null && _soloAgainst.Seed == chosen ? _soloAgainst : null;
            if (against == null) _soloAgainst = null;
            var me = _welcomeName ?? _playerName ?? "";
            // The recording's player is named as the opponent only when it is someone else,
            // compared without case.
            var otherName = against != null && !string.IsNullOrEmpty(against.Player) &&
                !string.Equals(against.Player, me, StringComparison.OrdinalIgnoreCase) ? against.Player : null;
            // Without a recording, the stored best for this seed, if any, is the target.
            var best = against ?? _practiceStore.Load(chosen);
            // The host is given the server clock and Dispatch, and is kept in _practice before
            // Start.
            _practice = new SoloHost(chosen, rules ?? PracticeRules.Rules, me, _rating, best, ServerNow, Dispatch,
                presetBans, false, otherName);
            Raise(nameof(ForfeitText));
            _practice.Start();
        }

        // ---- Party matches: roster, ready check and standings ----

        void OnRoster(MatchRoster roster)
        {
            if (_match == null || roster.MatchId != _match.MatchId) return;
            _roster = roster;
            // A negative ReadySecondsLeft means no ready countdown, and the previous deadline is
            // kept.
            if (roster.ReadySecondsLeft >= 0) _readyDeadline = DateTime.UtcNow.AddSeconds(roster.ReadySecondsLeft);
            ToMod(roster);
            UpdateReadyState();
            if (IsPartyMatch) UpdateStandings();
        }

        void PressReady()
        {
            // Sent only when the ready button would be shown.
            if (_match == null || _server == null || !ShowReady) return;
            _server.Send(new PlayerReady { MatchId = _match.MatchId });
            Log("Ready.");
        }

        void UpdateReadyState()
        {
            Raise(nameof(ShowReady));
            // ShowReady is raised on every call, ticks included. The text is written only for a
            // server match before the start, once any bans are done.
            if (_match == null || !_matchActive || _started || _practice != null || _roster == null) return;
            if (_banState != null && !_banState.Done) return;
            var you = _roster.Find(_roster.YourRacer);
            if (you == null) return;
            int ready = _roster.Racers.Count(r => r.Status == RacerStatus.Ready);
            // Racers who left are not counted as present.
            int present = _roster.Racers.Count(r => r.Status != RacerStatus.Left);
            // Rounded up, so 4.2 seconds left shows 5 s; a passed deadline shows 0 s.
            int secondsLeft = (int)Math.Ceiling((_readyDeadline - DateTime.UtcNow).TotalSeconds);
            string countdown = _roster.ReadySecondsLeft >= 0 ? $"  {Math.Max(0, secondsLeft)} s" : "";
            switch (you.Status)
            {
                case RacerStatus.Loading:
                    MatchState = $"Start your run in the game ({KeyReadyText} on the menu) to load the match world";
                    break;
                case RacerStatus.Loaded:
                    MatchState = _roster.ReadySecondsLeft >= 0
                        ? $"Ready check: press {KeyReadyText} in the game or READY here" + countdown
                        : $"Loaded. Press {KeyReadyText} or READY when you are ready";
                    break;
                case RacerStatus.Ready:
                    MatchState = $"Ready ({ready} of {present})" +
                        (_roster.ReadySecondsLeft >= 0 ? countdown : ", waiting for the others to load");
                    break;
            }
        }

        void UpdateStandings()
        {
            if (_roster == null || _match == null) return;
            // The time is never negative, so ranking before any game time uses 0.
            int nowMs = Math.Max(0, _gameMs);
            var progress = new List<RacerProgress>();
            foreach (var entry in _roster.Racers)
            {
                var racer = new RacerProgress { Racer = entry.Racer, Name = entry.Name };
                if (entry.Racer == _roster.YourRacer)
                {
                    foreach (var split in _mySplits.Values)
                        racer.AddSplit(split.Level, split.Region, split.RaceTimeMs);
                }
                else
                {
                    // Each opponent's splits are taken in index order.
                    foreach (var split in _oppSplits.Values.Where(x => x.Racer == entry.Racer).OrderBy(x => x.Index))
                        racer.AddSplit(split.Level, split.Region, split.RaceTimeMs);
                }
                racer.Finished = entry.Status == RacerStatus.Finished;
                racer.FinishMs = entry.Status == RacerStatus.Finished ? entry.TimeMs : -1;
                // Leaving counts as out; the out time is the roster's time entry for every racer.
                racer.Out = entry.Status == RacerStatus.Out || entry.Status == RacerStatus.Left;
                racer.OutMs = entry.TimeMs;
                progress.Add(racer);
            }
            // Standings.Rank orders the racers, and the row position becomes the place.
            var ranked = Standings.Rank(progress, nowMs);
            StandingsRows.Clear();
            for (int i = 0; i < ranked.Count; i++)
            {
                var r = ranked[i];
                var entry = _roster.Find(r.Racer);
                bool you = r.Racer == _roster.YourRacer;
                string detail = r.Finished ? RaceFormat.Time(r.FinishMs, 1)
                    : entry.Status == RacerStatus.Out ? $"died  {r.Levels} lv"
                    : entry.Status == RacerStatus.Left ? $"left  {r.Levels} lv"
                    : !_started ? entry.Status.ToString().ToLowerInvariant()
                    : r.OnShortcut ? $"shortcut  {r.Levels} lv"
                    : $"{r.Levels} lv";
                StandingsRows.Add(new StandingRow
                {
                    Place = !_started ? "" : r.OnShortcut ? "?" : Standings.Ordinal(i + 1),
                    Name = r.Name + (you ? " (you)" : ""),
                    Detail = detail,
                    Brush = you ? Theme.Good : r.Out ? Theme.Muted : Theme.Accent,
                });
            }
        }

        void ShowFinalStandings(MatchResult result)
        {
            StandingsRows.Clear();
            foreach (var standing in result.Standings)
            {
                bool you = _roster != null && standing.Racer == _roster.YourRacer;
                // An out racer's note, when present, replaces the word died; any other unfinished
                // racer shows dnf.
                string detail = standing.Status == RacerStatus.Finished ? RaceFormat.Time(standing.TimeMs, 1)
                    : standing.Status == RacerStatus.Out ? $"{(string.IsNullOrEmpty(standing.Note) ? "died" : standing.Note)}  {standing.Levels} lv"
                    : standing.Status == RacerStatus.Left ? $"left  {standing.Levels} lv"
                    : $"dnf  {standing.Levels} lv";
                StandingsRows.Add(new StandingRow
                {
                    Place = Standings.Ordinal(standing.Place),
                    Name = standing.Name + (you ? " (you)" : ""),
                    Detail = detail,
                    Brush = you ? Theme.Good : Theme.Accent,
                });
            }
        }

        // ---- Chat ----

        void SendChatFromBox()
        {
            var text = _chatDraft;
            // The box is emptied before sending, so the text cannot be sent twice.
            ChatDraft = "";
            SendChat(text);
        }

        void SendChat(string? text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return;
            // /mute and /unmute change only the local chat mute list and reach no server. Every
            // spelling of the name is removed before a mute adds one back.
            if (text.StartsWith("/mute ", StringComparison.OrdinalIgnoreCase) || text.StartsWith("/unmute ", StringComparison.OrdinalIgnoreCase))
            {
                bool mute = text.StartsWith("/mute ", StringComparison.OrdinalIgnoreCase);
                // Skips the command word and its space: six characters for /mute, eight for
                // /unmute.
                var name = text.Substring(mute ? 6 : 8).Trim();
                _settings.Muted.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (mute && name.Length > 0) _settings.Muted.Add(name);
                _settings.Save();
                LocalChat(name.Length == 0 ? "Usage: /mute name, /unmute name" : $"{(mute ? "Muted " : "Unmuted ")}{name}.");
                return;
            }
            // Any other slash command only lists the two commands.
            if (text.StartsWith("/", StringComparison.Ordinal))
            {
                LocalChat("Commands: /mute name, /unmute name");
                return;
            }
            if (_server == null || _link != LinkState.Connected)
            {
                LocalChat("Not connected to the match server.");
                return;
            }
            // Messages are cut to 120 characters.
            if (text.Length > 120) text = text.Substring(0, 120);
            _server.Send(new ChatSend { Text = text });
        }

        void LocalChat(string text) => OnChat(new ChatMessage { System = true, Text = text });

        void OnChat(ChatMessage chat)
        {
            // Chat from muted names is dropped, compared without case; system lines always show.
            if (!chat.System && _settings.Muted.Any(n => string.Equals(n, chat.From, StringComparison.OrdinalIgnoreCase))) return;
            ChatLines.Add(new ChatLine
            {
                Text = chat.System ? $"* {chat.Text}" : $"{chat.From}: {chat.Text}",
                Brush = chat.System ? Theme.Warn : chat.From == _welcomeName ? Theme.Good : Theme.Accent,
            });
            while (ChatLines.Count > 60) ChatLines.RemoveAt(0);
            ChatHasLines = true;
            // Every shown line, local ones included, is also sent to the game's chat.
            ToMod(chat);
        }

        // ---- Lobbies ----

        void CreateLobby()
        {
            if (_server == null || _link != LinkState.Connected || _phase == ClientPhase.InMatch) return;
            // Opening a lobby leaves the queue first.
            if (_phase == ClientPhase.Searching)
            {
                _server.Send(new QueueLeave());
                _phase = ClientPhase.Idle;
                QueueText = "";
                UpdateFindTitle();
            }
            // Unapproved mods are allowed only when the server marks mods and the player ticked
            // the option.
            _server.Send(new LobbyCreate
            {
                GameBuild = MyBuildTag(),
                Mode = LobbyRules.Mode,
                Rules = LobbyRules.Rules,
                AllowUnapproved = _modsMarked && _settings.LobbyUnapproved,
            });
            // The lobby itself appears with the LobbyState that follows.
            LobbyText = "Opening a lobby...";
        }

        void OnLobbyState(LobbyState state)
        {
            // Entering means no lobby before, or a different id; that opens the lobby card and
            // logs whose lobby was joined.
            bool entered = !_hasLobby || _lobbyId != state.LobbyId;
            _lobbyId = state.LobbyId;
            _lobbyState = state;
            LobbyCode = FenroNor.Protocol.LobbyCode.Encode(state.LobbyId);
            // A negative expiry keeps the previous close time.
            if (state.ExpiresInSeconds >= 0) _lobbyExpires = DateTime.UtcNow.AddSeconds(state.ExpiresInSeconds);
            HasLobby = true;
            if (entered)
            {
                Show(ConsoleCard.Lobby);
                if (!state.YouAreHost)
                    Log($"Joined the {(state.Mode == MatchMode.Party ? "party" : "1v1")} lobby of " +
                        $"{state.Members.Where(x => x.Host).Select(x => x.Name).FirstOrDefault()}. {RulesText.Describe(state.Rules)}.");
            }
            LobbyMembers.Clear();
            foreach (var member in state.Members)
            {
                // The plain name, without the host suffix, is kept for the mute command and for
                // matching speakers.
                var plain = member.Name;
                LobbyMembers.Add(new LobbyMemberRow
                {
                    Name = member.Name + (member.Host ? "  (host)" : ""),
                    PlainName = plain,
                    Detail = member.Racing ? "in a match" : member.Rating.ToString(CultureInfo.InvariantCulture),
                    Brush = member.Name == _welcomeName ? Theme.Good : member.Host ? Theme.Warn : Theme.Accent,
                    CanMute = member.Name != _welcomeName,
                    Muted = IsVoiceMuted(plain),
                    MuteCommand = new RelayCommand(() => ToggleVoiceMute(plain), null),
                });
            }
            RaiseLobby();
            UpdateLobbyText();
            PushStatus();
        }

        void RaiseLobby()
        {
            Raise(nameof(LobbyTitle));
            Raise(nameof(LobbyRulesText));
            Raise(nameof(IsLobbyHost));
            Raise(nameof(StartText));
        }

        void OnLobbyCreated(LobbyCreated created)
        {
            // The code and expiry are ready at once, but HasLobby waits for the first LobbyState.
            _lobbyId = created.LobbyId;
            _lobbyExpires = DateTime.UtcNow.AddSeconds(created.ExpiresInSeconds);
            LobbyCode = FenroNor.Protocol.LobbyCode.Encode(created.LobbyId);
            Show(ConsoleCard.Lobby);
            Log("Lobby open. Send the code to your friends.");
        }

        void UpdateLobbyText()
        {
            if (!_hasLobby || _lobbyState == null) return;
            var lobby = _lobbyState;
            if (lobby.Racing)
            {
                LobbyText = "The lobby is in a match. Late joiners wait for the next one.";
                return;
            }
            if (lobby.Members.Count < 2)
            {
                // Counts down to the close time: 125 seconds left reads 2:05, and a passed time
                // reads 0:00.
                var left = _lobbyExpires - DateTime.UtcNow;
                if (left < TimeSpan.Zero) left = TimeSpan.Zero;
                LobbyText = "Send the code to your friends: they press LOBBY, then JOIN LOBBY, and paste it. Closes in " +
                    $"{(int)left.TotalMinutes}:{left.Seconds.ToString("00", CultureInfo.InvariantCulture)} if nobody joins.";
                return;
            }
            // Duel lobbies offer a rematch; party lobbies a start for up to their size.
            var host = lobby.Members.Where(x => x.Host).Select(x => x.Name).FirstOrDefault() ?? "the host";
            if (lobby.Mode == MatchMode.Duel)
            {
                LobbyText = lobby.YouAreHost ? "Press REMATCH to play again." : $"Waiting for {host} to start a rematch.";
                return;
            }
            LobbyText = lobby.YouAreHost
                ? $"Press START MATCH when everyone is in (up to {lobby.MaxPlayers})."
                : $"Waiting for {host} to start the match.";
        }

        void SelectJoin()
        {
            Show(ConsoleCard.Join);
            if (string.IsNullOrWhiteSpace(_joinCode))
            {
                // A lobby code on the clipboard is filled in for the player.
                try
                {
                    // Text is filled in only when it is short and decodes as a lobby code; a busy
                    // clipboard throws COMException, which is ignored.
                    var text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
                    if (text != null && text.Length < 40 && FenroNor.Protocol.LobbyCode.TryDecode(text, out _))
                        JoinCode = text.Trim();
                }
                catch (COMException) { }
            }
            FocusJoinCode?.Invoke();
        }

        void CopyCode()
        {
            if (!_hasLobby) return;
            // The clipboard can be held by another program for a moment, so it is tried a few times.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    Clipboard.SetText(_lobbyCode);
                    _copiedUntil = DateTime.UtcNow.AddSeconds(2);
                    Raise(nameof(CopyText));
                    return;
                }
                catch (COMException)
                {
                    Thread.Sleep(30);
                }
            }
            Log("Could not copy to the clipboard. Select the code and copy it by hand.");
        }

        void CancelLobby()
        {
            if (!_hasLobby) return;
            // The local lobby state clears whether or not a server connection exists.
            _server?.Send(new LobbyCancel());
            HasLobby = false;
            LobbyText = "";
        }

        public void JoinFromCommandLine(string code)
        {
            // Works like a press of JOIN; offline, the join waits for the welcome.
            JoinCode = code;
            JoinLobby();
        }

        void JoinLobby()
        {
            // The code is checked before anything else, so a bad code is reported even during a
            // match.
            if (!FenroNor.Protocol.LobbyCode.TryDecode(_joinCode, out var code))
            {
                LobbyText = "That lobby code is not valid. Codes look like WKR-ABCD-1234; check it was copied completely.";
                return;
            }
            if (_phase == ClientPhase.InMatch) return;
            // Your own lobby's code is refused.
            if (code.LobbyId == _lobbyId && _hasLobby)
            {
                LobbyText = "That is your own lobby. Send the code to a friend instead.";
                return;
            }
            if (_server == null || _link != LinkState.Connected)
            {
                // Offline, the lobby id is kept and a connection started; the welcome handler
                // sends the join.
                _pendingJoin = code.LobbyId;
                LobbyText = "Waiting for the server connection to join the lobby...";
                if (_server == null) ConnectToServer();
                return;
            }
            SendLobbyJoin(code.LobbyId);
        }

        void SendLobbyJoin(uint lobbyId)
        {
            // Joining leaves the queue and any current lobby first.
            if (_phase == ClientPhase.Searching)
            {
                _server!.Send(new QueueLeave());
                _phase = ClientPhase.Idle;
                QueueText = "";
                UpdateFindTitle();
            }
            if (_hasLobby) CancelLobby();
            _server!.Send(new LobbyJoin { LobbyId = lobbyId, GameBuild = MyBuildTag() });
            LobbyText = "Joining the lobby...";
        }

        string MyBuildTag()
        {
            // Without a connected mod, the last mod version saved is used.
            var modVersion = _modVersion ?? _settings.LastModVersion;
            return BuildTag.Compose(GameLauncher.FindGameBuild(_settings.GamePath), modVersion);
        }

        void LaunchGame()
        {
            if (GameLauncher.IsRunning())
            {
                Log("White Knuckle is already running.");
                return;
            }
            // Launch returns a problem text or null and may add a note; only a launch without a
            // problem arms the check.
            var problem = GameLauncher.Launch(_settings.GamePath, _settings.BepInExRoot, out var note);
            if (note != null) Log(note);
            Log(problem ?? "Launching White Knuckle through Steam...");
            if (problem == null) WatchLaunch();
        }

        /// <summary>Tells the mod what the client is doing, for its own screen.</summary>
        void PushStatus()
        {
            // A version mismatch wins, then searching, then lobby details while in a lobby outside
            // a match; otherwise empty.
            string info = MismatchText()
                ?? (_phase == ClientPhase.Searching ? "Searching for a match"
                : !_hasLobby || _lobbyState == null || _matchActive ? ""
                : $"{(_lobbyState.Mode == MatchMode.Party ? "In a party lobby (" : "In a 1v1 lobby (")}{_lobbyState.Members.Count}/{_lobbyState.MaxPlayers})");
            ToMod(new ClientStatus { Phase = _phase, PlayerName = _playerName ?? "", Rating = _rating, Info = info });
        }

        string? MismatchText()
        {
            // Null when no mod is connected or the short versions match.
            if (_modVersion == null || BuildTag.ShortVersion(_modVersion) == BuildTag.ShortVersion(_version)) return null;
            return $"VERSION MISMATCH: WK Race mod {BuildTag.ShortVersion(_modVersion)}, WKSR {_version}" +
                (_modIncompatible ? ". Matches cannot start until both are the same version."
                    : $". You are only matched with players on mod {BuildTag.ShortVersion(_modVersion)}.");
        }

        /// <summary>An incompatible mod only gets the client status.</summary>
        void ToMod(Message message)
        {
            if (_modIncompatible && message is not ClientStatus) return;
            _mod.Send(message);
        }

        void OnTimer()
        {
            var now = DateTime.UtcNow;
            // The local host advances first, then the offline update check, the launch check, the
            // closed-game watch and the replay timeout.
            _practice?.Tick();
            CheckForUpdateWhileOffline();
            CheckLaunch();
            CheckGameGone();
            CheckReplayDownload();
            if (_phase == ClientPhase.Searching)
                QueueText = "Searching for an opponent...  " + RaceFormat.Time((long)(now - _searchStarted).TotalMilliseconds, 0);
            // Timer text in order of precedence: paused, resume countdown, go countdown, race
            // time; cleared when no match is shown.
            if (_matchActive && _started && (_paused != null || _serverLost))
            {
                TimerText = "Paused";
            }
            else if (_matchActive && _started && ServerNow() < _resumeServerMs)
            {
                // 2340 ms before resume reads Resumes in 2.3 s.
                TimerText = $"Resumes in {((_resumeServerMs - ServerNow()) / 1000d).ToString("0.0", CultureInfo.InvariantCulture)} s";
            }
            else if (_matchActive && _started)
            {
                long sinceGo = ServerNow() - _goServerMs;
                if (sinceGo < 0)
                {
                    TimerText = $"Starts in {(-sinceGo / 1000d).ToString("0.0", CultureInfo.InvariantCulture)} s";
                }
                else
                {
                    // The race time shown is the game's own, not the server clock.
                    TimerText = RaceFormat.Time(Math.Max(0, _gameMs), 2);
                    // The first tick after go moves Countdown to In progress.
                    if (MatchState == "Countdown") MatchState = "In progress";
                }
            }
            else if (!_matchActive && !HasMatch)
            {
                TimerText = "";
            }
            if (_hasLobby) UpdateLobbyText();
            UpdateReadyState();
            UpdateVoice(now);
            // Party standings refresh twice a second.
            if (IsPartyMatch && _matchActive && now >= _nextStandings)
            {
                _nextStandings = now.AddMilliseconds(500);
                UpdateStandings();
            }
            // Renaming reconnects, so it is allowed only with nothing to lose: no match, search,
            // lobby or pending join.
            CanRename = _phase != ClientPhase.InMatch && _phase != ClientPhase.Searching && !_hasLobby && _pendingJoin == 0;
            Raise(nameof(CopyText));
            // The game text is refreshed every two seconds, since it checks whether the game
            // process runs.
            if (now >= _nextGameCheck)
            {
                _nextGameCheck = now.AddSeconds(2);
                UpdateGameText();
            }
            // Command predicates read state changed by timers and other threads, so WPF is asked
            // to check them again on each tick.
            CommandManager.InvalidateRequerySuggested();
        }

        void UpdateGameText()
        {
            // A connected mod with a hello is described first, then a running game without the
            // mod, then not running.
            if (_mod.Connected && _modVersion != null)
            {
                GameText = BuildTag.ShortVersion(_modVersion) != BuildTag.ShortVersion(_version)
                    ? $"Connected, but its WK Race mod is {_modVersion} and WKSR is {_version}. Update the mod so you can be matched."
                    : $"Connected. Mod {_modVersion}{(string.IsNullOrEmpty(_gameVersion) ? "" : $", game {_gameVersion}")}.";
                return;
            }
            if (GameLauncher.IsRunning())
            {
                GameText = "Running, but the WK Race mod has not connected. Start it with LAUNCH GAME.";
                return;
            }
            GameText = "Not running.";
        }

        // ---- Export and the event log ----

        void ExportMatchData()
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export match data",
                FileName = $"WKSR-matches-{DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture)}.txt",
                DefaultExt = ".txt",
                Filter = "Text file (*.txt)|*.txt",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            // Cancelling the dialog writes nothing.
            if (dialog.ShowDialog() != true) return;
            try
            {
                File.WriteAllText(dialog.FileName, BuildExport());
                Log($"Match data saved to {Path.GetFileName(dialog.FileName)}.");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log($"Could not save the match data: {e.Message}");
            }
        }

        string BuildExport()
        {
            // Index and split are left-aligned in 3 and 34 characters; the three time columns are
            // right-aligned in 11, 11 and 10.
            const string row = "  {0,-3} {1,-34} {2,11} {3,11} {4,10}";
            var sb = new StringBuilder();
            sb.AppendLine($"WKSR match data, exported {DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}");
            sb.AppendLine($"Player: {_welcomeName ?? _playerName}{(_rating == 0 ? "" : $"   rating {_rating}   {_wins}W {_losses}L")}");
            sb.AppendLine($"WKSR {_version}   build {MyBuildTag()}");
            sb.AppendLine();
            if (_records.Count == 0) sb.AppendLine("No runs finished this session.");
            for (int i = 0; i < _records.Count; i++)
            {
                var r = _records[i];
                sb.AppendLine($"=== Run {i + 1}  {r.When.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} ===");
                // Solo records mention the best when one existed, other matches name the opponent,
                // and party records give the place.
                if (r.Practice)
                    sb.AppendLine((r.RankedSolo ? "Ranked solo run" : "Unranked run") + (r.OpponentTimeMs >= 0 ? $" against your best of {RaceFormat.Time(r.OpponentTimeMs, 2)}" : "") +
                        (r.NewBest ? "   new best" : ""));
                else if (r.Place == 0)
                    sb.AppendLine($"Opponent: {r.Opponent} ({r.OpponentRating})");
                if (r.Place > 0) sb.AppendLine($"Party match: {Standings.Ordinal(r.Place)} of {r.Racers}");
                sb.AppendLine($"Seed: {r.Seed}{(r.Competitive ? "   competitive rules" : "")}" +
                    (r.Practice ? (r.RankedSolo ? "   ranked solo" : "   unranked solo") : r.Ranked ? "   ranked" : "   friendly (unranked)"));
                if (r.Rules != null) sb.AppendLine($"Modifiers: {r.Rules}");
                if (r.Bans != null) sb.AppendLine($"Artifact bans: {r.Bans}");
                sb.AppendLine($"Result: {r.Title} - {r.Reason}");
                sb.AppendLine("Your time: " + (r.YourTimeMs >= 0 ? RaceFormat.Time(r.YourTimeMs, 2) : "-") +
                    (r.Practice ? "   best: " : "   opponent: ") +
                    (r.OpponentTimeMs >= 0 ? RaceFormat.Time(r.OpponentTimeMs, 2) : "-"));
                // Rating entries only for ranked records that were not aborted.
                if (r.Ranked && r.Outcome != MatchOutcome.Aborted)
                    sb.AppendLine($"Rating: {r.OldRating} > {r.NewRating}");
                if (r.Splits.Count > 0)
                {
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, row, "#", "Split", "You", r.Practice ? "Best" : "Opponent", "Diff"));
                    foreach (var split in r.Splits)
                        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, row, split.Index, split.Level, split.You, split.Opp, split.Delta));
                }
                sb.AppendLine();
            }
            sb.AppendLine("=== Event log ===");
            foreach (var line in LogLines) sb.AppendLine(line);
            return sb.ToString();
        }

        public void Log(string line)
        {
            // Calls from other threads are posted to the UI thread, so LogLines is only touched
            // there.
            if (!_ui.CheckAccess())
            {
                _ui.BeginInvoke(() => Log(line));
                return;
            }
            LogLines.Add($"{DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}  {line}");
            while (LogLines.Count > 1000) LogLines.RemoveAt(0);
            LastEvent = LogLines[LogLines.Count - 1];
            // A copy of the log goes to a file when the environment asks for one.
            var path = Environment.GetEnvironmentVariable("FENRONOR_CLIENT_LOG");
            if (!string.IsNullOrEmpty(path))
            {
                try { File.AppendAllText(path, LogLines[LogLines.Count - 1] + Environment.NewLine); }
                catch (IOException) { }
            }
        }

        // ---- Other mods in the game, and which ones the server approves ----

        public ICommand ModsUpCommand { get; private set; } = null!;
        public ICommand ModsDownCommand { get; private set; } = null!;
        public event Action? OpenMods;

        void InitMods()
        {
            Func<bool> online = () => _link == LinkState.Connected;
            // Opening the mods screen always asks for the first page.
            ModsCommand = new RelayCommand(() => { OpenMods?.Invoke(); RequestMods(0); }, null);
            ModsUpCommand = new RelayCommand(() => RequestMods(Math.Max(0, _modsOffset - ModPageRows)),
                () => online() && _modsOffset > 0);
            ModsDownCommand = new RelayCommand(() => RequestMods(_modsOffset + ModPageRows),
                () => online() && _modsOffset + ModPageRows < _modsTotal);
        }

        /// <summary>The game sends its mod list in parts; a part out of order drops the list.</summary>
        void OnGameMods(LoadedMods part)
        {
            // A zero part count is ignored.
            if (part.Parts == 0) return;
            // Part 0 always starts a new list, discarding any unfinished one.
            if (part.Part == 0)
            {
                _pendingMods = new List<ModEntry>();
                _pendingModParts = part.Parts;
                _pendingModNext = 0;
            }
            // A changed count or a part out of order drops the list: with three parts, 0 then 2
            // discards everything until a new part 0.
            if (_pendingMods == null || part.Parts != _pendingModParts || part.Part != _pendingModNext)
            {
                _pendingMods = null;
                return;
            }
            _pendingMods.AddRange(part.Mods);
            _pendingModNext++;
            if (_pendingModNext < part.Parts) return;
            _gameMods = _pendingMods;
            _pendingMods = null;
            // The log names up to eight mods: with 11, eight names and "and 3 more".
            if (_gameMods.Count > 0)
                Log($"Other mods in your game: {string.Join(", ", _gameMods.Take(8).Select(m => m.Name))}" +
                    $"{(_gameMods.Count > 8 ? $" and {_gameMods.Count - 8} more" : "")}.");
            SendModsToServer();
        }

        void OnGameModsGone()
        {
            _pendingMods = null;
            // The server is told only when a list had been held.
            if (_gameMods == null) return;
            _gameMods = null;
            SendModsToServer();
        }

        void SendModsToServer()
        {
            var server = _server;
            if (server == null || _link != LinkState.Connected) return;
            // An empty LoadedMods tells the server the game has no list.
            if (_gameMods == null)
            {
                server.Send(new LoadedMods());
                return;
            }
            // The list goes out in the parts LoadedMods.Split makes.
            foreach (var part in LoadedMods.Split(_gameMods)) server.Send(part);
        }

        void OnModVerdict(ModVerdict verdict)
        {
            // The old count and names are taken first, to decide below whether anything changed
            // worth logging.
            bool hadUnapproved = _unapprovedCount > 0;
            var before = string.Join(", ", _unapproved);
            _modsMarked = verdict.AnyMarked;
            _modsManager = verdict.Manager;
            // A verdict answering the previous list is only good for the marks, not for the names.
            bool stale = _verdictBeforeList;
            _verdictBeforeList = false;
            if (!stale)
            {
                _unapprovedCount = verdict.Unapproved;
                _unapproved = new List<string>(verdict.Names);
            }
            RaiseMods();
            // Logged when unapproved mods appear or their names change; when the last one goes,
            // the queue text clears unless searching.
            if (_unapprovedCount > 0 && (!hadUnapproved || before != string.Join(", ", _unapproved)))
            {
                Log($"Not approved on this server: {UnapprovedNames()}. With {(_unapprovedCount == 1 ? "it" : "them")} in your game there is no ranked play, and lobbies and unranked solo runs need ALLOW UNAPPROVED MODS ticked.");
            }
            else if (_unapprovedCount == 0 && hadUnapproved)
            {
                if (_phase != ClientPhase.Searching) QueueText = "";
                if (_gameMods != null) Log("Every mod in your game is approved.");
            }
            // An unranked run that no longer qualifies is forfeited through its local host.
            if (_practice != null && _matchActive && !SoloModsAllowed())
            {
                Log("The run ended: your game has mods that are not approved, and ALLOW UNAPPROVED MODS is not ticked.");
                _practice.OnMessage(new PlayerForfeit());
            }
        }

        void RaiseMods()
        {
            Raise(nameof(ShowModsButton));
            Raise(nameof(ShowUnapprovedBox));
            Raise(nameof(HasUnapprovedMods));
            Raise(nameof(ModsWarningText));
            Raise(nameof(ModsIntroText));
            Raise(nameof(IsModsManager));
            CommandManager.InvalidateRequerySuggested();
        }

        string UnapprovedNames()
        {
            // Up to four names, then the rest as a count: 6 unapproved with 6 names give four
            // names and 2 more; 6 with only 3 names give three names and 3 more.
            int more = _unapprovedCount - Math.Min(4, _unapproved.Count);
            return string.Join(", ", _unapproved.Take(4)) + (more > 0 ? $" and {more} more" : "");
        }

        public bool ShowModsButton => _modsMarked || _modsManager;
        public bool ShowUnapprovedBox => _modsMarked;
        public bool IsModsManager => _modsManager;
        public bool HasUnapprovedMods => _unapprovedCount > 0;
        public string ModsWarningText => _unapprovedCount == 0 ? ""
            : $"NOT APPROVED IN YOUR GAME: {UnapprovedNames().ToUpperInvariant()}. NO RANKED PLAY WITH {(_unapprovedCount == 1 ? "IT." : "THEM.")}";

        public bool LobbyAllowUnapproved
        {
            get => _settings.LobbyUnapproved;
            set
            {
                if (_settings.LobbyUnapproved == value) return;
                _settings.LobbyUnapproved = value;
                _settings.Save();
                Raise(nameof(LobbyAllowUnapproved));
            }
        }

        public bool SoloAllowUnapproved
        {
            get => _settings.SoloUnapproved;
            set
            {
                if (_settings.SoloUnapproved == value) return;
                _settings.SoloUnapproved = value;
                _settings.Save();
                Raise(nameof(SoloAllowUnapproved));
            }
        }

        bool RankedModsAllowed(string what)
        {
            // Any unapproved mod blocks ranked play; no option allows it.
            if (_unapprovedCount == 0) return true;
            var text = $"{what} only take approved mods. Not approved in your game: {UnapprovedNames()}. Remove them and start the game again.";
            Log(text);
            QueueText = text;
            return false;
        }

        /// <summary>
        /// Solo runs pass with no unapproved mods, when the server marks none, or when the player
        /// allowed them.
        /// </summary>
        bool SoloModsAllowed() => _unapprovedCount == 0 || !_modsMarked || _settings.SoloUnapproved;

        public string ModsStatus { get => _modsStatus; private set => Set(ref _modsStatus, value); }

        public string ModsIntroText
        {
            get
            {
                const string rules = "Approved mods work everywhere. With a mod that is not approved in your game there is no ranked 1v1 and no ranked solo; lobbies and unranked solo runs need ALLOW UNAPPROVED MODS ticked, and stay unranked.";
                return _modsManager
                    ? "Every mod seen in a player's game. A mark covers every version of the mod, and applies at once to everyone connected. " + rules
                    : "The mods that are not approved, and the mods in your game. " + rules;
            }
        }

        /// <summary>
        /// Offset 10 with 25 mods reads 11-20 OF 25.
        /// </summary>
        public string ModsRangeText => _modsTotal == 0 ? "NO MODS LISTED"
            : $"{_modsOffset + 1}-{Math.Min(_modsTotal, _modsOffset + ModPageRows)} OF {_modsTotal}";

        void RequestMods(int offset)
        {
            // Offline, the list is emptied at once with a message instead of waiting for an answer
            // that cannot come.
            if (_server == null || _link != LinkState.Connected)
            {
                ModRows.Clear();
                _modsTotal = 0;
                ModsStatus = "Not connected to the match server.";
                Raise(nameof(ModsRangeText));
                return;
            }
            ModsStatus = "";
            _server.Send(new ModsRequest { Offset = Math.Max(0, offset), Count = ModPageRows });
        }

        void OnModsPage(ModsPage page)
        {
            _modsOffset = page.Offset;
            _modsTotal = page.Total;
            ModRows.Clear();
            foreach (var row in page.Rows)
            {
                var where = row.Yours ? "IN YOUR GAME" : "";
                // Managers also see how many online players have the mod.
                if (_modsManager && row.Players > 0)
                    where += $"{(where.Length > 0 ? "  -  " : "")}{row.Players} ONLINE";
                ModRows.Add(new ModRowModel
                {
                    Name = row.Mod.Name,
                    Id = row.Mod.Id,
                    Version = row.Mod.Version,
                    Status = row.Approved ? "APPROVED" : "NOT APPROVED",
                    Brush = row.Approved ? Theme.Good : Theme.Bad,
                    Where = where,
                    CanMark = _modsManager,
                    MarkText = row.Approved ? "UNAPPROVE" : "APPROVE",
                    MarkCommand = new RelayCommand(() => MarkMod(row), () => _modsManager && _link == LinkState.Connected),
                });
            }
            // An empty page's message depends on whether the player manages marks.
            ModsStatus = page.Total != 0 ? ""
                : _modsManager ? "No mod has been seen in a player's game yet."
                : "Nothing to list: every mod is approved, and your game has no other mods.";
            Raise(nameof(ModsRangeText));
            CommandManager.InvalidateRequerySuggested();
        }

        void MarkMod(ModRow row)
        {
            if (_server == null || !_modsManager) return;
            // The mark flips the row's approval and covers every version; the same page is asked
            // for again, so the new mark shows.
            _server.Send(new ModMark { Id = row.Mod.Id, Approved = !row.Approved });
            Log($"{(row.Approved ? "Marked as not approved: " : "Marked as approved: ")}{row.Mod.Name} (every version).");
            _server.Send(new ModsRequest { Offset = _modsOffset, Count = ModPageRows });
        }
    }
}
