using System;
using System.Collections.Generic;

namespace FenroNor.Protocol
{
    /// <summary>Any leaderboard.</summary>
    public sealed class BoardRequest : Message
    {
        public override MessageType Type { get { return MessageType.BoardRequest; } }
            
        /// <summary>How many rows one page carries.</summary>
        public const int MaxRows = 15;

        /// <summary>A player must be findable: it must travel.</summary>
        public const int MaxSearchLength = 24;

        public BoardKind Board;
        public int Offset;

        /// <summary>Zero means as many as fit. Asked for by size.</summary>
        public byte Count = 12;

        /// <summary>The start of a name; empty for the whole of the board.</summary>
        public string Search = "";

        /// <summary>
        /// Jump to the requester's own place, whatever page that is on.
        /// The server converges on it because it already knows the rank;
        /// the client cannot, because it never holds the whole board.
        /// </summary>
        public bool FindMe;

        public override void Write(PacketWriter w)
        {
            w.WriteByte((byte)Board);
            w.WriteInt32(Offset);
            w.WriteByte(Count);
            w.WriteString(Search ?? "", MaxSearchLength);
            w.WriteBool(FindMe);
        }

        public static BoardRequest Read(PacketReader r)
        {
            return new BoardRequest
            {
                Board = BoardChecks.Kind(r.ReadByte()),
                Offset = r.ReadInt32(),
                Count = r.ReadByte(),
                Search = r.ReadString(MaxSearchLength),
                FindMe = r.ReadBool()
            };
        }
    }

    /// <summary>One place on a board.</summary>
    public sealed class BoardRow
    {
        /// <summary>One row's tag, beyond what the name says.</summary>
        public const int MaxDetailLength = 32;

        public int Rank;
        public string Name = "";
        public int Value;
        public string Detail = "";

        /// <summary>IL and Sprint: there is a run to watch.</summary>
        public bool Replay;

        /// <summary>The one to mark rather than merely highlight.</summary>
        public bool You;
    }

    /// <summary>
    /// One window of a leaderboard.
    ///
    /// Boards are sent a page at a time and never whole: a full Sprint board
    /// is five thousand names,
    /// which over a thousand runs a day, each sending hundreds of kilobytes,
    /// adds up to a quiet but real amount of data for nobody to look at on
    /// all but a few pages of it.
    /// </summary>
    public sealed class BoardPage : Message
    {
        public override MessageType Type { get { return MessageType.BoardPage; } }

        public BoardKind Board;
        public int Offset;
        public int Total;
        public int YourRank;

        /// <summary>What was asked for. The reply has to match it, or a scroll that arrives late lands on an older search.</summary>
        public string Search = "";
        public List<BoardRow> Rows = new List<BoardRow>();

        public override void Write(PacketWriter w)
        {
            if (Rows.Count > BoardRequest.MaxRows) throw new ProtocolException("Too many board rows");
            w.WriteByte((byte)Board);
            w.WriteInt32(Offset);
            w.WriteInt32(Total);
            w.WriteInt32(YourRank);
            w.WriteString(Search ?? "", BoardRequest.MaxSearchLength);
            w.WriteByte((byte)Rows.Count);
            foreach (BoardRow row in Rows)
            {
                w.WriteInt32(row.Rank);
                w.WriteString(row.Name ?? "", BoardRequest.MaxSearchLength);
                w.WriteInt32(row.Value);
                w.WriteString(row.Detail ?? "", BoardRow.MaxDetailLength);
                w.WriteByte((byte)((row.Replay ? 1 : 0) | (row.You ? 2 : 0)));
            }
        }

        public static BoardPage Read(PacketReader r)
        {
            BoardPage page = new BoardPage
            {
                Board = BoardChecks.Kind(r.ReadByte()),
                Offset = r.ReadInt32(),
                Total = r.ReadInt32(),
                YourRank = r.ReadInt32(),
                Search = r.ReadString(BoardRequest.MaxSearchLength)
            };
            int count = r.ReadByte();
            if (count > BoardRequest.MaxRows) throw new ProtocolException("Too many board rows");
            for (int i = 0; i < count; i++)
            {
                BoardRow row = new BoardRow
                {
                    Rank = r.ReadInt32(),
                    Name = r.ReadString(BoardRequest.MaxSearchLength),
                    Value = r.ReadInt32(),
                    Detail = r.ReadString(BoardRow.MaxDetailLength)
                };
                byte flags = r.ReadByte();
                row.Replay = (flags & 1) != 0;
                row.You = (flags & 2) != 0;
                page.Rows.Add(row);
            }
            return page;
        }
    }

    /// <summary>One run asked for.</summary>
    public sealed class ReplayRequest : Message
    {
        public override MessageType Type { get { return MessageType.ReplayRequest; } }
        public BoardKind Board;
        public int Rank;

        public override void Write(PacketWriter w)
        {
            w.WriteByte((byte)Board);
            w.WriteInt32(Rank);
        }

        public static ReplayRequest Read(PacketReader r)
        {
            return new ReplayRequest
            {
                Board = BoardChecks.Kind(r.ReadByte()),
                Rank = r.ReadInt32()
            };
        }
    }

    /// <summary>One piece of a run.</summary>
    public sealed class ReplayChunk : Message
    {
        public override MessageType Type { get { return MessageType.ReplayChunk; } }

        /// <summary>
        /// Small enough that a whole piece rides comfortably in one frame.
        /// Replay files are a few tens of kilobytes, so each fits in a
        /// few dozen pieces.
        /// </summary>
        public const int MaxBytes = 1800;

        /// <summary>Far more than any replay needs. A bad count must not make us allocate one.</summary>
        public const int MaxChunks = 4000;
        public BoardKind Board;
        public int Rank;
        public ushort Index;
        public ushort Count;
        public byte[] Bytes = new byte[0];

        public override void Write(PacketWriter w)
        {
            if (Bytes.Length > MaxBytes) throw new ProtocolException("Replay piece too large");
            w.WriteByte((byte)Board);
            w.WriteInt32(Rank);
            w.WriteUInt16(Index);
            w.WriteUInt16(Count);
            w.WriteUInt16((ushort)Bytes.Length);
            w.WriteFixedBytes(Bytes, Bytes.Length);
        }

        public static ReplayChunk Read(PacketReader r)
        {
            ReplayChunk c = new ReplayChunk
            {
                Board = BoardChecks.Kind(r.ReadByte()),
                Rank = r.ReadInt32(),
                Index = r.ReadUInt16(),
                Count = r.ReadUInt16()
            };
            int length = r.ReadUInt16();
            if (length > MaxBytes) throw new ProtocolException("Replay piece too large");
            c.Bytes = r.ReadFixedBytes(length);
            return c;
        }
    }

    /// <summary>
    /// One totals about to be submitted, for the server to answer with.
    ///
    /// That answer goes <b>back to the same connection that sent this</b>,
    /// which is arguable under their own rule: a connection never receives
    /// anything about another player. This is what it says about the one it
    /// opened rather than about anyone else. A player already on a board
    /// writes that same to such a connection anyway, to name itself, and the
    /// answer here is in exactly the shape of a leaderboard row.
    /// </summary>
    public sealed class BoardNote : Message
    {
        public override MessageType Type { get { return MessageType.BoardNote; } }
        public const int MaxProblemLength = 120;

        /// <summary>
        /// One problem with the numbers: the place is not the place the stage
        /// says, the run is on a stage the client is not allowed to run, the
        /// collectables are more than the rules allow. Empty when there is no
        /// problem at all. Nothing else need agree for this to be sent — it is
        /// the client's own numbers being wrong, not a place being held back.
        /// </summary>
        public string Problem = "";

        public BoardKind Board;

        /// <summary>What was asked; taken off the run the connection submitted.</summary>
        public int TimeMs;

        /// <summary>Its place. Zero makes the best asked for all.</summary>
        public int Rank;

        /// <summary>Its owner's own best after it, or zero where the board has none.</summary>
        public int BestMs;

        /// <summary>Whether this run is the best it ever said.</summary>
        public bool PersonalBest;

        public override void Write(PacketWriter w)
        {
            w.WriteByte((byte)Board);
            w.WriteInt32(TimeMs);
            w.WriteInt32(Rank);
            w.WriteInt32(BestMs);
            w.WriteBool(PersonalBest);
            w.WriteString(Problem ?? "", MaxProblemLength);
        }

        public static BoardNote Read(PacketReader r)
        {
            return new BoardNote
            {
                Board = BoardChecks.Kind(r.ReadByte()),
                TimeMs = r.ReadInt32(),
                Rank = r.ReadInt32(),
                BestMs = r.ReadInt32(),
                PersonalBest = r.ReadBool(),
                Problem = r.ReadString(MaxProblemLength)
            };
        }
    }

    /// <summary>Shared by every board message.</summary>
    internal static class BoardChecks
    {
        public static BoardKind Kind(byte value)
        {
            if (value > 2) throw new ProtocolException("Unknown leaderboard");
            return (BoardKind)value;
        }
    }
}
