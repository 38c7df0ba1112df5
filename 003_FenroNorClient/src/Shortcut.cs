/*
 * Makes the desktop link that opens WKSR without the game. The .lnk file is written by the
 * Windows Script Host's shell object, so a COM failure reaches the caller as COMException.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace FenroNor.Client;

internal static class Shortcut
{
    /// <summary>Where a link called <paramref name="name"/> lies on the player's desktop.</summary>
    public static string OnDesktop(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");

    public static void Create(string linkPath, string targetExe, string description)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new COMException("The Windows Script Host is not available.");
        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            dynamic link = shell.CreateShortcut(linkPath);
            link.TargetPath = targetExe;
            link.WorkingDirectory = Path.GetDirectoryName(targetExe);
            link.Description = description;
            link.IconLocation = targetExe + ",0";
            link.Save();
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
