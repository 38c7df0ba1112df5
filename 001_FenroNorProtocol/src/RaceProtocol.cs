/*
 * Race-phase messages and the row types inside them: a client's ready signal for a match id, the
 * server's roster of racers with status and times, and the standings list that other messages
 * embed through WriteList and ReadList. Each Write and its Read walk the fields in one fixed
 * order. Every list goes out as a one-byte count capped at 15 on both sides.
 */
using System;
using System.Collections.Generic;

namespace FenroNor.Protocol
{
    /// <summary>Client -> server once its simulation has built the level.</summary>
    public sealed class PlayerReady : Message
    {
        public Guid MatchId;

        public override MessageType Type { get { return MessageType.PlayerReady; } }

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
        }

        public static PlayerReady Read(PacketReader r)
        {
            return new PlayerReady { MatchId = r.ReadGuid() };
        }
    }

    public sealed class RosterEntry
    {
        /// <summary>
        /// Racer number; MatchRoster.Find and YourRacer refer to racers by this value.
        /// </summary>
        public byte Racer;
        public string Name = "";
        public int Rating;
        public RacerStatus Status;

        /// <summary>Set once the racer has a time; -1 while unfinished.</summary>
        public int TimeMs = -1;
    }

    public sealed class MatchRoster : Message
    {
        public Guid MatchId;
        public byte YourRacer;
        public int ReadySecondsLeft = -1;
        public List<RosterEntry> Racers = new List<RosterEntry>();

        public override MessageType Type { get { return MessageType.MatchRoster; } }

        /// <summary>
        /// Linear search by racer number; returns the first match, or null when none is listed.
        /// </summary>
        public RosterEntry Find(int racer)
        {
            foreach (RosterEntry entry in Racers)
            {
                if (entry.Racer == racer)
                {
                    return entry;
                }
            }

            return null;
        }

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteByte(YourRacer);
            w.WriteInt32(ReadySecondsLeft);
            // Enforced before any bytes go out, mirroring the 15 that Read passes to
            // ProtocolChecks.Count.
            if (Racers.Count > 15)
            {
                throw new ProtocolException("Too many players");
            }

            w.WriteByte((byte)Racers.Count);
            foreach (RosterEntry entry in Racers)
            {
                w.WriteByte(entry.Racer);
                w.WriteString(entry.Name, 24);
                w.WriteInt32(entry.Rating);
                // Status goes out as one byte, and Read accepts only 0-6 through
                // ProtocolChecks.Status.
                w.WriteByte((byte)entry.Status);
                // Written as a signed Int32, so -1 for an unfinished racer survives the round
                // trip.
                w.WriteInt32(entry.TimeMs);
            }
        }

        public static MatchRoster Read(PacketReader r)
        {
            // Header fields come before the racer count, matching Write.
            MatchRoster roster = new MatchRoster
            {
                MatchId = r.ReadGuid(),
                YourRacer = r.ReadByte(),
                ReadySecondsLeft = r.ReadInt32()
            };
            int count = ProtocolChecks.Count(r, 15);
            for (int i = 0; i < count; i++)
            {
                roster.Racers.Add(new RosterEntry
                {
                    Racer = r.ReadByte(),
                    Name = r.ReadString(24),
                    Rating = r.ReadInt32(),
                    Status = ProtocolChecks.Status(r.ReadByte()),
                    TimeMs = r.ReadInt32()
                });
            }

            return roster;
        }
    }

    public sealed class Standing
    {
        public byte Racer;
        public string Name = "";

        /// <summary>Final place, 1 = first.</summary>
        public int Place;

        public RacerStatus Status;

        /// <summary>Set for racers who finished; -1 otherwise.</summary>
        public int TimeMs = -1;

        public int Levels;
        public string Note = "";

        internal static void WriteList(PacketWriter w, List<Standing> list)
        {
            // A null list is written as an empty one, and ReadList then yields an empty list, not
            // null.
            int count = list == null ? 0 : list.Count;
            if (count > 15)
            {
                throw new ProtocolException("Too many standings");
            }

            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                Standing standing = list[i];
                w.WriteByte(standing.Racer);
                w.WriteString(standing.Name, 24);
                // Place travels as one byte, so the reader sees it in the range 0-255.
                w.WriteByte((byte)standing.Place);
                w.WriteByte((byte)standing.Status);
                w.WriteInt32(standing.TimeMs);
                w.WriteInt32(standing.Levels);
                w.WriteString(standing.Note, 64);
            }
        }

        internal static List<Standing> ReadList(PacketReader r)
        {
            int count = ProtocolChecks.Count(r, 15);
            // Capacity is preset from the already bounded count, which is at most 15.
            List<Standing> result = new List<Standing>(count);
            for (int i = 0; i < count; i++)
            {
                result.Add(new Standing
                {
                    Racer = r.ReadByte(),
                    Name = r.ReadString(24),
                    Place = r.ReadByte(),
                    Status = ProtocolChecks.Status(r.ReadByte()),
                    TimeMs = r.ReadInt32(),
                    Levels = r.ReadInt32(),
                    Note = r.ReadString(64)
                });
            }

            return result;
        }
    }
}
