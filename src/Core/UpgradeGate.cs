namespace EquivalentExchange.Core
{
    /// Pure durability check for upgrades: only items at full durability may be upgraded.
    /// The 0.01 epsilon absorbs float rounding.
    public static class UpgradeGate
    {
        public const float Epsilon = 0.01f;

        public static bool IsAllowed(bool usesDurability, float durability, float maxDurability)
        {
            // Items without durability or without a maximum always pass. For example, at max 100,
            // 99.99 passes and 99.98 fails.
            return !usesDurability || maxDurability <= 0f || durability >= maxDurability - Epsilon;
        }

        public static bool IsDamaged(bool usesDurability, float durability, float maxDurability)
        {
            return !IsAllowed(usesDurability, durability, maxDurability);
        }
    }
}
