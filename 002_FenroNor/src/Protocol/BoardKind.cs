/*
 * Leaderboard kinds as byte values, and what a stored solo best exposes: finish state, end time,
 * level count, description and replay.
 */
using System.Collections.Generic;

namespace FenroNor.Protocol
{
  public enum BoardKind : byte { Rating = 0, DuelTime = 1, SoloTime = 2 }

  // A solo replay.
  public interface ISoloBest
  {
    bool Finished { get; }
    int EndMs { get; }
    int Levels { get; }
    string Describe();
    IList<KeyValuePair<int, Message>> Replay { get; }
  }

}
