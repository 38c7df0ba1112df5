using System;
using System.Collections.Generic;

namespace FenroNor.Protocol;

/// <summary>Keys a route's splits so a level reached more than once gets its own
/// key per visit: the first keeps the plain name, later ones add "#n".</summary>
public static class SplitKeys
{
    public static string Key(string level, int occurrence)
    {
        string name = level ?? "";
        // Occurrence 1 or less keeps the plain name. For example, ("A",2) gives "A#2".
        return occurrence > 1 ? name + "#" + occurrence : name;
    }

    public static List<string> Build(IEnumerable<string> levelsInOrder)
    {
        var seen = new Dictionary<string, int>();
        var keys = new List<string>();
        foreach (string level in levelsInOrder)
        {
            string name = level ?? "";
            // TryGetValue sets count to 0 for a name not yet seen, so the first visit becomes 1.
            seen.TryGetValue(name, out int count);
            // A null level is keyed the same as "". For example, [A,B,A] gives A, B, A#2.
            seen[name] = ++count;
            keys.Add(Key(name, count));
        }
        return keys;
    }
}

/// <summary>Live shape of one racer for ordering and display. Times are race
/// time, which is also the host's clock, so nothing is compared across machines.</summary>
public sealed class RacerProgress
{
    public string Name = "";
    public int Racer;
    public readonly List<string> Route = new List<string>();
    public readonly List<int> RouteMs = new List<int>();
    public readonly List<string> Regions = new List<string>();
    public bool Finished;
    public int FinishMs = -1;
    public int FinishOrder;       // host's arrival order; breaks equal times
    public bool Out;
    public int OutMs = -1;
    public bool Disqualified;

    public int Levels
    {
        get { return Route.Count; }
    }

    public int LastMs
    {
        get { return RouteMs.Count > 0 ? RouteMs[RouteMs.Count - 1] : 0; }
    }

    public bool Done
    {
        get { return Finished || Out || Disqualified; }
    }

    /// <summary>True while the racer is still going and their latest region is a shortcut.</summary>
    public bool OnShortcut
    {
        get { return !Done && Regions.Count > 0 && Standings.IsShortcut(Regions[Regions.Count - 1]); }
    }

    public void AddSplit(string level, string region, int timeMs)
    {
        Route.Add(level ?? "");
        Regions.Add(region ?? "");
        RouteMs.Add(timeMs);
    }
}

public static class Standings
{
    // Regions that count as shortcuts, matched without regard to case. The reserved
    // `shortcut` region covers builds that report nothing more specific.
    private static readonly string[] ShortcutRegions = { "shortcut", "Tangled Sink", "Expulsion Chute", "Rotten Duct", "Hadal Diver" };

    public static bool IsShortcut(string region)
    {
        if (string.IsNullOrEmpty(region)) return false;
        foreach (string r in ShortcutRegions)
        {
            // The region is trimmed, so padded names still match.
            if (string.Equals(r, region.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public static bool SameRoute(RacerProgress a, RacerProgress b)
    {
        // Routes agree when every level both racers have reached matches,
        // position by position.
        int shared = Math.Min(a.Route.Count, b.Route.Count);
        for (int i = 0; i < shared; i++)
        {
            if (!string.Equals(a.Route[i], b.Route[i], StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    /// <summary>Negative when <paramref name="a"/> places ahead of <paramref name="b"/>.</summary>
    public static int Compare(RacerProgress a, RacerProgress b, int nowMs)
    {
        if (a.Disqualified != b.Disqualified) return a.Disqualified ? 1 : -1;
        if (a.Finished != b.Finished) return a.Finished ? -1 : 1;
        // Finishers with equal times and no arrival order drop through to the route rules.
        if (a.Finished)
        {
            if (a.FinishMs != b.FinishMs) return a.FinishMs.CompareTo(b.FinishMs);
            // Equal times are broken by the host's arrival order when it has one.
            if (a.FinishOrder > 0 && b.FinishOrder > 0) return a.FinishOrder.CompareTo(b.FinishOrder);
        }
        if (SameRoute(a, b))
        {
            // On the same route, more cleared levels ranks higher.
            if (a.Levels != b.Levels) return b.Levels.CompareTo(a.Levels);
            // Same level count: whoever got there first leads.
            int cmp = a.LastMs.CompareTo(b.LastMs);
            if (cmp != 0) return cmp;
        }
        else
        {
            // A racer who is out never outranks one still going; between two who
            // are out, the longer-alive leads.
            if (a.Out != b.Out) return a.Out ? 1 : -1;
            // The cases pass through here without returning, to the final Out check and then the
            // racer number.
            if (a.Out && a.OutMs != b.OutMs) return b.OutMs.CompareTo(a.OutMs);
            // Otherwise more levels leads.
            if (a.Levels != b.Levels) return b.Levels.CompareTo(a.Levels);
        }
        if (a.Out != b.Out) return a.Out ? 1 : -1;
        // nowMs is never read, so ordering does not depend on the clock.
        return a.Racer.CompareTo(b.Racer);
    }

    /// <summary>Racers in placing order; racers that compare equal keep their input order.</summary>
    public static List<RacerProgress> Rank(IEnumerable<RacerProgress> racers, int nowMs)
    {
        var list = new List<RacerProgress>();
        foreach (var r in racers)
        {
            int i = list.Count;
            while (i > 0 && Compare(r, list[i - 1], nowMs) < 0) i--;
            list.Insert(i, r);
        }
        return list;
    }

    public static string Ordinal(int place)
    {
        int v = place % 100;
        // Checking 11 to 13 first gives 11th, 12th and 13th, including 111th.
        string suffix = v is 11 or 12 or 13 ? "th" :
            (place % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return place + suffix;
    }
}
