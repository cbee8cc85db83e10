using System;
using System.Text.RegularExpressions;

namespace EquivalentExchange.Core
{
    // Label format of crafting buttons: "х12" (or "x12" on English clients) plus an
    // optional EMC total — "х4 (480 EMC)". Pure string logic, safe for unit tests.
    public static class CraftButtonLabel
    {
        public static string Prefix => Loc.IsRussian ? "х" : "x";

        public static string Count(int multiplier) => Prefix + Math.Max(1, multiplier);

        public static string CountWithPrice(int multiplier, long? cost, bool affordable)
        {
            string count = Count(multiplier);
            // A missing or non-positive cost shows only the count, with no EMC part.
            if (!cost.HasValue || cost.Value <= 0L)
                return count;
            return affordable
                ? string.Format("{0} ({1} EMC)", count, cost.Value)
                : string.Format("{0} <color=#FF6A6A>({1} EMC)</color>", count, cost.Value);
        }

        // True if the text is a count/price label the mod wrote itself.
        public static bool IsOwn(string text)
        {
            // The text is trimmed first, so surrounding whitespace still matches; the pattern
            // accepts both the Cyrillic 'х' and the Latin 'x'.
            return !string.IsNullOrEmpty(text) && OwnPattern.IsMatch(text.Trim());
        }

        // Recipe name from a button label: own decoration removed, everything else kept.
        public static string StripPrice(string text)
        {
            // Only a trailing "(N EMC)", with or without the colour tag, is removed.
            return string.IsNullOrEmpty(text) ? string.Empty : PriceSuffix.Replace(text, string.Empty);
        }

        private static readonly Regex OwnPattern = new Regex(
            @"^[хx]\d+(?:\s*(?:<color=[^>]*>)?\(\d+\s*EMC\)(?:</color>)?)?$",
            RegexOptions.Compiled);

        private static readonly Regex PriceSuffix = new Regex(
            @"\s*(?:<color=[^>]*>)?\(\d+\s*EMC\)(?:</color>)?\s*$",
            RegexOptions.Compiled);
    }
}
