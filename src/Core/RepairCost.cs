using System;

namespace EquivalentExchange.Core
{
    public static class RepairCost
    {
        // Item value scaled by the repaired fraction, rounded up and floored at 1.
        public static long FromItemValue(long fullValue, double fraction)
        {
            if (fullValue <= 0 || fraction <= 0) return 0;
            // Fractions above 1 bill the full value.
            double safeFraction = Math.Min(1.0, fraction);
            double value = fullValue * safeFraction;
            if (value >= 9223372036854775808d) return long.MaxValue;
            // For example, 250 × 0.3 = 75. Also, 5 × 0.01 = 0.05, which is charged as 1.
            return Math.Max(1L, (long)Math.Ceiling(value));
        }

        /// <summary>Fraction-based repair bill: fraction-weighted item value, floored at
        /// 1 whenever any repair happened.</summary>
        public static long FromRestoredValue(long fullValue, float restored, float maxDurability)
        {
            if (restored <= 0f || maxDurability <= 0f) return 0;
            // The restored amount is billed as the missing fraction it repaired.
            return FromItemValue(fullValue, MissingFraction(restored, maxDurability));
        }

        public static double MissingFraction(float missingHealth, float maxHealth)
        {
            if (missingHealth <= 0f || maxHealth <= 0f) return 0;
            return Math.Min(1d, missingHealth / (double)maxHealth);
        }

        /// <summary>Repair cost as an item's build cost scaled by the missing fraction.</summary>
        public static long FromBuildCost(long buildCost, float missingHealth, float maxHealth)
        {
            double fraction = MissingFraction(missingHealth, maxHealth);
            if (fraction <= 0) return 0;
            // A non-positive build cost still charges 1 because health was restored.
            if (buildCost <= 0) return 1L; // repair still happened
            double raw = buildCost * fraction;
            if (raw >= 9223372036854775808d) return long.MaxValue;
            return Math.Max(1L, (long)Math.Ceiling(raw));
        }

        /// Cost of the repair paid per point of health restored, floored at 1.
        public static long PerHealth(float missingHealth, double emcPerHealth)
        {
            if (missingHealth <= 0f) return 0;
            // A negative rate counts as 0, but any missing health is still charged at least 1. For
            // example, 12.5 × 2 = 25.
            double raw = missingHealth * Math.Max(0d, emcPerHealth);
            if (double.IsNaN(raw) || double.IsInfinity(raw) || raw >= 9223372036854775808d)
                return long.MaxValue;
            return Math.Max(1L, (long)Math.Ceiling(raw));
        }
    }
}
