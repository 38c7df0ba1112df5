using System;
using System.Collections.Generic;
using System.Linq;

namespace FenroNor.Protocol;

/// <summary>
/// Runs one practice run on a seed against your personal best instead of a live
/// opponent. It impersonates a <see cref="MatchHost"/> so the client uses the
/// code path a real match uses: timing, death and level splits all match. The
/// only difference is that the "opponent" is a recording you chase, and nothing
/// is sent to anyone else or affects ratings.
/// </summary>
public sealed class SoloHost
{
    /// <summary>No countdown.</summary>
    public const int CountdownMs = 0;

    /// <summary>Ban phase: 20s turns, two of them.</summary>
    public const int BanTurnSeconds = 20;
    public const int BanTurns = 2;

    public SoloHost(int seed, MatchRules rules, string playerName, int rating,
        ISoloBest best, Func<long> now, Action<Message> send,
        IList<string> presetBans = null, bool ranked = false, string bestName = null)
    {
        _ranked = ranked;
        // Preset bans turn the ban phase on, already decided.
        if (presetBans != null)
        {
            rules |= MatchRules.ArtifactBans;
            // Blanks and duplicates are dropped, and at most 16 are kept. This is the same limit
            // the ban pool gets.
            _presetBans = presetBans.Where(b => !string.IsNullOrEmpty(b)).Distinct().Take(16).ToList();
        }
        _playerName = playerName ?? "";
        _rating = rating;
        _now = now;
        _send = send;
        Best = best;
        Match = new MatchFound
        {
            MatchId = Guid.NewGuid(),
            Seed = seed,
            OpponentName = best != null ? (string.IsNullOrEmpty(bestName) ? BestName : bestName) : (ranked ? "Ranked solo" : "Practice"),
            OpponentRating = 0,
            Competitive = true,
            Attempt = 1,
            GraceSeconds = 60,
            Ranked = ranked,
            Rules = rules & MatchRules.Ranked,
            Mode = ranked ? MatchMode.Solo : MatchMode.Duel,
            YourRacer = 1,
            PlayerCount = 2,
            ReadySeconds = 0,
        };
    }

    /// <summary>The match announced to the client.</summary>
    public MatchFound Match
    {
        get; private set;
    }

    /// <summary>The run you chase.</summary>
    public ISoloBest Best
    {
        get; private set;
    }

    public bool Ranked
    {
        get { return _ranked; }
    }

    public const string BestName = "Your best";

    /// <summary>The artifacts banned in the ban phase.</summary>
    public IList<string> Banned
    {
        get { return _banned; }
    }

    public bool IsOver
    {
        get { return _step == Step.Done; }
    }

    public bool BansDone
    {
        get { return _step != Step.Banning; }
    }

    /// <summary>True from the go until the attempt ends (win, loss, forfeit or close).</summary>
    public bool Running
    {
        get { return _step == Step.Running; }
    }

    public PracticeMark Mark() => new PracticeMark
    {
        MatchId = Match.MatchId,
        BestTimeMs = Best != null ? Best.EndMs : -1,
        BestFinished = Best != null && Best.Finished,
        BestLevels = Best != null ? Best.Levels : 0,
    };

    public void Start()
    {
        // Start must be called before OnMessage or Tick. Until then _step holds its default,
        // Banning.
        _step = Match.ArtifactBans ? Step.Banning : Step.Preparing;
        _send(Match);
        // A preset pool arrives already banned, so the ban phase ends at once.
        if (_presetBans != null)
        {
            // The pool and the banned list are both set to the presets, so FinishBans reports
            // everything as banned.
            _pool = new List<string>(_presetBans);
            _banned.AddRange(_presetBans);
            FinishBans();
        }
    }

    public void OnMessage(Message message)
    {
        if (_step == Step.Done) return;
        switch (message)
        {
            case BanReady ready: OnBanReady(ready); break;
            case BanPick pick: OnBanPick(pick); break;
            case MatchReady ready: OnReady(ready); break;
            case SplitReached split:
                // Splits are keyed by index, so a repeated index replaces the earlier split.
                if (_step == Step.Running && split.Attempt == _attempt) _splits[split.Index] = split;
                break;
            case AttemptStarted started:
                // A new attempt starts its splits afresh.
                if (_step == Step.Running && started.Attempt > _attempt)
                {
                    _attempt = started.Attempt;
                    _splits.Clear();
                }
                break;
            case PlayerFinished finished: OnFinished(finished); break;
            case PlayerDied died: OnDied(died); break;
            case PlayerForfeit _:
                End(MatchOutcome.Forfeit, -1, _ranked ? "Ranked solo run ended." : "Unranked run ended.", MatchEnd.Other);
                break;
        }
    }

    // --- Ban phase (mirrors MatchHost, minus the opponent) ---------------------

    private void OnBanReady(BanReady ready)
    {
        // The pool is taken only once, so a second BanReady is ignored.
        if (_step != Step.Banning || ready.MatchId != Match.MatchId || _pool != null) return;
        _pool = ready.Pool.Where(p => !string.IsNullOrEmpty(p)).Distinct().Take(16).ToList();
        // An empty pool skips the ban turns entirely.
        if (_pool.Count == 0) { FinishBans(); return; }
        _banDeadlineMs = _now() + BanTurnSeconds * 1000L;
        SendBanState();
    }

    /// <summary>Your pick removes one artifact for the run; "" passes. You get
    /// two turns, and running out of artifacts ends it early.</summary>
    private void OnBanPick(BanPick pick)
    {
        if (_step != Step.Banning || _pool == null || pick.MatchId != Match.MatchId) return;
        // An empty item is a pass: no ban is recorded, but the turn still counts.
        if (pick.Item.Length > 0)
        {
            if (!_pool.Contains(pick.Item) || _banned.Contains(pick.Item)) return;
            _banned.Add(pick.Item);
        }
        NextBanTurn();
    }

    private void NextBanTurn()
    {
        _banTurnsTaken++;
        // The phase also ends once every pooled artifact is banned, even if turns remain.
        if (_banTurnsTaken >= BanTurns || _banned.Count >= _pool.Count) { FinishBans(); return; }
        _banDeadlineMs = _now() + BanTurnSeconds * 1000L;
        SendBanState();
    }

    private void FinishBans()
    {
        _step = Step.Preparing;
        SendBanState();
    }

    private void SendBanState()
    {
        bool done = _step != Step.Banning;
        _send(new BanState
        {
            MatchId = Match.MatchId,
            Pool = new List<string>(_pool ?? new List<string>()),
            Banned = new List<string>(_banned),
            BannedBy = _banned.Select(b => _playerName).ToList(),
            TurnName = done ? "" : _playerName,
            YourTurn = !done,
            SecondsLeft = done ? 0 : (int)Math.Max(0, (_banDeadlineMs - _now() + 999) / 1000),
            Done = done,
        });
    }

    private void OnReady(MatchReady ready)
    {
        if (_step != Step.Preparing || ready.MatchId != Match.MatchId) return;
        // Go time is taken from the local clock, and Clamp measures against it.
        _goMs = _now();
        _step = Step.Running;
        _send(new MatchStart { MatchId = Match.MatchId, GoServerTimeMs = _goMs });
    }

    private void OnFinished(PlayerFinished finished)
    {
        if (_step != Step.Running || finished.Attempt != _attempt) return;
        if (finished.Cheated)
        {
            // Cheated runs don't count, win or lose.
            End(MatchOutcome.Loss, -1, "Cheats were used, so this run does not count.", MatchEnd.Other);
            return;
        }
        // Clamp limits the time to three times the elapsed clock plus 1000 ms. For example, with
        // 10 s elapsed a claimed 50 s becomes 31 s.
        int timeMs = Clamp(finished.RaceTimeMs);
        string message;
        if (Best == null)
        {
            message = "Finished in " + RaceFormat.Time(timeMs) + (_ranked ? "." : ". Your first finish on this seed.");
        }
        else if (!Best.Finished)
        {
            message = "Finished in " + RaceFormat.Time(timeMs) + ". Your first finish on this seed"
                + " (your best so far was " + Best.Describe() + ").";
        }
        else if (timeMs < Best.EndMs)
        {
            message = "New best: " + RaceFormat.Time(timeMs) + ", " + RaceFormat.Delta(timeMs - Best.EndMs) + " on your old best.";
        }
        else
        {
            message = "Finished in " + RaceFormat.Time(timeMs) + ", " + RaceFormat.Delta(timeMs - Best.EndMs) + " behind your best.";
        }
        End(MatchOutcome.Win, timeMs, message, MatchEnd.Finish);
    }

    private void OnDied(PlayerDied died)
    {
        if (_step != Step.Running || died.Attempt != _attempt) return;
        int timeMs = Clamp(died.RaceTimeMs);
        // The levels reached are the distinct split indices of the current attempt.
        int level = _splits.Count;
        string suffix = level == 0 ? "" : " in " + RaceFormat.LevelLabel(_splits.Values.Last().Level);
        string body = (string.IsNullOrEmpty(died.Text) ? "You died" : died.Text.Trim()) + suffix
            + " after " + RaceFormat.Time(timeMs) + " (" + level + (level == 1 ? " level" : " levels") + ").";
        // A longer run is praised only when the best never finished. Otherwise the best is quoted.
        if (Best != null && !Best.Finished && level > Best.Levels) body += " Your furthest run on this seed yet.";
        else if (Best != null) body += " Your best: " + Best.Describe() + ".";
        End(MatchOutcome.Loss, -1, body, MatchEnd.Death);
    }

    // A client could report any number it likes: clamp to three times the run's
    // own clock plus a second so a made-up time can never become a best.
    private int Clamp(int raceMs)
    {
        long elapsed = Math.Max(0, _now() - _goMs);
        return (int)Math.Max(0, Math.Min(raceMs, elapsed * 3 + 1000));
    }

    public void GameClosed() => End(MatchOutcome.Aborted, -1, "White Knuckle closed.", MatchEnd.Other);

    private void End(MatchOutcome outcome, int timeMs, string reason, MatchEnd end)
    {
        // Only the first ending sends a result. Later calls, such as GameClosed after a finish, do
        // nothing.
        if (_step == Step.Done) return;
        _step = Step.Done;
        _send(new MatchResult
        {
            MatchId = Match.MatchId,
            Outcome = outcome,
            YourTimeMs = timeMs,
            OpponentTimeMs = Best != null && Best.Finished ? Best.EndMs : -1,
            // Solo has no rating.
            OldRating = _rating,
            NewRating = _rating,
            Reason = reason,
            End = end,
        });
    }

    /// <summary>Releases the recording in time with the run. Of the positions that
    /// are due, only the latest is sent; everything later waits.</summary>
    private void Replay(long raceMs)
    {
        // Positions get coalesced: only the most recent due one is worth sending.
        OpponentState pending = null;
        var replay = Best.Replay;
        // The replay must be sorted by time, because this loop stops at the first entry that is
        // not yet due.
        while (_replayIndex < replay.Count && replay[_replayIndex].Key <= raceMs)
        {
            var message = replay[_replayIndex++].Value;
            if (message is OpponentState state) pending = state;
            else _send(message);
        }
        if (pending != null) _send(pending);
    }

    /// <summary>Runs out ban turns whose time is up and feeds the replay.</summary>
    public void Tick()
    {
        long now = _now();
        // One elapsed deadline passes only one turn per Tick. It counts as a pass and starts a
        // fresh 20 s turn.
        if (_step == Step.Banning && _pool != null && now >= _banDeadlineMs) NextBanTurn();
        // The replay waits until the game has reported a time, because _gameMs starts at -1. It is
        // volatile because NoteGameTime may be called from another thread.
        if (_step == Step.Running && Best != null && _gameMs >= 0) Replay(_gameMs);
    }

    /// <summary>The game's clock. Driving the replay off it rather than the wall clock
    /// means pausing the game holds the ghost still instead of walking it out ahead
    /// and then snapping it back.</summary>
    public void NoteGameTime(int gameMs) => _gameMs = gameMs;

    private enum Step { Banning, Preparing, Running, Done }

    private readonly Func<long> _now;
    private readonly Action<Message> _send;
    private readonly string _playerName;
    private readonly int _rating;
    private Step _step;
    private long _goMs;
    private List<string> _pool;
    private int _banTurnsTaken;
    private long _banDeadlineMs;
    private int _replayIndex;
    private readonly List<string> _presetBans;
    private readonly bool _ranked;
    private int _attempt = 1;
    private readonly SortedDictionary<int, SplitReached> _splits = new SortedDictionary<int, SplitReached>();
    private readonly List<string> _banned = new List<string>();
    private volatile int _gameMs = -1;
}
