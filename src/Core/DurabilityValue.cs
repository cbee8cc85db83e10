using System;

namespace EquivalentExchange.Core
{
    public static class DurabilityValue
    {
        public static double Fraction(float durability, float maxDurability)
        {
            // Items without a maximum keep their full value.
            if (maxDurability <= 0f) return 1;
            if (durability <= 0f) return 0;
            return Math.Min(1d, durability / (double)maxDurability);
        }

        public static long Apply(long fullValue, float durability, float maxDurability)
        {
            if (fullValue <= 0) return 0;

            double value = fullValue * Fraction(durability, maxDurability);
            // (double)long.MaxValue rounds above long.MaxValue; comparing the
            // already-computed double against it would let (long) overflow.
            return value >= 9223372036854775808d
                ? long.MaxValue
                : Math.Max(1L, (long)Math.Floor(value));
        }
    }
}
