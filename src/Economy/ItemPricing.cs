using EquivalentExchange.Core;

namespace EquivalentExchange.Economy
{
    /// <summary>
    /// Точка входа цены продажи: базовая цена из реестра, надбавка за качество,
    /// множитель продажи и поправка на износ.
    /// </summary>
    public static class ItemPricing
    {
        /// <summary>Цена продажи предмета в EMC с учётом качества, множителя и износа.</summary>
        public static long SellValue(
            ItemDrop.ItemData item,
            EmcRegistry registry,
            double sellMultiplier)
        {
            // A null item, missing shared data or no registry yields 0, as does an unpriced
            // prefab.
            if (item?.m_shared == null || registry == null) return 0;

            long baseEmc;
            if (!registry.TryGetValue(TransmutationService.PrefabName(item), out baseEmc)) return 0;

            // The quality value is added before the sell multiplier applies. Wear is applied last,
            // to the folded result.
            var folded = PricingPolicy.SellPrice(baseEmc,
                QualityPricing.AddedValue(item, registry), sellMultiplier);

            // Поправка на износ: изношенная вещь стоит меньше.
            return DurabilityValue.Apply(folded, item.m_durability, item.GetMaxDurability());
        }

        /// <summary>
        /// Полная EMC-ценность предмета: база и надбавка за качество,
        /// без износа и множителя продажи.
        /// </summary>
        public static long FullValue(ItemDrop.ItemData item, EmcRegistry registry)
        {
            if (item?.m_shared == null || registry == null) return 0;

            long baseEmc;
            if (!registry.TryGetValue(TransmutationService.PrefabName(item), out baseEmc)) return 0;

            // Same as SellValue with a multiplier of 1.0 and no wear adjustment.
            return PricingPolicy.SellPrice(baseEmc, QualityPricing.AddedValue(item, registry), 1.0);
        }
    }
}
