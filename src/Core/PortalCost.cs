using System;

namespace EquivalentExchange.Core
{
    /// Cost of carrying a portal between two points. Taken as scalars so the
    /// same formula has one implementation across this core and the companion.
    public static class PortalCost
    {
        public static long Calculate(double distance, double weight,
            double baseCost, double costPerMeter, double weightFactor, long minimumCost)
        {
            // Negative inputs count as 0. For example, base 10 plus 100 m at 0.5 is 60; weight 50
            // at 0.01 gives × 1.5 = 90.
            var formula = (long)Math.Ceiling(
                (Math.Max(0, baseCost) + Math.Max(0, distance) * Math.Max(0, costPerMeter))
                * (1.0 + Math.Max(0, weight) * Math.Max(0, weightFactor)));
            // A negative minimum acts as 0. The minimum wins when it exceeds the formula.
            return Math.Max(Math.Max(0L, minimumCost), formula);
        }
    }
}
