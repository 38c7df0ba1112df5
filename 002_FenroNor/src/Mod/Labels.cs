using FenroNor.Protocol;

namespace FenroNor.Mod;

/// <summary>
/// Level names as the HUD shows them.
/// </summary>
internal static class Labels
{
    /// <summary>
    /// Fits the 180-unit name column of the splits panel.
    /// </summary>
    private const int ShortLength = 20;

    public static string Short(string level)
    {
        var label = RaceFormat.LevelLabel(level);
        return label.Length <= ShortLength ? label : label.Substring(0, ShortLength - 1) + ".";
    }

    public static string At(string level) => "at " + RaceFormat.LevelLabel(level);

    public static string Level(string level) => RaceFormat.LevelLabel(level);
}
