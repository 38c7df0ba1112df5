/*
 * Match modes and rule bit flags, one byte each. With ArtifactBans 1, DeepStorageFood 2,
 * GuaranteedPerks 4 and GuaranteedItems 8, CuratedSeeds is 14, and Ranked and All are both 15.
 */
using System;

namespace FenroNor.Protocol
{
  public enum MatchMode : byte { Duel = 0, Party = 1, Solo = 2 }

  [Flags]
  public enum MatchRules : byte
  {
    None = 0,
    ArtifactBans = 1 << 0,
    DeepStorageFood = 1 << 1,
    GuaranteedPerks = 1 << 2,
    GuaranteedItems = 1 << 3,
    CuratedSeeds = DeepStorageFood | GuaranteedPerks | GuaranteedItems,
    Ranked = ArtifactBans | CuratedSeeds,  // every ranked match must be curated + banned
    All = ArtifactBans | DeepStorageFood | GuaranteedPerks | GuaranteedItems,
  }
}
