using System;

namespace FenroNor.Protocol
{
    /// <summary>Base for every typed message.</summary>
    public abstract class Message
    {
        public abstract MessageType Type { get; }
        public abstract void Write(PacketWriter w);
    }

    public sealed class ClientHello : Message
    {
        public override MessageType Type { get { return MessageType.ClientHello; } }
        public int ProtocolVersion = 8;
        public Guid PlayerId;
        public byte[] Token = new byte[32];
        public string Name = "";
        public string ClientVersion = "";
        public bool GameConnected = true;

        public override void Write(PacketWriter w)
        {
            w.WriteInt32(ProtocolVersion);
            w.WriteGuid(PlayerId);
            w.WriteFixedBytes(Token, 32);
            w.WriteString(Name, 24);
            w.WriteString(ClientVersion, 32);
            // Said rather than guessed from the connection: it is about the
            // game underneath this client, which the server has no way to
            // see, and every connection is otherwise identical in shape.
            w.WriteBool(GameConnected);
        }

        public static ClientHello Read(PacketReader r)
        {
            return new ClientHello
            {
                ProtocolVersion = r.ReadInt32(),
                PlayerId = r.ReadGuid(),
                Token = r.ReadFixedBytes(32),
                Name = r.ReadString(24),
                ClientVersion = r.ReadString(32),
                GameConnected = r.ReadBool(),
            };
        }
    }

    public sealed class ServerWelcome : Message
    {
        public override MessageType Type { get { return MessageType.ServerWelcome; } }
        public Guid PlayerId;
        public string Name = "";
        public int Rating;
        public int Wins;
        public int Losses;
        public long ServerTimeMs;
        public int PlayersOnline;
        public int PlayersQueued;

        /// <summary>Whether this server can say who a Steam id is.</summary>
        public bool SteamAvailable;

        /// <summary>Whether this player's identity is already verified.</summary>
        public bool SteamLinked;

        /// <summary>
        /// Whether this server will race an unverified player at all. If
        /// false, the client should ask for a link rather than simply queue
        /// and be turned away: finding that out takes two round trips.
        /// </summary>
        public bool SteamRequiredForRanked;

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(PlayerId);
            w.WriteString(Name, 24);
            w.WriteInt32(Rating);
            w.WriteInt32(Wins);
            w.WriteInt32(Losses);
            w.WriteInt64(ServerTimeMs);
            w.WriteInt32(PlayersOnline);
            w.WriteInt32(PlayersQueued);
            w.WriteBool(SteamAvailable);
            w.WriteBool(SteamLinked);
            w.WriteBool(SteamRequiredForRanked);
        }

        public static ServerWelcome Read(PacketReader r)
        {
            return new ServerWelcome
            {
                PlayerId = r.ReadGuid(),
                Name = r.ReadString(24),
                Rating = r.ReadInt32(),
                Wins = r.ReadInt32(),
                Losses = r.ReadInt32(),
                ServerTimeMs = r.ReadInt64(),
                PlayersOnline = r.ReadInt32(),
                PlayersQueued = r.ReadInt32(),
                SteamAvailable = r.ReadBool(),
                SteamLinked = r.ReadBool(),
                SteamRequiredForRanked = r.ReadBool(),
            };
        }
    }

    public sealed class ErrorMessage : Message
    {
        public override MessageType Type { get { return MessageType.Error; } }
        public ErrorCode Code;
        public string Text = "";

        public ErrorMessage() { }
        public ErrorMessage(ErrorCode code, string text) { Code = code; Text = text ?? ""; }

        public override void Write(PacketWriter w)
        {
            w.WriteByte((byte)Code);
            w.WriteString(Text, 200);
        }

        public static ErrorMessage Read(PacketReader r)
        {
            return new ErrorMessage { Code = (ErrorCode)r.ReadByte(), Text = r.ReadString(200) };
        }
    }
}
