/*
 * The rows the view model fills for the lists: splits of the running match, the match history,
 * saved replays, leaderboard rows and the mod list. Only the split row changes after it is shown,
 * so only it raises changes.
 */
using System.Windows.Input;
using System.Windows.Media;
using FenroNor.Protocol;

namespace FenroNor.Client;

/// <summary>One level of the split table: your time, the other column's time and the gap.</summary>
internal sealed class SplitRow : ObservableObject
{
    private int _index;

    /// <summary>The level key both columns share.</summary>
    public string Key { get; set; } = "";
    public string Level { get; set; } = "";
    /// <summary>The row's number, from 1.</summary>
    public int Index { get => _index; set => Set(ref _index, value); }
    /// <summary>-1 while there is no time.</summary>
    public int YouMs { get; set; } = -1;
    public int OppMs { get; set; } = -1;

    /// <summary>The earlier of the two known times, which orders the rows.</summary>
    public int FirstMs => YouMs < 0 ? OppMs : OppMs < 0 ? YouMs : Math.Min(YouMs, OppMs);

    public string You => YouMs < 0 ? "-" : RaceFormat.Time(YouMs, 2);
    public string Opp => OppMs < 0 ? "-" : RaceFormat.Time(OppMs, 2);
    /// <summary>Your time less the other's: negative is ahead.</summary>
    public string Delta => YouMs < 0 || OppMs < 0 ? "-" : RaceFormat.Delta(YouMs - OppMs, 2);

    /// <summary>Shows times set after the row was added.</summary>
    public void Refresh()
    {
        Raise(nameof(You));
        Raise(nameof(Opp));
        Raise(nameof(Delta));
    }
}

/// <summary>One ended match or run of this session, for MATCH HISTORY and the export.</summary>
internal sealed class RaceRecord
{
    public DateTime When { get; set; }
    public string Opponent { get; set; } = "";
    public int OpponentRating { get; set; }
    public int Seed { get; set; }
    public bool Ranked { get; set; }
    public bool Competitive { get; set; }
    public MatchOutcome Outcome { get; set; }
    public string Reason { get; set; } = "";
    public int YourTimeMs { get; set; }
    public int OpponentTimeMs { get; set; }
    public int OldRating { get; set; }
    public int NewRating { get; set; }
    public List<SplitRow> Splits { get; set; } = new();
    public string? Bans { get; set; }
    /// <summary>A solo run, practice or ranked: OnMatchResult records its solo flag here.</summary>
    public bool Practice { get; set; }
    public bool RankedSolo { get; set; }
    public bool NewBest { get; set; }
    public bool Died { get; set; }
    /// <summary>The place in a party match; 0 otherwise.</summary>
    public int Place { get; set; }
    public int Racers { get; set; }
    public string? Rules { get; set; }

    /// <summary>The result's title, the same one OnMatchResult showed when the run ended.</summary>
    public string Title =>
        Place > 0 ? (Place == 1 ? "1ST PLACE" : $"{Standings.Ordinal(Place).ToUpperInvariant()} OF {Racers}")
        : Outcome switch
        {
            MatchOutcome.Win => RankedSolo ? "FINISHED" : Practice ? (NewBest ? "NEW BEST" : "FINISHED") : "VICTORY",
            MatchOutcome.Loss => Practice ? (Died ? (NewBest && !RankedSolo ? "DIED - FURTHEST YET" : "DIED") : "NOT COUNTED") : "DEFEAT",
            _ => Practice ? "RUN ENDED" : "MATCH ABORTED",
        };

    public string TimeText => YourTimeMs < 0 ? "-" : RaceFormat.Time(YourTimeMs, 2);
}

internal sealed class ReplayRowModel
{
    public string When { get; set; } = "";
    public string Seed { get; set; } = "";
    public string Result { get; set; } = "";
    public string Detail { get; set; } = "";
    public ICommand? PlayCommand { get; set; }
    public ICommand? DeleteCommand { get; set; }
}

internal sealed class BoardRowModel
{
    public string Rank { get; set; } = "";
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public string Detail { get; set; } = "";
    public Brush? Brush { get; set; }
    /// <summary>The row keeps a replay to run against.</summary>
    public bool CanPlay { get; set; }
    public ICommand? PlayCommand { get; set; }
}

internal sealed class ModRowModel
{
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string Status { get; set; } = "";
    public string Where { get; set; } = "";
    public string MarkText { get; set; } = "";
    public Brush? Brush { get; set; }
    /// <summary>Only mod managers mark mods.</summary>
    public bool CanMark { get; set; }
    public ICommand? MarkCommand { get; set; }
}
