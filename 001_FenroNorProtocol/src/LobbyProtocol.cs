/*
 * Defines the lobby snapshot the server sends and the empty start request. LobbyState.Write and
 * LobbyState.Read lay out the same fields in the same order: header fields first, then a one-byte
 * member count, then one fixed-order record per member. Reordering either side alone breaks the
 * other. Both sides cap members at 15.
 */
using System;
using System.Collections.Generic;

namespace FenroNor.Protocol
{
    /// <summary>
    /// One member row inside LobbyState; its four fields are written and read in declaration order.
    /// </summary>
    public sealed class LobbyMember
    {
        public string Name = "";

        public int Rating;

        public bool Host;
        public bool Racing;
    }

    public sealed class LobbyState : Message
    {
        public uint LobbyId;
        public MatchMode Mode;
        public MatchRules Rules;
        public int MaxPlayers;

        public bool YouAreHost;
        public bool Racing;
        public List<LobbyMember> Members = new List<LobbyMember>();

        /// <summary>Close prompt, seconds; -1 when no prompt is pending.</summary>
        public int ExpiresInSeconds = -1;

        public bool AllowUnapproved;

        public override MessageType Type { get { return MessageType.LobbyState; } }

        public override void Write(PacketWriter w)
        {
            w.WriteUInt32(LobbyId);
            w.WriteByte((byte)Mode);
            w.WriteByte((byte)Rules);
            w.WriteByte((byte)MaxPlayers);
            w.WriteBool(YouAreHost);
            w.WriteBool(Racing);
            w.WriteInt32(ExpiresInSeconds);
            w.WriteBool(AllowUnapproved);
            // Checked before any member is written, because the count goes on the wire as a single
            // byte and Read rejects more than 15, so the same cap holds on both sides.
            if (Members.Count > 15)
            {
                throw new ProtocolException("Too many lobby members");
            }

            w.WriteByte((byte)Members.Count);
            foreach (LobbyMember member in Members)
            {
                // WriteString cuts names to 24 chars and Read throws on longer ones, so the two
                // limits must stay equal.
                w.WriteString(member.Name, 24);
                w.WriteInt32(member.Rating);
                w.WriteBool(member.Host);
                w.WriteBool(member.Racing);
            }
        }

        public static LobbyState Read(PacketReader r)
        {
            // Initializer members run in textual order, which matches Write. Mode goes through
            // LobbyMode, so only 0 or 1 pass. Rules is masked with MatchRules.All, dropping
            // unknown bits instead of failing.
            LobbyState state = new LobbyState
            {
                LobbyId = r.ReadUInt32(),
                Mode = ProtocolChecks.LobbyMode(r.ReadByte()),
                Rules = (MatchRules)r.ReadByte() & MatchRules.All,
                MaxPlayers = r.ReadByte(),
                YouAreHost = r.ReadBool(),
                Racing = r.ReadBool(),
                ExpiresInSeconds = r.ReadInt32(),
                AllowUnapproved = r.ReadBool()
            };
            int count = ProtocolChecks.Count(r, 15);
            for (int i = 0; i < count; i++)
            {
                state.Members.Add(new LobbyMember
                {
                    Name = r.ReadString(24),
                    Rating = r.ReadInt32(),
                    Host = r.ReadBool(),
                    Racing = r.ReadBool()
                });
            }

            return state;
        }
    }

    /// <summary>Client -> server, host only.</summary>
    public sealed class LobbyStart : Message
    {
        public override MessageType Type { get { return MessageType.LobbyStart; } }

        public override void Write(PacketWriter w) { }

        /// <summary>
        /// No payload; the message type alone is the request.
        /// </summary>
        public static LobbyStart Read(PacketReader r) { return new LobbyStart(); }
    }
}
