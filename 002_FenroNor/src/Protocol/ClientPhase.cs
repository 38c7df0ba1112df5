/*
 * Connection and matchmaking states of the client, each one byte.
 */
namespace FenroNor.Protocol
{
  public enum ClientPhase : byte { Offline, Connecting, Idle, Searching, InMatch }
}
