namespace EquivalentExchange.Core
{
    /// <summary>Pure text shaping for crafting buttons: the count prefix and an
    /// optional total price, which can be recognised and stripped again.</summary>
    public static class CraftButtonLabel
    {
        /// <summary>
        /// Matches "x3", "х3 (120 EMC)" and "x3 &lt;color=…&gt;(120 EMC)&lt;/color&gt;", and
        /// nothing more.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex OwnPattern = new System.Text.RegularExpressions.Regex(
            "^[хx]\\d+(?:\\s*(?:<color=[^>]*>)?\\(\\d+\\s*EMC\\)(?:</color>)?)?$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        private static readonly System.Text.RegularExpressions.Regex PriceSuffix = new System.Text.RegularExpressions.Regex(
            "\\s*(?:<color=[^>]*>)?\\(\\d+\\s*EMC\\)(?:</color>)?\\s*$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        // RU renders the level as the Cyrillic "х" (U+0445); the Latin "x" stays for EN.
        public static string Prefix => Loc.IsRussian ? "х" : "x";

        public static string Count(int multiplier)
        {
            // Multipliers below 1 are shown as 1.
            return Prefix + System.Math.Max(1, multiplier);
        }

        public static string CountWithPrice(int multiplier, long? cost, bool affordable)
        {
            var count = Count(multiplier);
            // A null or non-positive cost shows only the count.
            if (!cost.HasValue || cost.Value <= 0)
            {
                return count;
            }
            return affordable
                ? count + " (" + cost.Value + " EMC)"
                : count + " <color=#FF6A6A>(" + cost.Value + " EMC)</color>";
        }

        // Either prefix, optionally followed by a price that may be coloured.
        public static bool IsOwn(string text)
        {
            return !string.IsNullOrEmpty(text) && OwnPattern.IsMatch(text.Trim());
        }

        public static string StripPrice(string text)
        {
            // Removes only a trailing price. For example, "x3 (120 EMC)" becomes "x3".
            return string.IsNullOrEmpty(text) ? string.Empty : PriceSuffix.Replace(text, string.Empty);
        }
    }
}
