namespace FenroNor.Protocol
{
  /// <summary>
  /// What a saved run came from; one byte in the run file.
  /// </summary>
  public enum RunKind : byte { Unranked = 0, Ranked = 1, Match = 2, RankedDuel = 3 }
}
