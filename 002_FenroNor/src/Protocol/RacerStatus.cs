namespace FenroNor.Protocol
{
  /// <summary>
  /// Sent as bytes; ProtocolChecks.Status accepts exactly these seven values.
  /// </summary>
  public enum RacerStatus : byte { Loading = 0, Loaded = 1, Ready = 2, Racing = 3, Finished = 4, Out = 5, Left = 6 }
}
