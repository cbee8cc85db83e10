using System;

namespace EquivalentExchange.Core
{
    // Repair priced as a share of the ORIGINAL build cost: the cost is buildCost
    // scaled by how much health is missing, so a bigger break costs more and a
    // full repair the whole build cost.
    // No engine calls: safe for unit tests. Floats are plain math.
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

        // Missing fraction in 0..1: how much of the health is gone. A deficit
        // above max_health clamps to 1.
        public static double MissingFraction(float missingHealth, float maxHealth)
        {
            // A non-positive deficit or max health counts as nothing missing.
            if (missingHealth <= 0f || maxHealth <= 0f)
                return 0.0;
            double fraction = missingHealth / (double)maxHealth;
            return fraction > 1.0 ? 1.0 : fraction;
        }

        // buildCost * missing fraction, rounded UP. Any strictly positive repair is
        // worth at least 1 EMC: floor division would otherwise price a small break
        // of a cheap piece at 0.
        // buildCost <= 0 (unpriced pieces) falls back to the 1 EMC floor.
        // Overflow yields long.MaxValue instead of wrapping to a free repair.
        public static long FromBuildCost(long buildCost, float missingHealth, float maxHealth)
        {
            double fraction = MissingFraction(missingHealth, maxHealth);
            if (fraction <= 0.0)
                return 0L; // Nothing to repair — never a phantom 1 EMC.
            if (buildCost <= 0L)
                return 1L; // Build cost unknown: 1 EMC per repair event.

            // Example: build cost 40 with 25 of 100 health missing gives 10; 1 missing gives 0.4,
            // charged as 1.
            double exact = buildCost * fraction;
            if (exact >= 9.2233720368547758E18)
                return long.MaxValue;
            return Math.Max(1L, (long)Math.Ceiling(exact));
        }

        // EMC proportional to missing health. missingHealth <= 0 -> 0 (nothing to
        // repair), and any strictly positive deficit costs at least 1 EMC.
        public static long PerHealth(float missingHealth, double emcPerHealth)
        {
            if (missingHealth <= 0f)
                return 0L;
            double exact = missingHealth * Math.Max(0.0, emcPerHealth);
            // A NaN or infinite health makes the cost saturate at long.MaxValue rather than cast
            // to an arbitrary value.
            if (double.IsNaN(exact) || double.IsInfinity(exact) || exact >= 9.2233720368547758E18)
                return long.MaxValue;
            return Math.Max(1L, (long)Math.Ceiling(exact));
        }
    }
}
