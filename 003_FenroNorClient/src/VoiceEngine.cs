using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Concentus;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using FenroNor.Protocol;

namespace FenroNor.Client;

/// <summary>
/// The client half of team voice chat: capture the microphone,
/// encode Opus, seal each packet and hand it to the voice socket;
/// open the teammates' packets and mix them into the output.
/// Off by default and opens no audio device until enabled, so a player
/// who never turns it on — or whose firewall stops the UDP port — is no
/// worse off. Every failure is quiet by design: voice must never
/// destabilise the race itself.
/// </summary>
internal sealed class VoiceEngine : IDisposable
{
    // 86 is 'V', for voice: a hold-down virtual key, not a toggle.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    public const int DefaultPushToTalkKey = 86;
    // The noise gate opens this far above silence. Samples are full
    // scale 1.0, and a quiet room reads about -70, so -42 leaves
    // comfortable headroom for a laptop microphone's hiss.
    private const double GateDb = -42;
    private const int GateHoldMs = 350;
    private const int KeepAliveMs = 3000;
    private const double FullVolumeMeters = 3;

    private readonly Action<string> _log;
    private readonly object _lock = new();
    private readonly object _audioLock = new(); // open/close the devices atomically

    // Settings are read from both the UI thread and the capture callback.
    private volatile bool _enabled, _pushToTalk = true;
    private volatile int _pttKey = DefaultPushToTalkKey;
    private volatile float _micGain = 1, _outGain = 1;
    private string _device = "";
    private readonly HashSet<string> _muted = new(StringComparer.OrdinalIgnoreCase);
    private volatile int _rangeMeters = 65;

    // The live connection — null whenever voice is off or the link is down.
    private volatile Link? _link;
    private Thread? _receiver;
    private Timer? _keepAlive;
    private long _counter;

    // Capture → transmit. Touched only on the capture thread.
    private WaveInEvent? _wave;
    private IOpusEncoder? _encoder;
    private readonly short[] _frame = new short[VoiceWire.FrameSamples];
    private int _frameFill;
    private uint _seq;
    private long _gateOpenUntil;

    // Transmit → speakers. The mixer takes new inputs on the receipt
    // thread and is read by the output thread, hence the lock.
    private readonly Dictionary<ushort, Speaker> _speakers = new();
    private ulong _lastRelayCounter;
    private volatile Dictionary<ushort, VoicePeer> _peers = new();
    private volatile bool _connected;
    private volatile bool _transmitting;
    private float _level;
    private WaveOutEvent? _output;
    private volatile MixingSampleProvider? _mixer;

    // Where everyone is, for spatial voice — the same positions the race
    // already sends, captured by the client as each message lands.
    private volatile float[]? _listener;
    private long _listenerAt;
    private readonly ConcurrentDictionary<byte, float[]> _sources = new();

    public VoiceEngine(Action<string>? log)
    {
        _log = log ?? (_ => { });
        // The bundled codec first — anything else can pick up a decoder
        // from an unrelated app's install directory and fail confusingly.
        OpusCodecFactory.AttemptToUseNativeLibrary = false;
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            Restart();
        }
    }

    // Push to talk holds the mic shut until the player asks to be heard;
    // voice activity only needs the gate above.
    public bool PushToTalk { get => _pushToTalk; set => _pushToTalk = value; }

    // The virtual key push to talk listens for — whatever the player
    // bound it to in settings. GetAsyncKeyState is a held-key poll, so
    // unlike the race's own keys it stays live while the app is
    // unfocused. 0 or less falls back to the default V so a settings
    // file from before this existed doesn't leave push to talk dead.
    public int PushToTalkKey
    {
        get => _pttKey;
        set => _pttKey = value > 0 ? value : DefaultPushToTalkKey;
    }

    public float MicVolume
    {
        get => _micGain;
        set => _micGain = Math.Clamp(value, 0, 2);
    }

    public float OutputVolume
    {
        get => _outGain;
        set => _outGain = Math.Clamp(value, 0, 2);
    }

    /// <summary>
    /// The microphone to capture from, by the name Windows gives it —
    /// empty for the system default, which is what single-mic setups
    /// want and multi-device machines can't be trusted to get right.
    /// Reopens the capture on the new device if voice chat is on.
    /// </summary>
    public string Device
    {
        get { lock (_lock) return _device; }
        set
        {
            lock (_lock)
            {
                if (_device == (value ?? "")) return;
                _device = value ?? "";
            }
            Restart();
        }
    }

    /// <summary>Who not to hear, by name — the mute buttons.</summary>
    public void SetMuted(IEnumerable<string> names)
    {
        lock (_lock)
        {
            _muted.Clear();
            foreach (var n in names) _muted.Add(n);
        }
    }

    /// <summary>The microphones Windows knows about, by name.</summary>
    public static List<string> Devices()
    {
        var names = new List<string>();
        try
        {
            for (var i = 0; i < WaveIn.DeviceCount; i++)
                names.Add(WaveIn.GetCapabilities(i).ProductName);
        }
        catch (Exception) { /* no audio stack — nothing to offer */ }
        return names;
    }

    /// <summary>True once the server has accepted the voice link.</summary>
    public bool Connected => _connected;

    public bool Transmitting => _transmitting && _enabled;

    /// <summary>Microphone level, 0–1, for the settings meter.</summary>
    public float MicLevel => _level;

    public int RangeMeters => _rangeMeters;

    /// <summary>
    /// Who's been heard recently, by voice id — for highlighting their
    /// racer on the field.
    /// </summary>
    public List<ushort> Speaking()
    {
        var now = Environment.TickCount64;
        lock (_lock)
            return _speakers.Where(p => now - p.Value.LastHeard < 300).Select(p => p.Key).ToList();
    }

    /// <summary>A teammate's name by voice id, for the mute buttons.</summary>
    public VoicePeer? Peer(ushort id) => _peers.TryGetValue(id, out var p) ? p : null;

    /// <summary>
    /// Open the voice link to the server's voice socket. Called when the
    /// player joins a room; safe to call again on every rejoin.
    /// </summary>
    public void Connect(VoiceHello hello, string host)
    {
        // Calling Disconnect first makes a rejoin tear down the old socket, timer and receiver
        // before anything new exists.
        Disconnect();
        // A port of 0 or less means the server offers no voice, and the engine stays disconnected.
        if (hello.Port <= 0) return;
        UdpClient? udp = null;
        try
        {
            // Resolve as the control connection resolved so both sockets
            // agree — a host offering v6 and v4 would otherwise split
            // them across families and firewall rules.
            var ip = Dns.GetHostAddresses(host)
                .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .First();
            udp = new UdpClient(ip.AddressFamily);
            // Windows reports ICMP port-unreachable back onto the socket;
            // with no server listening that read raises and kills the
            // receive loop unless the reporting is turned off.
            if (OperatingSystem.IsWindows())
                udp.Client.IOControl(unchecked((int)0x9800000C), new byte[] { 0 }, null);
            udp.Connect(new IPEndPoint(ip, hello.Port));
            // A new link resets both counters, so sealing and replay checks start from zero on
            // each side.
            Interlocked.Exchange(ref _counter, 0);
            lock (_lock) _lastRelayCounter = 0; // a new connection restarts the relays' sequence space
            _rangeMeters = hello.RangeMeters;
            _link = new Link { Udp = udp, Key = hello.Key, Token = hello.Token };
            _connected = true;
            _receiver = new Thread(() => Receive(udp)) { IsBackground = true, Name = "WKSR voice" };
            _receiver.Start();
            // A small packet every few seconds — cheap, and NAT and firewall
            // mappings close on a link with no traffic at all, and silence
            // is exactly what a listener produces.
            _keepAlive = new Timer(_ => SendKeepAlive(), null, 0, KeepAliveMs);
            // Restart runs only after _connected is set, because audio opens only when voice is
            // both enabled and connected.
            Restart();
        }
        catch (Exception e)
        {
            _log("Voice chat could not reach the server: " + e.Message);
            Disconnect();
            udp?.Dispose(); // a socket that failed before it was stored in _link
        }
    }

    public void Disconnect()
    {
        _connected = false;
        _keepAlive?.Dispose();
        _keepAlive = null;
        var link = _link;
        _link = null;
        // The peer map is replaced rather than cleared, since readers take the volatile reference
        // without a lock.
        _peers = new();
        // Closing the socket makes the receive thread's blocked Receive throw
        // ObjectDisposedException, which is how that loop ends.
        try { link?.Udp.Dispose(); } catch (Exception) { }
        Restart();
    }

    public void SetPeers(VoicePeers peers)
    {
        var now = peers.Peers.ToDictionary(p => p.VoiceId, p => p);
        _peers = now;
        var gone = new List<Speaker>();
        lock (_lock)
        {
            foreach (var id in _speakers.Keys.Where(id => !now.ContainsKey(id)).ToList())
            {
                gone.Add(_speakers[id]);
                _speakers.Remove(id);
            }
        }
        // Mixer inputs are removed outside _lock; the mixer has its own locking and is read on the
        // output thread.
        if (_mixer is { } mixer)
            foreach (var speaker in gone) mixer.RemoveMixerInput(speaker);
    }

    /// <summary>The local player's position, for spatial voice.</summary>
    public void SetListener(StateMessage s)
    {
        _listener = new[] { s.X, s.Y, s.Z, s.Yaw };
        Interlocked.Exchange(ref _listenerAt, Environment.TickCount64);
    }

    /// <summary>Another racer's position, keyed by racer id.</summary>
    public void SetSource(OpponentState s) => _sources[s.Racer] = new[] { s.X, s.Y, s.Z };

    /// <summary>Forget everyone's position — a new round, or leaving the field.</summary>
    public void ClearPositions()
    {
        _listener = null;
        _sources.Clear();
    }

    /// <summary>
    /// Open or close the microphone and speakers to match the current
    /// state. The devices are exclusive, so they only run while voice
    /// chat is both on and connected — a lobby the player merely had
    /// open never grabs the microphone.
    /// </summary>
    private void Restart()
    {
        string device;
        List<Speaker> speakers;
        lock (_lock)
        {
            device = _device;
            speakers = _speakers.Values.ToList();
        }
        // _audioLock serialises device teardown and reopening when Enabled, Device, Connect and
        // Disconnect race on different threads.
        lock (_audioLock)
        {
            // Devices are always torn down first; reopening applies a changed device and also
            // rebuilds the mixer with the current speakers.
            StopAudio();
            if (!_enabled || !_connected) return;

            try
            {
                _encoder = OpusCodecFactory.CreateEncoder(VoiceWire.SampleRate, 1,
                    Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP);
                _encoder.Bitrate = 24000; // plenty for mono speech
                _encoder.UseInbandFEC = true;           // lets the far end repair a dropped packet
                _encoder.PacketLossPercent = 5;         // ... without spending all its bits doing so on a clean link
                _frameFill = 0;

                _wave = new WaveInEvent
                {
                    // 48 kHz mono: Opus native rate, and one channel is all
                    // voice needs — stereo would only double the bandwidth.
                    WaveFormat = new WaveFormat(VoiceWire.SampleRate, 16, 1),
                    BufferMilliseconds = 20,
                    NumberOfBuffers = 4,
                    DeviceNumber = DeviceNumber(device),
                };
                _wave.DataAvailable += OnRecorded;
                _wave.StartRecording();
            }
            catch (Exception e)
            {
                _log("Voice chat could not open the microphone: " + e.Message);
                _wave = null;
            }

            try
            {
                var mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(VoiceWire.SampleRate, 2))
                {
                    ReadFully = true, // keep the clock even in silence or the output stutters
                };
                // Speakers that already exist are re-attached, so a device change doesn't silence
                // teammates whose stream was already running.
                foreach (var s in speakers) mixer.AddMixerInput(s);
                _output = new WaveOutEvent { BufferMilliseconds = 40, NumberOfBuffers = 3 };
                _output.Init(new SampleToWaveProvider(mixer));
                _output.Play();
                _mixer = mixer;
            }
            catch (Exception e)
            {
                _log("Voice chat could not open the speakers: " + e.Message);
                _output = null;
            }
        }
    }

    private void StopAudio()
    {
        // _mixer is cleared before the devices stop, so the receive thread stops adding inputs to
        // a mixer that is about to be discarded.
        _mixer = null;
        if (_wave is not null)
        {
            _wave.DataAvailable -= OnRecorded;
            try { _wave.StopRecording(); } catch (Exception) { }
            _wave.Dispose();
            _wave = null;
        }
        if (_output is not null)
        {
            try { _output.Stop(); } catch (Exception) { }
            _output.Dispose();
            _output = null;
        }
        _mixer = null;
        _transmitting = false;
        _level = 0;
    }

    /// <summary>
    /// The index Windows uses for a named microphone. -1 is the default;
    /// a name we don't see (a USB headset that's been unplugged) also
    /// comes out as -1 and falls back to the default rather than
    /// refusing to start.
    /// </summary>
    private static int DeviceNumber(string name)
    {
        if (string.IsNullOrEmpty(name)) return -1;
        // IndexOf returns -1 for an unknown name, and that is what selects the default device.
        return Devices().IndexOf(name);
    }

    // ---- transmit -------------------------------------------------------

    private void OnRecorded(object? sender, WaveInEventArgs e)
    {
        // 16-bit little-endian mono. Frames are accumulated across
        // callbacks — the driver hands over whatever is ready,
        // rarely exactly 20 ms.
        int samples = e.BytesRecorded / 2;
        for (var i = 0; i < samples; i++)
        {
            // Each sample is built from two little-endian bytes; the cast to short restores the
            // sign.
            _frame[_frameFill++] = (short)(e.Buffer[2 * i] | (e.Buffer[2 * i + 1] << 8));
            if (_frameFill == VoiceWire.FrameSamples)
            {
                _frameFill = 0;
                // _frameFill is reset before ProcessFrame runs, so an exception or early return
                // inside it cannot leave a full buffer to be overrun.
                ProcessFrame();
            }
        }
    }

    private void ProcessFrame()
    {
        // RMS level in dB — drives both the gate and the meter.
        var gain = _micGain;
        double sum = 0;
        for (var i = 0; i < _frame.Length; i++)
        {
            // Gain applied here so the meter shows what's actually sent.
            int v = (int)(_frame[i] * gain);
            if (v > short.MaxValue) v = short.MaxValue;
            if (v < short.MinValue) v = short.MinValue;
            _frame[i] = (short)v;
            sum += (double)v * v;
        }
        // The divisor 32768 puts the level on a 1.0 full-scale basis. A full-scale square wave
        // gives an rms of about 1.0, or 0 dB.
        var rms = Math.Sqrt(sum / _frame.Length) / 32768.0;
        var db = rms > 0 ? 20 * Math.Log10(rms) : -120;
        // A leaky peak hold for the meter, so it's readable as a level
        // rather than an ague.
        _level = Math.Max(_level * 0.8f, (float)Math.Clamp((db + 60) / 60, 0, 1));

        bool talking;
        var now = Environment.TickCount64;
        if (_pushToTalk)
        {
            talking = KeyHeld(_pttKey);
        }
        else
        {
            // Hold the gate open briefly after a word so the ends of
            // sentences and the gaps between them aren't clipped off.
            if (db > GateDb) _gateOpenUntil = now + GateHoldMs;
            talking = now < _gateOpenUntil;
        }

        _transmitting = talking;
        // The transmitting flag is updated even while disconnected, so the meter and indicator
        // still react in the settings.
        if (!talking || !_connected) return;

        // 400 bytes is ample for one 20 ms frame at this bitrate.
        var buf = new byte[VoiceWire.MaxOpusBytes];
        int len;
        try { len = _encoder!.Encode(_frame, VoiceWire.FrameSamples, buf, buf.Length); }
        catch (Exception) { return; }
        if (len <= 0) return;
        // _seq only counts speech frames that were actually sent. Gaps from silence therefore
        // don't read as losses at the far end, beyond the resync window.
        Send(VoiceWire.KindAudio, _seq++, buf.AsSpan(0, len));
    }

    /// <summary>Whether a virtual key is currently held — for push to talk.</summary>
    private static bool KeyHeld(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    private void SendKeepAlive() => Send(VoiceWire.KindKeepAlive, 0, ReadOnlySpan<byte>.Empty);

    private void Send(byte kind, uint seq, ReadOnlySpan<byte> opus)
    {
        var link = _link;
        if (link is null) return;
        // Every packet, keep-alives included, uses a fresh counter value from one shared counter.
        // The timer thread and the capture thread both reach this through Interlocked.
        var packet = VoiceWire.SealToServer(link.Key, link.Token, (ulong)Interlocked.Increment(ref _counter), kind, seq, opus);
        try { link.Udp.Send(packet, packet.Length); }
        catch (Exception) { /* best effort — the next packet tries again */ }
    }

    // ---- receive --------------------------------------------------------

    private void Receive(UdpClient udp)
    {
        var any = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            byte[] data;
            try { data = udp.Receive(ref any); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException)
            {
                // ICMP reporting should be off, but a firewall or an
                // old Windows can still surface an ICMP 'port unreachable'
                // as a ConnectionReset exception. Nothing is wrong:
                // packets just haven't reached a listener yet. Keep the
                // socket and try the next read rather than treating the
                // first miss as the link being dead.
                if (udp.Client is null) return;
                continue;
            }
            catch (Exception) { return; }

            if (!VoiceWire.TryHeader(data, data.Length, out byte kind, out ulong low, out ulong counter)) continue;
            // Only relayed audio (3) plays; the server's own packets are
            // keep-alive answers.
            if (kind != VoiceWire.KindRelay) continue;
            var link = _link;
            if (link is null) continue;
            if (!VoiceWire.TryOpen(link.Key, data, data.Length, false, out var body)) continue;
            if (body.Length < 5) continue;

            var id = (ushort)low;
            if (!_peers.TryGetValue(id, out var peer)) continue;
            // Packets are still read while voice is disabled, but they are discarded without
            // creating speakers.
            if (!_enabled) continue;

            Speaker? speaker;
            bool isNew = false;
            lock (_lock)
            {
                // Drop anything not strictly newer than the last relayed
                // packet, not just duplicates.
                if (counter <= _lastRelayCounter) continue;
                _lastRelayCounter = counter;
                // Muting is checked after the watermark advances, so muted packets still count as
                // seen.
                if (_muted.Contains(peer.Name)) continue;
                if (!_speakers.TryGetValue(id, out speaker))
                {
                    speaker = new Speaker(this, id);
                    _speakers[id] = speaker;
                    isNew = true;
                }
            }
            if (isNew) _mixer?.AddMixerInput(speaker);
            speaker.Push(VoiceWire.Seq(body), body, 4);
        }
    }

    /// <summary>
    /// How strongly one speaker is to be heard, per ear, right now —
    /// distance rolloff times a constant-power pan across the pair.
    /// Constant power, not a straight crossfade, so a voice travelling
    /// through the middle keeps its volume instead of dipping — the
    /// dip a straight slider leaves is what makes a 3D mix sound as
    /// flat as no mixing at all.
    /// </summary>
    private void Gains(ushort id, out float left, out float right)
    {
        var global = _outGain;
        // 0.7071 is cos(π/4), the same centred weight that the pan law produces, so a voice gains
        // a position without any jump in loudness.
        left = right = 0.7071f * global; // the unpositioned default, centred
        var me = _listener;
        if (me is null) return;
        if (!_peers.TryGetValue(id, out var peer)) return;
        if (peer.Racer == VoicePeer.NoRacer) return; // a coach has no body

        // A listener position more than three seconds old is stale —
        // play centred rather than from where the player last was.
        if (Environment.TickCount64 - Interlocked.Read(ref _listenerAt) > 3000) return;
        if (!_sources.TryGetValue(peer.Racer, out var src)) return;

        double dx = src[0] - me[0];
        double dy = src[1] - me[1];
        double dz = src[2] - me[2];
        var dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);

        // Full volume up close, then a linear fall to zero at the
        // configured range.
        var range = Math.Max(FullVolumeMeters + 1, _rangeMeters);
        // Worked example with the default 65 m range: at 34 m the factor is 1 - 31/62 = 0.5, and
        // after squaring below it becomes 0.25. The Math.Max above keeps range at least 4 m, so
        // the divisor is never zero or negative.
        var d = dist <= FullVolumeMeters ? 1 : Math.Max(0, 1 - (dist - FullVolumeMeters) / (range - FullVolumeMeters));

        // Square the rolloff so distant voices fade faster.
        d *= d;

        // Pan from the horizontal offset relative to where the player
        // is facing; a source almost on top of the listener stays centred.
        double pan = 0;
        var flat = Math.Sqrt(dx * dx + dz * dz);
        if (flat >= 0.5)
        {
            var yaw = me[3] * Math.PI / 180;
            var fx = Math.Cos(yaw);
            var fz = -Math.Sin(yaw);
            // The yaw is the game's heading: a yaw of 0 faces +z, so (fx, fz) points to the
            // listener's right. This is the sine of the angle between the facing direction and the
            // source, measured on the ground plane, in -1..1; a source straight ahead or straight
            // behind gives 0 and plays centred.
            pan = (dx * fx + dz * fz) / flat;
            // A source behind is kept a little quieter, so front and
            // back can be told apart.
            var behind = dx * Math.Sin(yaw) + dz * Math.Cos(yaw) < 0;
            if (behind) d *= 0.85;
        }

        // Worked example: at pan 0, r is π/4 and each ear gets 0.7071, so left² + right² stays 1
        // times the gain. At pan 1, r is π/2, giving left 0 and right 1.
        var r = (pan + 1) * Math.PI / 4; // 0 → hard left, π/2 → hard right
        left = (float)(Math.Cos(r) * d * global);
        right = (float)(Math.Sin(r) * d * global);
    }

    // ---- one remote speaker --------------------------------------------

    /// <summary>
    /// One teammate's incoming voice: Opus in (re-ordered, with a short
    /// jitter buffer), PCM out. Sequence gaps are concealed — a lost
    /// speech packet would otherwise come out as a click — and a stream
    /// that goes quiet just runs out, so the speaker reads as ending
    /// cleanly rather than buzzing on after they stop.
    ///
    /// Late packets are waited for briefly, and losses are filled once
    /// enough later packets have piled up behind them.
    /// </summary>
    private sealed class Speaker(VoiceEngine engine, ushort id) : ISampleProvider
    {
        private const int StartFrames = 3;      // ~60 ms of lead before playback begins
        private const int MaxFrames = 15;       // ~300 ms cap — voice must track the room
        private readonly VoiceEngine _engine = engine;
        private readonly ushort _id = id;
        public long LastHeard;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(VoiceWire.SampleRate, 2);

        private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(VoiceWire.SampleRate, 1);
        private readonly SortedDictionary<uint, byte[]> _pending = new();
        private readonly Queue<float[]> _frames = new();
        private readonly object _lock = new();
        private bool _started;
        private uint _next;
        private bool _playing;
        private float[]? _current;
        private int _position;
        private float _left, _right;

        /// <summary>The payload starts at <paramref name="offset"/> — the sealed path hands in the opened buffer with a 4-byte prefix.</summary>
        public void Push(uint seq, byte[] body, int offset)
        {
            LastHeard = Environment.TickCount64;
            lock (_lock)
            {
                // Resync when the stream hasn't started or the sequence jumps more than 50 frames
                // either way. For example, with _next at 100, seq 40 or seq 160 restarts the
                // stream at that packet, while seq 60 is kept and judged against _next below.
                if (!_started || seq + 50 < _next || seq > _next + 50)
                {
                    // First packet, or a resync after a long gap — start
                    // here rather than manufacturing that much silence.
                    _started = true;
                    _next = seq;
                    _pending.Clear();
                }
                if (seq < _next) return; // late duplicate of something already heard

                var payload = new byte[body.Length - offset];
                Buffer.BlockCopy(body, offset, payload, 0, payload.Length);
                _pending[seq] = payload;

                // Release everything now in order. A gap stops the release
                // rather than being papered over on arrival, so a late
                // packet can still land; but it only waits while the packets
                // it holds up are plausibly still in flight — once they've
                // piled up past what jitter produces, the loss is real and
                // has to be covered.
                while (_pending.Count > 0)
                {
                    if (_pending.TryGetValue(_next, out var opus))
                    {
                        _pending.Remove(_next);
                        Decode(opus);
                        _next++;
                    }
                    else if (_pending.Count > StartFrames)
                    {
                        Decode(null); // fill the hole with concealment
                        _next++;
                    }
                    else
                        break;
                }
            }
        }

        private void Decode(byte[]? data)
        {
            var pcm = new float[VoiceWire.FrameSamples];
            try
            {
                int n = data is null
                    ? _decoder.Decode(ReadOnlySpan<byte>.Empty, pcm, VoiceWire.FrameSamples, false)
                    : _decoder.Decode(data, pcm, VoiceWire.FrameSamples, false);
                // When the decoder returns no samples, nothing is queued and that frame is lost.
                // _next has still advanced, so the sequence keeps moving.
                if (n <= 0) return;
            }
            catch (Exception) { return; } // corrupt stream — drop at worst
            _frames.Enqueue(pcm);
            while (_frames.Count > MaxFrames) _frames.Dequeue();
        }

        // Called on the audio thread; mono in, stereo out because the
        // mixer is stereo — the same sample down each side, weighted
        // per ear by the engine's gains.
        public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public int Read(Span<float> buffer)
        {
            int count = buffer.Length;
            _engine.Gains(_id, out var left, out var right);
            lock (_lock)
            {
                // Playback begins only after StartFrames decoded frames, about 60 ms, have built
                // up. This rule applies again after every dry spell.
                if (!_playing && _frames.Count >= StartFrames) _playing = true;

                int frames = count / 2;
                for (var i = 0; i < frames; i++)
                {
                    float s = 0;
                    if (_playing)
                    {
                        if (_current is null || _position >= _current.Length)
                        {
                            if (_frames.Count == 0)
                            {
                                // The read still returns the full count, filled with silence, so
                                // ReadFully mixing keeps a steady clock.
                                _playing = false; // ran dry — end cleanly, rebuild the lead on resume
                                _current = null;
                            }
                            else
                            {
                                _current = _frames.Dequeue();
                                _position = 0;
                            }
                        }
                        if (_current is not null) s = _current[_position++];
                    }
                    // Glide towards the target rather than jumping — the
                    // gains are recomputed on every read and would
                    // otherwise click as the mix re-balanced.
                    _left += (left - _left) * 0.002f;
                    _right += (right - _right) * 0.002f;
                    buffer[2 * i] = s * _left;
                    buffer[2 * i + 1] = s * _right;
                }
            }
            return count;
        }
    }

    private sealed class Link
    {
        public required UdpClient Udp;
        public required byte[] Key;
        public ulong Token;
    }

    public void Dispose()
    {
        _enabled = false;
        Disconnect();
    }
}
