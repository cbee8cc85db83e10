/*
 * Rewrites trader sale prices to match current EMC values at the given EMC-per-coin rate, for
 * items with a positive registered value whose source is not "trader", using TraderGoods.Collect
 * for the entries and TraderCost.PriceForEmc for the stack price. Returns how many prices changed;
 * a null registry or non-positive rate changes nothing.
 */
using EquivalentExchange.Core;

namespace EquivalentExchange.Economy
{
    /// <summary>
    /// Приводит цены в таблицах торговцев к текущим оценкам EMC и курсу монеты.
    /// </summary>
    public static class TraderPriceSync
    {
        public static int Apply(EmcRegistry registry, int emcPerCoin)
        {
            if (registry == null || emcPerCoin <= 0)
                return 0;

            int synced = 0;
            foreach (TraderGoods.Entry entry in TraderGoods.Collect())
            {
                if (registry.TryGetValue(entry.Name, out long unit)
                    && unit > 0
                    // Цены, взятые у самих торговцев, не переписываем.
                    && !string.Equals(registry.GetSource(entry.Name), "trader",
                        System.StringComparison.OrdinalIgnoreCase))
                {
                    // Capping at int.MaxValue keeps the cast to the int price field from
                    // overflowing.
                    long sell = System.Math.Min(
                        TraderCost.PriceForEmc(unit, emcPerCoin, entry.Stack),
                        int.MaxValue);
                    if (entry.Item.m_price != sell)
                    {
                        entry.Item.m_price = (int)sell;
                        synced++;
                    }
                }
            }

            return synced;
        }
    }
}
