using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FenroNor.Protocol;

namespace FenroNor.Mod;

/// <summary>
/// The link to WKSR, which listens on 127.0.0.1 while the game connects and reconnects. Each
/// connection opens with ModHello and then ModKeys. Messages from WKSR wait, in arrival order,
/// for the main thread.
/// </summary>
internal sealed class LocalLink
{
    private const int RetryMs = 1000;

    private readonly int _port;
    private readonly string _modVersion;
    private readonly string _gameVersion;
    private readonly ConcurrentQueue<Message> _received = new();
    private readonly object _sendLock = new();
    private Thread? _thread;
    private TcpClient? _client;
    private Stream? _stream;
    private volatile bool _running;
    private volatile bool _connected;
    private volatile bool _sawUnreadable;

    public LocalLink(int port, string modVersion, string gameVersion)
    {
        _port = port;
        _modVersion = modVersion;
        _gameVersion = gameVersion;
    }

    public bool Connected => _connected;

    /// <summary>
    /// True once a frame from this WKSR could not be decoded.
    /// </summary>
    public bool SawUnreadable => _sawUnreadable;

    public void Start()
    {
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "FenroNor link" };
        _thread.Start();
        Plugin.Log.LogInfo($"Looking for WKSR on 127.0.0.1:{_port}.");
    }

    public void Stop()
    {
        _running = false;
        Close();
    }

    /// <summary>
    /// Encoded now, so a message changed after the call goes out as it was. Dropped while the
    /// link is down or when it cannot be encoded.
    /// </summary>
    public void Send(Message message)
    {
        byte[] frame;
        try
        {
            frame = FrameIO.Pack(MessageCodec.Encode(message));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not send {message.Type}: {e.Message}");
            return;
        }
        lock (_sendLock)
        {
            if (_stream == null)
            {
                return;
            }
            try
            {
                _stream.Write(frame, 0, frame.Length);
            }
            catch (Exception)
            {
                Close();
            }
        }
    }

    public bool TryReceive(out Message message) => _received.TryDequeue(out message);

    private void Run()
    {
        while (_running)
        {
            bool linked = false;
            try
            {
                var client = new TcpClient { NoDelay = true };
                lock (_sendLock)
                {
                    _client = client;
                }
                client.Connect(IPAddress.Loopback, _port);
                var stream = client.GetStream();
                lock (_sendLock)
                {
                    _sawUnreadable = false;
                    // WKSR waits for both before it answers.
                    FrameIO.WriteFrame(stream, MessageCodec.Encode(new ModHello { ModVersion = _modVersion, GameVersion = _gameVersion }));
                    FrameIO.WriteFrame(stream, MessageCodec.Encode(new ModKeys { Keys = Keys() }));
                    _stream = stream;
                    _connected = true;
                }
                linked = true;
                Plugin.Log.LogInfo("Connected to WKSR.");
                Read(stream);
            }
            catch (Exception e)
            {
                // A frame of impossible length: the stream can no longer be followed.
                if (e is ProtocolException)
                {
                    _sawUnreadable = true;
                }
            }
            Close();
            if (!_running)
            {
                return;
            }
            if (linked)
            {
                Plugin.Log.LogInfo("Lost the link to WKSR.");
            }
            Thread.Sleep(RetryMs);
        }
    }

    private void Read(Stream stream)
    {
        byte[]? payload;
        while ((payload = FrameIO.ReadFrame(stream)) != null)
        {
            try
            {
                _received.Enqueue(MessageCodec.Decode(payload));
            }
            catch (ProtocolException)
            {
                _sawUnreadable = true;
            }
        }
    }

    private static KeyBindings Keys() => new()
    {
        Ready = (int)RaceConfig.JoinKey.Value,
        Forfeit = (int)RaceConfig.ForfeitKey.Value,
        Splits = (int)RaceConfig.SplitsKey.Value,
        Ghost = (int)RaceConfig.GhostKey.Value,
        Chat = (int)RaceConfig.ChatKey.Value,
    };

    private void Close()
    {
        lock (_sendLock)
        {
            _connected = false;
            _stream = null;
            _client?.Close();
            _client = null;
        }
    }
}
