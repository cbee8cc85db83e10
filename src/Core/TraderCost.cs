/*
 * Converts between trader coin prices and EMC, in both directions.
 */
using System;

namespace EquivalentExchange.Core
{
    public static class TraderCost
    {
        public static long PerItem(double price, double stack, double emcPerCoin)
        {
            double divisor = Math.Max(1.0, stack);
            // A stack below 1 counts as 1; for example, price 100 at 5 EMC per coin for a stack of
            // 10 gives 50.
            return (long)Math.Floor(Math.Max(0d, price) * Math.Max(0d, emcPerCoin) / divisor);
        }

        public static long PriceForEmc(double emc, double emcPerCoin, double stack)
        {
            double safeRate = Math.Max(1.0, emcPerCoin);
            // A rate below 1 counts as 1, and rounding up keeps the coins covering the EMC: 101
            // EMC at 10 gives 11.
            long coins = (long)Math.Ceiling(Math.Max(0d, emc) / safeRate);
            if (coins <= 0) return 0;
            long safeStack = (long)Math.Min(Math.Max(1.0, stack), 1000000000);
            // Checked before multiplying so a big cost yields the explicit
            // impossible-price sentinel instead of wrapping.
            if (coins > long.MaxValue / safeStack) return long.MaxValue;
            return coins * safeStack;
        }
    }
}
