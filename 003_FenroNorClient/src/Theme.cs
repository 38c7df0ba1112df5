/*
 * The few colours the view model hands to the views for status lines, rows and results. The
 * brushes are frozen, so they can be shared by every window and made before any window exists.
 */
using System.Windows.Media;

namespace FenroNor.Client;

internal static class Theme
{
    public static readonly Brush Good = Make(0x2E, 0x7D, 0x32);
    public static readonly Brush Warn = Make(0xB8, 0x86, 0x0B);
    public static readonly Brush Accent = Make(0x15, 0x65, 0xC0);
    public static readonly Brush Muted = Make(0x75, 0x75, 0x75);
    public static readonly Brush Bad = Make(0xC6, 0x28, 0x28);

    private static Brush Make(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
