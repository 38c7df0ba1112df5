using System;
using System.Collections.Generic;

namespace FenroNor.Protocol
{
    /// <summary>One list of item names.</summary>
    internal static class BanLists
    {
        public static void Write(PacketWriter w, List<string> items, int maxChars = 48)
        {
            int count = items == null ? 0 : items.Count;
            if (count > 16) throw new ProtocolException("Too many items");
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++) w.WriteString(items[i], maxChars);
        }

        public static List<string> Read(PacketReader r, int maxChars = 48)
        {
            int count = r.ReadByte();
            if (count > 16) throw new ProtocolException("Too many items");
            var items = new List<string>(count);
            for (int i = 0; i < count; i++) items.Add(r.ReadString(maxChars));
            return items;
        }
    }

    /// <summary>
    /// This player is ready for the selection, with what their side has.
    /// Sent once per match, before the first <see cref="BanState"/>.
    /// </summary>
    public sealed class BanReady : Message
    {
        public override MessageType Type { get { return MessageType.BanReady; } }
        public Guid MatchId;
        public List<string> Pool = new List<string>();

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            BanLists.Write(w, Pool);
        }

        public static BanReady Read(PacketReader r)
        {
            return new BanReady
            {
                MatchId = r.ReadGuid(),
                Pool = BanLists.Read(r),
            };
        }
    }

    /// <summary>
    /// One item to remove, or a new stage to add, from this player's own
    /// random. Acknowledged only by the next <see cref="BanState"/> saying
    /// the turn moved on.
    ///
    /// The item travels as its own name. These are English strings, not
    /// per-client runtime ids: the random, the stage files and the mod's
    /// topping table are all keyed on names and identical on both ends, so
    /// the name is the one identifier that means the same thing to a client
    /// and to the server.
    /// </summary>
    public sealed class BanPick : Message
    {
        public override MessageType Type { get { return MessageType.BanPick; } }
        public Guid MatchId;
        public string Item = "";

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteString(Item, 48);
        }

        public static BanPick Read(PacketReader r)
        {
            return new BanPick
            {
                MatchId = r.ReadGuid(),
                Item = r.ReadString(48),
            };
        }
    }

    /// <summary>
    /// Where the selection stands. Sent to both players whenever it changes,
    /// which is at most once per pick and around once a second for the clock.
    /// </summary>
    public sealed class BanState : Message
    {
        public override MessageType Type { get { return MessageType.BanState; } }
        public Guid MatchId;
        /// <summary>What each client may still pick from.</summary>
        public List<string> Pool = new List<string>();
        /// <summary>Every pick so far, in order. All clients.</summary>
        public List<string> Banned = new List<string>();
        /// <summary>Whose pick each one was. Parallel to <see cref="Banned"/>.</summary>
        public List<string> BannedBy = new List<string>();
        public string TurnName = "";
        public bool YourTurn;
        public int SecondsLeft;
        public bool Done;

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            BanLists.Write(w, Pool);
            BanLists.Write(w, Banned);
            BanLists.Write(w, BannedBy, 24);
            w.WriteString(TurnName, 24);
            w.WriteBool(YourTurn);
            w.WriteInt32(SecondsLeft);
            w.WriteBool(Done);
        }

        public static BanState Read(PacketReader r)
        {
            var m = new BanState
            {
                MatchId = r.ReadGuid(),
                Pool = BanLists.Read(r),
                Banned = BanLists.Read(r),
                BannedBy = BanLists.Read(r, 24),
                TurnName = r.ReadString(24),
                YourTurn = r.ReadBool(),
                SecondsLeft = r.ReadInt32(),
                Done = r.ReadBool(),
            };
            if (m.Banned.Count != m.BannedBy.Count)
                throw new ProtocolException("Ban lists differ in length");
            return m;
        }
    }
}
