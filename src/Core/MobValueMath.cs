/*
 * Scales a creature's base price by its star level and a multiplier, and parses per-creature price
 * overrides from a semicolon-separated list. Uses only System types.
 */
using System;
using System.Collections.Generic;

namespace EquivalentExchange.Core
{
    public static class MobValueMath
    {
        /// basePrice * (1 + stars * starBonusPercent/100) * multiplier, rounded up.
        /// Non-positive base yields 0.
        public static long Apply(long basePrice, int stars, double starBonusPercent, double multiplier)
        {
            if (basePrice <= 0) return 0;
            // Negative stars or a negative bonus count as 0; for example, 2 stars at 50 percent
            // give a factor of 2.0.
            double factor = 1.0 + Math.Max(0, stars) * Math.Max(0, starBonusPercent) / 100.0;
            double raw = basePrice * factor * Math.Max(0, multiplier);
            // Non-finite or out-of-range results saturate at long.MaxValue instead of wrapping in
            // the cast.
            if (double.IsNaN(raw) || double.IsInfinity(raw) || raw >= 9.223372036854776E18)
                return long.MaxValue;
            // Rounds up; for example, base 10 with factor 1.25 gives 12.5, which becomes 13.
            return (long)Math.Ceiling(raw);
        }

        /// Parses "Creature=value;..." overrides; malformed entries are skipped.
        public static Dictionary<string, long> ParseOverrides(string raw)
        {
            var r = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw)) return r;
            foreach (var part in raw.Split(';'))
            {
                var kv = part.Split('=');
                // Names and values are trimmed, and names match case-insensitively. A later
                // duplicate overwrites an earlier one, and entries with an empty name, an extra
                // '=', a non-numeric value or a negative value are skipped.
                if (kv.Length == 2 && !string.IsNullOrWhiteSpace(kv[0])
                    && long.TryParse(kv[1].Trim(), out var value) && value >= 0)
                    r[kv[0].Trim()] = value;
            }
            return r;
        }
    }
}
