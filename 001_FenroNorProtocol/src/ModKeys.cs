using System;
using System.Collections.Generic;

namespace FenroNor.Protocol;

/// <summary>
/// Client→server: the racer's key bindings (see <see cref="KeyBindings"/>).
/// </summary>
public sealed class ModKeys : Message
{
    public KeyBindings Keys = new KeyBindings();

    public override MessageType Type { get { return MessageType.ModKeys; } }

    public override void Write(PacketWriter w) => Keys.Write(w);

    public static ModKeys Read(PacketReader r) => new ModKeys { Keys = KeyBindings.Read(r) };
}

// --- Steam linking -----------------------------------------------------------

/// <summary>Starts linking a Steam account.</summary>
public sealed class SteamLinkStart : Message
{
    public override MessageType Type { get { return MessageType.SteamLinkStart; } }
    public override void Write(PacketWriter w) { }
    public static SteamLinkStart Read(PacketReader r) => new SteamLinkStart();
}

/// <summary>The page the player opens to finish linking.</summary>
public sealed class SteamLinkUrl : Message
{
    public string Url = "";

    public override MessageType Type { get { return MessageType.SteamLinkUrl; } }

    public override void Write(PacketWriter w) => w.WriteString(Url, 1500);

    public static SteamLinkUrl Read(PacketReader r) => new SteamLinkUrl { Url = r.ReadString(1500) };
}

/// <summary>How linking went. On success it carries the linked player's id,
/// token, name and record.</summary>
public sealed class SteamLinkResult : Message
{
    public bool Ok;
    public string Message = "";
    public Guid PlayerId;
    /// <summary>Either empty or exactly 32 bytes.</summary>
    public byte[] Token = new byte[0];
    public string Name = "";
    public int Rating;
    public int Wins;
    public int Losses;

    public override MessageType Type { get { return MessageType.SteamLinkResult; } }

    public override void Write(PacketWriter w)
    {
        w.WriteBool(Ok);
        w.WriteString(Message, 200);
        w.WriteGuid(PlayerId);
        // The token length is checked before anything about it is written. Any length other than 0
        // or 32 fails.
        if (Token.Length != 0 && Token.Length != 32) throw new ProtocolException("Bad token length");
        // A flag byte marks whether the 32 token bytes follow, and Read mirrors it.
        w.WriteBool(Token.Length != 0);
        if (Token.Length != 0) w.WriteFixedBytes(Token, 32);
        w.WriteString(Name, 24);
        w.WriteInt32(Rating);
        w.WriteInt32(Wins);
        w.WriteInt32(Losses);
    }

    public static SteamLinkResult Read(PacketReader r) => new SteamLinkResult
    {
        Ok = r.ReadBool(),
        Message = r.ReadString(200),
        PlayerId = r.ReadGuid(),
        Token = r.ReadBool() ? r.ReadFixedBytes(32) : new byte[0],
        Name = r.ReadString(24),
        Rating = r.ReadInt32(),
        Wins = r.ReadInt32(),
        Losses = r.ReadInt32()
    };
}

/// <summary>Server → client: where and how to reach the voice relay.</summary>
public sealed class VoiceHello : Message
{
    public int Port;
    /// <summary>The relay key, 16 bytes.</summary>
    public byte[] Key = new byte[VoiceWire.KeyLength];
    /// <summary>The token this client presents to the relay.</summary>
    public ulong Token;
    /// <summary>The relay's hearing range.</summary>
    public int RangeMeters = 65;

    public override MessageType Type { get { return MessageType.VoiceHello; } }

    public override void Write(PacketWriter w)
    {
        w.WriteInt32(Port);
        w.WriteFixedBytes(Key, VoiceWire.KeyLength);
        // The ulong is cast to long for the wire, and the bit pattern survives the round trip.
        w.WriteInt64((long)Token);
        w.WriteInt32(RangeMeters);
    }

    public static VoiceHello Read(PacketReader r) => new VoiceHello
    {
        Port = r.ReadInt32(),
        Key = r.ReadFixedBytes(VoiceWire.KeyLength),
        Token = (ulong)r.ReadInt64(),
        RangeMeters = r.ReadInt32()
    };
}

/// <summary>Client → server: whether this client's voice is on.</summary>
public sealed class VoiceState : Message
{
    public bool Enabled;

    public override MessageType Type { get { return MessageType.VoiceState; } }

    public override void Write(PacketWriter w) => w.WriteBool(Enabled);

    public static VoiceState Read(PacketReader r) => new VoiceState { Enabled = r.ReadBool() };
}

/// <summary>One entry in the server's directory of whose voice is on the wire.</summary>
public sealed class VoicePeer
{
    /// <summary>No racer slot: a watcher.</summary>
    public const byte NoRacer = 255;

    /// <summary>The id their voice datagrams carry.</summary>
    public ushort VoiceId;
    public string Name = "";

    /// <summary>Their racer slot, or <see cref="NoRacer"/>.</summary>
    public byte Racer = NoRacer;
}

/// <summary>
/// The directory of whose voice is on, sent whole.
/// </summary>
public sealed class VoicePeers : Message
{
    private const int MaxPeers = 15;

    /// <summary>At most 15; a longer list is refused on both ends.</summary>
    public List<VoicePeer> Peers = new List<VoicePeer>();

    public override MessageType Type { get { return MessageType.VoicePeers; } }

    public override void Write(PacketWriter w)
    {
        // The count travels as one byte, and the cap of 15 is enforced on write and on read.
        if (Peers.Count > MaxPeers) throw new ProtocolException("Too many voice peers");
        w.WriteByte((byte)Peers.Count);
        foreach (var p in Peers)
        {
            w.WriteUInt16(p.VoiceId);
            w.WriteString(p.Name, 24);
            w.WriteByte(p.Racer);
        }
    }

    public static VoicePeers Read(PacketReader r)
    {
        var msg = new VoicePeers();
        int count = ProtocolChecks.Count(r, MaxPeers);
        for (int i = 0; i < count; i++)
        {
            msg.Peers.Add(new VoicePeer { VoiceId = r.ReadUInt16(), Name = r.ReadString(24), Racer = r.ReadByte() });
        }
        return msg;
    }
}
