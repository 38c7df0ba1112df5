using System;
using System.Collections.Generic;

namespace FenroNor.Protocol
{
    /// <summary>
    /// Which build a client is, folded into the one fingerprint both ends
    /// already compare (<see cref="LoadedMods.BuildTag"/>). The fingerprint
    /// also has to hash each other's mods byte for byte, which is right
    /// there and exactly why a server with different defaults could not race
    /// with this one: same mod, different settings, different key.
    ///
    /// This is only about the game, never about either player. A club name
    /// or a country stays local; it sends nothing anywhere and never leaves
    /// the player's own machine, which is what a profile used to be about.
    /// </summary>
    public static class BuildTag
    {
        public static string Compose(string steamBuild, string modVersion)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(steamBuild))
                parts.Add(steamBuild.StartsWith("steam-", StringComparison.Ordinal)
                    ? steamBuild : "steam-" + steamBuild);
            string mod = ShortVersion(modVersion);
            if (mod.Length > 0) parts.Add("mod-" + mod);
            return string.Join("|", parts);
        }

        /// <summary>
        /// Equal where both sides named that axis. An empty axis is one side
        /// that cannot tell (no Steam at all, no mods readable), which must
        /// not become a rejection on its own.
        /// </summary>
        public static bool Compatible(string mine, string theirs)
        {
            Dictionary<string, string> a = Parse(mine);
            Dictionary<string, string> b = Parse(theirs);
            foreach (KeyValuePair<string, string> pair in a)
            {
                string other;
                if (b.TryGetValue(pair.Key, out other) && other != pair.Value) return false;
            }
            return true;
        }

        /// <summary>
        /// "2026.07.14.1234" names a build day, which is the whole of what
        /// a mistake looks like. The fourth part is this machine's own
        /// counter (week number times a thousand, plus the run's minute,
        /// which keeps it moving under one long-lived process) and should
        /// never have been part of what compatibility compares.
        /// </summary>
        public static string ShortVersion(string version)
        {
            if (string.IsNullOrEmpty(version)) return "";
            string[] parts = version.Trim().Split('.');
            return parts.Length > 3 ? string.Join(".", parts, 0, 3) : version.Trim();
        }

        public static string ModVersion(string tag)
        {
            string value;
            return Parse(tag).TryGetValue("mod", out value) ? value : "";
        }

        private static Dictionary<string, string> Parse(string tag)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(tag)) return result;
            foreach (string part in tag.Split('|'))
            {
                int dash = part.IndexOf('-');
                if (dash > 0 && dash < part.Length - 1) result[part.Substring(0, dash)] = part.Substring(dash + 1);
            }
            return result;
        }
    }
}
