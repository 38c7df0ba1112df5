using System;

namespace FenroNor.Protocol;

/// <summary>Server status: how many players are online and the newest released
/// version, "" when that is not known yet.</summary>
public sealed class ServerStatus : Message
{
    public int PlayersOnline;
    public string LatestVersion = "";

    public const int MaxVersionLength = 32;

    public override MessageType Type { get { return MessageType.ServerStatus; } }

    public override void Write(PacketWriter w)
    {
        w.WriteInt32(PlayersOnline);
        w.WriteString(LatestVersion ?? "", MaxVersionLength);
    }

    public static ServerStatus Read(PacketReader r) => new ServerStatus
    {
        PlayersOnline = r.ReadInt32(),
        LatestVersion = r.ReadString(MaxVersionLength),
    };
}

/// <summary>Client asks to run a solo attempt (racing your own best time) instead
/// of queueing; the host answers with a normal <see cref="MatchFound"/>.
/// <see cref="GameBuild"/> names the client's game build, empty when it has none.</summary>
public sealed class SoloStart : Message
{
    public string GameBuild = "";
    public override MessageType Type { get { return MessageType.SoloStart; } }
    public override void Write(PacketWriter w) => w.WriteString(GameBuild ?? "", 32);
    public static SoloStart Read(PacketReader r) => new SoloStart { GameBuild = r.ReadString(32) };
}

/// <summary>The racer's key bindings, so other clients can show the owner's own keys.</summary>
public sealed class KeyBindings
{
    public int Ready = 290;
    public int Forfeit = 291;
    public int Splits = 288;
    public int Ghost = 287;
    /// <summary>
    /// The values are raw key codes, written in this fixed order. Read must keep the same order.
    /// </summary>
    public int Chat = 116; // T

    public void Write(PacketWriter w)
    {
        w.WriteInt32(Ready);
        w.WriteInt32(Forfeit);
        w.WriteInt32(Splits);
        w.WriteInt32(Ghost);
        w.WriteInt32(Chat);
    }

    public static KeyBindings Read(PacketReader r) => new KeyBindings
    {
        Ready = r.ReadInt32(),
        Forfeit = r.ReadInt32(),
        Splits = r.ReadInt32(),
        Ghost = r.ReadInt32(),
        Chat = r.ReadInt32()
    };

    public bool Same(KeyBindings other) =>
        other != null && Ready == other.Ready && Forfeit == other.Forfeit && Splits == other.Splits && Ghost == other.Ghost && Chat == other.Chat;

    /// <summary>
    /// A shallow copy is enough because every field is an int.
    /// </summary>
    public KeyBindings Clone() => (KeyBindings)MemberwiseClone();
}
