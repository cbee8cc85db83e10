using System;

namespace EquivalentExchange.Core
{
    // A player purchase and a sale deliberately have different multipliers and rounding.
    public static class PricingPolicy
    {
        /// <summary>
        /// EMC 0 means "no usable exact EMC" and must never be purchasable.
        /// </summary>
        public static bool IsTradable(long registryPrice) => registryPrice > 0;

        public static long BuyPrice(long registryPrice, double buyMultiplier)
        {
            if (!IsTradable(registryPrice)) return 0;
            // A multiplier below 1 is raised to 1, so a purchase never costs less than the
            // registry price. For example, 7 × 1.5 = 10.5, which becomes 11.
            double multiplier = Math.Max(1.0, buyMultiplier);
            return (long)Math.Ceiling(registryPrice * multiplier);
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

        /// <summary>Per-unit share of a total, rounded up: 11 EMC across five outputs
        /// is 3 EMC for each.</summary>
        public static long PerUnitCeiling(long total, int outputAmount)
        {
            if (total <= 0) return 0;
            // An output amount of 0 or less divides by 1.
            int divisor = Math.Max(1, outputAmount);
            return total / divisor + (total % divisor != 0 ? 1L : 0L);
        }
    }
}
