/*
 * White Knuckle as WKSR sees it: whether it runs, which Steam build is installed, and starting it
 * through Steam with the mod. The game's Steam id is a setting, the environment variable
 * FENRONOR_STEAM_APP; without it the build reads as unknown and LAUNCH GAME says what is missing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FenroNor.Client;

internal static class GameLauncher
{
    private const string ProcessName = "White Knuckle";
    private static readonly string SteamAppId = (Environment.GetEnvironmentVariable("FENRONOR_STEAM_APP") ?? "").Trim();

    /// <summary>The build read for each game path, so the manifest is read once a session.</summary>
    private static readonly Dictionary<string, string> Builds = new();

    public static bool IsRunning()
    {
        var found = Process.GetProcessesByName(ProcessName);
        foreach (var p in found) p.Dispose();
        return found.Length > 0;
    }

    /// <summary>The Steam build id from the game's app manifest, or "" when it cannot be read.</summary>
    public static string FindGameBuild(string? gamePath)
    {
        lock (Builds)
        {
            string key = gamePath ?? "";
            if (!Builds.TryGetValue(key, out var build)) Builds[key] = build = ReadBuild(gamePath);
            return build;
        }
    }

    private static string ReadBuild(string? gamePath)
    {
        if (SteamAppId.Length == 0) return "";
        var libraries = new List<string>();
        // The game's own folder is steamapps/common/<game>, so its manifest is two levels up.
        if (!string.IsNullOrEmpty(gamePath)) libraries.Add(Path.Combine(gamePath, "..", ".."));
        try
        {
            if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string steam)
                libraries.Add(Path.Combine(steam, "steamapps"));
        }
        catch (Exception e) when (e is PlatformNotSupportedException or System.Security.SecurityException or IOException) { }
        foreach (var dir in libraries)
        {
            try
            {
                string manifest = Path.Combine(dir, $"appmanifest_{SteamAppId}.acf");
                if (!File.Exists(manifest)) continue;
                var m = Regex.Match(File.ReadAllText(manifest), "\"buildid\"\\s+\"(\\d+)\"");
                if (m.Success) return m.Groups[1].Value;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return "";
    }

    /// <summary>Asks Steam to start the game. With a mod manager's BepInEx folder the game is told to
    /// load BepInEx from there; otherwise the BepInEx installed in the game folder loads the mod.
    /// Returns a problem for the player, or null when Steam was asked.</summary>
    public static string? Launch(string? gamePath, string? bepInExRoot, out string? note)
    {
        note = null;
        if (SteamAppId.Length == 0)
            return "The game's Steam id is not set (FENRONOR_STEAM_APP), so WKSR cannot ask Steam to start it. Start White Knuckle from Steam or your mod manager.";
        string args = "";
        if (!string.IsNullOrEmpty(bepInExRoot))
        {
            args = $"--doorstop-enable true --doorstop-target \"{Path.Combine(bepInExRoot, "core", "BepInEx.Preloader.dll")}\"";
            note = $"Starting the game with BepInEx from {bepInExRoot}.";
        }
        try
        {
            Process.Start(new ProcessStartInfo($"steam://run/{SteamAppId}//{args}/") { UseShellExecute = true })?.Dispose();
            return null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return $"Steam could not be started: {e.Message}";
        }
    }
}
