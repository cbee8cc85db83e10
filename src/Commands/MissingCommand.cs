/*
 * Registers ee_missing, which lists the ingredient prefabs with no EMC registry price that stop
 * recipes from being priced. It scans every enabled recipe in ObjectDB and skips those whose
 * output already has a registry price. For each remaining recipe it counts how often each unpriced
 * ingredient occurs. It then prints the unpriced names by descending count, with a hint on how to
 * add prices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace EquivalentExchange.Commands
{
    internal static class MissingCommand
    {
        public static void Register()
        {
            CommandTexts.Register("ee_missing", "ee_missing — сырьё без цены, блокирующее расчёт рецептов", "ee_missing — unpriced materials blocking recipe pricing",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    ObjectDB db = ObjectDB.instance;
                    // This guard checks the game's recipe list rather than Data.IsAvailable,
                    // because the scan needs ObjectDB recipes.
                    if (db == null || db.m_recipes == null || db.m_recipes.Count == 0)
                    {
                        Reply.Send(args.Context, Core.Loc.Tr("Нужно зайти в мир.", "You need to enter a world first."));
                        return;
                    }

                    Economy.EmcRegistry registry = Plugin.Instance.Registry;
                    // The comparer ignores case, so "Resin" and "resin" are counted under one key.
                    var missing = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    int blockedRecipes = 0;
                    foreach (Recipe recipe in db.m_recipes)
                    {
                        // Recipes that are disabled, null or have no output item cannot be priced
                        // and are ignored.
                        if (recipe == null || !recipe.m_enabled || recipe.m_item == null)
                            continue;
                        string prefab = Economy.RecipePricing.PrefabNameOf(recipe.m_item);
                        // A recipe whose output is already priced is never reported, even if some
                        // of its ingredients have no price.
                        if (!string.IsNullOrEmpty(prefab) && registry.TryGetValue(prefab, out long _))
                            continue;
                        bool blocked = false;
                        foreach (Piece.Requirement req in recipe.m_resources)
                        {
                            if (req?.m_resItem == null)
                                continue;
                            string resource = Economy.RecipePricing.PrefabNameOf(req.m_resItem);
                            // Ingredients with an empty name or an existing registry price do not
                            // block the recipe.
                            if (string.IsNullOrEmpty(resource) || registry.TryGetValue(resource, out long _))
                                continue;
                            // TryGetValue yields 0 for a new key, so the first sighting stores 1.
                            // If Resin is unpriced in 3 recipes, the line reads "Resin — needed by
                            // 3 recipes".
                            missing.TryGetValue(resource, out int count);
                            missing[resource] = count + 1;
                            blocked = true;
                        }
                        // A recipe counts once toward blockedRecipes, however many of its
                        // ingredients are unpriced.
                        if (blocked)
                            blockedRecipes++;
                    }

                    if (missing.Count == 0)
                    {
                        Reply.Send(args.Context, Core.Loc.Tr("Нечего добавлять: все рецепты покрыты реестром.", "Nothing to add: all recipes are covered by the registry."));
                        return;
                    }

                    var sb = new StringBuilder();
                    sb.AppendLine(Core.Loc.Fmt($"Сырьё без EMC ({missing.Count} имён, блокирует {blockedRecipes} рецептов):", $"Materials without EMC ({missing.Count} names, blocking {blockedRecipes} recipes):"));
                    // The most widely needed materials are listed first, so the most useful prices
                    // to add appear at the top.
                    foreach (KeyValuePair<string, int> row in missing.OrderByDescending(static p => p.Value))
                        sb.AppendLine(Core.Loc.Fmt($"  {row.Key} — нужен в {row.Value} рецептах", $"  {row.Key} — needed by {row.Value} recipes"));
                    sb.Append(Core.Loc.Tr("Цены задайте через CustomValues или скажите мне — внесу в RegisterDefaults.", "Set the prices via CustomValues or report the names to the mod author to add them to RegisterDefaults."));
                    Reply.Send(args.Context, sb.ToString());
                });
        }
    }
}
