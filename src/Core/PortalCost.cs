using System;

namespace EquivalentExchange.Core
{
    // Pure cost formula for a teleportation portal, extracted for unit testing.
    // EMC cost = (base + distance * perMeter) * (1 + weight * weightFactor),
    // rounded up and clamped so a portal never costs less than minimumCost.
    // No engine calls: safe for unit tests.
    public static class PortalCost
    {
        public static long Calculate(double distance, double weight, double baseCost,
            double costPerMeter, double weightFactor, long minimumCost)
        {
            // Negative inputs are floored at 0 so no term can lower the cost.
            double sanitizedDistance = Math.Max(0.0, distance);
            double sanitizedWeight = Math.Max(0.0, weight);
            double sanitizedBase = Math.Max(0.0, baseCost);
            double sanitizedPerMeter = Math.Max(0.0, costPerMeter);
            double sanitizedWeightFactor = Math.Max(0.0, weightFactor);

            // Example: base 10, distance 100 × 0.5, weight 20 × 0.01 gives (10 + 50) × 1.2 = 72.
            double exact = (sanitizedBase + sanitizedDistance * sanitizedPerMeter)
                * (1.0 + sanitizedWeight * sanitizedWeightFactor);
            long cost = (long)Math.Ceiling(exact);
            // A negative minimum counts as 0, so the result is never negative.
            return Math.Max(Math.Max(0L, minimumCost), cost);
        }
    }
}
