namespace EquivalentExchange.Core
{
    /// The hover height a dropped orb settles to, preferring water when it lies
    /// above the ground. Ground below (deathY - snapMargin) is not a landing
    /// point — the orb keeps its fall instead.
    public static class OrbHover
    {
        public static double? ResolveY(
            double deathY,
            bool hasGround, double groundY,
            bool hasWater, double waterY,
            double snapMargin)
        {
            // Water is used whenever it lies above the ground or there is no ground. The snap
            // margin does not apply to water.
            if (hasWater && (!hasGround || waterY > groundY))
                return waterY;
            // For example, with death at 10 and margin 2, ground at 8 is accepted and ground at
            // 7.9 returns null.
            if (hasGround && groundY >= deathY - snapMargin)
                return groundY;
            return null;
        }

        /// Hard floor: the highest surface at this X/Z, ground or water.
        public static double? FlightFloorY(
            bool hasGround, double groundY,
            bool hasWater, double waterY)
        {
            double? floor = null;
            if (hasGround) floor = groundY;
            // On equal heights, the ground value stays.
            if (hasWater && (!floor.HasValue || waterY > floor.Value)) floor = waterY;
            return floor;
        }
    }
}
