using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FenroNor.Protocol;

namespace FenroNor.Client;

/// <summary>
/// Every seed's best recorded run, kept on disk for practice: one file per seed,
/// replaced only by a better run, with the number of seeds kept bounded.
/// </summary>
internal sealed class PracticeStore(string dir)
{
    /// <summary>At most this many seeds are kept.</summary>
    public const int MaxSeeds = 100;

    public static PracticeStore For(string settingsPath)
    {
        string tag = Path.GetFileNameWithoutExtension(settingsPath);
        // A settings file named "client.x" gives the tag ".x", so "practice.x" stays apart from
        // other settings; any other name shares "practice".
        tag = tag.StartsWith("client.", StringComparison.Ordinal) ? tag["client".Length..] : "";
        return new PracticeStore(Path.Combine(Path.GetDirectoryName(settingsPath)!, $"practice{tag}"));
    }

    /// <summary>
    /// Invariant culture keeps the file name free of locale digit grouping or signs, so each seed
    /// always maps to the same file.
    /// </summary>
    private string PathFor(int seed) => Path.Combine(dir, $"seed{seed.ToString(CultureInfo.InvariantCulture)}.wkrun");

    public RunRecording? Load(int seed)
    {
        try
        {
            string p = PathFor(seed);
            if (!File.Exists(p)) return null;
            var run = RunRecording.FromBytes(File.ReadAllBytes(p));
            // A file whose recorded seed differs from its name is treated as absent, so it can be
            // replaced.
            return run.Seed == seed ? run : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ProtocolException)
        {
            // An unreadable or corrupt file counts as no best run, so the next recorded run
            // replaces it.
            return null;
        }
    }

    public bool SaveIfBest(RunRecording run)
    {
        // Load returns null for missing or bad files, so IsBetterThan must accept null.
        if (!run.IsBetterThan(Load(run.Seed))) return false;
        Directory.CreateDirectory(dir);
        string path = PathFor(run.Seed), tmp = path + ".tmp";
        // Writing a temporary file and then moving it over leaves the old best intact if the write
        // fails partway.
        File.WriteAllBytes(tmp, run.ToBytes());
        File.Move(tmp, path, overwrite: true);
        // Pruning follows the save, so the file just written is newest and survives.
        Prune();
        return true;
    }

    /// <summary>Keeps only the most recently written seeds; the rest go, file by file.</summary>
    private void Prune()
    {
        // Order goes by last write time, newest first; everything past the first MaxSeeds entries
        // is deleted.
        var files = new DirectoryInfo(dir).GetFiles("seed*.wkrun").OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
        for (int i = MaxSeeds; i < files.Length; i++)
            try { files[i].Delete(); } catch (IOException) { }
    }
}

// -------- saved replays ---------------------------------------------------------

/// <summary>
/// A finished run kept in its own folder purely for watching: unlike the practice
/// recording above, no better run ever replaces anything here.
/// </summary>
internal sealed class SavedReplay
{
    public string Path;
    public RunRecording Run = null!;
}

internal sealed class ReplayStore(string dir)
{
    public string Folder => dir;

    public static ReplayStore For(string settingsPath)
    {
        string tag = Path.GetFileNameWithoutExtension(settingsPath);
        // Same tag rule as the practice store, so one settings file pairs its practice and replay
        // folders.
        tag = tag.StartsWith("client.", StringComparison.Ordinal) ? tag["client".Length..] : "";
        return new ReplayStore(Path.Combine(Path.GetDirectoryName(settingsPath)!, $"replays{tag}"));
    }

    public string Save(RunRecording run)
    {
        Directory.CreateDirectory(dir);
        // The name uses local time down to the second plus the seed, so it sorts by time in a
        // listing.
        string stamp = run.RecordedUtc.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
            + $"-seed{run.Seed.ToString(CultureInfo.InvariantCulture)}";
        string path = Path.Combine(dir, stamp + ".wkrun");
        // Saves in the same second for the same seed get "-2", "-3" and so on instead of
        // overwriting.
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(dir, $"{stamp}-{n}.wkrun");
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, run.ToBytes());
        File.Move(tmp, path, overwrite: true);
        return path;
    }

    /// <summary>Newest first; files that cannot be read are skipped.</summary>
    public List<SavedReplay> List()
    {
        var saved = new List<SavedReplay>();
        if (!Directory.Exists(dir)) return saved;
        foreach (string p in Directory.GetFiles(dir, "*.wkrun"))
            try { saved.Add(new SavedReplay { Path = p, Run = RunRecording.FromBytes(File.ReadAllBytes(p)) }); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ProtocolException) { }
        // Sorted by the recorded time inside each file, not by file name or write time.
        return saved.OrderByDescending(r => r.Run.RecordedUtc).ToList();
    }

    public void Delete(string path)
    {
        // Only files directly in this folder are deleted.
        if (string.IsNullOrEmpty(path)
            || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)) return;
        if (File.Exists(path)) File.Delete(path);
    }
}
