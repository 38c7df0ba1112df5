/*
 * Exercises the two TCP links over real loopback sockets. A TcpListener plays the match server
 * that ServerConnection dials, and a TcpClient plays the game that connects to ModBridge. Frames
 * on the test side use the same FrameIO and MessageCodec pair. Events raised on the links' own
 * threads land in BlockingCollections, so the test thread can wait on them with a timeout.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using FenroNor.Client;
using FenroNor.Protocol;
using Xunit;

namespace FenroNor.Client.Tests;

/// <summary>The two sockets WKSR keeps: to the match server, and from the game's mod.</summary>
public class LinkTests
{
    /// <summary>
    /// Upper bound on every wait below, so a hung link fails the test instead of blocking it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Reads one framed message from the peer and decodes it; WaitAsync throws TimeoutException if
    /// no frame arrives within Wait.
    /// </summary>
    private static async Task<Message> ReadAsync(TcpClient peer) =>
        MessageCodec.Decode(await FrameIO.ReadFrameAsync(peer.GetStream(), CancellationToken.None).WaitAsync(Wait));

    private static Task WriteAsync(TcpClient peer, Message message) =>
        FrameIO.WriteFrameAsync(peer.GetStream(), MessageCodec.Encode(message), CancellationToken.None);

    /// <summary>
    /// Blocks until an event handler has added an item, and fails with a message after Wait rather
    /// than hanging.
    /// </summary>
    private static T Take<T>(BlockingCollection<T> items)
    {
        Assert.True(items.TryTake(out var item, Wait), "nothing arrived in time");
        return item;
    }

    [Fact]
    public async Task ServerConnection_SaysHelloFirst_PassesMessagesOn_AndReconnectsAfterTheServerCloses()
    {
        // Port 0 lets the OS choose a free port, which is then read back from LocalEndpoint.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        var id = Guid.NewGuid();
        var received = new BlockingCollection<Message>();
        var states = new BlockingCollection<LinkState>();
        var link = new ServerConnection("127.0.0.1", port, false, () => new ClientHello { PlayerId = id, Name = "Tester" });
        link.Received += received.Add;
        link.StateChanged += (state, _) => states.Add(state);
        link.Start();
        try
        {
            // Disposing the first accepted socket closes the server side, and the test then
            // expects the link to dial again and open with a second ClientHello.
            using (var first = await server.AcceptTcpClientAsync().WaitAsync(Wait))
            {
                Assert.Equal(id, Assert.IsType<ClientHello>(await ReadAsync(first)).PlayerId);
                await WriteAsync(first, new ServerStatus { PlayersOnline = 7 });
                Assert.Equal(7, Assert.IsType<ServerStatus>(Take(received)).PlayersOnline);
            }

            using var second = await server.AcceptTcpClientAsync().WaitAsync(Wait);
            Assert.Equal(id, Assert.IsType<ClientHello>(await ReadAsync(second)).PlayerId);
            // The exact sequence shows one full connect, the drop, and then a second connect, in
            // that order.
            Assert.Equal(
                new[] { LinkState.Connecting, LinkState.Connected, LinkState.Disconnected, LinkState.Connecting, LinkState.Connected },
                Enumerable.Range(0, 5).Select(_ => Take(states)));
        }
        finally
        {
            link.Stop();
            server.Stop();
        }
    }

    [Fact]
    public async Task ModBridge_TakesTheGame_PassesMessagesBothWays_AndDropsWhatIsSentWithNoGame()
    {
        // Binds port 0 only to learn a free port, then releases it so ModBridge can listen there.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var bridge = new ModBridge();
        var received = new BlockingCollection<Message>();
        var changes = new BlockingCollection<bool>();
        bridge.Received += received.Add;
        bridge.ConnectionChanged += changes.Add;
        bridge.Start(port);
        try
        {
            // A second client on the same port is told at once.
            Assert.Throws<SocketException>(() => new ModBridge().Start(port));
            // Sent while no game is connected; the game later reading "after" as its first message
            // shows this one was dropped rather than queued.
            bridge.Send(new ClientStatus { PlayerName = "before" });

            using (var game = new TcpClient())
            {
                await game.ConnectAsync(IPAddress.Loopback, port);
                Assert.True(Take(changes));
                Assert.True(bridge.Connected);
                await WriteAsync(game, new ModHello { ModVersion = "0.9.1" });
                Assert.Equal("0.9.1", Assert.IsType<ModHello>(Take(received)).ModVersion);
                bridge.Send(new ClientStatus { PlayerName = "after" });
                Assert.Equal("after", Assert.IsType<ClientStatus>(await ReadAsync(game)).PlayerName);
            }

            // Disposing the game socket must raise ConnectionChanged with false.
            Assert.False(Take(changes));
            Assert.False(bridge.Connected);
        }
        finally
        {
            bridge.Stop();
        }
    }
}
