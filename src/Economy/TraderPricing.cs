/*
 * Gives EMC values to trader-sold items that are not yet priced, deriving each per-item value from
 * the trader's price and stack through TraderCost.PerItem and registering it with source "trader",
 * which TraderPriceSync later leaves untouched. Craftable and quest items are excluded. Returns
 * the number of new entries.
 */
using System.Collections.Generic;
using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.Economy
{
    public static class TraderPricing
    {
        public static int Apply(EmcRegistry registry, int emcPerCoin)
        {
            if (registry == null || emcPerCoin <= 0)
                return 0;

            ObjectDB db = ObjectDB.instance;
            if (db == null)
                return 0;

            // Предметы, которые можно скрафтить, оцениваются по рецептам, а не по ценам торговцев.
            var notForTraders = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Without a recipe list the set stays empty and every non-quest trader item is
            // eligible.
            if (db.m_recipes != null)
            {
                foreach (Recipe recipe in db.m_recipes)
                {
                    if (recipe == null || !recipe.m_enabled || recipe.m_item == null)
                        continue;

                    notForTraders.Add(RecipePricing.PrefabNameOf(recipe.m_item));
                }
            }

            int populated = 0;

            foreach (TraderGoods.Entry entry in TraderGoods.Collect())
            {
                // An item stocked by several traders is priced once, from the first entry
                // collected.
                if (registry.TryGetValue(entry.Name, out _))
                    continue;

                // Квестовые предметы не оцениваем.
                if (entry.Shared.m_questItem || notForTraders.Contains(entry.Name))
                    continue;

                long unit = TraderCost.PerItem(entry.Item.m_price, entry.Stack, emcPerCoin);
                if (unit <= 0)
                    continue;

                registry.Register(entry.Name, unit, "trader");
                populated++;
            }

            return populated;
        }
    }
}
