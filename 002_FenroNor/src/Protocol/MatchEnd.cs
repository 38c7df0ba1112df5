/*
 * How a match ended, as a byte, with Other as zero.
 */
namespace FenroNor.Protocol
{
  public enum MatchEnd : byte
  {
    Other = 0,
    Finish = 1,
    Death = 2,
  }
}
