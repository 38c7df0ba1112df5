using System;
using System.Collections.Generic;
using System.Diagnostics;
using FenroNor.Protocol;
using Time = UnityEngine.Time;

namespace FenroNor.Mod
{
  // One opponent inside a match: the racer index the server assigned, what is known
  // about them, and the markers drawn for them.
  internal sealed class Rival
  {
    public readonly byte Racer;
    /// <summary>
    /// Lookup by split key, built lazily; null means it must be rebuilt before use.
    /// </summary>
    Dictionary<string, SplitRecord> _byKey;
    public string Name = "";
    public int Rating;
    public RacerStatus Status = RacerStatus.Racing;
    /// <summary>
    /// Minus one until the rival is out.
    /// </summary>
    public int OutMs = -1;
    public int Attempt = 1;
    public readonly Dictionary<int, SplitRecord> Splits = new Dictionary<int, SplitRecord>();
    public bool Finished;
    /// <summary>
    /// Minus one until the rival finishes.
    /// </summary>
    public int FinishMs = -1;
    public OpponentState Last;
    public float LastTime;
    public readonly Ghost Ghost = new Ghost();
    public string MarkerText, MarkerName;
    public int MarkerMetres, MarkerRise;

    public Rival(byte racer) { Racer = racer; }
    public bool IsOut { get { return Status == RacerStatus.Out || Status == RacerStatus.Left; } }

    public void SetSplit(SplitRecord record)
    {
      // Replacing by index lets a resent split overwrite the old one instead of duplicating it.
      Splits[record.Index] = record;
      // Any change to the splits can shift which occurrence each level is, so the key map is
      // dropped.
      _byKey = null;
    }

    public SplitRecord Find(int index)
    {
      SplitRecord r;
      return Splits.TryGetValue(index, out r) ? r : null;
    }

    public SplitRecord FindAt(string key)
    {
      if (key == null) return null;
      BuildKeys();
      SplitRecord r;
      return _byKey.TryGetValue(key, out r) ? r : null;
    }

    /// <summary>
    /// Building the keys first is what fills record.Key; reading it directly could return null or a
    /// stale key.
    /// </summary>
    public string KeyOf(SplitRecord record)
    {
      BuildKeys();
      return record.Key;
    }

    // Keys (see SplitKeys) tell a repeated visit apart from a different occurrence of the
    // same level. Rebuilt only when the set of splits changes.
    void BuildKeys()
    {
      if (_byKey != null) return;
      var list = Ordered();
      // Keys depend on order, so levels go in by index; the same level seen twice gets a different
      // key for each visit.
      var keys = SplitKeys.Build(list.ConvertAll(r => r.Level));
      _byKey = new Dictionary<string, SplitRecord>();
      for (var i = 0; i < list.Count; i++)
      {
        list[i].Key = keys[i];
        _byKey[keys[i]] = list[i];
      }
    }

    public List<SplitRecord> Ordered()
    {
      var list = new List<SplitRecord>(Splits.Values);
      list.Sort((a, b) => a.Index.CompareTo(b.Index));
      return list;
    }

    public SplitRecord Latest()
    {
      SplitRecord best = null;
      // Highest index wins, whatever order the dictionary yields; returns null when there are no
      // splits.
      foreach (var record in Splits.Values) if (best == null || record.Index > best.Index) best = record;
      return best;
    }

    // A new attempt: everything from the old one is gone.
    public void Reset(int attempt)
    {
      Attempt = attempt;
      Splits.Clear();
      _byKey = null;
      // Finished, FinishMs and Status survive a reset; only the attempt's splits and last state
      // are cleared.
      Last = null;
    }

    public RacerProgress Progress()
    {
      var progress = new RacerProgress
      {
        Racer = Racer,
        Name = Name,
        Finished = Finished,
        FinishMs = FinishMs,
        Out = !Finished && IsOut,
        OutMs = OutMs,
      };
      foreach (var record in Ordered()) progress.AddSplit(record.Level, record.Region, record.TimeMs);
      return progress;
    }
  }

  // A match in progress, from MatchFound on: who the opponents are, the clocks, and every
  // racer's split history.
  internal sealed class RaceSession
  {
    public readonly Guid MatchId;
    public readonly int Seed;
    public readonly bool Competitive;
    public readonly int GraceSeconds;
    public readonly bool Ranked;
    public readonly MatchMode Mode;
    public readonly MatchRules Rules;
    public readonly byte YourRacer;
    public readonly int PlayerCount;
    public readonly int ReadySeconds;
    public bool Practice;
    public bool RankedSolo;
    public bool PracticeBestFinished;
    public int PracticeBestMs = -1;
    public int PracticeBestLevels;
    public bool ResultClosed;
    public bool WorldInitialized;
    public bool ReadySent;
    public uint WorldHash;
    public int LevelCount;
    public bool ReadyPressed;
    public bool ReadyConfirmed;
    public MatchRoster Roster;
    public RacePhase Phase = RacePhase.Starting;
    public bool HasGo, ResumePending;
    public bool AutoStartPending = true;
    public float ReadyDeadline = -1;
    public string HoldReason = "";
    public int Attempt;
    public bool Cheated, Died;
    public string DeathCause = "";
    public string DeathText = "";
    public MatchResult Result;
    public int MyFinishMs = -1, MyFinishRealMs = -1;
    public int EndRaceMs;
    public float DoneUntil;
    public bool AttemptBegun;
    public int AttemptStartMs;

    public RaceSession(MatchFound found)
    {
      MatchId = found.MatchId;
      ArtifactBans = found.ArtifactBans;
      // With bans on, the match begins in Banning instead of Starting.
      if (ArtifactBans) Phase = RacePhase.Banning;
      Seed = found.Seed;
      Competitive = found.Competitive;
      GraceSeconds = found.GraceSeconds;
      Ranked = found.Ranked;
      Mode = found.Mode;
      Rules = found.Rules;
      YourRacer = found.YourRacer;
      // Clamped to at least one so labels and ranking never see zero players.
      PlayerCount = Math.Max(1, found.PlayerCount);
      ReadySeconds = found.ReadySeconds;
      Attempt = Math.Max(1, found.Attempt);
      // A negative resume time means the attempt has not begun yet.
      AttemptBegun = found.ResumeElapsedMs >= 0;
      if (!Party)
      {
        // In a duel the opponent is whichever of racers 0 and 1 is not us.
        Primary = RivalFor((byte)(YourRacer == 0 ? 1 : 0));
        Primary.Name = found.OpponentName;
        Primary.Rating = found.OpponentRating;
        Compare = Primary;
      }
    }

    /// <summary>
    /// Also true when no practice best exists, so an empty practice reads as racing yourself.
    /// </summary>
    public bool GhostIsMine { get { return OpponentName == "Your best" || PracticeBestMs < 0; } }
    public bool Party { get { return Mode == MatchMode.Party; } }

    public string PracticeBestText
    {
      get
      {
        return PracticeBestFinished
          ? RaceFormat.Time(PracticeBestMs, 1)
          : "OUT AFTER " + PracticeBestLevels + (PracticeBestLevels == 1 ? " LEVEL" : " LEVELS");
      }
    }

    public string MatchLabel(bool withRating)
    {
      if (RankedSolo) return "RANKED SOLO";
      if (Practice)
        return PracticeBestMs >= 0
          ? GhostIsMine
            ? "UNRANKED VS YOUR BEST " + PracticeBestText
            : "UNRANKED VS " + OpponentName.ToUpperInvariant() + " " + PracticeBestText
          : "UNRANKED RUN";
      if (Party) return "PARTY MATCH (" + PlayerCount + " PLAYERS)";
      return (Ranked ? "MATCH VS " : "FRIENDLY MATCH VS ")
           + OpponentName.ToUpperInvariant()
           + (withRating ? " (" + OpponentRating + ")" : "");
    }

    // Every rival. Outside party matches the single opponent is the primary one: the one the
    // timer line, the ghost and the HUD talk about.
    public readonly Dictionary<byte, Rival> Rivals = new Dictionary<byte, Rival>();
    public readonly Rival Primary;
    public Rival Compare;

    public Rival RivalFor(byte racer)
    {
      Rival rival;
      if (!Rivals.TryGetValue(racer, out rival)) Rivals[racer] = rival = new Rival(racer) { Name = "Player " + (racer + 1) };
      return rival;
    }

    public string OpponentName { get { return Primary == null ? "" : Primary.Name; } set { if (Primary != null) Primary.Name = value; } }
    public int OpponentRating { get { return Primary == null ? 0 : Primary.Rating; } set { if (Primary != null) Primary.Rating = value; } }
    public bool OpponentFinished { get { return Compare != null && Compare.Finished; } }
    public int OpponentFinishMs { get { return Compare == null ? -1 : Compare.FinishMs; } }
    public bool IsActive { get { return Phase != RacePhase.Done; } }

    // Race time (0 at GO), taken from the game's own clock once the run is on it.
    public int RaceMs
    {
      get
      {
        // The game clock wins over a hold; a hold wins over the wall clock.
        if (OnGameClock) return GameBridge.GameTimeMs();
        if (Held) return HeldRaceMs;
        return RealMs;
      }
    }
    public int RealMs
    {
      get
      {
        if (!HasGo) return 0;
        // Before GO this is negative when GO lies in the future, counting up to zero.
        return (int)((Stopwatch.GetTimestamp() - _goTimestamp) * 1000L / Stopwatch.Frequency);
      }
    }
    public void Hold(string reason, int secondsLeft, int raceMs, bool knownTime)
    {
      // Only the first hold snapshots the clock, so a repeated hold keeps the original time unless
      // the server supplies one.
      if (!Held) HeldRaceMs = RaceMs;
      if (knownTime) HeldRaceMs = raceMs;
      Held = true;
      ResumePending = false;
      HoldReason = reason ?? "";
      // The deadline is in unscaled seconds so it still runs while the game is paused; a negative
      // count is treated as zero.
      HoldDeadline = Time.unscaledTime + Math.Max(0, secondsLeft);
    }

    // During a hold the clock stays held until the resume countdown ends, using the time
    // the resume carried.
    public void ScheduleResume(int msUntilGo, int msUntilResume)
    {
      SetGoIn(msUntilGo);
      if (!Held) return;
      // Moves GO back so that, when the resume lands, RealMs starts at the held time; e.g. held at
      // 10000 ms, resume in 3000 ms, GO in -7000 ms.
      HeldRaceMs = msUntilResume - msUntilGo;
      ResumePending = true;
      _resumeTimestamp = Stopwatch.GetTimestamp() + Math.Max(0, msUntilResume) * Stopwatch.Frequency / 1000L;
    }

    public int MsUntilResume
    {
      get { return (int)((_resumeTimestamp - Stopwatch.GetTimestamp()) * 1000L / Stopwatch.Frequency); }
    }

    public bool TryRelease()
    {
      // Releases only after a resume was scheduled and its moment has passed.
      if (!Held || !ResumePending || MsUntilResume > 0) return false;
      Held = false;
      ResumePending = false;
      return true;
    }
    public void SetGoIn(int msFromNow)
    {
      // msFromNow may be negative to place GO in the past.
      _goTimestamp = Stopwatch.GetTimestamp() + msFromNow * Stopwatch.Frequency / 1000L;
      HasGo = true;
    }

    long _goTimestamp;
    long _resumeTimestamp;

    public bool Held;
    public int HeldRaceMs;
    public float HoldDeadline;

    public SplitRecord FindMySplit(int index)
    {
      // Indices are positions in MySplits, so my own splits must be added in order.
      return index >= 0 && index < MySplits.Count ? MySplits[index] : null;
    }

    public void AddMySplit(SplitRecord record)
    {
      // Key derived from the level and how many times it has been reached so far.
      var level = record.Level ?? "";
      int n;
      _myLevelCounts.TryGetValue(level, out n);
      _myLevelCounts[level] = n + 1;
      // The first visit to a level gets count 1, the second 2, and so on, matching the keys the
      // rivals get.
      record.Key = SplitKeys.Key(level, n + 1);
      MySplits.Add(record);
    }

    public void ClearMySplits()
    {
      MySplits.Clear();
      _myLevelCounts.Clear();
    }

    public bool HaveReached(string key)
    {
      foreach (var record in MySplits) if (record.Key == key) return true;
      return false;
    }

    // The key my next arrival at this level is signed with, so pace can be read off a
    // comparison that is actually in progress instead of being guessed from the level name.
    public string NextKey(string level)
    {
      int n;
      _myLevelCounts.TryGetValue(level ?? "", out n);
      // Reuses the cached key while neither the level nor its visit count has changed, avoiding a
      // string build every frame.
      if (level == _nextKeyLevel && n == _nextKeyCount && _nextKey != null) return _nextKey;
      _nextKeyLevel = level;
      _nextKeyCount = n;
      return _nextKey = SplitKeys.Key(level, n + 1);
    }

    public SplitRecord FindOpponentAt(string key)
    {
      return Compare == null ? null : Compare.FindAt(key);
    }

    // My own progress, in the same form as each rival's, so everyone is ranked the same way.
    public RacerProgress MyProgress()
    {
      var progress = new RacerProgress
      {
        Racer = YourRacer,
        Name = "You",
        Finished = MyFinishMs >= 0 && !Died && (Phase == RacePhase.Finished || Phase == RacePhase.Done),
        FinishMs = Died ? -1 : MyFinishMs,
        Out = Died,
        OutMs = Died ? MyFinishMs : -1,
      };
      foreach (var record in MySplits) progress.AddSplit(record.Level, record.Region, record.TimeMs);
      return progress;
    }

    public List<RacerProgress> Ranking()
    {
      var all = new List<RacerProgress> { MyProgress() };
      foreach (var rival in Rivals.Values) all.Add(rival.Progress());
      // Negative race time before GO is clamped to zero for ranking.
      return Standings.Rank(all, Math.Max(0, RaceMs));
    }

    public static int PlaceOf(List<RacerProgress> ranking, int racer)
    {
      for (var i = 0; i < ranking.Count; i++) if (ranking[i].Racer == racer) return i + 1;
      // An unknown racer is ranked last rather than failing.
      return ranking.Count;
    }

    // Artifact bans: a match that has them starts in the banning phase.
    public readonly bool ArtifactBans;

    public BanState Bans;
    public float BansReceivedAt;
    public float NextBanReady;
    public bool BanPickSent;
    public int BanCursor;

    // True once the run is on the game's own clock rather than the wall clock.
    public bool OnGameClock;

    readonly Dictionary<string, int> _myLevelCounts = new Dictionary<string, int>();
    string _nextKeyLevel, _nextKey;
    int _nextKeyCount;

    public readonly List<SplitRecord> MySplits = new List<SplitRecord>();
    public readonly HashSet<int> SeenLevels = new HashSet<int>();
  }
}
