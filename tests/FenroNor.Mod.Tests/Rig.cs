using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using FenroNor.Protocol;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenroNor.Mod.Tests;

// The game with the race mod loaded on the stand-in host's frame loop, and a loopback listener
// in WKSR's place. For matches a test sends what a server would; practice runs go through the
// protocol's SoloHost as WKSR runs them.
internal sealed class Rig : IDisposable
{
    public readonly GameHost Host;
    public readonly List<Message> FromMod = new();
    public readonly string Root = Path.Combine(Path.GetTempPath(), "fenronor-" + Guid.NewGuid().ToString("N"));
    private readonly HashSet<Message> _taken = new();
    private readonly ConcurrentQueue<Message> _inbox = new();
    private TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly int _port;
    private bool _listening = true;
    private TcpClient _client;
    private SoloHost _solo;

    public Rig(bool connect = true)
    {
        _listener.Start();
        _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Host = new GameHost(Root, _port);
        // Until Accept, nothing listens on the port.
        if (!connect)
        {
            _listener.Stop();
            _listening = false;
        }
        Frames(2);
        if (connect) Accept();
    }

    public string Hud => string.Join("\n", Host.Hud());
    public Guid PracticeId => _solo.Match.MatchId;

    public void Accept()
    {
        if (!_listening)
        {
            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Start();
            _listening = true;
        }
        var pending = _listener.AcceptTcpClientAsync();
        Until(() => pending.IsCompleted);
        _client = pending.Result;
        var stream = _client.GetStream();
        new Thread(() =>
        {
            try
            {
                byte[] payload;
                while ((payload = FrameIO.ReadFrame(stream)) != null) _inbox.Enqueue(MessageCodec.Decode(payload));
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        Wait<ModKeys>();
    }

    public void Drop() => _client.Close();
    public void Send(Message message) => SendRaw(MessageCodec.Encode(message));
    public void SendRaw(byte[] payload) => FrameIO.WriteFrame(_client.GetStream(), payload);

    // A practice run as WKSR starts one: the mark, then SoloHost's MatchFound.
    public void Practice(int seed, MatchRules rules = MatchRules.None)
    {
        _solo = new SoloHost(seed, rules, "Ann", 1500, null, Now, ToMod);
        Send(_solo.Mark());
        _solo.Start();
    }

    // WKSR turns the host's go time into a countdown for the game.
    private void ToMod(Message message) => Send(message is MatchStart start
        ? new StartCountdown { MatchId = start.MatchId, MsUntilGo = (int)Math.Max(0, start.GoServerTimeMs - Now()) }
        : message);

    private static long Now() => Environment.TickCount64;

    public string Say(string line)
    {
        var answer = Host.Do(line);
        Frame();
        return answer;
    }

    public void Frame()
    {
        Host.Frame();
        Thread.Sleep(2);
        while (_inbox.TryDequeue(out var message))
        {
            FromMod.Add(message);
            // A restarted practice run is a new one on the next seed.
            if (_solo != null && message is PracticeRestart) Practice(_solo.Match.Seed + 1, _solo.Match.Rules);
            else _solo?.OnMessage(message);
        }
        _solo?.Tick();
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Frame();
    }

    public void Until(Func<bool> done, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "Timed out. The HUD shows:\n" + Hud);
            Frame();
        }
    }

    public void WaitHud(string text) => Until(() => Hud.Contains(text));

    // The first message of this type not taken yet.
    public T Wait<T>(Func<T, bool> match = null) where T : Message
    {
        T found = null;
        Until(() => (found = FromMod.OfType<T>().FirstOrDefault(m => !_taken.Contains(m) && (match == null || match(m)))) != null);
        _taken.Add(found);
        return found;
    }

    public bool Sent<T>(Func<T, bool> match = null) where T : Message => FromMod.OfType<T>().Any(m => match == null || match(m));

    // From the menu to GO: the run starts by itself and its world is reported; a match is announced
    // first and counted down here, a practice run is counted down by SoloHost.
    public MatchReady Race(MatchFound match = null)
    {
        if (match != null) Send(match);
        var ready = Wait<MatchReady>();
        if (match != null) Send(new StartCountdown { MatchId = match.MatchId, MsUntilGo = 0 });
        Wait<SplitReached>(s => s.Index == 0);
        return ready;
    }

    public static MatchFound Duel(int seed = 4242, MatchRules rules = MatchRules.None) => new()
    {
        MatchId = Guid.NewGuid(), Seed = seed, OpponentName = "Bob", OpponentRating = 1510, Rules = rules, Mode = MatchMode.Duel, YourRacer = 0,
    };

    public static string Level(int index) => WorldLoader.instance.GetCurrentBranch().levelTracker[index].GetLevel().levelName;

    public void Dispose()
    {
        Host.Dispose();
        new Harmony(PluginInfo.Guid).UnpatchAll(PluginInfo.Guid);
        _client?.Close();
        _listener.Stop();
        try { Directory.Delete(Root, true); }
        catch (IOException) { }
    }
}
