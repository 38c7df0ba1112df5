using System;
using System.Collections.Generic;
using System.Linq;

namespace FenroNor.Protocol;

/// <summary>Captures what a client reported during a finished run: opponent position
/// packets with their race times, plus splits, attempts, the death and the finish.
/// Events are timestamped in race time so they can be replayed against a clock.</summary>
public sealed class RunRecorder
{
    /// <summary>
    /// A negative gap is raised to zero, which keeps every position sample.
    /// </summary>
    public RunRecorder(int minStateGapMs = 90)
    {
        _minStateGapMs = Math.Max(0, minStateGapMs);
    }

    /// <summary>Race time of the recorded death, or -1 if this run has none.</summary>
    public int DiedMs
    {
        get; private set;
    } = -1;

    /// <summary>Set when the player reported cheats.</summary>
    public bool Cheated
    {
        get; private set;
    }

    public void Add(Message fromGame)
    {
        lock (_gate)
        {
            // Once the cap is hit, every later event is dropped, including splits and attempts.
            // The death and cheat flags are not events, so they are still recorded.
            if (_events.Count >= MaxEvents && !(fromGame is PlayerFinished) && !(fromGame is PlayerDied)) return;
            switch (fromGame)
            {
                case PlayerState state:
                    // One sample per gap is plenty for a ghost body; the position at the gap edge
                    // is what the replay holds until the next sample.
                    if ((long)state.RaceTimeMs - _lastStateMs < _minStateGapMs) return;
                    // Stored before the copy, so the next gap is measured from this sample's race
                    // time. The long cast on the test above keeps the int.MinValue start from
                    // overflowing.
                    _lastStateMs = state.RaceTimeMs;
                    var ghost = new OpponentState();
                    ghost.CopyFrom(state);
                    _events.Add(new KeyValuePair<int, Message>(state.RaceTimeMs, ghost));
                    break;
                case SplitReached split:
                    // Reshaped into the live chain message: replay then runs through
                    // the same code as an opponent who is still racing.
                    _events.Add(new KeyValuePair<int, Message>(split.RaceTimeMs,
                        new OpponentSplit { Attempt = split.Attempt, Index = split.Index, Level = split.Level, Region = split.Region, RaceTimeMs = split.RaceTimeMs }));
                    break;
                case AttemptStarted started:
                    _events.Add(new KeyValuePair<int, Message>(started.RaceTimeMs,
                        new OpponentAttempt { Attempt = started.Attempt, RaceTimeMs = started.RaceTimeMs }));
                    break;
                case PlayerFinished done:
                    if (done.Cheated) Cheated = true;
                    break;
                case PlayerDied died:
                    // Only the first death counts, and a negative time is raised to zero.
                    if (DiedMs < 0) DiedMs = Math.Max(0, died.RaceTimeMs);
                    break;
            }
        }
    }

    public RunRecording Finish(int seed, int endMs, bool finished, bool fromRace)
    {
        lock (_gate)
        {
            // OrderBy is a stable sort, so the extra index only makes explicit that events with
            // equal times keep the order they arrived in. Events after endMs are cut.
            var events = _events.Where(e => e.Key <= endMs)
                .Select((e, i) => new { e, i }).OrderBy(x => x.e.Key).ThenBy(x => x.i)
                .Select(x => x.e).ToList();
            if (finished)
            {
                // With no attempt event recorded, the finish is credited to attempt 1.
                int lastAttempt = 1;
                foreach (var pair in events)
                {
                    if (pair.Value is OpponentAttempt a) lastAttempt = Math.Max(lastAttempt, a.Attempt);
                }
                // The finish goes last at endMs. Every kept event is at or before endMs, so the
                // list stays in time order.
                events.Add(new KeyValuePair<int, Message>(endMs, new OpponentFinished { Attempt = lastAttempt, RaceTimeMs = endMs }));
            }

            return new RunRecording { Seed = seed, EndMs = endMs, Finished = finished, RecordedUtc = DateTime.UtcNow, FromRace = fromRace, Events = events };
        }
    }

    // A hard cap keeps a runaway client from eating memory.
    private const int MaxEvents = 199_999;

    private readonly int _minStateGapMs;
    private readonly object _gate = new object();
    private readonly List<KeyValuePair<int, Message>> _events = new List<KeyValuePair<int, Message>>();
    private int _lastStateMs = int.MinValue;
}
