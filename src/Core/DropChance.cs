using System;

namespace EquivalentExchange.Core
{
    /// Final boss orb roll: a base chance plus a per-star chance, clamped to [0, 1].
    public static class DropChance
    {
        public static double For(int stars, double baseChance, double chancePerStar)
        {
            double value = Math.Max(0, baseChance) + Math.Max(0, chancePerStar) * Math.Max(0, stars);
            // Negative inputs count as 0, and a NaN or infinite result means a certain drop. For
            // example, 0.1 + 0.05 × 3 stars = 0.25.
            if (double.IsNaN(value) || double.IsInfinity(value)) return 1;
            return Math.Min(1, Math.Max(0, value));
        }
    }
}
