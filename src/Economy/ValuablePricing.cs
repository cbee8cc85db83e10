/*
 * Registers an EMC value for every ObjectDB item with a positive coin value, excluding quest items
 * and names the plugin has a custom value for, at coin value times emcPerCoin under source
 * "valuable". Returns how many were registered; a missing ObjectDB, null registry or non-positive
 * rate registers none.
 */
using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.Economy
{
    public static class ValuablePricing
    {
        public static int Apply(EmcRegistry registry, int emcPerCoin)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || registry == null || emcPerCoin <= 0)
                return 0;

            int added = 0;
            Plugin plugin = Plugin.Instance;
            foreach (GameObject itemPrefab in db.m_items)
            {
                if (itemPrefab == null)
                    continue;

                ItemDrop drop = itemPrefab.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null
                    ? drop.m_itemData.m_shared
                    : null;
                if (shared == null || shared.m_value <= 0 || shared.m_questItem)
                    continue;

                string prefabName = itemPrefab.name;
                if (plugin != null && plugin.HasCustomValue(prefabName))
                    continue;

                // Casting to long first keeps the product from overflowing int; example: value 20
                // at 5 EMC per coin gives 100.
                registry.Register(prefabName, (long)shared.m_value * emcPerCoin, "valuable");
                added++;
            }

            return added;
        }
    }
}
