/*
 * Records a practice attempt from the game's messages, stores it as a byte file, and replays the
 * stored best attempt as a simulated opponent in a local practice match. PracticeRecorder collects
 * game messages under a lock and turns states, splits and attempt starts into opponent-side
 * messages. Its Finish method sorts them by time into a PracticeRecording, which ToBytes and
 * FromBytes serialize and IsBetterThan ranks against another. PracticeHost runs the match: Start
 * sends MatchFound, an optional ban phase runs, MatchReady sets the go time, and each Tick replays
 * the best recording's due events. A finish, death or forfeit then sends one MatchResult.
 */
using FenroNor.Protocol;

namespace FenroNor.Client;

// One practice attempt as the game reported it: the server's state broadcasts
// (plus splits and the finish), stamped with when the racer was here and kept
// in the order the attempt moved.
internal sealed class PracticeRecording
{
    private const string Magic = "WKRUN";
    private const byte FormatVersion = 2;

    /// <summary>
    /// Caps the event list on both sides: FromBytes rejects a larger count, and PracticeRecorder
    /// stops adding ordinary events one short of it.
    /// </summary>
    public const int MaxEvents = 200000;

    public int Seed;
    public int EndMs;
    public bool Finished;
    public DateTime RecordedUtc;
    public bool FromRace;

    // The levels the attempt actually played through.
    public int Levels => LastAttemptSplits().Count();
    /// <summary>
    /// Tiebreak value for unfinished runs: the latest race time among the last attempt's splits, or
    /// EndMs when that attempt has no splits.
    /// </summary>
    public int LastSplitMs => LastAttemptSplits().Select(s => s.RaceTimeMs).DefaultIfEmpty(EndMs).Max();

    // Only the latest attempt of the run, so a run that was reset never
    // outranks itself.
    private IEnumerable<OpponentSplit> LastAttemptSplits()
    {
        // Example: attempt 1 splits at indexes 0, 1 and 2, then attempt 2 splits at index 0 twice.
        // The highest attempt is 2, the duplicate index 0 collapses to its first entry, and Levels
        // becomes 1.
        var splits = Events.Select(e => e.Value).OfType<OpponentSplit>().ToList();
        if (splits.Count == 0)
        {
            return splits;
        }

        int attempt = splits.Max(s => s.Attempt);
        return splits.Where(s => s.Attempt == attempt).GroupBy(s => s.Index).Select(g => g.First());
    }

    /// <summary>
    /// Ranks runs, with any run beating null and a finished run beating an unfinished one. Between
    /// two finished runs the lower EndMs wins. Between two unfinished runs more levels win, then
    /// the earlier last split, so 3 levels at 95000 ms beats 3 levels at 97000 ms. Equal runs
    /// return false, so a tie never replaces the stored best.
    /// </summary>
    public bool IsBetterThan(PracticeRecording? other)
    {
        if (other == null)
        {
            return true;
        }

        if (Finished != other.Finished)
        {
            return Finished;
        }

        return Finished ? EndMs < other.EndMs : Levels != other.Levels ? Levels > other.Levels : LastSplitMs < other.LastSplitMs;
    }

    public string Describe() => Finished ? RaceFormat.Time(EndMs, 1) : "out after " + Levels + (Levels == 1 ? " level" : " levels");

    /// <summary>
    /// Each key is a race time in milliseconds from the go, and each value is an opponent-side
    /// message. Replay assumes the keys do not decrease.
    /// </summary>
    public List<KeyValuePair<int, Message>> Events = new();

    /// <summary>
    /// Layout: magic bytes, version digit, seed, EndMs, recording time in Unix milliseconds,
    /// FromRace, Finished, and the event count. Each event follows as its time, a 16-bit length and
    /// the encoded message bytes.
    /// </summary>
    public byte[] ToBytes()
    {
        var writer = new PacketWriter(65536);
        foreach (char c in Magic)
        {
            writer.WriteByte((byte)c);
        }

        // The version is written as an ASCII digit, so version 2 is stored as the character '2',
        // and FromBytes subtracts '0' back out.
        writer.WriteByte((byte)(FormatVersion + '0'));
        writer.WriteInt32(Seed);
        writer.WriteInt32(EndMs);
        // Stored at millisecond precision, so any finer part of RecordedUtc is lost on a round
        // trip.
        writer.WriteInt64(new DateTimeOffset(RecordedUtc).ToUnixTimeMilliseconds());
        writer.WriteBool(FromRace);
        writer.WriteBool(Finished);
        writer.WriteInt32(Events.Count);
        foreach (var e in Events)
        {
            byte[] bytes = MessageCodec.Encode(e.Value);
            writer.WriteInt32(e.Key);
            writer.WriteUInt16((ushort)bytes.Length);
            writer.WriteFixedBytes(bytes, bytes.Length);
        }

        return writer.ToArray();
    }

    public static PracticeRecording FromBytes(byte[] data)
    {
        var reader = new PacketReader(data, 0, data.Length);
        foreach (char c in Magic)
        {
            if (reader.ReadByte() != (byte)c)
            {
                throw new ProtocolException("Not a WKSR run file");
            }
        }

        // Accepts versions 1 up to FormatVersion. Fields must be read in exactly the order ToBytes
        // writes them.
        int version = reader.ReadByte() - '0';
        if (version is < 1 or > FormatVersion)
        {
            throw new ProtocolException("Unknown run file version");
        }

        var recording = new PracticeRecording
        {
            Seed = reader.ReadInt32(),
            EndMs = reader.ReadInt32(),
            RecordedUtc = DateTimeOffset.FromUnixTimeMilliseconds(reader.ReadInt64()).UtcDateTime,
            FromRace = reader.ReadBool(),
        };
        // Version 1 files carry no Finished byte and count as finished. The short-circuit means
        // the byte is only read for version 2 and later.
        recording.Finished = version == 1 || reader.ReadBool();
        int count = reader.ReadInt32();
        // Checked before the loop, so a corrupt count cannot drive a huge read loop.
        if (count < 0 || count > MaxEvents)
        {
            throw new ProtocolException("Bad event count");
        }

        for (int i = 0; i < count; i++)
        {
            int timeMs = reader.ReadInt32();
            int length = reader.ReadUInt16();
            var message = MessageCodec.Decode(reader.ReadFixedBytes(length));
            // Only the four opponent message types that PracticeRecorder produces are accepted, so
            // any other decoded message fails the whole file.
            if (message is not (OpponentState or OpponentSplit or OpponentAttempt or OpponentFinished))
            {
                throw new ProtocolException("Unexpected message in a run file: " + message.Type);
            }

            recording.Events.Add(new KeyValuePair<int, Message>(timeMs, message));
        }

        // The read must end exactly at the data's end, otherwise the file is rejected.
        if (reader.Remaining != 0)
        {
            throw new ProtocolException("Trailing data in a run file");
        }

        return recording;
    }
}

// Turns the game's reply stream into a PracticeRecording, keeping a state at
// most every MinStateGapMs along with every split and attempt start.
internal sealed class PracticeRecorder
{
    /// <summary>
    /// Add and Finish both touch _events and the flags under this lock, so they can be called from
    /// different threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<KeyValuePair<int, Message>> _events = new();
    private const int MinStateGapMs = 90;
    private int _lastStateMs = int.MinValue;

    public bool Cheated { get; private set; }
    public int DiedMs { get; private set; } = -1;

    public void Add(Message fromGame)
    {
        lock (_gate)
        {
            // A deranged run must not grow until the process runs out of memory.
            if (_events.Count >= PracticeRecording.MaxEvents - 1 && fromGame is not (PlayerFinished or PlayerDied))
            {
                return;
            }

            switch (fromGame)
            {
                case PlayerState state:
                    // The long cast keeps the subtraction from overflowing while _lastStateMs is
                    // int.MinValue. Example: states at 0, 50 and 95 ms keep 0 and 95, because 50 -
                    // 0 < 90 and 95 - 0 >= 90.
                    if ((long)state.RaceTimeMs - _lastStateMs >= MinStateGapMs)
                    {
                        _lastStateMs = state.RaceTimeMs;
                        var opponent = new OpponentState();
                        opponent.CopyFrom(state);
                        _events.Add(new KeyValuePair<int, Message>(state.RaceTimeMs, opponent));
                    }

                    break;
                case SplitReached split:
                    _events.Add(new KeyValuePair<int, Message>(split.RaceTimeMs, new OpponentSplit
                    {
                        Attempt = split.Attempt,
                        Index = split.Index,
                        Level = split.Level,
                        Region = split.Region,
                        RaceTimeMs = split.RaceTimeMs,
                    }));
                    break;
                case AttemptStarted attempt:
                    _events.Add(new KeyValuePair<int, Message>(attempt.RaceTimeMs, new OpponentAttempt
                    {
                        Attempt = attempt.Attempt,
                        RaceTimeMs = attempt.RaceTimeMs,
                    }));
                    break;
                case PlayerFinished finished:
                    if (finished.Cheated)
                    {
                        Cheated = true;
                    }

                    break;
                // Only the first death is kept, and a negative race time becomes 0.
                case PlayerDied died when DiedMs < 0:
                    DiedMs = Math.Max(0, died.RaceTimeMs);
                    break;
            }
        }
    }

    public PracticeRecording Finish(int seed, int endMs, bool finished, bool fromRace)
    {
        lock (_gate)
        {
            // Drops events after endMs and sorts the rest by time. The index tiebreak keeps
            // arrival order for equal timestamps.
            var events = _events.Where(e => e.Key <= endMs).Select((e, i) => (e, i)).OrderBy(x => x.e.Key).ThenBy(x => x.i).Select(x => x.e).ToList();
            if (finished)
            {
                // Uses the highest attempt that was started, or 1 if none was. Since every kept
                // key is <= endMs, the finish event appended at endMs sorts last.
                int attempt = 1;
                foreach (var e in events)
                {
                    if (e.Value is OpponentAttempt a)
                    {
                        attempt = Math.Max(attempt, a.Attempt);
                    }
                }

                events.Add(new KeyValuePair<int, Message>(endMs, new OpponentFinished { Attempt = attempt, RaceTimeMs = endMs }));
            }

            return new PracticeRecording { Seed = seed, EndMs = endMs, Finished = finished, RecordedUtc = DateTime.UtcNow, FromRace = fromRace, Events = events };
        }
    }
}

// Replays a stored PracticeRecording against the real game and the real
// protocol, in real time, starting from the game's own go.
//
// The stored events keep their original timestamps; each Tick sends every
// event that is due and only the latest of the due states.
internal sealed class PracticeHost
{
    public const int CountdownMs = 0;

    // The ban phase: two turns, twenty seconds a turn.
    public const int BanTurnSeconds = 20;
    public const int BanTurns = 2;

    private enum Step { Banning, Preparing, Running, Done }

    // The name the replayed opponent races under.
    public const string BestName = "Your best";

    /// <summary>
    /// One millisecond clock serves the go time, the ban deadlines and the time clamp.
    /// </summary>
    private readonly Func<long> _now;
    private readonly Action<Message> _send;
    private readonly string _playerName;
    private readonly int _rating;
    private Step _step;
    private long _goMs;
    /// <summary>
    /// Splits, finishes and deaths from any other attempt are ignored, and a later AttemptStarted
    /// moves this forward.
    /// </summary>
    private int _attempt = 1;
    /// <summary>
    /// Keyed by split index, so the last value is the deepest split of the current attempt.
    /// </summary>
    private readonly SortedDictionary<int, SplitReached> _splits = new();
    private readonly List<string> _banned = new();

    // The ban phase's own pool and turn clock.
    private List<string>? _pool;
    private int _banTurnsTaken;
    private long _banDeadlineMs;

    /// <summary>
    /// A preset list is stripped of empties, deduplicated and cut to 16. The rules are then masked
    /// to four flags before MatchFound is built.
    /// </summary>
    public PracticeHost(int seed, MatchRules rules, string playerName, int rating, PracticeRecording? best, Func<long> now, Action<Message> send, IList<string>? presetBans = null)
    {
        // An explicit ban list turns the ban rule on and replaces the ban turns.
        if (presetBans != null)
        {
            rules |= MatchRules.ArtifactBans;
            _presetBans = presetBans.Where(b => !string.IsNullOrEmpty(b)).Distinct().Take(16).ToList();
        }

        _playerName = playerName ?? "";
        _rating = rating;
        _now = now;
        _send = send;
        Best = best;
        // The match is unranked, and End reports the same rating as old and new.
        Match = new MatchFound
        {
            MatchId = Guid.NewGuid(),
            Seed = seed,
            OpponentName = best != null ? BestName : "Practice",
            OpponentRating = 0,
            Competitive = true,
            Attempt = 1,
            GraceSeconds = 60,
            Ranked = false,
            Rules = rules & (MatchRules.Elemental | MatchRules.CyclingPowers | MatchRules.AutoShoot | MatchRules.ArtifactBans),
            Mode = MatchMode.LastLevel,
            YourRacer = 1,
            PlayerCount = 2,
            ReadySeconds = 0,
        };
    }

    public MatchFound Match { get; }
    public PracticeRecording? Best { get; }
    public bool IsOver => _step == Step.Done;

    /// <summary>
    /// With no best run, the mark carries -1 for the time, false for finished and 0 for levels.
    /// </summary>
    public PracticeMark Mark() => new()
    {
        MatchId = Match.MatchId,
        BestTimeMs = Best?.EndMs ?? -1,
        BestFinished = Best?.Finished == true,
        BestLevels = Best?.Levels ?? 0,
    };

    /// <summary>
    /// With preset bans, the ban phase closes right after MatchFound, using the preset list as both
    /// pool and bans. A later BanReady is then ignored because the step is no longer Banning.
    /// </summary>
    public void Start()
    {
        _step = Match.ArtifactBans ? Step.Banning : Step.Preparing;
        _send(Match);

        // Preset bans are taken as they are and the ban phase ends at once.
        if (_presetBans != null)
        {
            _pool = new List<string>(_presetBans);
            _banned.AddRange(_presetBans);
            FinishBans();
        }
    }

    private readonly List<string>? _presetBans;

    /// <summary>
    /// Once Done, every message is ignored. Splits and attempt changes only count while Running.
    /// </summary>
    public void OnMessage(Message message)
    {
        if (_step == Step.Done)
        {
            return;
        }

        switch (message)
        {
            case BanReady ready:
                OnBanReady(ready);
                break;
            case BanPick pick:
                OnBanPick(pick);
                break;
            case MatchReady ready:
                OnReady(ready);
                break;
            case SplitReached split when _step == Step.Running && split.Attempt == _attempt:
                _splits[split.Index] = split;
                break;
            case AttemptStarted attempt when _step == Step.Running && attempt.Attempt > _attempt:
                _attempt = attempt.Attempt;
                _splits.Clear();
                break;
            case PlayerFinished finished:
                OnFinished(finished);
                break;
            case PlayerDied died:
                OnDied(died);
                break;
            case PlayerForfeit:
                End(MatchOutcome.Loss, -1, "Practice run ended.", MatchEnd.Normal);
                break;
        }
    }

    /// <summary>
    /// A missed ban deadline counts as a turn with no ban. The replay clock is measured from the go
    /// set in OnReady.
    /// </summary>
    public void Tick()
    {
        long nowMs = _now();
        if (_step == Step.Banning && _pool != null && nowMs >= _banDeadlineMs)
        {
            NextBanTurn();
        }

        if (_step != Step.Running || Best == null)
        {
            return;
        }

        Replay(nowMs - _goMs);
    }

    // The ban phase, every turn the player's, twenty seconds each.

    private void OnBanReady(BanReady ready)
    {
        // Only the first matching BanReady opens the phase. An empty or all-blank pool ends the
        // phase at once.
        if (_step != Step.Banning || ready.MatchId != Match.MatchId || _pool != null)
        {
            return;
        }

        _pool = ready.Pool.Where(p => !string.IsNullOrEmpty(p)).Distinct().Take(16).ToList();
        if (_pool.Count == 0)
        {
            FinishBans();
            return;
        }

        _banDeadlineMs = _now() + BanTurnSeconds * 1000L;
        SendBanState();
    }

    private void OnBanPick(BanPick pick)
    {
        if (_step != Step.Banning || _pool == null || pick.MatchId != Match.MatchId)
        {
            return;
        }

        // An empty item is a pass that still uses the turn. An item not in the pool, or already
        // banned, is ignored and leaves the turn and deadline as they were.
        if (pick.Item.Length > 0)
        {
            if (!_pool.Contains(pick.Item) || _banned.Contains(pick.Item))
            {
                return;
            }

            _banned.Add(pick.Item);
        }

        NextBanTurn();
    }

    private void NextBanTurn()
    {
        _banTurnsTaken++;
        // Ends after BanTurns turns, or sooner once everything in the pool is banned. For example,
        // a pool of one item ends after a single ban.
        if (_banTurnsTaken >= BanTurns || _banned.Count >= _pool!.Count)
        {
            FinishBans();
            return;
        }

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
        // SecondsLeft rounds up: 19999 ms left gives 20, 1 ms gives 1, and a passed deadline gives
        // 0.
        bool done = _step != Step.Banning;
        _send(new BanState
        {
            MatchId = Match.MatchId,
            Pool = new List<string>(_pool ?? new List<string>()),
            Banned = new List<string>(_banned),
            BannedBy = _banned.Select(_ => _playerName).ToList(),
            TurnName = done ? "" : _playerName,
            YourTurn = !done,
            SecondsLeft = done ? 0 : (int)Math.Max(0, (_banDeadlineMs - _now() + 999) / 1000),
            Done = done,
        });
    }

    private void OnReady(MatchReady ready)
    {
        if (_step != Step.Preparing || ready.MatchId != Match.MatchId)
        {
            return;
        }

        // The go is taken when MatchReady arrives, and the same host-clock value is sent as
        // GoServerTimeMs.
        _goMs = _now();
        _step = Step.Running;
        _send(new MatchStart { MatchId = Match.MatchId, GoServerTimeMs = _goMs });
    }

    private void OnFinished(PlayerFinished finished)
    {
        if (_step != Step.Running || finished.Attempt != _attempt)
        {
            return;
        }

        if (finished.Cheated)
        {
            End(MatchOutcome.Lost, -1, "Cheats were used, so this run does not count.", MatchEnd.Normal);
            return;
        }

        // Clamp limits a reported time to at most one second past the real elapsed time, and to no
        // less than 0. Example: with the go at 10000 and now at 70000, a reported 65000 becomes
        // 61000.
        int timeMs = Clamp(finished.RaceTimeMs);
        string detail;
        if (Best == null)
        {
            detail = "Finished in " + RaceFormat.Time(timeMs, 2) + ". Your first finish on this seed.";
        }
        else if (!Best.Finished)
        {
            detail = "Finished in " + RaceFormat.Time(timeMs, 2) + ". Your first finish on this seed (your best so far was " + Best.Describe() + ").";
        }
        else if (timeMs < Best.EndMs)
        {
            // The delta is negative here, since timeMs is below the old best.
            detail = "New best: " + RaceFormat.Time(timeMs, 2) + ", " + RaceFormat.Delta(timeMs - Best.EndMs, 2) + " on your old best.";
        }
        else
        {
            detail = "Finished in " + RaceFormat.Time(timeMs, 2) + ", " + RaceFormat.Delta(timeMs - Best.EndMs, 2) + " behind your best.";
        }

        End(MatchOutcome.Won, timeMs, detail, MatchEnd.Finished);
    }

    private void OnDied(PlayerDied died)
    {
        if (_step != Step.Running || died.Attempt != _attempt)
        {
            return;
        }

        int timeMs = Clamp(died.RaceTimeMs);
        // Counts distinct split indexes of the current attempt. The level label comes from the
        // highest index, because the dictionary is sorted.
        int levels = _splits.Count;
        string where = levels == 0 ? "" : " in " + RaceFormat.LevelLabel(_splits.Values.Last().Level);
        string detail = (string.IsNullOrEmpty(died.Text) ? "You died" : died.Text.Trim()) + where + " after " + RaceFormat.Time(timeMs, 2) + " (" + levels + (levels == 1 ? " level" : " levels") + ").";
        // "Furthest run" is only claimed against an unfinished best, and only when this attempt
        // passed more levels.
        if (Best is { Finished: false } && levels > Best.Levels)
        {
            detail += " Your furthest run on this seed yet.";
        }
        else if (Best != null)
        {
            detail += " Your best: " + Best.Describe() + ".";
        }

        End(MatchOutcome.Lost, -1, detail, MatchEnd.Lost);
    }

    private int Clamp(int raceMs)
    {
        long elapsed = _now() - _goMs;
        return (int)Math.Max(0, Math.Min(raceMs, elapsed + 1000));
    }

    /// <summary>
    /// Sends at most one MatchResult. Setting Done also stops Tick replays and all later messages.
    /// </summary>
    private void End(MatchOutcome outcome, int timeMs, string reason, MatchEnd end)
    {
        if (_step == Step.Done)
        {
            return;
        }

        _step = Step.Done;
        _send(new MatchResult
        {
            MatchId = Match.MatchId,
            Outcome = outcome,
            YourTimeMs = timeMs,
            OpponentTimeMs = Best?.Finished == true ? Best.EndMs : -1,
            OldRating = _rating,
            NewRating = _rating,
            Reason = reason,
            End = end,
        });
    }

    // The best run's events, from its go, as the opponent machine's own
    // updates.

    private int _replayIndex;

    /// <summary>
    /// Non-state events go out in stored order as they fall due, but only the last due state is
    /// sent, after them. Example: a tick at 300 ms with states at 0, 90, 180 and 270 and a split at
    /// 200 sends the split, then the 270 state.
    /// </summary>
    private void Replay(long raceMs)
    {
        OpponentState? state = null;
        while (_replayIndex < Best!.Events.Count && Best.Events[_replayIndex].Key <= raceMs)
        {
            var message = Best.Events[_replayIndex++].Value;
            if (message is OpponentState opponent)
            {
                state = opponent;
            }
            else
            {
                _send(message);
            }
        }

        if (state != null)
        {
            _send(state);
        }
    }
}
