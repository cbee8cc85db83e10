using System.Collections.Generic;
using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.Economy
{
    /// <summary>
    /// Gives every enabled recipe result a per-unit EMC price taken from its ingredients'
    /// registered prices.
    /// </summary>
    public static class RecipePricing
    {
        /// <summary>
        /// Returns how many new prices were registered. Returns 0 when the item database or its
        /// recipe list is not loaded yet, so it is safe to run again later.
        /// </summary>
        public static int ComputeFromRecipes()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return 0;
            }

            List<Recipe> recipes = db.m_recipes;
            if (recipes == null || recipes.Count == 0)
            {
                return 0;
            }

            EmcRegistry reg = Plugin.Instance.Registry;
            int assigned = 0;

            // A recipe result can be an ingredient of another recipe, so repeat the passes
            // until a pass makes no progress.
            for (int pass = 0; pass < 8; pass++)
            {
                int thisPass = 0;

                foreach (Recipe r in recipes)
                {
                    if (r == null || !r.m_enabled || r.m_item == null)
                    {
                        continue;
                    }

                    string resultName = PrefabNameOf(r.m_item);
                    // A result that already has a price keeps it: a fixed or custom price, or the
                    // first recipe priced in an earlier pass, wins over any later recipe for the
                    // same item.
                    if (string.IsNullOrEmpty(resultName) || reg.TryGetValue(resultName, out _))
                    {
                        continue;
                    }

                    long total = 0L;
                    bool priceable = true;

                    foreach (Piece.Requirement resource in r.m_resources)
                    {
                        // One unknown ingredient makes the whole recipe unpriceable in this pass;
                        // it may succeed in a later pass once that ingredient gets a price.
                        if (resource?.m_resItem == null)
                        {
                            priceable = false;
                            break;
                        }

                        if (resource.m_amount <= 0 || resource.m_upgraderResource)
                        {
                            continue; // upgrader bonus materials are not part of the craft cost
                        }

                        string resName = PrefabNameOf(resource.m_resItem);
                        if (string.IsNullOrEmpty(resName) || !reg.TryGetValue(resName, out long resPrice))
                        {
                            priceable = false;
                            break;
                        }

                        // Example: 2 FineWood (12) plus 1 Gold (640) gives a total of 2 × 12 + 640
                        // = 664.
                        total += resPrice * resource.m_amount;
                    }

                    if (!priceable)
                    {
                        continue;
                    }

                    // Per-unit price: a recipe yields m_amount units, so divide by it.
                    long craftPrice = PricingPolicy.PerUnitCeiling(total, r.m_amount);
                    if (craftPrice <= 0)
                    {
                        continue; // free recipe
                    }

                    reg.Register(resultName, craftPrice);
                    thisPass++;
                }

                assigned += thisPass;
                if (thisPass == 0)
                {
                    break;
                }
            }

            return assigned;
        }

        /// <summary>
        /// Uses the drop prefab's name when there is one, so the key matches the names used in the
        /// registry rather than a Unity instance name.
        /// </summary>
        public static string PrefabNameOf(ItemDrop drop)
        {
            ItemDrop.ItemData data = drop.m_itemData;
            if (data != null && data.m_dropPrefab != null)
            {
                return data.m_dropPrefab.name;
            }

            return drop.gameObject.name;
        }
    }
}
