/*
 * The link to the race mod inside the game: a TCP listener on loopback that the mod connects to,
 * one game at a time, speaking the same frames as the match server (FrameIO's length prefix and a
 * MessageCodec body). Messages from the game are raised on the bridge's own task; Send may be
 * called from any thread and never waits for the game.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using FenroNor.Protocol;

namespace FenroNor.Client;

internal sealed class ModBridge
{
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;
    /// <summary>The open game's outgoing frames; null while no game is connected, so Send drops.</summary>
    private volatile Channel<byte[]>? _outbound;

    public event Action<Message>? Received;
    /// <summary>True when a game connects, false when it goes; raised on the bridge's task.</summary>
    public event Action<bool>? ConnectionChanged;

    public bool Connected => _outbound != null;

    /// <summary>Listens on the loopback port, throwing at once when the port is taken, then serves
    /// games in the background.</summary>
    public void Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _listener = listener;
        Task.Run(() => AcceptLoopAsync(listener));
    }

    public void Stop()
    {
        _cts.Cancel();
        _listener?.Stop();
    }

    /// <summary>Queues a message for the game; dropped when no game is connected. The oldest frame
    /// goes first when a stalled game lets 1024 pile up.</summary>
    public void Send(Message message) => _outbound?.Writer.TryWrite(FrameIO.Pack(MessageCodec.Encode(message)));

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(_cts.Token); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            using (tcp)
            {
                tcp.NoDelay = true;
                await ServeAsync(tcp.GetStream());
            }
        }
    }

    private async Task ServeAsync(NetworkStream stream)
    {
        var outbound = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(1024) { SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest });
        using var session = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        _outbound = outbound;
        ConnectionChanged?.Invoke(true);
        Task writer = ServerConnection.WriteLoopAsync(stream, outbound, session.Token);
        try
        {
            while (true)
            {
                byte[]? body = await FrameIO.ReadFrameAsync(stream, session.Token);
                if (body is null) break;
                Message message;
                // A message this client cannot read (a mod of another version) is skipped; the
                // frame length keeps the stream in step.
                try { message = MessageCodec.Decode(body); }
                catch (ProtocolException) { continue; }
                Received?.Invoke(message);
            }
        }
        catch (Exception)
        {
            // A cut link, a broken frame or a throwing handler ends this game's session; the next
            // game is then accepted.
        }
        finally
        {
            _outbound = null;
            outbound.Writer.TryComplete();
            session.Cancel();
            await writer;
            ConnectionChanged?.Invoke(false);
        }
    }
}
