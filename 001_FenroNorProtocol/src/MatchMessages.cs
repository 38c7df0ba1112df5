/*
 * Wire messages for matchmaking, lobbies, racing, practice and the mod link. Each class names its
 * MessageType, writes its fields to a PacketWriter in a fixed order, and rebuilds itself in a
 * static Read that consumes the same fields in the same order, so any change to one side must be
 * mirrored on the other. Four abstract bases (state, split, attempt, finish) share a body layout
 * through a protected ReadBody, and their opponent variants append a trailing Racer byte that Read
 * treats as optional. Reads enforce limits as they go: coordinates must be finite and within
 * range, list counts are bounded through ProtocolChecks, and rule bits are masked to the known
 * set. A mod listing too long for one message is cut into numbered LoadedMods parts by Split.
 */
using System;
using System.Collections.Generic;

namespace FenroNor.Protocol;

// ==================== connection ====================

public sealed class Ping : Message
{
    /// <summary>
    /// The body is this single Int64, written by Write and consumed by Read, so nothing else can
    /// follow it.
    /// </summary>
    public long ClientTimeMs;

    public override MessageType Type => MessageType.Ping;
    public override void Write(PacketWriter w) { w.WriteInt64(ClientTimeMs); }

    public static Ping Read(PacketReader r) =>
        new Ping { ClientTimeMs = r.ReadInt64() };
}

public sealed class Pong : Message
{
    /// <summary>
    /// Write puts ClientTimeMs before ServerTimeMs and Read assigns them in that order, so swapping
    /// either side would silently swap the two clocks.
    /// </summary>
    public long ClientTimeMs;
    public long ServerTimeMs;

    public override MessageType Type => MessageType.Pong;
    public override void Write(PacketWriter w)
    {
        w.WriteInt64(ClientTimeMs);
        w.WriteInt64(ServerTimeMs);
    }
    public static Pong Read(PacketReader r) => new Pong
    {
        ClientTimeMs = r.ReadInt64(),
        ServerTimeMs = r.ReadInt64(),
    };
}

// ==================== lobby ====================

public sealed class QueueJoin : Message
{
    // Client->server. GameBuild rides along so the server can say
    // which build a wrong player is on rather than a bare garbled login.
    public string GameBuild = "";

    public override MessageType Type => MessageType.QueueJoin;
    /// <summary>
    /// The 32 given to WriteString is repeated in Read's ReadString(32), and the two must stay
    /// equal because they are the only shared statement of this field's limit.
    /// </summary>
    public override void Write(PacketWriter w) { w.WriteString(GameBuild, 32); }

    public static QueueJoin Read(PacketReader r) =>
        new QueueJoin { GameBuild = r.ReadString(32) };
}

public sealed class QueueLeave : Message
{
    public override MessageType Type => MessageType.QueueLeave;
    /// <summary>
    /// Write emits nothing and Read consumes nothing, so this message has an empty body.
    /// </summary>
    public override void Write(PacketWriter w) { }
    public static QueueLeave Read(PacketReader r) => new QueueLeave();
}

public sealed class QueueStatus : Message
{
    public bool Queued;
    public int PlayersQueued;
    public int WaitSeconds;

    public override MessageType Type => MessageType.QueueStatus;
    public override void Write(PacketWriter w)
    {
        // The three fields go out as a bool followed by two Int32s, in the same order Read
        // consumes them.
        w.WriteBool(Queued);
        w.WriteInt32(PlayersQueued);
        w.WriteInt32(WaitSeconds);
    }
    public static QueueStatus Read(PacketReader r) => new QueueStatus
    {
        Queued = r.ReadBool(),
        PlayersQueued = r.ReadInt32(),
        WaitSeconds = r.ReadInt32(),
    };
}

public sealed class MatchFound : Message
{
    public Guid MatchId;
    public int Seed;
    public string OpponentName = "";
    public int OpponentRating;
    public bool Competitive = true;
    public int TimeLimitSeconds;
    // Resume checkpoint, ms into the race; -1 = fresh start.
    public int ResumeElapsedMs = -1;
    // Current restart counter (1 = first attempt).
    public int Attempt = 1;
    // Reconnect window length so the countdown matches the server.
    public int GraceSeconds = 60;
    public bool Ranked = true;
    public MatchRules Rules;
    public bool ArtifactBans
    {
        // ArtifactBans has no field of its own but is one bit of Rules, so only Rules reaches the
        // wire.
        get => (Rules & MatchRules.ArtifactBans) != 0;
        // The setter touches only the ArtifactBans bit. For example, with Rules = Ranked |
        // ArtifactBans, setting false leaves Ranked, and setting true again restores both bits.
        set => Rules = value ? Rules | MatchRules.ArtifactBans : Rules & ~MatchRules.ArtifactBans;
    }
    public MatchMode Mode;
    /// <summary>
    /// Party is derived from Mode and is never written separately.
    /// </summary>
    public bool Party => Mode == MatchMode.Party;
    public int PlayerCount = 2;
    // Your racer for THIS match. Sent on every find,
    // including rejoining a match you were dropped from.
    public byte YourRacer;
    // Seconds from now until the match actually starts. Everyone
    // fits their own readiness into this window.
    public int ReadySeconds;

    public override MessageType Type => MessageType.MatchFound;
    /// <summary>
    /// This is the wire order. It differs from the field order (PlayerCount comes after YourRacer),
    /// and Read below must follow it exactly. Rules and Mode are narrowed to one byte each.
    /// </summary>
    public override void Write(PacketWriter w)
    {
        w.WriteGuid(MatchId);
        w.WriteInt32(Seed);
        w.WriteString(OpponentName, 24);
        w.WriteInt32(OpponentRating);
        w.WriteBool(Competitive);
        w.WriteInt32(TimeLimitSeconds);
        w.WriteInt32(ResumeElapsedMs);
        w.WriteInt32(Attempt);
        w.WriteInt32(GraceSeconds);
        w.WriteBool(Ranked);
        w.WriteByte((byte)Rules);
        w.WriteByte((byte)Mode);
        w.WriteByte(YourRacer);
        w.WriteInt32(PlayerCount);
        w.WriteInt32(ReadySeconds);
    }
    /// <summary>
    /// Rules is masked with MatchRules.All, so bits a peer sets outside that set are dropped rather
    /// than kept. Mode goes through ProtocolChecks.Mode instead of a bare cast, while YourRacer,
    /// PlayerCount and ReadySeconds are taken as read.
    /// </summary>
    public static MatchFound Read(PacketReader r) => new MatchFound
    {
        MatchId = r.ReadGuid(),
        Seed = r.ReadInt32(),
        OpponentName = r.ReadString(24),
        OpponentRating = r.ReadInt32(),
        Competitive = r.ReadBool(),
        TimeLimitSeconds = r.ReadInt32(),
        ResumeElapsedMs = r.ReadInt32(),
        Attempt = r.ReadInt32(),
        GraceSeconds = r.ReadInt32(),
        Ranked = r.ReadBool(),
        Rules = (MatchRules)r.ReadByte() & MatchRules.All,
        Mode = ProtocolChecks.Mode(r.ReadByte()),
        YourRacer = r.ReadByte(),
        PlayerCount = r.ReadInt32(),
        ReadySeconds = r.ReadInt32(),
    };
}

public sealed class LobbyCreate : Message
{
    public string GameBuild = "";
    public MatchMode Mode;
    /// <summary>
    /// Rules defaults to Ranked when a caller sets nothing. A default left unset would start at
    /// zero, with no bits.
    /// </summary>
    public MatchRules Rules = MatchRules.Ranked;
    public bool AllowUnapproved;

    public override MessageType Type => MessageType.LobbyCreate;
    public override void Write(PacketWriter w)
    {
        w.WriteString(GameBuild, 32);
        w.WriteByte((byte)Mode);
        w.WriteByte((byte)Rules);
        w.WriteBool(AllowUnapproved);
    }
    /// <summary>
    /// Mode is checked with ProtocolChecks.LobbyMode, not the ProtocolChecks.Mode that MatchFound
    /// uses. Rules is masked with MatchRules.All in the same way MatchFound masks it.
    /// </summary>
    public static LobbyCreate Read(PacketReader r) => new LobbyCreate
    {
        GameBuild = r.ReadString(32),
        Mode = ProtocolChecks.LobbyMode(r.ReadByte()),
        Rules = (MatchRules)r.ReadByte() & MatchRules.All,
        AllowUnapproved = r.ReadBool(),
    };
}

public sealed class LobbyCreated : Message
{
    public uint LobbyId;
    public string PublicAddress = "";
    public int ExpiresInSeconds;

    public override MessageType Type => MessageType.LobbyCreated;
    public override void Write(PacketWriter w)
    {
        // The lobby id goes out as a UInt32, then the address with its 100 limit, then the expiry,
        // matching Read's order.
        w.WriteUInt32(LobbyId);
        w.WriteString(PublicAddress, 100);
        w.WriteInt32(ExpiresInSeconds);
    }
    public static LobbyCreated Read(PacketReader r) => new LobbyCreated
    {
        LobbyId = r.ReadUInt32(),
        PublicAddress = r.ReadString(100),
        ExpiresInSeconds = r.ReadInt32(),
    };
}

public sealed class LobbyJoin : Message
{
    public uint LobbyId;
    public string GameBuild = "";

    public override MessageType Type => MessageType.LobbyJoin;
    public override void Write(PacketWriter w)
    {
        // The id comes first, and the build string uses the same 32 limit as QueueJoin and
        // LobbyCreate.
        w.WriteUInt32(LobbyId);
        w.WriteString(GameBuild, 32);
    }
    public static LobbyJoin Read(PacketReader r) => new LobbyJoin
    {
        LobbyId = r.ReadUInt32(),
        GameBuild = r.ReadString(32),
    };
}

public sealed class LobbyCancel : Message
{
    public override MessageType Type => MessageType.LobbyCancel;
    public override void Write(PacketWriter w) { }
    public static LobbyCancel Read(PacketReader r) => new LobbyCancel();
}

public sealed class LobbyClosed : Message
{
    public uint LobbyId;
    public string Reason = "";

    public override MessageType Type => MessageType.LobbyClosed;
    public override void Write(PacketWriter w)
    {
        // Reason uses the same 200 limit as MatchResult.Reason, RacePaused.Reason and
        // ClientStatus.Info.
        w.WriteUInt32(LobbyId);
        w.WriteString(Reason, 200);
    }
    public static LobbyClosed Read(PacketReader r) => new LobbyClosed
    {
        LobbyId = r.ReadUInt32(),
        Reason = r.ReadString(200),
    };
}

public sealed class MatchReady : Message
{
    public Guid MatchId;
    public uint WorldHash;
    public int LevelCount;

    public override MessageType Type => MessageType.MatchReady;
    public override void Write(PacketWriter w)
    {
        // The match id, world hash and level count go out in that order. Read assigns them
        // identically.
        w.WriteGuid(MatchId);
        w.WriteUInt32(WorldHash);
        w.WriteInt32(LevelCount);
    }
    public static MatchReady Read(PacketReader r) => new MatchReady
    {
        MatchId = r.ReadGuid(),
        WorldHash = r.ReadUInt32(),
        LevelCount = r.ReadInt32(),
    };
}

public sealed class MatchStart : Message
{
    public Guid MatchId;
    /// <summary>
    /// GoServerTimeMs is an absolute reading of the server clock, unlike the relative MsUntilGo
    /// that StartCountdown and RaceResumed carry.
    /// </summary>
    public long GoServerTimeMs;

    public override MessageType Type => MessageType.MatchStart;
    public override void Write(PacketWriter w)
    {
        w.WriteGuid(MatchId);
        w.WriteInt64(GoServerTimeMs);
    }
    public static MatchStart Read(PacketReader r) => new MatchStart
    {
        MatchId = r.ReadGuid(),
        GoServerTimeMs = r.ReadInt64(),
    };
}

// Countdown length the server is using right now, so clients show
// their countdown over that window.
public sealed class StartCountdown : Message
{
    public Guid MatchId;
    /// <summary>
    /// MsUntilGo is a duration from the moment of sending, not a clock reading.
    /// </summary>
    public int MsUntilGo;

    public override MessageType Type => MessageType.StartCountdown;
    public override void Write(PacketWriter w)
    {
        w.WriteGuid(MatchId);
        w.WriteInt32(MsUntilGo);
    }
    public static StartCountdown Read(PacketReader r) => new StartCountdown
    {
        MatchId = r.ReadGuid(),
        MsUntilGo = r.ReadInt32(),
    };
}

// ==================== in-match ====================

public abstract class StateMessage : Message
{
    /// <summary>
    /// MaxCoordinate is an inclusive bound on each axis of the body and hand positions, checked
    /// only when reading. Yaw and Pitch are not held to it.
    /// </summary>
    public const float MaxCoordinate = 1_000_000f;

    /// <summary>
    /// Attempt and RaceTimeMs are read without any range check.
    /// </summary>
    public int Attempt;
    public int RaceTimeMs;
    public float X, Y, Z;
    public float Yaw, Pitch;
    /// <summary>
    /// Flags decide the layout. Each of LeftHold and RightHold adds one trailing triple of floats,
    /// so a body has no, one or two triples.
    /// </summary>
    public StateFlags Flags;
    public float LeftX, LeftY, LeftZ;
    public float RightX, RightY, RightZ;

    /// <summary>
    /// Layout: two Int32s, five floats, a flag byte, then the left triple if LeftHold is set and
    /// the right triple if RightHold is set. The left triple always comes first when both are
    /// present.
    /// </summary>
    public override void Write(PacketWriter w)
    {
        w.WriteInt32(Attempt);
        w.WriteInt32(RaceTimeMs);
        w.WriteFloat(X);
        w.WriteFloat(Y);
        w.WriteFloat(Z);
        w.WriteFloat(Yaw);
        w.WriteFloat(Pitch);
        w.WriteByte((byte)Flags);
        if ((Flags & StateFlags.LeftHold) != 0)
        {
            w.WriteFloat(LeftX);
            w.WriteFloat(LeftY);
            w.WriteFloat(LeftZ);
        }
        if ((Flags & StateFlags.RightHold) != 0)
        {
            w.WriteFloat(RightX);
            w.WriteFloat(RightY);
            w.WriteFloat(RightZ);
        }
    }

    /// <summary>
    /// ReadBody mirrors Write. A hand whose flag is clear is not read, so its fields keep their
    /// current values, which are zero on a fresh instance from Read.
    /// </summary>
    protected void ReadBody(PacketReader r)
    {
        Attempt = r.ReadInt32();
        RaceTimeMs = r.ReadInt32();
        X = ReadCoordinate(r);
        Y = ReadCoordinate(r);
        Z = ReadCoordinate(r);
        // Yaw and Pitch only have to be finite. No angle range is enforced here.
        Yaw = r.ReadFiniteFloat();
        Pitch = r.ReadFiniteFloat();
        // The byte is cast without masking, so unknown bits survive. Only LeftHold and RightHold
        // change how many bytes are consumed.
        Flags = (StateFlags)r.ReadByte();
        if ((Flags & StateFlags.LeftHold) != 0)
        {
            LeftX = ReadCoordinate(r);
            LeftY = ReadCoordinate(r);
            LeftZ = ReadCoordinate(r);
        }
        if ((Flags & StateFlags.RightHold) != 0)
        {
            RightX = ReadCoordinate(r);
            RightY = ReadCoordinate(r);
            RightZ = ReadCoordinate(r);
        }
    }

    /// <summary>
    /// ReadCoordinate rejects a non-finite value through ReadFiniteFloat and then applies the
    /// bound. For example, 1,000,000 passes, while 2,000,000 or -2,000,000 throws ProtocolException
    /// and aborts the whole read.
    /// </summary>
    private static float ReadCoordinate(PacketReader r)
    {
        float value = r.ReadFiniteFloat();
        if (value is > MaxCoordinate or < -MaxCoordinate)
            throw new ProtocolException("Coordinate out of range");
        return value;
    }

    /// <summary>
    /// CopyFrom copies every hand coordinate whatever Flags says. It copies no subclass fields, so
    /// OpponentState.Racer is left as it was.
    /// </summary>
    public void CopyFrom(StateMessage other)
    {
        Attempt = other.Attempt;
        RaceTimeMs = other.RaceTimeMs;
        X = other.X; Y = other.Y; Z = other.Z;
        Yaw = other.Yaw; Pitch = other.Pitch;
        Flags = other.Flags;
        LeftX = other.LeftX; LeftY = other.LeftY; LeftZ = other.LeftZ;
        RightX = other.RightX; RightY = other.RightY; RightZ = other.RightZ;
    }
}

public sealed class PlayerState : StateMessage
{
    public override MessageType Type => MessageType.PlayerState;
    public static PlayerState Read(PacketReader r) { var m = new PlayerState(); m.ReadBody(r); return m; }
}

public sealed class OpponentState : StateMessage
{
    public byte Racer;
    public override MessageType Type => MessageType.OpponentState;
    /// <summary>
    /// Racer is appended after the complete base body, so it always comes after any hand triples.
    /// </summary>
    public override void Write(PacketWriter w) { base.Write(w); w.WriteByte(Racer); }
    public static OpponentState Read(PacketReader r)
    {
        var m = new OpponentState();
        m.ReadBody(r);
        // If the body ends exactly after ReadBody, Racer becomes 0. A missing byte therefore
        // decodes the same as an explicit racer 0.
        m.Racer = r.Remaining > 0 ? r.ReadByte() : (byte)0;
        return m;
    }
}

public abstract class SplitMessage : Message
{
    public int Attempt;
    public int Index;
    public string Level = "";
    public string Region = "";
    public int RaceTimeMs;

    /// <summary>
    /// Layout: Attempt, Index, two strings each limited to 64, then RaceTimeMs. ReadBody consumes
    /// them in that order.
    /// </summary>
    public override void Write(PacketWriter w)
    {
        w.WriteInt32(Attempt);
        w.WriteInt32(Index);
        w.WriteString(Level, 64);
        w.WriteString(Region, 64);
        w.WriteInt32(RaceTimeMs);
    }

    protected void ReadBody(PacketReader r)
    {
        Attempt = r.ReadInt32();
        Index = r.ReadInt32();
        Level = r.ReadString(64);
        Region = r.ReadString(64);
        RaceTimeMs = r.ReadInt32();
    }
}

public sealed class SplitReached : SplitMessage
{
    public override MessageType Type => MessageType.SplitReached;
    public static SplitReached Read(PacketReader r) { var m = new SplitReached(); m.ReadBody(r); return m; }
}

public sealed class OpponentSplit : SplitMessage
{
    public byte Racer;
    public override MessageType Type => MessageType.OpponentSplit;
    /// <summary>
    /// As with OpponentState, the racer byte trails the shared split body.
    /// </summary>
    public override void Write(PacketWriter w) { base.Write(w); w.WriteByte(Racer); }
    public static OpponentSplit Read(PacketReader r)
    {
        var m = new OpponentSplit();
        m.ReadBody(r);
        // A split body with nothing after it decodes with Racer 0.
        m.Racer = r.Remaining > 0 ? r.ReadByte() : (byte)0;
        return m;
    }
}

public abstract class AttemptMessage : Message
{
    public int Attempt;
    public int RaceTimeMs;

    /// <summary>
    /// The attempt body is two Int32s and nothing else. Both subclasses keep this layout, and only
    /// OpponentAttempt adds a trailing byte.
    /// </summary>
    public override void Write(PacketWriter w)
    {
        w.WriteInt32(Attempt);
        w.WriteInt32(RaceTimeMs);
    }

    protected void ReadBody(PacketReader r)
    {
        Attempt = r.ReadInt32();
        RaceTimeMs = r.ReadInt32();
    }
}

public sealed class AttemptStarted : AttemptMessage
{
    public override MessageType Type => MessageType.AttemptStarted;
    public static AttemptStarted Read(PacketReader r) { var m = new AttemptStarted(); m.ReadBody(r); return m; }
}

public sealed class OpponentAttempt : AttemptMessage
{
    public byte Racer;
    public override MessageType Type => MessageType.OpponentAttempt;
    public override void Write(PacketWriter w) { base.Write(w); w.WriteByte(Racer); }
    public static OpponentAttempt Read(PacketReader r)
    {
        var m = new OpponentAttempt();
        m.ReadBody(r);
        // A missing trailing byte yields Racer 0, as in the other opponent messages.
        m.Racer = r.Remaining > 0 ? r.ReadByte() : (byte)0;
        return m;
    }
}

public abstract class FinishMessage : Message
{
    public int Attempt;
    public int RaceTimeMs;
    // Only terminal messages carry this flag.
    public bool Cheated;

    /// <summary>
    /// Cheated is written after the two Int32s. PlayerFinished and OpponentFinished both append
    /// their own field after it.
    /// </summary>
    public override void Write(PacketWriter w)
    {
        w.WriteInt32(Attempt);
        w.WriteInt32(RaceTimeMs);
        w.WriteBool(Cheated);
    }

    protected void ReadBody(PacketReader r)
    {
        Attempt = r.ReadInt32();
        RaceTimeMs = r.ReadInt32();
        Cheated = r.ReadBool();
    }
}

public sealed class PlayerFinished : FinishMessage
{
    // -1 when the sender did not include it.
    public int RealTimeMs = -1;

    public override MessageType Type => MessageType.PlayerFinished;
    public override void Write(PacketWriter w)
    {
        base.Write(w);
        // RealTimeMs trails the shared finish body and is the last thing written.
        w.WriteInt32(RealTimeMs);
    }
    /// <summary>
    /// RealTimeMs is read only when at least four bytes remain, the width of an Int32. With fewer
    /// than four left it becomes -1, and those bytes stay unread.
    /// </summary>
    public static PlayerFinished Read(PacketReader r) { var m = new PlayerFinished(); m.ReadBody(r); m.RealTimeMs = r.Remaining >= 4 ? r.ReadInt32() : -1; return m; }
}

public sealed class OpponentFinished : FinishMessage
{
    public byte Racer;
    public override MessageType Type => MessageType.OpponentFinished;
    public override void Write(PacketWriter w) { base.Write(w); w.WriteByte(Racer); }
    public static OpponentFinished Read(PacketReader r)
    {
        var m = new OpponentFinished();
        m.ReadBody(r);
        // A finish body with no trailing byte decodes with Racer 0.
        m.Racer = r.Remaining > 0 ? r.ReadByte() : (byte)0;
        return m;
    }
}

public sealed class PlayerDied : Message
{
    public int Attempt;
    public int RaceTimeMs;
    public string Cause = "";
    public string Text = "";

    public override MessageType Type => MessageType.PlayerDied;
    public override void Write(PacketWriter w)
    {
        w.WriteInt32(Attempt);
        w.WriteInt32(RaceTimeMs);
        // Cause is limited to 32 and Text to 64, and Read uses the same two limits in the same
        // order.
        w.WriteString(Cause, 32);
        w.WriteString(Text, 64);
    }
    public static PlayerDied Read(PacketReader r) => new PlayerDied
    {
        Attempt = r.ReadInt32(),
        RaceTimeMs = r.ReadInt32(),
        Cause = r.ReadString(32),
        Text = r.ReadString(64),
    };
}

public sealed class PlayerForfeit : Message
{
    public override MessageType Type => MessageType.PlayerForfeit;
    public override void Write(PacketWriter w) { }
    public static PlayerForfeit Read(PacketReader r) => new PlayerForfeit();
}

public sealed class MatchResult : Message
{
    public Guid MatchId;
    public MatchOutcome Outcome;
    /// <summary>
    /// Both times default to -1, which is also what goes out unless a caller sets them.
    /// </summary>
    public int YourTimeMs = -1;
    public int OpponentTimeMs = -1;
    public int OldRating;
    public int NewRating;
    public string Reason = "";
    public List<Standing> Standings = new();
    public MatchEnd End;
    public int Place;

    public override MessageType Type => MessageType.MatchResult;
    /// <summary>
    /// End and Place are written before the standings list, so the variable-length part comes last.
    /// Place is narrowed to one byte, so it reads back in 0 to 255.
    /// </summary>
    public override void Write(PacketWriter w)
    {
        w.WriteGuid(MatchId);
        w.WriteByte((byte)Outcome);
        w.WriteInt32(YourTimeMs);
        w.WriteInt32(OpponentTimeMs);
        w.WriteInt32(OldRating);
        w.WriteInt32(NewRating);
        w.WriteString(Reason, 200);
        w.WriteByte((byte)End);
        w.WriteByte((byte)Place);
        // Standing.WriteList here pairs with Standing.ReadList at the end of Read.
        Standing.WriteList(w, Standings);
    }
    /// <summary>
    /// Outcome and End are cast from their bytes without any check, unlike the masked Rules in
    /// MatchFound.
    /// </summary>
    public static MatchResult Read(PacketReader r) => new MatchResult
    {
        MatchId = r.ReadGuid(),
        Outcome = (MatchOutcome)r.ReadByte(),
        YourTimeMs = r.ReadInt32(),
        OpponentTimeMs = r.ReadInt32(),
        OldRating = r.ReadInt32(),
        NewRating = r.ReadInt32(),
        Reason = r.ReadString(200),
        End = (MatchEnd)r.ReadByte(),
        Place = r.ReadByte(),
        Standings = Standing.ReadList(r),
    };
}

public sealed class GameStatus : Message
{
    public bool Connected;

    public override MessageType Type => MessageType.GameStatus;
    /// <summary>
    /// The body is one bool.
    /// </summary>
    public override void Write(PacketWriter w) { w.WriteBool(Connected); }
    public static GameStatus Read(PacketReader r) =>
        new GameStatus { Connected = r.ReadBool() };
}

// A player is away. The match stays alive while there is a
// chance to get back in; on return the server sends MatchResumed.
public sealed class MatchPaused : Message
{
    public Guid MatchId;
    public string AwayName = "";
    public int SecondsLeft;
    public int RaceTimeMs;

    public override MessageType Type => MessageType.MatchPaused;
    public override void Write(PacketWriter w)
    {
        w.WriteGuid(MatchId);
        // AwayName uses a limit of 56, different from the 24 used for player names elsewhere in
        // these messages.
        w.WriteString(AwayName, 56);
        w.WriteInt32(SecondsLeft);
        w.WriteInt32(RaceTimeMs);
    }
    public static MatchPaused Read(PacketReader r) => new MatchPaused
    {
        MatchId = r.ReadGuid(),
        AwayName = r.ReadString(56),
        SecondsLeft = r.ReadInt32(),
        RaceTimeMs = r.ReadInt32(),
    };
}

public sealed class MatchResumed : Message
{
    public Guid MatchId;
    public long GoServerTimeMs;      // start time again, server clock
    public long ResumeServerTimeMs;  // when to re-anchor the clock

    public override MessageType Type => MessageType.MatchResumed;
    public override void Write(PacketWriter w)
    {
        // The id comes first, then the two Int64 server times, in the order Read assigns them.
        w.WriteGuid(MatchId);
        w.WriteInt64(GoServerTimeMs);
        w.WriteInt64(ResumeServerTimeMs);
    }
    public static MatchResumed Read(PacketReader r) => new MatchResumed
    {
        MatchId = r.ReadGuid(),
        GoServerTimeMs = r.ReadInt64(),
        ResumeServerTimeMs = r.ReadInt64(),
    };
}

// First message a mod sends, and its first reply is a
// ClientStatus. A game too old to know this message goes silent, and
// the Manager closes the VERSION MISMATCH gap by timing out instead.
public sealed class ModHello : Message
{
    /// <summary>The loopback port WKSR listens on for the mod unless either side is set otherwise.</summary>
    public const int DefaultLinkPort = 47601;

    // Protocol revision 8 added the practice result, the search, the
    // connection check, and the queue map. A 7 peer decodes a race
    // finish that silently drops exactly the number they are here for,
    // so it has to refuse before a race ever starts.
    public int ProtocolVersion = 8;
    public string ModVersion = "";
    public string GameVersion = "";

    public override MessageType Type => MessageType.ModHello;
    public override void Write(PacketWriter w)
    {
        // The version Int32 comes before the two strings, so a reader has it before consuming
        // anything variable.
        w.WriteInt32(ProtocolVersion);
        w.WriteString(ModVersion, 32);
        w.WriteString(GameVersion, 64);
    }
    public static ModHello Read(PacketReader r) => new ModHello
    {
        ProtocolVersion = r.ReadInt32(),
        ModVersion = r.ReadString(32),
        GameVersion = r.ReadString(64),
    };
}

// What the user is up to, answering a request from the launcher.
// MismatchPrefix rides inside Info so the launcher can say the one
// thing that tells people how to unstick themselves, without the wire
// format growing a reason field that needs versioning.
//
// Additive: new phases, never changed numbers.
public sealed class ClientStatus : Message
{
    /// <summary>
    /// MismatchPrefix is a constant prefix for Info, not a wire field. Read does not split it out,
    /// so the launcher has to look for it inside Info.
    /// </summary>
    public const string MismatchPrefix = "VERSION MISMATCH";

    public ClientPhase Phase;
    public string PlayerName = "";
    public int Rating;
    public string Info = "";

    public override MessageType Type => MessageType.ClientStatus;
    public override void Write(PacketWriter w)
    {
        // On read, Phase is cast from its byte without a check, so a phase number this build has
        // no name for still decodes.
        w.WriteByte((byte)Phase);
        w.WriteString(PlayerName, 24);
        w.WriteInt32(Rating);
        w.WriteString(Info, 200);
    }
    public static ClientStatus Read(PacketReader r) => new ClientStatus
    {
        Phase = (ClientPhase)r.ReadByte(),
        PlayerName = r.ReadString(24),
        Rating = r.ReadInt32(),
        Info = r.ReadString(200),
    };
}

// Sent when a player disconnects, in place of the forfeit.
public sealed class RacePaused : Message
{
    public Guid MatchId;
    public string Reason = "";
    public int SecondsLeft;
    public int RaceTimeMs = -1;  // leaver's last reported race time; -1 = none

    public override MessageType Type => MessageType.RacePaused;
    public override void Write(PacketWriter w)
    {
        // The fields go out as Guid, reason string, SecondsLeft, then RaceTimeMs, and Read takes
        // them in the same order.
        w.WriteGuid(MatchId);
        w.WriteString(Reason, 200);
        w.WriteInt32(SecondsLeft);
        w.WriteInt32(RaceTimeMs);
    }
    public static RacePaused Read(PacketReader r) => new RacePaused
    {
        MatchId = r.ReadGuid(),
        Reason = r.ReadString(200),
        SecondsLeft = r.ReadInt32(),
        RaceTimeMs = r.ReadInt32(),
    };
}

// Practice race over, one player's boards. Revision 8.
public sealed class PracticeMark : Message
{
    public Guid MatchId;
    /// <summary>
    /// BestTimeMs defaults to -1. BestFinished and BestLevels travel separately, so the time does
    /// not have to encode whether the player finished.
    /// </summary>
    public int BestTimeMs = -1;
    public bool BestFinished;
    public int BestLevels;
    public bool Ranked;

    public override MessageType Type => MessageType.PracticeMark;
    public override void Write(PacketWriter w)
    {
        w.WriteGuid(MatchId);
        w.WriteInt32(BestTimeMs);
        w.WriteBool(BestFinished);
        w.WriteInt32(BestLevels);
        w.WriteBool(Ranked);
    }
    public static PracticeMark Read(PacketReader r) => new PracticeMark
    {
        MatchId = r.ReadGuid(),
        BestTimeMs = r.ReadInt32(),
        BestFinished = r.ReadBool(),
        BestLevels = r.ReadInt32(),
        Ranked = r.ReadBool(),
    };
}

public sealed class PracticeRestart : Message
{
    public Guid MatchId;

    public override MessageType Type => MessageType.PracticeRestart;
    /// <summary>
    /// The body is only the match id.
    /// </summary>
    public override void Write(PacketWriter w) => w.WriteGuid(MatchId);
    public static PracticeRestart Read(PacketReader r) => new PracticeRestart
    {
        MatchId = r.ReadGuid(),
    };
}

// Revision 8.
public sealed class RaceResumed : Message
{
    public Guid MatchId;
    /// <summary>
    /// Both values are millisecond offsets from receipt, not server clock readings like those in
    /// MatchResumed.
    /// </summary>
    public int MsUntilGo;
    public int MsUntilResume;

    public override MessageType Type => MessageType.RaceResumed;
    public override void Write(PacketWriter w)
    {
        w.WriteGuid(MatchId);
        w.WriteInt32(MsUntilGo);
        w.WriteInt32(MsUntilResume);
    }
    public static RaceResumed Read(PacketReader r) => new RaceResumed
    {
        MatchId = r.ReadGuid(),
        MsUntilGo = r.ReadInt32(),
        MsUntilResume = r.ReadInt32(),
    };
}

// What a mod ITSELF reported loading, forwarded verbatim.
public sealed class ModEntry
{
    /// <summary>
    /// Each limit is passed both to Write and to Read, so a change applies to both directions at
    /// once.
    /// </summary>
    public const int MaxIdLength = 64;
    public const int MaxNameLength = 40;
    public const int MaxVersionLength = 20;

    public string Id = "";

    public string Name = "";

    public string Version = "";

    public void Write(PacketWriter w)
    {
        // A null field is written as an empty string, and Read never produces null.
        w.WriteString(Id ?? "", MaxIdLength);
        w.WriteString(Name ?? "", MaxNameLength);
        w.WriteString(Version ?? "", MaxVersionLength);
    }

    public static ModEntry Read(PacketReader r) => new ModEntry
    {
        Id = r.ReadString(MaxIdLength),
        Name = r.ReadString(MaxNameLength),
        Version = r.ReadString(MaxVersionLength),
    };
}

public sealed class LoadedMods : Message
{
    /// <summary>
    /// MaxPerPart caps the mods in one message, and MaxParts equals MaxMods / MaxPerPart (128 / 4 =
    /// 32).
    /// </summary>
    public const int MaxPerPart = 4;

    public const int MaxParts = 32;

    public const int MaxMods = 128;

    public byte Part;
    public byte Parts;
    public bool Cut;
    public List<ModEntry> Mods = new();

    public override MessageType Type => MessageType.LoadedMods;
    public override void Write(PacketWriter w)
    {
        // Write refuses more than MaxPerPart entries, so the count byte stays small. Parts built
        // by Split always pass this check.
        if (Mods.Count > MaxPerPart) throw new ProtocolException("Too many mods in one part");
        w.WriteByte(Part);
        w.WriteByte(Parts);
        w.WriteBool(Cut);
        w.WriteByte((byte)Mods.Count);
        foreach (ModEntry m in Mods) m.Write(w);
    }

    public static LoadedMods Read(PacketReader r)
    {
        var p = new LoadedMods { Part = r.ReadByte(), Parts = r.ReadByte(), Cut = r.ReadBool() };
        // Parts above MaxParts is refused, and so is a Part index that is not below Parts. When
        // Parts is zero, the index is not checked.
        if (p.Parts > MaxParts || (p.Parts > 0 && p.Part >= p.Parts)) throw new ProtocolException("Bad mods list part");
        // ProtocolChecks.Count is given MaxPerPart as its limit, matching the cap that Write
        // enforces.
        int n = ProtocolChecks.Count(r, MaxPerPart);
        for (int i = 0; i < n; i++) p.Mods.Add(ModEntry.Read(r));
        return p;
    }

    // A full listing comes out as this many messages. The last part may be short; an empty listing still goes out as one empty part.
    public static List<LoadedMods> Split(IList<ModEntry> mods)
    {
        // Worked example: 10 mods give shown = 10 and 3 parts holding 4, 4 and 2. 130 mods give
        // cut = true, shown = 128 and 32 full parts, and the last two mods are not sent at all.
        var parts = new List<LoadedMods>();
        // Exactly MaxMods is still all of them. One more is not.

        bool cut = mods.Count > MaxMods;
        int shown = cut ? MaxMods : mods.Count;

        // Ceiling division: (10 + 4 - 1) / 4 = 3. Zero mods still produce one part, so the
        // receiver always gets something.
        int partCount = shown == 0 ? 1 : (shown + MaxPerPart - 1) / MaxPerPart;

        for (int part = 0; part < partCount; part++)
        {
            // The byte casts are exact here, because partCount is at most MaxMods / MaxPerPart =
            // 32.
            var m = new LoadedMods { Part = (byte)part, Parts = (byte)partCount, Cut = cut };
            // The loop stops at the part's end or at shown, whichever comes first. That makes the
            // last part short and keeps entries past MaxMods out.
            for (int i = part * MaxPerPart; i < shown && i < (part + 1) * MaxPerPart; i++)
                m.Mods.Add(mods[i]);
            parts.Add(m);
        }
        return parts;
    }
}

public sealed class ModVerdict : Message
{
    /// <summary>
    /// MaxNames bounds both the names Write sends and the count Read accepts.
    /// </summary>
    public const int MaxNames = 12;

    public bool AnyMarked;
    public bool Manager;
    public int Unapproved;
    public List<string> Names = new();

    public override MessageType Type => MessageType.ModVerdict;
    public override void Write(PacketWriter w)
    {
        // Bit 1 is AnyMarked and bit 2 is Manager. Read decodes the same two bits and ignores any
        // others.
        w.WriteByte((byte)((AnyMarked ? 1 : 0) | (Manager ? 2 : 0)));
        w.WriteInt32(Unapproved);
        // Names beyond MaxNames are dropped without error on write, which keeps the count within
        // what Read accepts. Unapproved is still sent in full.
        int n = Names.Count > MaxNames ? MaxNames : Names.Count;
        w.WriteByte((byte)n);
        for (int i = 0; i < n; i++) w.WriteString(Names[i] ?? "", 40);
    }
    public static ModVerdict Read(PacketReader r)
    {
        byte flags = r.ReadByte();
        var m = new ModVerdict { AnyMarked = (flags & 1) != 0, Manager = (flags & 2) != 0,
                                 Unapproved = r.ReadInt32() };
        // A peer claiming more than MaxNames names is refused.
        int n = ProtocolChecks.Count(r, MaxNames);
        for (int i = 0; i < n; i++) m.Names.Add(r.ReadString(40));
        return m;
    }
}

public sealed class ModsRequest : Message
{
    public const int MaxRows = 10;

    public int Offset;

    public byte Count = MaxRows;
    public override MessageType Type => MessageType.ModsRequest;
    public override void Write(PacketWriter w) { w.WriteInt32(Offset); w.WriteByte(Count); }
    public static ModsRequest Read(PacketReader r)
    {
        var m = new ModsRequest { Offset = r.ReadInt32(), Count = r.ReadByte() };
        // Offset must be zero or more and Count must be in 1 to MaxRows, otherwise the read fails.
        // Write does not apply this check.
        if (m.Offset < 0 || m.Count < 1 || m.Count > MaxRows) throw new ProtocolException("Bad mods list request");
        return m;
    }
}

public sealed class ModRow
{
    /// <summary>
    /// ModRow is not a message. ModsPage writes each row as its mod entry, a flag byte and the
    /// player count.
    /// </summary>
    public bool Approved;
    public bool Yours;
    public int Players;
    public ModEntry Mod = new ModEntry();
}

public sealed class ModsPage : Message
{
    public int Offset;
    public int Total;
    public int NotApproved;
    public List<ModRow> Rows = new();
    public override MessageType Type => MessageType.ModsPage;
    public override void Write(PacketWriter w)
    {
        // Rows are capped at ModsRequest.MaxRows, the same limit Read passes to
        // ProtocolChecks.Count, so a page can never hold more rows than a request may ask for.
        if (Rows.Count > ModsRequest.MaxRows) throw new ProtocolException("Too many mod rows");
        w.WriteInt32(Offset);
        w.WriteInt32(Total);
        w.WriteInt32(NotApproved);
        w.WriteByte((byte)Rows.Count);
        foreach (var row in Rows)
        {
            row.Mod.Write(w);
            // Bit 1 is Approved and bit 2 is Yours, the same packing ModVerdict uses for its
            // flags.
            w.WriteByte((byte)((row.Approved ? 1 : 0) | (row.Yours ? 2 : 0)));
            w.WriteInt32(row.Players);
        }
    }
    public static ModsPage Read(PacketReader r)
    {
        var m = new ModsPage { Offset = r.ReadInt32(), Total = r.ReadInt32(),
                               NotApproved = r.ReadInt32() };
        // The row count is bounded by ModsRequest.MaxRows before any row is read. Each row is then
        // consumed as entry, flags, players, mirroring Write.
        int n = ProtocolChecks.Count(r, ModsRequest.MaxRows);
        for (int i = 0; i < n; i++)
        {
            var row = new ModRow { Mod = ModEntry.Read(r) };
            byte f = r.ReadByte();
            row.Approved = (f & 1) != 0;
            row.Yours = (f & 2) != 0;
            row.Players = r.ReadInt32();
            m.Rows.Add(row);
        }
        return m;
    }
}
