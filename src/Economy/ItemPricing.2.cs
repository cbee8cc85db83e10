using EquivalentExchange.Core;

namespace EquivalentExchange.Economy;

/// <summary>
/// Ценник предмета по EMC реестра; ключом цены служит имя префаба.
/// </summary>
public static class ItemPricing
{
    /// <summary>
    /// Цена продажи: EMC предмета по реестру плюс EMC улучшений (QualityPricing) с множителем
    /// продажи, затем с учётом остатка прочности (DurabilityValue).
    /// Без ценника в реестре или без данных предмета — 0.
    /// </summary>
    public static long SellValue(ItemDrop.ItemData item, EmcRegistry registry, double sellMultiplier)
    {
        if (item?.m_shared == null || registry == null) return 0L;
        // An unpriced item sells for 0, even when its upgrades would have value.
        if (!registry.TryGetValue(TransmutationService.PrefabName(item), out long itemEmc)) return 0L;

        long saleEmc = PricingPolicy.SellPrice(itemEmc, QualityPricing.AddedValue(item, registry), sellMultiplier);
        // Изношенный предмет стоит долю цены по остатку прочности.
        return DurabilityValue.Apply(saleEmc, item.m_durability, item.GetMaxDurability());
    }
}
