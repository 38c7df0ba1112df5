using System.Windows.Input;
using System.Windows.Media;

namespace FenroNor.Client;

/// <summary>One row in the lobby's player list, with its speaking indicator.</summary>
internal sealed class LobbyMemberRow : ObservableObject
{
    private bool _speaking;
    public string Name { get; set; }
    /// <summary>Name alone, without the "+party" detail.</summary>
    public string PlainName { get; set; }
    public string Detail { get; set; }
    public Brush Brush { get; set; }

    /// <summary>Muting someone else only; a row for yourself shows no button.</summary>
    public bool CanMute { get; set; }
    public ICommand? MuteCommand { get; set; }
    private bool _muted;

    public bool Muted
    {
        get => _muted;
        // MuteText derives from Muted and is raised only when the value actually changes.
        set { if (Set(ref _muted, value)) Raise(nameof(MuteText)); }
    }

    public string MuteText => _muted ? "MUTED" : "MUTE";

    public bool Speaking
    {
        get => _speaking;
        // SpeakText is ">" while speaking and empty otherwise; it is raised only on a real change.
        set { if (Set(ref _speaking, value)) Raise(nameof(SpeakText)); }
    }

    public string SpeakText => _speaking ? ">" : "";
}

/// <summary>
/// A display-only standings row; Place is preformatted text, not a number.
/// </summary>
internal sealed class StandingRow
{
    public string Place { get; set; }
    public string Name { get; set; }
    public string Detail { get; set; }
    public Brush Brush { get; set; }
}

internal sealed class ChatLine
{
    public string Text { get; set; }
    public Brush Brush { get; set; }
}
