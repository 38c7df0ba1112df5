using System;

namespace FenroNor.Protocol
{
  /// <summary>
  /// What a racer's state carries besides position; one byte on the wire, one bit each.
  /// </summary>
  [Flags]
  public enum StateFlags : byte { None = 0, Dead = 1, Loading = 2, LeftHold = 4, RightHold = 8 }
}
