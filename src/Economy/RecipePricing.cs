/*
 * Derives EMC values for craftable items from their ingredients' values, reading ObjectDB recipes
 * and registering results in the plugin's shared EmcRegistry with source "recipe". Rounds repeat
 * until one adds nothing or MaxRecipeRounds is reached, so chains of intermediate ingredients
 * resolve over successive rounds. PrefabNameOf gives the registry key for both outputs and
 * ingredients, and the count of new entries is returned.
 */
using System.Collections.Generic;
using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.Economy
{
    public static class RecipePricing
    {
        // Предел числа проходов по рецептам.
        private const int MaxRecipeRounds = 8;

        public static int ComputeFromRecipes()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
                return 0;

            List<Recipe> recipes = db.m_recipes;
            if (recipes == null || recipes.Count == 0)
                return 0;

            // Writes go straight into this registry during a round, so an item priced by an
            // earlier recipe in the list can already feed a later recipe in the same round.
            EmcRegistry registry = Plugin.Instance.Registry;
            int populated = 0;

            // Цена рецепта считается только по уже оценённым ингредиентам, поэтому проходим
            // несколько раз: новые оценки одного прохода открывают рецепты следующего.
            // Останавливаемся, когда проход ничего не добавил.
            for (int round = 1; round <= MaxRecipeRounds; round++)
            {
                int added = 0;

                foreach (Recipe recipe in recipes)
                {
                    if (recipe == null || !recipe.m_enabled || recipe.m_item == null)
                        continue;

                    string prefabName = PrefabNameOf(recipe.m_item);
                    if (string.IsNullOrEmpty(prefabName))
                        continue;

                    // Уже оценённые предметы не трогаем.
                    if (registry.TryGetValue(prefabName, out _))
                        continue;

                    long total = 0;
                    bool complete = true;
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        // A requirement with no item abandons the whole recipe instead of being
                        // skipped.
                        if (req?.m_resItem == null)
                        {
                            complete = false;
                            break;
                        }

                        // Non-positive amounts and upgrade-only requirements add nothing to the
                        // cost and do not block pricing.
                        if (req.m_amount <= 0 || req.m_upgraderResource)
                            continue;

                        string reqName = PrefabNameOf(req.m_resItem);
                        // An unpriced ingredient defers the recipe, and a later round retries it
                        // once that ingredient has a value.
                        if (string.IsNullOrEmpty(reqName) || !registry.TryGetValue(reqName, out long perUnit))
                        {
                            complete = false;
                            break;
                        }

                        // Example: 3 of an ingredient at 10 EMC plus 2 of one at 5 EMC give total
                        // 40.
                        total += perUnit * req.m_amount;
                    }

                    if (!complete)
                        continue;

                    long unit = PricingPolicy.PerUnitCeiling(total, recipe.m_amount);
                    // A recipe whose requirements were all skipped has total 0, and such
                    // non-positive results are left unregistered.
                    if (unit <= 0)
                        continue;

                    registry.Register(prefabName, unit, "recipe");
                    added++;
                }

                populated += added;
                if (added == 0)
                    break;
            }

            return populated;
        }

        /// <summary>
        /// Имя префаба предмета (напр. "Wood"): из m_dropPrefab, иначе имя объекта.
        /// </summary>
        public static string PrefabNameOf(ItemDrop drop)
        {
            ItemDrop.ItemData item = drop.m_itemData;
            if (item != null && item.m_dropPrefab != null)
                return item.m_dropPrefab.name;

            return drop.gameObject.name;
        }
    }
}
