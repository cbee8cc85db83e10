using System;

namespace EquivalentExchange.Core
{
    // Asymmetric buy-high / sell-low policy around the registry's base value.
    //   buy  = ceil(base * buyMultiplier)    (multiplier clamped to >= 1.0)
    //   sell = floor((base + added) * sellMultiplier)   (multiplier clamped to 0..1)
    // No engine calls: safe for unit tests.
    public static class PricingPolicy
    {
        /// <summary>
        /// EMC 0 means "no usable exact EMC" and must never be purchasable.
        /// </summary>
        public static bool IsTradable(long registryPrice) => registryPrice > 0;

        public static long BuyPrice(long registryPrice, double buyMultiplier)
        {
            if (!IsTradable(registryPrice))
                return 0L;
            // A buy multiplier below 1 is raised to 1, so buying never costs less than the base.
            // Example: 10 × 1.25 = 12.5, which rounds up to 13.
            double m = Math.Max(1.0, buyMultiplier);
            return (long)Math.Ceiling(registryPrice * m);
        }

        /// <summary>Sell price for an item: EMC plus the added value of its upgrades,
        /// scaled down by the sell multiplier.</summary>
        public static long SellPrice(long registryPrice, long addedValue, double sellMultiplier)
        {
            if (!IsTradable(registryPrice)) return 0;
            if (addedValue < 0) addedValue = 0;
            // A sum that would overflow makes the item untradable, returning 0.
            if (addedValue > long.MaxValue - registryPrice) return 0; // guard the sum
            // Clamped to [0, 1] and rounded down. For example, (7 + 3) × 0.25 = 2.5, which becomes
            // 2.
            double multiplier = Math.Min(1.0, Math.Max(0.0, sellMultiplier));
            return (long)Math.Floor((registryPrice + addedValue) * multiplier);
        }

        // Per-output-unit share of a total cost, rounded UP so rounding never
        // under-charges: outputs * perUnit >= total. outputAmount <= 0 counts as 1.
        public static long PerUnitCeiling(long total, int outputAmount)
        {
            if (total <= 0L)
                return 0L;
            int per = Math.Max(1, outputAmount);
            // Example: total 10 over 3 outputs gives 3 + 1 = 4, and 3 × 4 = 12 >= 10.
            return total / per + (total % per == 0L ? 0 : 1);
        }
    }
}
