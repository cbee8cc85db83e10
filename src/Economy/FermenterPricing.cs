using System;
using System.Collections.Generic;
using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.Economy
{
    /// <summary>
    /// EMC-цена продуктов ферментера: цена исходной заготовки, делённая на число порций
    /// с одной бочки, с округлением вверх. Продукты, у которых цена уже есть, не трогаются.
    /// </summary>
    public static class FermenterPricing
    {
        /// <summary>
        /// Обходит все ферментеры (Resources.FindObjectsOfTypeAll), в том числе добавленные
        /// модами, и записывает цены их продуктов в реестр. Возвращает число новых цен.
        /// </summary>
        public static int Apply()
        {
            // Output prices depend on their bases. Outputs whose base is not yet priced are
            // skipped and only get a price on a later call.
            var plugin = Plugin.Instance;
            var reg = plugin?.Registry;
            if (reg == null) return 0;

            int applied = 0;
            foreach (var f in Resources.FindObjectsOfTypeAll<Fermenter>())
            {
                if (f == null || f.m_conversion == null) continue;
                foreach (var conv in f.m_conversion)
                {
                    if (conv?.m_from == null || conv.m_to == null) continue;
                    var output = RecipePricing.PrefabNameOf(conv.m_to);
                    if (string.IsNullOrEmpty(output)) continue;
                    // A price already present wins. Running Apply again registers nothing for
                    // outputs priced earlier, and a fermenter found twice by FindObjectsOfTypeAll
                    // is counted once.
                    if (reg.TryGetValue(output, out _)) continue;   // цена уже задана другим источником

                    var baseName = RecipePricing.PrefabNameOf(conv.m_from);
                    if (string.IsNullOrEmpty(baseName) || !reg.TryGetValue(baseName, out var baseEmc)
                        || baseEmc <= 0)
                    {
                        WarnOnce(output, baseName);
                        continue;
                    }

                    // A zero or negative portion count is treated as one. Example: a base of 30
                    // EMC over 6 portions gives 5, and 31 gives 6.
                    var portions = Math.Max(1, conv.m_producedItems);
                    // Цена порции = ⌈цена заготовки / число порций⌉.
                    var price = PricingPolicy.PerUnitCeiling(baseEmc, portions);
                    if (price <= 0) continue;
                    reg.Register(output, price, "fermenter");
                    applied++;
                    plugin.Log.LogInfo(
                        $"FermenterPricing: {output} = {price} EMC ({baseName} {baseEmc} EMC / {portions} шт.)");
                }
            }
            return applied;
        }

        private static void WarnOnce(string output, string baseName)
        {
            // The warned set lives for the whole process, so each output is reported once even
            // across calls, ignoring case.
            if (!_warned.Add(output)) return;
            Plugin.Instance?.Log.LogWarning(
                $"FermenterPricing: похлёбка '{baseName}' без EMC-цены — зелье '{output}' не оценено. " +
                "Задайте цену похлёбки через CustomValues или добавьте недостающее сырьё.");
        }

        private static readonly HashSet<string> _warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
