/*
 * Byte enums for match outcomes and server error codes, plus a struct that reads a float's 32 bits
 * as an unsigned integer.
 */
namespace FenroNor.Protocol
{
  public enum MatchOutcome : byte { Win = 1, Loss = 2, Aborted = 4, Forfeit = 8 }
  public enum ErrorCode : byte
  {
    Unknown = 0,
    VersionMismatch = 1,
    BadToken = 2,
    InvalidName = 3,
    RateLimited = 4,
    ServerFull = 5,
    ProtocolViolation = 6,
    NotInMatch = 7,
    AlreadyQueued = 8,
    AlreadyInMatch = 9,
    ServerShuttingDown = 10,
    LobbyNotFound = 11,
    LobbyUnavailable = 12,
    LobbyBuildMismatch = 13,
    RegistrationLimited = 14,
    LobbySettingsMismatch = 15,
    SteamLinkRequired = 16,
    LobbyFull = 17,
    LobbyBusy = 18,
    NotHost = 19,
    ModsNotApproved = 20,
  }

  /// <summary>
  /// Both fields sit at offset 0, so writing Float and reading Bits gives the raw IEEE 754 pattern:
  /// 1.0f reads as 0x3F800000.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
  struct FloatBits
  {
    [System.Runtime.InteropServices.FieldOffset(0)] public float Float;
    [System.Runtime.InteropServices.FieldOffset(0)] public uint Bits;
  }
}
