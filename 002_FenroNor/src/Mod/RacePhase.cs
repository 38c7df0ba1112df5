/*
 * Race session stages; a match with artifact bans starts at Banning, others at Starting.
 */
namespace FenroNor.Mod
{
  internal enum RacePhase
  {
    Banning, Starting, Loading, Waiting, Countdown, Racing, Finished, Done,
  }
}
