using System;
using System.Diagnostics;
using System.IO;

namespace FenroNor.Mod;

/// <summary>
/// Starts the WKSR companion next to the mod, unless it is already running. The companion is an
/// optional second app; a race works without it. It is launched through Explorer when Explorer
/// is found, otherwise directly through the shell.
/// </summary>
internal static class ClientStarter
{
    private const string ClientExe = "WKSR.exe";

    public static void OpenIfInstalled(string? pluginPath)
    {
        try
        {
            if (!RaceConfig.OpenClient.Value || string.IsNullOrEmpty(pluginPath))
            {
                return;
            }
            var dir = Path.GetDirectoryName(pluginPath);
            var exe = dir == null ? null : Path.Combine(dir, ClientExe);
            if (exe == null || !File.Exists(exe))
            {
                return;
            }
            // Matched by process name without the extension, so any process named WKSR counts as
            // running.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ClientExe)).Length > 0)
            {
                return;
            }
            // Passing the path to explorer.exe starts the companion as a separate process tree
            // from the game.
            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            if (File.Exists(explorer))
            {
                // The path is quoted so folders with spaces reach Explorer as one argument.
                Process.Start(new ProcessStartInfo(explorer, "\"" + exe + "\"") { UseShellExecute = false });
            }
            else
            {
                // Fallback starts the companion directly with its own folder as the working
                // directory.
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = dir ?? "" });
            }
            Plugin.Log.LogInfo($"Opened WKSR ({exe}).");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not open WKSR: {e.Message}");
        }
    }
}
