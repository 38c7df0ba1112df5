/*
 * Holds four small protocol test classes. They cover the order of standings and its text helpers,
 * bug reports sent through their byte form, and sealed voice packets. They also cover the text
 * players see for times, levels, deaths and rules.
 */
using FenroNor.Protocol;
using Xunit;

namespace FenroNor.Protocol.Tests;

public class StandingsTests
{
    /// <summary>
    /// Split i falls at (i + 1) * 1000 + id ms, so racer 3's splits land at 1003, 2003 and 3003.
    /// The id offset keeps different racers' times apart.
    /// </summary>
    static RacerProgress Racer(int id, params string[] route)
    {
        var racer = new RacerProgress { Racer = id, Name = "R" + id };
        for (int i = 0; i < route.Length; i++) racer.AddSplit(route[i], "", (i + 1) * 1000 + id);
        return racer;
    }

    [Fact]
    public void RacersRankByFinishThenProgressThenSurvival()
    {
        var finisher = Racer(4, "A", "B");
        finisher.Finished = true;
        finisher.FinishMs = 9000;
        var ahead = Racer(3, "A", "B", "C");
        var behind = Racer(1, "A", "B");
        var outFar = Racer(2, "A", "X", "Y", "Z");
        outFar.Out = true;
        outFar.OutMs = 8000;

        var ranked = Standings.Rank(new[] { behind, outFar, ahead, finisher }, 0);
        // Finisher 4 comes first with only two splits. Racer 3 with three splits beats racer 1
        // with two. Racer 2 reached four splits but is out, so it ranks last.
        Assert.Equal(new[] { 4, 3, 1, 2 }, ranked.Select(r => r.Racer));

        var tied = Racer(5, "A", "B");
        tied.Finished = true;
        tied.FinishMs = 9000;
        // Equal finish times are ordered by FinishOrder, the lower one first.
        tied.FinishOrder = 1;
        finisher.FinishOrder = 2;
        Assert.Equal(new[] { 5, 4 }, Standings.Rank(new[] { finisher, tied }, 0).Select(r => r.Racer));

        Assert.True(Standings.IsShortcut(" tangled sink "));
        // 11th and 112th take th although they end in 1 and 2, while 23rd takes rd.
        Assert.Equal(new[] { "1st", "2nd", "11th", "23rd", "112th" }, new[] { 1, 2, 11, 23, 112 }.Select(Standings.Ordinal));
        // A repeated split name gets a #2 suffix, so every key stays unique.
        Assert.Equal(new[] { "A", "B", "A#2" }, SplitKeys.Build(new[] { "A", "B", "A" }));
    }
}

public class BugReportTests
{
    static BugReport Report(string file) => new BugReport
    {
        PlayerId = Guid.NewGuid(), Title = "Ghost stuck", Description = "It froze.", Info = "0.9.1",
        Log = new byte[] { 1, 2, 3 }, Attachments = { new BugAttachment { Name = file, Data = new byte[] { 9, 9 } } },
    };

    [Fact]
    public void AReportTravelsWholeAndAForeignFileIsRefused()
    {
        var sent = Report("Shot.PNG");
        var back = BugReport.FromBytes(sent.ToBytes());
        Assert.Equal((sent.PlayerId, "Ghost stuck", "It froze.", "0.9.1"), (back.PlayerId, back.Title, back.Description, back.Info));
        Assert.Equal(new byte[] { 1, 2, 3 }, back.Log);
        // AttachmentBytes totals the attachment data, which here is the 2 bytes of the single
        // file.
        Assert.Equal(("Shot.PNG", 2L), (back.Attachments[0].Name, back.AttachmentBytes()));

        // An .exe attachment is refused with the extension named in the message. A trailing extra
        // byte, or a first byte of 2, is refused too.
        Assert.Contains(".exe", Assert.Throws<ProtocolException>(() => BugReport.FromBytes(Report("tool.exe").ToBytes())).Message);
        Assert.Throws<ProtocolException>(() => BugReport.FromBytes(sent.ToBytes().Append((byte)0).ToArray()));
        var future = sent.ToBytes();
        future[0] = 2;
        Assert.Throws<ProtocolException>(() => BugReport.FromBytes(future));
    }
}

public class VoiceWireTests
{
    [Fact]
    public void SealedPacketsOpenOnlyUntouchedAndInTheirDirection()
    {
        var key = VoiceWire.NewKey();
        var opus = new byte[] { 10, 20, 30 };
        var packet = VoiceWire.SealToServer(key, 77, 5, VoiceWire.KindAudio, 1234, opus);
        // The packet is the header, a 4-byte sequence number, the 3 payload bytes, then the tag.
        Assert.Equal(VoiceWire.HeaderLength + 4 + 3 + VoiceWire.TagLength, packet.Length);

        Assert.True(VoiceWire.TryHeader(packet, packet.Length, out var kind, out var id, out var counter));
        Assert.Equal((VoiceWire.KindAudio, 77ul, 5ul), (kind, id, counter));
        // The direction flag must match the packet: true opens packets sealed to the server, false
        // opens those sealed to a client.
        Assert.True(VoiceWire.TryOpen(key, packet, packet.Length, true, out var body));
        Assert.Equal(1234u, VoiceWire.Seq(body));
        Assert.Equal(opus, body[4..]);

        Assert.False(VoiceWire.TryOpen(key, packet, packet.Length, false, out _));
        Assert.False(VoiceWire.TryOpen(VoiceWire.NewKey(), packet, packet.Length, true, out _));
        // Flipping one bit in the header, the body or the tag makes opening fail each time, so the
        // header is checked as well.
        foreach (int at in new[] { 3, VoiceWire.HeaderLength + 1, packet.Length - 1 })
        {
            var tampered = (byte[])packet.Clone();
            tampered[at] ^= 1;
            Assert.False(VoiceWire.TryOpen(key, tampered, tampered.Length, true, out _));
        }

        var keepAlive = VoiceWire.SealToServer(key, 77, 6, VoiceWire.KindKeepAlive, 0, opus);
        Assert.True(VoiceWire.TryOpen(key, keepAlive, keepAlive.Length, true, out body));
        // A keep-alive opens to an empty body, even though audio bytes were passed when sealing
        // it.
        Assert.Empty(body);
        var relay = VoiceWire.SealToClient(key, 3, 7, 99, opus);
        Assert.True(VoiceWire.TryOpen(key, relay, relay.Length, false, out body));
        Assert.Equal(99u, VoiceWire.Seq(body));
    }
}

public class FormatTests
{
    [Fact]
    public void TimesLevelsDeathsAndRulesReadAsPlayersSeeThem()
    {
        // 3723456 ms is 1 h 2 min 3.456 s, shown as .45, so extra digits are cut rather than
        // rounded. A negative time shows as zero.
        Assert.Equal("1:02:03.45", RaceFormat.Time(3723456));
        Assert.Equal("1:05.4", RaceFormat.Time(65432, 1));
        Assert.Equal("0:00.00", RaceFormat.Time(-5));
        Assert.Equal(("-1.50", "+0.00", "+1:05.43"), (RaceFormat.Delta(-1500), RaceFormat.Delta(0), RaceFormat.Delta(65432)));
        Assert.Equal("Safe Area", RaceFormat.LevelLabel("M3_Silos_SafeArea"));
        Assert.Equal("Melee Weapons", RaceFormat.ItemLabel("Item_Artifact_MeleeWeapons"));

        // Only You and Your words turn into third person, and they're is left alone. Applying it a
        // second time changes nothing.
        Assert.Equal("They fell. THEIR rope, they're theirs!", DeathText.ForOthers("You fell. YOUR rope, they're yours!"));
        Assert.Equal("They fell.", DeathText.ForOthers(DeathText.ForOthers("You fell.")));

        // Ranked reads as artifact bans plus curated seeds. Two curated-seed flags are grouped
        // into one phrase.
        Assert.Equal("Artifact bans, curated seeds", RulesText.Describe(MatchRules.Ranked));
        Assert.Equal("Curated seeds (food, items)", RulesText.Describe(MatchRules.DeepStorageFood | MatchRules.GuaranteedItems));
        Assert.Equal("No modifiers", RulesText.Describe(MatchRules.None));
        Assert.Equal(("Party", "1v1"), (RulesText.Mode(MatchMode.Party), RulesText.Mode(MatchMode.Solo)));
    }
}
