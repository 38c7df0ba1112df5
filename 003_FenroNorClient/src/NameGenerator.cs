/*
 * Suggests display names and checks typed ones. A name is 2 to 24 characters after trimming:
 * letters, digits, spaces and _-.[]()!' only, as the welcome window tells the player.
 */
namespace FenroNor.Client;

internal static class NameGenerator
{
    private const string Allowed = " _-.[]()!'";

    private static readonly string[] First =
    {
        "Swift", "Rusty", "Quiet", "Bold", "Lucky", "Steady", "Grim", "Nimble", "Brave", "Frantic", "Sly", "Iron",
    };

    private static readonly string[] Second =
    {
        "Climber", "Hook", "Grip", "Rope", "Piton", "Ledge", "Knuckle", "Crane", "Rivet", "Spanner", "Gear", "Lantern",
    };

    /// <summary>Two words and a number, such as "Nimble Piton 42".</summary>
    public static string Next() =>
        $"{First[Random.Shared.Next(First.Length)]} {Second[Random.Shared.Next(Second.Length)]} {Random.Shared.Next(10, 100)}";

    /// <summary>The trimmed name, or null when it breaks the rule.</summary>
    public static string? Clean(string text)
    {
        var name = (text ?? "").Trim();
        if (name.Length < 2 || name.Length > 24) return null;
        foreach (char c in name)
            if (!char.IsLetterOrDigit(c) && Allowed.IndexOf(c) < 0) return null;
        return name;
    }
}
