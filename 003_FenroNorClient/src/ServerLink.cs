using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Channels;
using FenroNor.Protocol;

namespace FenroNor.Client;

/// <summary>
/// Maintains the client's TCP session with the match server: a background task,
/// automatic reconnection with back-off, an application-level ping heartbeat, and a
/// drop-oldest egress queue so a long disconnect cannot grow memory without bound.
/// Received messages are raised on the network task; marshalling to the UI is the
/// caller's job. The hello to send on (re)connect is produced by a callback, so a
/// reconnect re-announces the current name.
/// </summary>
internal sealed class ServerConnection
{
    /// <summary>
    /// With pings every 2 s and an 8 s silence limit, about four intervals pass without replies
    /// before a cut.
    /// </summary>
    private const int PingIntervalMs = 2000;
    private const int SilenceTimeoutMs = 8000;

    private readonly string _host;
    private readonly int _port;
    private readonly bool _tls;
    private readonly Func<ClientHello> _hello;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Null between sessions; Send then drops the message instead of queuing for a dead link.
    /// </summary>
    private volatile Channel<byte[]>? _outbound;
    private long _lastReceiveTicks;
    /// <summary>
    /// Set before the session is cancelled so the catch reports silence rather than the
    /// cancellation it caused.
    /// </summary>
    private volatile bool _silent; // the last cut was our silence detector, not the server

    public ServerConnection(string host, int port, bool tls, Func<ClientHello> hello)
    {
        _host = host;
        _port = port;
        _tls = tls;
        _hello = hello;
    }

    public event Action<Message>? Received;
    public event Action<LinkState, string>? StateChanged;

    public void Start() => Task.Run(RunAsync);

    public void Stop() => _cts.Cancel();

    /// <summary>Queues a message for the server. Safe at any time from any thread.</summary>
    public void Send(Message message)
    {
        var outbound = _outbound;
        // Copying to a local first keeps the field from turning null between the check and the
        // write.
        outbound?.Writer.TryWrite(FrameIO.Pack(MessageCodec.Encode(message)));
    }

    private async Task RunAsync()
    {
        int failures = 0;
        while (!_cts.IsCancellationRequested)
        {
            string reason = "";
            bool wasConnected = false;
            Stage stage = Stage.Connect;
            try
            {
                Raise(LinkState.Connecting, "");
                using var tcp = new TcpClient { NoDelay = true };
                // Connecting and the secure handshake each give up after eight seconds.
                await tcp.ConnectAsync(_host, _port).WaitAsync(TimeSpan.FromSeconds(8), _cts.Token);
                Stream stream = tcp.GetStream();
                if (_tls)
                {
                    stage = Stage.Secure;
                    var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
                    await ssl.AuthenticateAsClientAsync(_host).WaitAsync(TimeSpan.FromSeconds(8), _cts.Token);
                    stream = ssl;
                }
                stage = Stage.Session;

                // Holds at most 1024 frames; when full the oldest frame is dropped, so the newest
                // messages win.
                var outbound = Channel.CreateBounded<byte[]>(
                    new BoundedChannelOptions(1024)
                    {
                        SingleReader = true,
                        FullMode = BoundedChannelFullMode.DropOldest,
                    });
                _outbound = outbound;
                // The silence clock starts at connect time; otherwise a stale value from the last
                // session would cut the new one at once.
                Interlocked.Exchange(ref _lastReceiveTicks, Environment.TickCount64);
                _silent = false;
                // The hello is queued first on the new channel, so it goes out before any later
                // message.
                Send(_hello());
                wasConnected = true;
                Raise(LinkState.Connected, "");

                using var session = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                Task writer = WriteLoopAsync(stream, outbound, session.Token);
                Task pinger = PingLoopAsync(session);
                try
                {
                    await ReadLoopAsync(stream, session.Token);
                    // Reached only when ReadLoopAsync returns on clean end of stream.
                    reason = "The server closed the connection.";
                }
                finally
                {
                    // The field is cleared before the channel completes, so new sends are dropped
                    // instead of failing on a completed writer.
                    _outbound = null;
                    outbound.Writer.TryComplete();
                    session.Cancel();
                    // Writer and pinger failures are ignored here; the read loop's outcome decides
                    // the reason.
                    try { await Task.WhenAll(writer, pinger); } catch { }
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                reason = _silent && stage == Stage.Session ? "The server stopped responding." : Describe(e, stage);
            }

            Raise(LinkState.Disconnected, reason);
            // Reset back-off whenever a connection was genuinely established.
            failures = wasConnected ? 0 : failures + 1;
            // Back-off: 2 s after the first failure, 4 s after the second, then 5 s from the third
            // on.
            int delay = Math.Min(5000, 1000 << Math.Min(failures, 3));
            try
            {
                await Task.Delay(delay, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        Raise(LinkState.Disconnected, "");
    }

    private async Task ReadLoopAsync(Stream stream, CancellationToken token)
    {
        while (true)
        {
            byte[]? body = await FrameIO.ReadFrameAsync(stream, token);
            if (body is null)
            {
                return; // clean EOF
            }
            Interlocked.Exchange(ref _lastReceiveTicks, Environment.TickCount64);
            Message message = MessageCodec.Decode(body);
            // Handlers run on the network task; a throwing handler ends the session through the
            // general catch.
            Received?.Invoke(message);
        }
    }

    /// <summary>Writes queued frames until the channel completes; ModBridge writes to the game the same way.</summary>
    internal static async Task WriteLoopAsync(Stream stream, Channel<byte[]> outbound, CancellationToken token)
    {
        try
        {
            await foreach (byte[] frame in outbound.Reader.ReadAllAsync(token))
            {
                await stream.WriteAsync(frame, token);
            }
        }
        catch (Exception)
        {
            // Stream closed or the session was cancelled; the read loop reports the failure.
        }
    }

    private async Task PingLoopAsync(CancellationTokenSource session)
    {
        var token = session.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // TickCount64 is monotonic, so wall-clock changes cannot trigger or hide a
                // timeout.
                if (Environment.TickCount64 - Interlocked.Read(ref _lastReceiveTicks) > SilenceTimeoutMs)
                {
                    _silent = true;
                    session.Cancel();
                    return;
                }
                Send(new Ping { ClientTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                await Task.Delay(PingIntervalMs, token);
            }
        }
        catch (OperationCanceledException)
        {
            // Session ended.
        }
    }

    /// <summary>Where in connection a cut happened: each stage reads differently.</summary>
    private enum Stage
    {
        Connect,
        Secure,
        Session,
    }

    /// <summary>
    /// Names what actually went wrong, whichever layer of wrapping hid it, for the stage
    /// the connection had reached.
    /// </summary>
    private static string Describe(Exception e, Stage stage)
    {
        Exception root = e;
        // Unwrapping stops at a socket or authentication error, since those carry the useful
        // detail even when they wrap something else.
        while (root.InnerException is not null
            && root is not SocketException and not System.Security.Authentication.AuthenticationException)
            root = root.InnerException;
        if (root is System.Security.Authentication.AuthenticationException)
            return "The secure connection failed: the server's certificate could not be verified. "
                + "Check that your PC's date and time are right.";
        if (root is SocketException sock)
            return sock.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData =>
                    "Could not find the match server. Check your internet connection.",
                SocketError.ConnectionRefused =>
                    "The match server is not accepting connections right now. It may be restarting; retrying.",
                SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.TimedOut
                    or SocketError.HostUnreachable =>
                    "Could not reach the match server. Check your internet connection or firewall.",
                SocketError.ConnectionAborted or SocketError.ConnectionReset =>
                    stage == Stage.Session
                        ? "The connection to the server was cut."
                        : "The match server closed the connection while connecting.",
                _ => $"Network error ({sock.SocketErrorCode})."
            };
        if (root is TimeoutException)
            return stage switch
            {
                Stage.Secure => "The match server did not complete the secure handshake. It may not be set up for secure connections.",
                Stage.Connect => "The match server did not answer. Check your internet connection or firewall.",
                _ => "The match server stopped answering."
            };
        return stage switch
        {
            Stage.Secure => "The secure handshake with the match server failed.",
            _ when root is IOException => "The connection to the server was cut.",
            _ => root.Message
        };
    }

    private void Raise(LinkState state, string reason) => StateChanged?.Invoke(state, reason);
}
