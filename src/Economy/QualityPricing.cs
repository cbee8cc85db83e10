using System.Collections.Generic;
using EquivalentExchange.Core;

namespace EquivalentExchange.Economy
{
    /// <summary>
    /// Надбавка EMC за улучшенный предмет.
    /// Считается по рецепту самого предмета: сколько материалов добавили
    /// отметки качества сверх первой. Результат кэшируется по паре
    /// (префаб, качество).
    /// </summary>
    public static class QualityPricing
    {
        /// <summary>
        /// Results depend on registry prices and recipes, and zero results are cached too. Call
        /// InvalidateCache after either changes, or old values stay.
        /// </summary>
        private static readonly Dictionary<(string Prefab, int Quality), long> _cache =
            new Dictionary<(string, int), long>();

        public static void InvalidateCache()
        {
            _cache.Clear();
            _unpricedIngredientWarned.Clear();
        }

        /// <summary>Доплата за все отметки качества сверх первой (0 — не улучшен).</summary>
        public static long AddedValue(ItemDrop.ItemData item, EmcRegistry registry)
        {
            // Quality 1 or lower has no surcharge and is not cached.
            if (item == null || item.m_quality <= 1) return 0;
            var key = (TransmutationService.PrefabName(item), item.m_quality);
            if (_cache.TryGetValue(key, out long cached)) return cached;
            long result = ComputeAddedValue(key.Item1, item, registry);
            _cache[key] = result;
            return result;
        }

        private static long ComputeAddedValue(string itemPrefab, ItemDrop.ItemData item, EmcRegistry registry)
        {
            ObjectDB db = ObjectDB.instance;
            // Without ObjectDB this returns 0, and AddedValue caches it until InvalidateCache.
            if (db == null) return 0;

            // Стоимость улучшений берётся из рецепта готового предмета.
            Recipe recipe = db.GetRecipe(item);
            if (recipe?.m_resources == null) return 0;

            var requirements = new List<QualityRequirement>();
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req?.m_resItem == null) continue;
                string ingredient = RecipePricing.PrefabNameOf(req.m_resItem);
                if (!registry.TryGetValue(ingredient, out long unit))
                {
                    WarnUnpricedIngredient(itemPrefab, ingredient);
                    return 0; // без полной оценки доверять цифре нельзя
                }
                // A non-positive ingredient price also drops the whole surcharge to 0, without a
                // warning.
                if (unit <= 0) return 0;
                requirements.Add(new QualityRequirement(unit, req.m_amount, req.m_amountPerLevel, req.m_upgraderResource));
            }
            return QualityValue.AddedValue(requirements, item.m_quality) ?? 0;
        }

        private static readonly HashSet<string> _unpricedIngredientWarned =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ингредиент рецепта улучшения не оценён — надбавка за качество
        /// теряется (продажа/ремонт занижены). Предупредить один раз
        /// на пару (предмет, ингредиент); InvalidateCache сбрасывает учёт.
        /// </summary>
        private static void WarnUnpricedIngredient(string itemPrefab, string ingredient)
        {
            // Each item and ingredient pair warns only once. The key is "prefab|ingredient".
            if (!_unpricedIngredientWarned.Add(itemPrefab + "|" + ingredient)) return;
            Plugin.Instance?.Log.LogWarning(
                $"QualityPricing: ингредиент '{ingredient}' улучшения '{itemPrefab}' не оценён — " +
                $"надбавка за улучшения не учитывается (продажа/ремонт занижены).");
        }
    }
}
