/*
 * Holds every setting as a static field and stays empty until Bind fills it, so Bind has to run
 * before anything reads these entries; Plugin.Awake calls it right after setting up the log.
 * LocalLink.Keys reads the key entries each time it connects and sends them to WKSR. ApplyKeys
 * writes the bindings WKSR sends back into the same entries. ParseGhostColor turns the text
 * setting into a Unity colour.
 */
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using FenroNor.Protocol;

namespace FenroNor.Mod;

/// <summary>
/// The mod's settings in its BepInEx config file. Keys are Unity key codes with the protocol's
/// defaults; CheatsAllowed and Verbose are read once at start.
/// </summary>
internal static class RaceConfig
{
    /// <summary>
    /// The fallback for ghost colour text that cannot be parsed; it is close to the "#B3E6FF"
    /// default.
    /// </summary>
    private static readonly Color DefaultGhostColor = new Color(0.7f, 0.9f, 1f);

    public static ConfigEntry<bool> OpenClient;
    public static ConfigEntry<int> LinkPort;
    public static ConfigEntry<bool> AutoStartFromMenu;
    public static ConfigEntry<KeyCode> JoinKey;
    public static ConfigEntry<KeyCode> ForfeitKey;
    public static ConfigEntry<KeyCode> SplitsKey;
    public static ConfigEntry<KeyCode> GhostKey;
    public static ConfigEntry<KeyCode> ChatKey;
    public static ConfigEntry<bool> ShowSplits;
    public static ConfigEntry<bool> ShowGhost;
    public static ConfigEntry<int> SplitRows;
    public static ConfigEntry<int> UpcomingSplits;
    public static ConfigEntry<float> HudScale;
    public static ConfigEntry<string> GhostColor;
    public static ConfigEntry<float> GhostOpacity;
    public static ConfigEntry<bool> AutoScreenshots;
    public static bool CheatsAllowed { get; private set; }
    public static bool Verbose { get; private set; }

    public static void Bind(ConfigFile config)
    {
        // A new KeyBindings supplies the protocol's default key codes, cast to KeyCode, so the
        // config file starts with the same keys WKSR assumes.
        var keys = new KeyBindings();
        OpenClient = config.Bind("General", "OpenClient", true, "Start WKSR.exe from the plugin folder when the game starts.");
        LinkPort = config.Bind("General", "LinkPort", ModHello.DefaultLinkPort, "TCP port WKSR listens on for the game (WKSR's ModPort).");
        AutoStartFromMenu = config.Bind("General", "AutoStartFromMenu", true, "Start a new match's run from the menu without the join key.");
        JoinKey = config.Bind("Keys", "JoinKey", (KeyCode)keys.Ready, "Start or join the run, report ready, restart a practice run.");
        ForfeitKey = config.Bind("Keys", "ForfeitKey", (KeyCode)keys.Forfeit, "Press twice to forfeit.");
        SplitsKey = config.Bind("Keys", "SplitsKey", (KeyCode)keys.Splits, "Show or hide the splits panel.");
        GhostKey = config.Bind("Keys", "GhostKey", (KeyCode)keys.Ghost, "Show or hide the rival ghosts.");
        ChatKey = config.Bind("Keys", "ChatKey", (KeyCode)keys.Chat, "Open the race chat.");
        ShowSplits = config.Bind("HUD", "ShowSplits", true, "Splits panel visible.");
        ShowGhost = config.Bind("HUD", "ShowGhost", true, "Rival ghosts visible.");
        SplitRows = config.Bind("HUD", "SplitRows", 4, "Finished splits shown in a one-on-one.");
        UpcomingSplits = config.Bind("HUD", "UpcomingSplits", 2, "Upcoming splits shown in a one-on-one.");
        HudScale = config.Bind("HUD", "HudScale", 1f, "HUD size; 1.5 draws everything half as large again.");
        GhostColor = config.Bind("HUD", "GhostColor", "#B3E6FF", "Ghost colour as #RRGGBB.");
        GhostOpacity = config.Bind("HUD", "GhostOpacity", 0.45f, "Ghost opacity from 0 to 1.");
        AutoScreenshots = config.Bind("Debug", "AutoScreenshots", false, "Save HUD screenshots to BepInEx/FenroNor-screenshots.");
        // Only the value is kept, not the entry, so a change to the file takes effect at the next
        // start.
        CheatsAllowed = config.Bind("Debug", "CheatsAllowed", false, "Leave cheats unflagged and allowed in race worlds.").Value;
        Verbose = config.Bind("Debug", "Verbose", false, "Log debug lines and frame times.").Value;
    }

    /// <summary>
    /// The key codes arrive as plain ints and are cast straight to KeyCode with no range check.
    /// </summary>
    public static void ApplyKeys(KeyBindings keys)
    {
        JoinKey.Value = (KeyCode)keys.Ready;
        ForfeitKey.Value = (KeyCode)keys.Forfeit;
        SplitsKey.Value = (KeyCode)keys.Splits;
        GhostKey.Value = (KeyCode)keys.Ghost;
        ChatKey.Value = (KeyCode)keys.Chat;
    }

    /// <summary>
    /// The alpha is left at 1; the opacity setting replaces it.
    /// </summary>
    public static Color ParseGhostColor()
    {
        // A null setting counts as empty and then fails the length check. TrimStart drops every
        // leading '#', so " ##b3e6ff " becomes "b3e6ff".
        var text = (GhostColor.Value ?? "").Trim().TrimStart('#');
        // The six-digit rule turns away short forms such as "FFF" and eight-digit forms with
        // alpha. Six hex digits always fit in an int.
        if (text.Length != 6 || !int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return DefaultGhostColor;
        }
        // Shifts bind tighter than &, so "B3E6FF" gives 0xB3=179, 0xE6=230 and 0xFF=255, which is
        // about (0.702, 0.902, 1).
        return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
    }
}
