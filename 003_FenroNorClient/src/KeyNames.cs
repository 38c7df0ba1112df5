/*
 * Names the game's hot-keys. The numbers are the game engine's key codes, the ones the protocol's
 * KeyBindings carry (F9 is 290, T is 116). FromKey turns a key pressed in a window into the same
 * code, so the options window can hand the mod a key it reads.
 */
using System.Windows.Input;

namespace FenroNor.Client;

internal static class KeyNames
{
    /// <summary>The keys outside the letter, digit, function-key and keypad-digit ranges.</summary>
    private static readonly (int Code, string Name, Key Key)[] Others =
    {
        (8, "BACKSPACE", Key.Back), (9, "TAB", Key.Tab), (13, "ENTER", Key.Return), (19, "PAUSE", Key.Pause),
        (27, "ESCAPE", Key.Escape), (32, "SPACE", Key.Space), (39, "'", Key.OemQuotes), (44, ",", Key.OemComma),
        (45, "-", Key.OemMinus), (46, ".", Key.OemPeriod), (47, "/", Key.OemQuestion), (59, ";", Key.OemSemicolon),
        (61, "=", Key.OemPlus), (91, "[", Key.OemOpenBrackets), (92, "\\", Key.OemPipe), (93, "]", Key.OemCloseBrackets),
        (96, "`", Key.OemTilde), (127, "DELETE", Key.Delete), (266, "NUM .", Key.Decimal), (267, "NUM /", Key.Divide),
        (268, "NUM *", Key.Multiply), (269, "NUM -", Key.Subtract), (270, "NUM +", Key.Add), (273, "UP", Key.Up),
        (274, "DOWN", Key.Down), (275, "RIGHT", Key.Right), (276, "LEFT", Key.Left), (277, "INSERT", Key.Insert),
        (278, "HOME", Key.Home), (279, "END", Key.End), (280, "PAGE UP", Key.PageUp), (281, "PAGE DOWN", Key.PageDown),
        (301, "CAPS LOCK", Key.CapsLock), (303, "RIGHT SHIFT", Key.RightShift), (304, "LEFT SHIFT", Key.LeftShift),
        (305, "RIGHT CTRL", Key.RightCtrl), (306, "LEFT CTRL", Key.LeftCtrl), (307, "RIGHT ALT", Key.RightAlt),
        (308, "LEFT ALT", Key.LeftAlt), (323, "LEFT MOUSE", Key.None), (324, "RIGHT MOUSE", Key.None),
        (325, "MIDDLE MOUSE", Key.None), (326, "MOUSE 4", Key.None), (327, "MOUSE 5", Key.None),
    };

    public static string Name(int code)
    {
        if (code >= 'a' && code <= 'z') return ((char)(code - 32)).ToString();
        if (code >= '0' && code <= '9') return ((char)code).ToString();
        if (code >= 282 && code <= 296) return $"F{code - 281}";
        if (code >= 256 && code <= 265) return $"NUM {code - 256}";
        foreach (var k in Others)
            if (k.Code == code) return k.Name;
        return $"KEY {code}";
    }

    /// <summary>The game's code for a key pressed in a window, or 0 for a key it has no code for.</summary>
    public static int FromKey(Key key)
    {
        if (key >= Key.A && key <= Key.Z) return 'a' + (key - Key.A);
        if (key >= Key.D0 && key <= Key.D9) return '0' + (key - Key.D0);
        if (key >= Key.F1 && key <= Key.F15) return 282 + (key - Key.F1);
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return 256 + (key - Key.NumPad0);
        foreach (var k in Others)
            if (k.Key == key && key != Key.None) return k.Code;
        return 0;
    }
}
