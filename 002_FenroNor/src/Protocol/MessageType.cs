/*
 * One-byte wire identifiers for each protocol message, grouped by numeric range: handshake and
 * ping, queueing and lobby setup, in-race state, artifact bans, mod control, chat, voice, then
 * boards, replays and mod listings. Both ends must agree on every number, so changing a value
 * breaks peers that still use the old one.
 */
namespace FenroNor.Protocol
{
  public enum MessageType : byte
  {
    ClientHello = 1,
    ServerWelcome = 2,
    Error = 3,
    Ping = 4,
    Pong = 5,

    QueueJoin = 10,
    QueueLeave = 11,
    QueueStatus = 12,
    MatchFound = 13,

    /// <summary>
    /// Lobby and match-start messages run on past 20 up to 27, so in-race messages begin at 30.
    /// </summary>
    LobbyCreate = 14,
    LobbyCreated = 15,
    LobbyJoin = 16,
    LobbyCancel = 17,
    LobbyClosed = 18,
    LobbyState = 19,
    MatchReady = 20,
    MatchStart = 21,
    StartCountdown = 22,
    LobbyStart = 23,
    PlayerReady = 24,
    MatchRoster = 25,
    ServerStatus = 26,
    SoloStart = 27,

    PlayerState = 30,
    OpponentState = 31,
    SplitReached = 32,
    OpponentSplit = 33,
    AttemptStarted = 34,
    OpponentAttempt = 35,
    PlayerFinished = 36,
    OpponentFinished = 37,
    PlayerForfeit = 38,
    MatchResult = 39,
    GameStatus = 40,
    MatchPaused = 41,
    MatchResumed = 42,
    SteamLinkStart = 43,
    SteamLinkUrl = 44,
    SteamLinkResult = 45,
    PlayerDied = 46,

    BanReady = 50,
    BanPick = 51,
    BanState = 52,

    ModHello = 60,
    ClientStatus = 61,
    RacePaused = 62,
    RaceResumed = 63,
    PracticeMark = 64,
    PracticeRestart = 65,
    ModSettings = 66,
    ModKeys = 67,
    LoadedMods = 68,

    ChatSend = 70,
    ChatMessage = 71,

    VoiceHello = 80,
    VoiceState = 81,
    VoicePeers = 82,
    VoiceActivity = 83,

    /// <summary>
    /// Board and replay messages share the 90s with mod verdicts, listings and marks.
    /// </summary>
    BoardRequest = 90,
    BoardPage = 91,
    ReplayRequest = 92,
    ReplayChunk = 93,
    BoardNote = 94,
    ModVerdict = 95,
    ModsRequest = 96,
    ModsPage = 97,
    ModMark = 98,
  }

}
