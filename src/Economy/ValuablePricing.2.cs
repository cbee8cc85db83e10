using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.Economy
{
    // Items that carry a designer Value (m_itemData.m_shared.m_value > 0) are priced from that Value,
    // scaled by the EMC-per-coin rate.
    public static class ValuablePricing
    {
        /// <summary>
        /// Overwrites any existing registry price for these items, except names that have a custom
        /// value. Returns how many items were priced; a rate of zero or less prices nothing.
        /// </summary>
        public static int Apply(EmcRegistry registry, int emcPerCoin)
        {
            if (ObjectDB.instance == null || registry == null || emcPerCoin <= 0)
            {
                return 0;
            }

            int added = 0;

            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null)
                {
                    continue;
                }

                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                if (shared == null || shared.m_value <= 0 || shared.m_questItem)
                {
                    continue; // no designer value, or a quest item
                }

                string name = prefab.name;
                if (Plugin.Instance != null && Plugin.Instance.HasCustomValue(name))
                {
                    continue; // an explicit value entry wins
                }

                // The value is widened to long before multiplying, so it cannot overflow int: a
                // Value of 50 at 10 EMC per coin gives 500.
                registry.Register(name, (long)shared.m_value * emcPerCoin);
                added++;
            }

            return added;
        }
    }
}
