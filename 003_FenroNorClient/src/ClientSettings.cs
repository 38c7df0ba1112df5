/*
 * The player's profile on this PC: identity, name, the last choices on every screen, hot-keys and
 * voice settings, kept as JSON under %APPDATA%\WKSR. --profile P keeps a second profile in
 * client.P.json beside the first, so two copies of WKSR can run side by side. A file that cannot
 * be read is copied aside before anything overwrites it, and the caller gets fresh settings with
 * LoadProblem saying why.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using FenroNor.Protocol;

namespace FenroNor.Client;

internal sealed class ClientSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public Guid PlayerId { get; set; }
    /// <summary>The secret that proves the player id to the server: 32 bytes in base64.</summary>
    public string Token { get; set; } = "";
    public string Name { get; set; } = "";
    public int LobbyRules { get; set; } = (int)MatchRules.All;
    public int LobbyMode { get; set; } = (int)MatchMode.Duel;
    public int PracticeRules { get; set; } = (int)MatchRules.All;
    public bool LobbyUnapproved { get; set; }
    public bool SoloUnapproved { get; set; }
    public int GhostOpacity { get; set; } = new ModSettings().GhostOpacityPercent;
    /// <summary>Ready, Forfeit, Splits, Ghost and Chat as the game's key codes; null until the player
    /// sets one, so the game's own keys are taken.</summary>
    public int[]? Keys { get; set; }
    public string? LastModVersion { get; set; }
    /// <summary>The notice version the player confirmed.</summary>
    public string? NoticeSeen { get; set; }
    /// <summary>Chat mutes by name.</summary>
    public List<string> Muted { get; set; } = new();
    /// <summary>The game's folder and a mod manager's BepInEx folder, where the player sets them in the
    /// file; null finds the build through Steam and starts the mod the game folder holds.</summary>
    public string? GamePath { get; set; }
    public string? BepInExRoot { get; set; }
    public bool VoiceEnabled { get; set; }
    /// <summary>The microphone's name; "" is the default microphone.</summary>
    public string? VoiceDevice { get; set; } = "";
    public int VoiceMicVolume { get; set; } = 100;
    public int VoiceOutVolume { get; set; } = 100;
    public bool VoicePushToTalk { get; set; } = true;
    /// <summary>The push-to-talk key as a Windows virtual-key code.</summary>
    public int VoiceKey { get; set; } = VoiceEngine.DefaultPushToTalkKey;
    /// <summary>Voice mutes by name.</summary>
    public List<string> VoiceMuted { get; set; } = new();

    /// <summary>The loopback port the game's mod connects to. Not kept in the file: --mod-port changes
    /// it for one run only, so a test instance never moves the port of a later plain start.</summary>
    [JsonIgnore] public int ModPort { get; set; } = ModHello.DefaultLinkPort;
    [JsonIgnore] public string FilePath { get; private set; } = "";
    /// <summary>No file existed, so this is a new identity.</summary>
    [JsonIgnore] public bool IsNew { get; private set; }
    /// <summary>Why the file could not be read; null when it was read or did not exist.</summary>
    [JsonIgnore] public string? LoadProblem { get; private set; }
    /// <summary>Where the unreadable file was copied, or null.</summary>
    [JsonIgnore] public string? DamagedCopy { get; private set; }

    public static ClientSettings Load(string? profile) =>
        Load(profile, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WKSR"));

    /// <summary>Never throws: a missing file gives a new identity, an unreadable one a new identity
    /// with LoadProblem set and the file copied aside.</summary>
    public static ClientSettings Load(string? profile, string folder)
    {
        string path = Path.GetFullPath(Path.Combine(folder, string.IsNullOrEmpty(profile) ? "client.json" : $"client.{profile}.json"));
        if (!File.Exists(path)) return Fresh(path, isNew: true);
        try
        {
            var settings = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllBytes(path), Json)
                ?? throw new JsonException("The file holds no settings.");
            settings.FilePath = path;
            return settings;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            var fresh = Fresh(path, isNew: false);
            fresh.LoadProblem = e.Message;
            fresh.DamagedCopy = CopyAside(path, "damaged");
            return fresh;
        }
    }

    private static ClientSettings Fresh(string path, bool isNew) => new()
    {
        FilePath = path,
        IsNew = isNew,
        PlayerId = Guid.NewGuid(),
        Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
        Name = NameGenerator.Next(),
    };

    /// <summary>Writes a temporary file and moves it over the old one, so a failed write leaves the old
    /// settings whole. A disk that refuses costs only this save.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            string tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(this, Json));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Keeps a copy of the file as it is now, named after <paramref name="tag"/>.</summary>
    public void Backup(string tag) => CopyAside(FilePath, tag);

    private static string? CopyAside(string path, string tag)
    {
        try
        {
            string copy = $"{path}.{tag}-{DateTime.Now:yyyyMMdd-HHmmss}";
            File.Copy(path, copy, overwrite: true);
            return copy;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The token as the 32 bytes the hello carries. A token that is not 32 bytes of base64 is
    /// replaced by a new one, which the next Save keeps.</summary>
    public byte[] TokenBytes()
    {
        try
        {
            var bytes = Convert.FromBase64String(Token ?? "");
            if (bytes.Length == 32) return bytes;
        }
        catch (FormatException) { }
        var token = RandomNumberGenerator.GetBytes(32);
        Token = Convert.ToBase64String(token);
        return token;
    }
}

/// <summary>A match server to connect to.</summary>
internal sealed class ServerEndpoint
{
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public bool Tls { get; init; }
    /// <summary>A test server given by --server: no update check against the store, no privacy page.</summary>
    public bool Custom { get; init; }
    /// <summary>Where a bug report is posted; null turns REPORT BUG off.</summary>
    public string? ReportUrl { get; init; }
}

/// <summary>
/// The official match server. Its address is a setting, the environment variable FENRONOR_SERVER
/// (host or host:port, the port defaulting to the protocol's 47600); unset, it is this machine. It
/// is reached over TLS unless it is this machine, and takes bug reports at https://host/report.
/// </summary>
internal static class OfficialServer
{
    private const string DefaultAddress = "127.0.0.1";

    public static ServerEndpoint Endpoint()
    {
        if (!LobbyCode.TryParseAddress(Environment.GetEnvironmentVariable("FENRONOR_SERVER") ?? "", out var host, out int port))
            LobbyCode.TryParseAddress(DefaultAddress, out host, out port);
        bool local = host == "localhost" || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));
        return new ServerEndpoint { Host = host, Port = port, Tls = !local, Custom = false, ReportUrl = $"https://{host}/report" };
    }
}
