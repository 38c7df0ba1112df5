/*
 * Turns raw level and pickup ids and millisecond counts into display text, and computes a
 * repeatable 32-bit FNV-1a hash. Level labels are cached in a process-wide concurrent dictionary,
 * while item labels and times are formatted fresh on each call. All number formatting uses the
 * invariant culture, so output does not change with the user's locale.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FenroNor.Protocol
{
    /// <summary>Shared display formatting for mod, lobby and spectator clients.</summary>
    public static class RaceFormat
    {
        /// <summary>
        /// Keys compare ordinally. The cache is emptied wholesale once it holds 4096 entries, which
        /// bounds memory without per-entry eviction.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> LevelLabels =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        public static string LevelLabel(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }

            string label;
            if (LevelLabels.TryGetValue(raw, out label))
            {
                return label;
            }

            if (LevelLabels.Count >= 4096)
            {
                LevelLabels.Clear();
            }

            // Stores and returns in one expression. If two threads miss at once, both build the
            // same label and the last write wins.
            return LevelLabels[raw] = BuildLevelLabel(raw);
        }

        private static string BuildLevelLabel(string raw)
        {
            // Strips, in order, a leading M-plus-digits prefix, one area prefix and the interlude
            // marker, then turns underscores and camel case into spaces. Example:
            // M3_Silos_FooBar_Baz becomes FooBar_Baz, then FooBar Baz, then Foo Bar Baz.
            string text = Regex.Replace(raw, "^M\\d+_", "");
            text = Regex.Replace(text, "^(Silos|Pipeworks|Habitation)_", "");
            text = text.Replace("Campaign_Interlude_", "").Replace('_', ' ');
            text = Regex.Replace(text, "(?<=[a-z])(?=[A-Z])", " ");
            return text.Trim();
        }

        /// <summary>Pickup ids read as names, not code: Item_Artifact_MeleeWeapons -> "Melee Weapons".</summary>
        public static string ItemLabel(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }

            string text = Regex.Replace(raw, "^Item_(Artifact_)?", "").Replace('_', ' ');
            return Regex.Replace(text, "(?<=[a-z])(?=[A-Z])", " ").Trim();
        }

        public static string Time(long ms, int decimals = 2)
        {
            if (ms < 0)
            {
                ms = 0;
            }

            // Example: 3723456 ms gives h 1, m 2, s 3 and millis 456, printed as 1:02:03.45.
            // Without hours, 83456 ms prints 1:23.45, with minutes unpadded.
            long seconds = ms / 1000;
            int millis = (int)(ms % 1000);
            long h = seconds / 3600;
            int m = (int)((seconds / 60) % 60);
            int s = (int)(seconds % 60);
            string fraction = Fraction(millis, decimals);
            return h > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}{3}", h, m, s, fraction)
                : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}{2}", m, s, fraction);
        }

        /// <summary>Signed gap: +/-S.ff, or M:SS.ff past a minute.</summary>
        public static string Delta(long ms, int decimals = 2)
        {
            string sign = ms < 0 ? "-" : "+";
            long magnitude = Math.Abs(ms);
            // Below a minute only whole seconds and the fraction print, so -1500 gives -1.50. From
            // 60000 up the sign is prefixed to Time, so 61234 gives +1:01.23.
            if (magnitude < 60000)
            {
                return sign + (magnitude / 1000).ToString(CultureInfo.InvariantCulture)
                    + Fraction((int)(magnitude % 1000), decimals);
            }

            return sign + Time(magnitude, decimals);
        }

        private static string Fraction(int millis, int decimals)
        {
            if (decimals <= 0)
            {
                return string.Empty;
            }

            // Always three digits, then cut, so decimals truncate rather than round: 456 with 2
            // decimals is .45, and decimals above 3 give all three digits.
            string text = millis.ToString("000", CultureInfo.InvariantCulture);
            return "." + text.Substring(0, Math.Min(3, decimals));
        }
    }

    /// <summary>
    /// FNV-1a, 32-bit. BCL string hashing is randomised per process, so a content id for a solo PB has
    /// to be computable the same way tomorrow — and in every language that might verify one later.
    /// </summary>
    public static class Fnv1a
    {
        public const uint Offset = 2166136261;

        public static uint Add(uint hash, string value)
        {
            if (value != null)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    // Each UTF-16 char is XORed in whole rather than split into bytes, so any
                    // other implementation must hash code units the same way.
                    hash ^= value[i];
                    hash *= 16777619;
                }
            }

            return Mix(hash, 0xff); // terminator, so "ab","c" differs from "a","bc"
        }

        public static uint Add(uint hash, int value)
        {
            // Four bytes, low first, with no terminator because the width is fixed.
            for (int i = 0; i < 4; i++)
            {
                hash = Mix(hash, (byte)(value >> (8 * i)));
            }

            return hash;
        }

        private static uint Mix(uint hash, byte value)
        {
            hash ^= value;
            hash *= 16777619;
            return hash;
        }
    }
}
