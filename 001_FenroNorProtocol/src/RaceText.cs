using System;

namespace FenroNor.Protocol;

/// <summary>
/// Rewords a death line for the other racers who see it.
/// </summary>
public static class DeathText
{
    /// <summary>Every second-person word becomes a third-person one, keeping its
    /// capitalisation; everything else passes through. Idempotent, so both sides
    /// can apply it.</summary>
    public static string ForOthers(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        string[] words = text.Split(' ');
        for (int i = 0; i < words.Length; i++)
        {
            string w = words[i];
            // Only trailing . , ! and ? are split off. Other punctuation stops the match.
            string core = w.TrimEnd('.', ',', '!', '?');
            string tail = w.Substring(core.Length);
            string swap = Swap(core);
            if (swap != null) words[i] = swap + tail;
        }
        return string.Join(" ", words);
    }

    private static string Swap(string word)
    {
        string swap = word.ToLowerInvariant() switch
        {
            "your" => "their",
            "yours" => "theirs",
            "yourself" => "themselves",
            "you" => "they",
            _ => null,
        };
        if (swap == null) return null;
        // All-caps words stay all-caps, for example YOU becomes THEY. A single capital "Y" also
        // counts as all-caps.
        if (word == word.ToUpperInvariant()) return swap.ToUpperInvariant();
        if (char.IsUpper(word[0])) return char.ToUpperInvariant(swap[0]) + swap.Substring(1);
        return swap;
    }
}

/// <summary>Player-facing names for the rule bits, so every client words them alike.</summary>
public static class RulesText
{
    /// <summary>"No modifiers", or the words that are in force — "Artifact bans,
    /// curated seeds (food, perks)". Curated seeds name whichever pieces are on
    /// when only some of them are.</summary>
    public static string Describe(MatchRules rules)
    {
        var words = new System.Collections.Generic.List<string>();
        if ((rules & MatchRules.ArtifactBans) != 0) words.Add("artifact bans");
        var curated = rules & MatchRules.CuratedSeeds;
        // Only when all of the curated bits are set is the plain wording used. For example, food
        // alone gives "curated seeds (food)".
        if (curated == MatchRules.CuratedSeeds) words.Add("curated seeds");
        else if (curated != MatchRules.None)
        {
            var kinds = new System.Collections.Generic.List<string>();
            if ((curated & MatchRules.DeepStorageFood) != 0) kinds.Add("food");
            if ((curated & MatchRules.GuaranteedPerks) != 0) kinds.Add("perks");
            if ((curated & MatchRules.GuaranteedItems) != 0) kinds.Add("items");
            words.Add("curated seeds (" + string.Join(", ", kinds) + ")");
        }
        if (words.Count == 0) return "No modifiers";
        string joined = string.Join(", ", words);
        // Only the first letter of the joined text is capitalised.
        return char.ToUpperInvariant(joined[0]) + joined.Substring(1);
    }

    public static string Mode(MatchMode mode) => mode == MatchMode.Party ? "Party" : "1v1";
}
