using System.Collections.Generic;
using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.Economy
{
    /// <summary>
    /// Единый обход торговцев: товары каждого торговца (без повторов по имени торговца)
    /// вместе с размером стопки, за которую торговец назначает цену.
    /// </summary>
    internal static class TraderGoods
    {
        /// <summary>
        /// One trade offer: the trade item, the prefab's gameObject name, the shared item data and
        /// the clamped stack.
        /// </summary>
        public sealed class Entry
        {
            public Trader.TradeItem Item;
            public string Name;
            public ItemDrop.ItemData.SharedData Shared;
            public int Stack;
        }

        /// <summary>
        /// The lookup is lazy and runs again on every enumeration. It yields nothing when no
        /// traders exist.
        /// </summary>
        public static IEnumerable<Entry> Collect()
        {
            // Resources.FindObjectsOfTypeAll also returns inactive objects and prefab assets, so
            // one trader can show up several times.
            Trader[] traders = Resources.FindObjectsOfTypeAll<Trader>();
            if (traders == null || traders.Length == 0)
                yield break;

            // Одинаковые торговцы (в том числе клоны) учитываются один раз: дедуп по нормализованному имени.
            var seenTraders = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (Trader trader in traders)
            {
                if (trader == null || trader.m_items == null)
                    continue;

                // For example, "Trader(Clone)" becomes "Trader". The first match wins, and the
                // item lists of later copies are ignored.
                string normalized = trader.gameObject.name.Replace("(Clone)", string.Empty).Trim();
                if (!seenTraders.Add(normalized))
                    continue;

                foreach (Trader.TradeItem tradeItem in trader.m_items)
                {
                    ItemDrop itemDrop = tradeItem?.m_prefab;
                    ItemDrop.ItemData.SharedData shared = itemDrop != null && itemDrop.m_itemData != null
                        ? itemDrop.m_itemData.m_shared
                        : null;
                    if (shared == null)
                        continue;

                    // Стопка торговца не больше максимальной стопки предмета и не меньше одного.
                    int amount = shared.m_maxStackSize > 0
                        ? Mathf.Max(1, Mathf.Min(tradeItem.m_stack, shared.m_maxStackSize))
                        : Mathf.Max(1, tradeItem.m_stack);

                    yield return new Entry
                    {
                        Item = tradeItem,
                        Name = itemDrop.gameObject.name,
                        Shared = shared,
                        Stack = amount
                    };
                }
            }
        }
    }
}
