/*
 * Tests the wire layer. Messages sent through FrameIO and MessageCodec come back field for field,
 * and malformed frames or payloads are refused. Long mod lists split into parts that each decode.
 */
using System.IO;
using FenroNor.Protocol;
using Xunit;

namespace FenroNor.Protocol.Tests;

public class WireTests
{
    /// <summary>
    /// Writes one frame to a memory stream and reads it back. The next read must return null at the
    /// clean end of the stream.
    /// </summary>
    static Message ThroughFrame(Message message)
    {
        var stream = new MemoryStream();
        FrameIO.WriteFrame(stream, MessageCodec.Encode(message));
        stream.Position = 0;
        var back = MessageCodec.Decode(FrameIO.ReadFrame(stream));
        Assert.Null(FrameIO.ReadFrame(stream));
        return back;
    }

    [Fact]
    public void MessagesCrossTheFrameAndComeBackWhole()
    {
        var found = new MatchFound { MatchId = Guid.NewGuid(), Seed = 1234, OpponentName = "Rival", Rules = MatchRules.Ranked, Mode = MatchMode.Party, YourRacer = 2, PlayerCount = 4, ReadySeconds = 30 };
        var back = Assert.IsType<MatchFound>(ThroughFrame(found));
        Assert.Equal((found.MatchId, 1234, "Rival", MatchRules.Ranked, MatchMode.Party, (byte)2, 4, 30),
            (back.MatchId, back.Seed, back.OpponentName, back.Rules, back.Mode, back.YourRacer, back.PlayerCount, back.ReadySeconds));

        var state = new PlayerState { Attempt = 2, RaceTimeMs = 900, X = 1.5f, Flags = StateFlags.Dead | StateFlags.RightHold, RightY = 7f };
        var stateBack = Assert.IsType<PlayerState>(ThroughFrame(state));
        // LeftX was never set, so it must come back as 0.
        Assert.Equal((StateFlags.Dead | StateFlags.RightHold, 1.5f, 7f, 0f), (stateBack.Flags, stateBack.X, stateBack.RightY, stateBack.LeftX));

        var result = new MatchResult { Outcome = MatchOutcome.Win, YourTimeMs = 61000, End = MatchEnd.Finish, Place = 1,
            Standings = { new Standing { Racer = 1, Name = "A", Place = 1, Status = RacerStatus.Finished, TimeMs = 61000 } } };
        var resultBack = Assert.IsType<MatchResult>(ThroughFrame(result));
        Assert.Equal(RacerStatus.Finished, Assert.Single(resultBack.Standings).Status);
    }

    [Fact]
    public void MalformedFramesAndPayloadsAreRefused()
    {
        // Cut-short frame data throws EndOfStreamException, while the other bad frames throw
        // ProtocolException. A 2049-byte payload is over the pack limit.
        Assert.Throws<ProtocolException>(() => FrameIO.ReadFrame(new MemoryStream(new byte[] { 0, 0 })));
        Assert.Throws<ProtocolException>(() => FrameIO.ReadFrame(new MemoryStream(new byte[] { 0x01, 0x08, 1 })));
        Assert.Throws<EndOfStreamException>(() => FrameIO.ReadFrame(new MemoryStream(new byte[] { 5, 0, 1, 2 })));
        Assert.Throws<ProtocolException>(() => FrameIO.Pack(new byte[2049]));

        // An unknown type byte, an extra byte after a forfeit and a chat payload cut short are all
        // refused.
        Assert.Throws<ProtocolException>(() => MessageCodec.Decode(new byte[] { 200 }));
        var forfeit = MessageCodec.Encode(new PlayerForfeit());
        Assert.Throws<ProtocolException>(() => MessageCodec.Decode(new byte[] { forfeit[0], 9 }));
        Assert.Throws<ProtocolException>(() => MessageCodec.Decode(MessageCodec.Encode(new ChatSend { Text = "hello" })[..^1]));
        var roster = MessageCodec.Encode(new MatchRoster { Racers = { new RosterEntry { Racer = 1, Status = RacerStatus.Left } } });
        Assert.IsType<MatchRoster>(MessageCodec.Decode(roster));
        var badStatus = (byte[])roster.Clone();
        // The last byte equal to the Left status is replaced with 7, which decoding refuses as a
        // racer status.
        badStatus[Array.LastIndexOf(badStatus, (byte)RacerStatus.Left)] = 7;
        Assert.Throws<ProtocolException>(() => MessageCodec.Decode(badStatus));
    }

    [Fact]
    public void ModListsSplitIntoPartsTheReaderAccepts()
    {
        var mods = Enumerable.Range(0, 9).Select(i => new ModEntry { Id = "mod" + i, Name = "Mod " + i, Version = "1.0" }).ToList();
        var parts = LoadedMods.Split(mods);
        // Nine mods split into parts of 4, 4 and 1, and each part carries the total part count of
        // 3.
        Assert.Equal(new[] { 4, 4, 1 }, parts.Select(p => p.Mods.Count));
        Assert.All(parts, p => Assert.Equal(3, ((LoadedMods)MessageCodec.Decode(MessageCodec.Encode(p))).Parts));

        // An empty list still gives one part.
        Assert.Single(LoadedMods.Split(new List<ModEntry>()));
        var many = LoadedMods.Split(Enumerable.Range(0, 200).Select(i => new ModEntry { Id = "m" + i }).ToList());
        // 200 mods are cut to MaxParts parts, with Cut set on the first part. The last mod kept is
        // m127, so the first 128 survive.
        Assert.Equal((LoadedMods.MaxParts, true, "m127"), (many.Count, many[0].Cut, many[^1].Mods[^1].Id));
    }
}
