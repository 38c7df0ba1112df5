/*
 * Starts the client: it reads flags, loads the profile's settings, asks for consent if they were
 * unreadable, asks for a name when none is known, picks the official server or the one given by
 * flag, then shows the main window bound to a MainViewModel. A name given with --name skips the
 * welcome dialog and is applied without calling Save. A name chosen in the dialog is saved. A
 * malformed --server value stops startup with an error box.
 */
using System.Globalization;
using System.Windows;
using FenroNor.Protocol;

namespace FenroNor.Client;

/// <summary>Command-line flags let the game be launched separately for standalone testing. Run it twice on
/// one PC with <c>--profile</c>, <c>--name</c> and <c>--mod-port</c>; the latter avoids the two instances
/// fighting over the mod protocol's fixed port.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        string? profile = null, server = null, name = null, joinCode = null, reportUrl = null;
        int? modPort = null;
        bool search = false, tls = false;
        string[] args = e.Args;
        for (int i = 0; i < args.Length; i++)
        {
            // Flags that take a value read the next argument and skip it with i++. When such a
            // flag comes last, its value is null. Unknown arguments are ignored.
            string? next = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--profile": profile = next; i++; break;
                // host[:port], for testing against a locally running server.
                case "--server": server = next; i++; break;
                case "--name": name = next; i++; break;
                // The port is parsed with the invariant culture. A missing or non-numeric value
                // makes int.Parse throw.
                case "--mod-port": modPort = int.Parse(next!, CultureInfo.InvariantCulture); i++; break;
                case "--tls": tls = true; break;
                case "--search": search = true; break;
                case "--join": joinCode = next; i++; break;
                // The server whose web page receives a crash report (used when that server is local).
                case "--report-url": reportUrl = next; i++; break;
            }
        }

        var settings = ClientSettings.Load(profile);
        // Declining consent quits before any window opens.
        if (settings.LoadProblem is not null && !ConfirmNewIdentity(settings)) { Shutdown(); return; }
        if (name is not null) settings.Name = name;
        else if (settings.IsNew || settings.LoadProblem is not null)
        {
            // Under OnLastWindowClose, closing the welcome dialog, the only window so far, would
            // end the app. Explicit mode keeps it running until the default is restored.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var welcome = new WelcomeWindow(settings.Name);
            welcome.ShowDialog();
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            settings.Name = welcome.ChosenName;
            settings.Save();
        }

        if (modPort is { } port) settings.ModPort = port;
        // --server replaces the official endpoint, and --tls and --report-url take effect only
        // with it.
        var endpoint = OfficialServer.Endpoint();
        if (server is not null)
        {
            if (!LobbyCode.TryParseAddress(server, out var host, out int serverPort))
            {
                MessageBox.Show("--server must look like host:port", "WKSR", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }
            endpoint = new ServerEndpoint { Host = host, Port = serverPort, Tls = tls, Custom = true, ReportUrl = reportUrl };
        }
        var viewModel = new MainViewModel(settings, endpoint, search);
        var window = new MainWindow { DataContext = viewModel };
        // Closing the main window also shuts down the view model.
        window.Closed += (_, _) => viewModel.Shutdown();
        window.Show();
        // The join code is applied only after the window is shown.
        if (!string.IsNullOrEmpty(joinCode)) viewModel.JoinFromCommandLine(joinCode);
    }

    /// <summary>An unreadable settings file holds the player's identity, rating and record. Starting a fresh
    /// identity needs explicit consent, and the damaged file is kept aside rather than overwritten.</summary>
    private static bool ConfirmNewIdentity(ClientSettings settings)
    {
        string detail = "Your WKSR settings file could not be read:\n" + settings.FilePath + "\n\n" + settings.LoadProblem
            + "\n\n" + (settings.DamagedCopy is null ? "" : "A copy was saved as:\n" + settings.DamagedCopy + "\n\n")
            + "This file holds your player identity, rating and record. If you continue, a new identity is created and you start again at the default rating.\n\n"
            + "Yes: continue with a new identity.\n"
            + "No: quit, so you can restore or repair the file first.";
        // No is the default button, so only an explicit Yes returns true.
        if (MessageBox.Show(detail, "WKSR", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return false;
        // The fresh settings are saved right away, before a name is chosen.
        settings.Save();
        return true;
    }
}
