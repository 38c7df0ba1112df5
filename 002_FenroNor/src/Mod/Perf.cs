using System.Diagnostics;

namespace FenroNor.Mod;

/// <summary>
/// Time spent in the controller's Update, in drawing the HUD and in the spawn seeding prefix,
/// logged every 600 frames when Verbose is on. Marking allocates nothing.
/// </summary>
internal static class Perf
{
    private const int ReportFrames = 600;

    private static long _update, _hud, _seed;
    private static int _frames;

    public static long Start() => Stopwatch.GetTimestamp();
    public static void Update(long mark) => _update += Stopwatch.GetTimestamp() - mark;
    public static void Hud(long mark) => _hud += Stopwatch.GetTimestamp() - mark;
    public static void Seed(long mark) => _seed += Stopwatch.GetTimestamp() - mark;

    public static void Frame()
    {
        if (++_frames < ReportFrames)
        {
            return;
        }
        if (RaceConfig.Verbose)
        {
            Plugin.Log.LogDebug($"Time per frame over {_frames} frames: update {Ms(_update)}, HUD {Ms(_hud)}, "
                + $"seeding {Ms(_seed)} ({SpawnSeeding.SeededCalls} seeded calls this run).");
        }
        _frames = 0;
        _update = _hud = _seed = 0;
    }

    private static string Ms(long ticks) => (ticks * 1000.0 / Stopwatch.Frequency / ReportFrames).ToString("0.000") + " ms";
}
