namespace EquivalentExchange.Core
{
    // Durability-based EMC scaling of transmuted objects. Scales a full value by
    // the current/max durability ratio so a degraded item yields proportionally less.
    // No engine calls: safe for unit tests. Floats are plain primitives.
    public static class DurabilityValue
    {
        // Current/max ratio clamped to 0..1. maxDurability <= 0 means no durability
        // tracking: full value.
        public static double Fraction(float durability, float maxDurability)
        {
            if (maxDurability <= 0f)
                return 1.0;
            // Zero or negative durability is worth nothing; Apply still raises the result to 1.
            if (durability <= 0f)
                return 0.0;
            double fraction = durability / (double)maxDurability;
            // Values above max clamp to full value. Example: 50/200 gives 0.25.
            return fraction >= 1.0 ? 1.0 : fraction;
        }

        // fullValue scaled by the durability ratio, floored; overflow-safe.
        public static long Apply(long fullValue, float durability, float maxDurability)
        {
            if (fullValue <= 0L)
                return 0L;
            double fraction = Fraction(durability, maxDurability);
            double scaled = fullValue * fraction;
            // Doubles at or above 2^63 saturate, because the cast to long would not fit.
            if (scaled >= 9.2233720368547758E18)
                return long.MaxValue;
            // A positive value never drops to 0: 100 × 0.004 = 0.4 still yields 1.
            return System.Math.Max(1L, (long)System.Math.Floor(scaled));
        }
    }
}
