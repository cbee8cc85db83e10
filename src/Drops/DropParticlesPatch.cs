using System;
using UnityEngine;

namespace EquivalentExchange.Drops
{
    /// <summary>
    /// This class only supplies the postfix body.
    /// </summary>
    public static class DropParticlesPatch
    {
        /// <summary>
        /// Постфикс ItemDrop.Awake: вешает на выпавший предмет световой столб
        /// цвета его биома.
        /// </summary>
        public static void OnItemDropAwakePostfix(ItemDrop __instance)
        {
            // The config switch is read on every Awake, so turning it off affects only items
            // spawned afterwards. Beams already attached stay.
            if (__instance == null || !MobLootConfig.GroundParticles) return;

            // An exception thrown from a postfix would escape into ItemDrop.Awake. Failures are
            // caught and logged, so a failed beam never stops the item from spawning.
            try
            {
                // Только предметы с прочностью и тринкеты.
                var data = __instance.m_itemData;
                // Items without shared data are skipped before any field is read.
                if (data?.m_shared == null) return;
                var shared = data.m_shared;
                var isTrinket = shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
                // Trinkets pass even without durability. Any other item needs durability enabled.
                if (!shared.m_useDurability && !isTrinket) return;
                // An item with durability enabled but a max durability of 0 or less gets no beam.
                if (shared.m_useDurability && data.GetMaxDurability() <= 0) return;

                // Приоритет 1: m_dropPrefab.name — оригинальное имя префаба.
                // Приоритет 2: gameObject.name с обрезкой по первому пробелу / "(".
                // Приоритет 3: рецепт крафта для выпавшего предмета.
                // Иначе — биом в точке, где лежит предмет.
                if (!BiomeLootTables.TryGetItemBiome(
                        data.m_dropPrefab != null ? data.m_dropPrefab.name : StripCloneSuffix(__instance.gameObject.name),
                        out var biome))
                {
                    // The recipe fallback is tried only when the name lookup fails. A name that is
                    // found always takes priority over the recipe's ingredients.
                    if (!BiomeLootTables.TryGetBiomeByRecipe(data, out biome))
                    {
                        // With this last fallback every item that passes the filters gets a beam.
                        // Its colour then depends on where the item lies rather than on the item
                        // itself.
                        biome = Heightmap.FindBiome(__instance.transform.position);
                    }
                }

                LootBeam.Attach(__instance.gameObject, BiomeLootTables.GetBiomeColor(biome));
            }
            catch (Exception ex)
            {
                Plugin.Instance?.Log.LogWarning($"Дроп: не удалось создать световой столб: {ex.Message}");
            }
        }

        private static string StripCloneSuffix(string name)
        {
            // This cuts at the first '(' or space. For example, "SwordIron(Clone)" becomes
            // "SwordIron" and "SwordIron (1)" becomes "SwordIron", while underscores are kept, so
            // "SpearSplitner_Blood(Clone)" becomes "SpearSplitner_Blood".
            var idx = name.IndexOfAny(new[] { '(', ' ' });
            // A name with neither character is returned unchanged.
            return idx < 0 ? name : name.Substring(0, idx);
        }
    }
}
