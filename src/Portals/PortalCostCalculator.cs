using EquivalentExchange.Core;

namespace EquivalentExchange.Portals
{
    /// <summary>Плата EMC за телепорт по расстоянию и переносимому весу (настройки PortalEmcConfig).</summary>
    public static class PortalCostCalculator
    {
        /// <summary>Переносимый вес: инвентарь игрока вместе с EMC-ячейками.</summary>
        public static float GetCarriedWeight(Player player)
        {
            return player?.GetInventory()?.GetTotalWeight() ?? 0f;
        }

        public static long Calculate(double distance, double weight)
        {
            return PortalCost.Calculate(distance, weight, PortalEmcConfig.BaseCost,
                PortalEmcConfig.CostPerMeter, PortalEmcConfig.WeightFactor, PortalEmcConfig.MinimumCost);
        }
    }
}
