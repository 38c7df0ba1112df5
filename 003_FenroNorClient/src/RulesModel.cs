using System;
using FenroNor.Protocol;

namespace FenroNor.Client;

/// <summary>
/// The host's settings for the next match: the mode plus its rules as switches.
/// In Party mode bans do not apply, so that bit is cleared from the rules in effect.
/// </summary>
internal sealed class RulesModel : ObservableObject
{
    private MatchRules _rules;
    private MatchMode _mode;
    private readonly Action<RulesModel>? _changed;

    /// <summary>
    /// <paramref name="showMode"/> is false where the mode picker is not offered at all.
    /// </summary>
    public RulesModel(MatchRules rules, MatchMode mode, bool showMode, Action<RulesModel>? changed)
    {
        // Bits outside MatchRules.All are dropped, so unknown switches from stored settings never
        // reach Rules or IsRanked.
        _rules = rules & MatchRules.All;
        // Any mode other than Party is taken as Duel.
        _mode = mode == MatchMode.Party ? MatchMode.Party : MatchMode.Duel;
        ShowMode = showMode;
        _changed = changed;
    }

    /// <summary>False hides the mode picker.</summary>
    public bool ShowMode { get; private set; }

    public MatchMode Mode
    {
        get => _mode;
        set
        {
            if (_mode == value) return;
            _mode = value;
            RaiseAll();
        }
    }

    /// <summary>
    /// Setting false never changes the mode; the radio button is only re-synced on a later turn via
    /// Later.
    /// </summary>
    public bool IsDuel { get => _mode == MatchMode.Duel; set { if (value) Mode = MatchMode.Duel; else Later(nameof(IsDuel)); } }
    public bool IsParty { get => _mode == MatchMode.Party; set { if (value) Mode = MatchMode.Party; else Later(nameof(IsParty)); } }

    /// <summary>Bans apply only in Duel.</summary>
    public bool BansAvailable => _mode == MatchMode.Duel;

    public bool Bans
    {
        // Reads false in Party even when the stored bit is set, so switching back to Duel restores
        // the host's earlier choice.
        get => BansAvailable && Has(MatchRules.ArtifactBans);
        set => Flag(MatchRules.ArtifactBans, value);
    }

    public bool Curated
    {
        get => (_rules & MatchRules.CuratedSeeds) == MatchRules.CuratedSeeds;
        set { _rules = value ? _rules | MatchRules.CuratedSeeds : _rules & ~MatchRules.CuratedSeeds; RaiseAll(); }
    }

    public bool Food
    {
        get => Has(MatchRules.DeepStorageFood);
        set => Flag(MatchRules.DeepStorageFood, value);
    }

    public bool Perks
    {
        get => Has(MatchRules.GuaranteedPerks);
        set => Flag(MatchRules.GuaranteedPerks, value);
    }

    public bool Items
    {
        get => Has(MatchRules.GuaranteedItems);
        set => Flag(MatchRules.GuaranteedItems, value);
    }

    /// <summary>The rules in effect: Party mode clears bans.</summary>
    public MatchRules Rules => _mode == MatchMode.Party
        ? _rules & ~MatchRules.ArtifactBans
        : _rules;

    /// <summary>The full rule set the host last chose, including switches Party bypasses.</summary>
    public MatchRules Stored => _rules;

    public string Summary => RulesText.Describe(Rules);

    /// <summary>
    /// Ranked needs every switch on in the rules in effect, so Party is never ranked because its
    /// bans bit is cleared.
    /// </summary>
    public bool IsRanked => Rules == MatchRules.All;

    /// <summary>Adopts the given rules.</summary>
    public void Reset(MatchRules rules)
    {
        _rules = rules & MatchRules.All;
        RaiseAll();
    }

    /// <summary>
    /// True if any bit of the flag is set, which for a single-bit flag means the switch is on.
    /// </summary>
    private bool Has(MatchRules flag) => (_rules & flag) != 0;

    private void Flag(MatchRules flag, bool on)
    {
        _rules = on ? _rules | flag : _rules & ~flag;
        RaiseAll();
    }

    /// <summary>
    /// Every dependent property is raised on any change because a mode or switch change can alter
    /// Bans, Rules, Summary and IsRanked together.
    /// </summary>
    private void RaiseAll()
    {
        Raise(nameof(Mode)); Raise(nameof(IsDuel)); Raise(nameof(IsParty)); Raise(nameof(BansAvailable));
        Raise(nameof(Bans)); Raise(nameof(Curated)); Raise(nameof(Food));
        Raise(nameof(Perks)); Raise(nameof(Items));
        Raise(nameof(Rules)); Raise(nameof(Summary)); Raise(nameof(IsRanked));
        // The callback runs after all notifications, so it sees the model's final state.
        _changed?.Invoke(this);
    }

    // Unticking a mode's radio button does not change the mode; raising the property
    // again on a later dispatcher turn sets the button back to the model's value.
    private void Later(string name) =>
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Raise(name));
}
