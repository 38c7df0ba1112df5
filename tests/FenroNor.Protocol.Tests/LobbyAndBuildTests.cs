/*
 * Checks three pure protocol helpers: lobby codes, server addresses and build tags. Lobby codes
 * must round-trip and reject typos, and addresses fall back to port 47600. Builds count as
 * compatible only where both tags name the same part.
 */
using FenroNor.Protocol;
using Xunit;

namespace FenroNor.Protocol.Tests;

public class LobbyAndBuildTests
{
    [Fact]
    public void LobbyCodeTypesBackAndRefusesATypo()
    {
        string code = LobbyCode.Encode(48213);
        Assert.Matches("^WKR-[0-9A-Z]{4}-[0-9A-Z]{4}$", code);

        Assert.True(LobbyCode.TryDecode(code, out var back));
        Assert.Equal(48213u, back.LobbyId);
        // Lowercase letters, missing dashes, o for 0, l for 1 and surrounding spaces all still
        // decode to the same id.
        string typed = " " + code.ToLowerInvariant().Replace("-", "").Replace('0', 'o').Replace('1', 'l') + " ";
        Assert.True(LobbyCode.TryDecode(typed, out back));
        Assert.Equal(48213u, back.LobbyId);

        char last = code[^1];
        // Changing only the last character must make decoding fail, as must id 0 and a code that
        // is too short.
        string typo = code[..^1] + (last == 'Z' ? 'Y' : (char)(last + 1));
        Assert.False(LobbyCode.TryDecode(typo, out _));
        Assert.False(LobbyCode.TryDecode(LobbyCode.Encode(0), out _));
        Assert.False(LobbyCode.TryDecode("WKR-1234", out _));
    }

    [Fact]
    public void ServerAddressesParseWithTheDefaultPort()
    {
        Assert.True(LobbyCode.TryParseAddress("race.example", out var host, out var port));
        Assert.Equal(("race.example", 47600), (host, port));
        Assert.True(LobbyCode.TryParseAddress("[::1]:5000", out host, out port));
        Assert.Equal(("::1", 5000), (host, port));
        // A bare IPv6 address without brackets takes the default port, so its last group is not
        // read as a port.
        Assert.True(LobbyCode.TryParseAddress("fe80::1", out host, out port));
        Assert.Equal(("fe80::1", 47600), (host, port));
        Assert.False(LobbyCode.TryParseAddress("host:0", out _, out _));
        Assert.False(LobbyCode.TryParseAddress("host:99999", out _, out _));
        Assert.False(LobbyCode.TryParseAddress(" ", out _, out _));
    }

    [Fact]
    public void BuildsAreCompatibleWhereTheyAgreeOnEveryNamedAxis()
    {
        string mine = BuildTag.Compose("1234567", "0.9.1.5123");
        Assert.Equal("steam-1234567|mod-0.9.1", mine);
        Assert.Equal("0.9.1", BuildTag.ModVersion(mine));

        Assert.True(BuildTag.Compatible(mine, BuildTag.Compose("steam-1234567", "0.9.1.9999")));
        Assert.False(BuildTag.Compatible(mine, BuildTag.Compose("1234567", "0.9.2")));
        Assert.False(BuildTag.Compatible(mine, BuildTag.Compose("7654321", "0.9.1")));
        // An empty steam part or an empty tag is accepted, but a different mod version or steam
        // build is not. The fourth version part is dropped, so 0.9.1.9999 matches 0.9.1.5123.
        Assert.True(BuildTag.Compatible(mine, BuildTag.Compose("", "0.9.1")));
        Assert.True(BuildTag.Compatible("", mine));
    }
}
