/*
 * Rolls a crafted item from the dead mob's biome when a wild mob dies. A Harmony prefix on the
 * death handler records the mob in a DeathState before the base handler runs: ownership, player,
 * tamed and boss flags, stars, position, biome and prefab name. The postfix receives that record
 * and passes it to the soul-orb spawner and then to HandleDeath. HandleDeath filters by config,
 * ownership, mob kind and biome, and rolls the chance unless the mob is a guaranteed boss. It then
 * picks a random pool item whose recipe exists and, if required, is known to some player, and
 * drops one with random remaining durability.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;
using EquivalentExchange.Core;

namespace EquivalentExchange.Drops
{
    // Дроп лута биома из диких мобов.
    // Hook: префикс+постфикс Character.OnDeath: префикс снимает состояние мёртвого моба
    // до базового OnDeath, постфикс разыгрывает шанс. Дроп делает только владелец ZNetView моба.
    // Шанс: DropChance.For(звёзды, BaseChance, ChancePerStar); боссы — гарантированно (BossGuaranteed).
    // Биом — Heightmap.FindBiome по позиции мёртвого моба.
    public static class MobLootDrop
    {
        /// <summary>
        /// Passed from prefix to postfix through the __state parameter; a null state means the
        /// prefix returned early or failed, and the postfix then does nothing.
        /// </summary>
        public sealed class DeathState
        {
            public bool IsOwner;
            public bool IsPlayer;
            public bool IsTamed;
            public bool IsBoss;
            public int Stars;
            public Vector3 Position;
            public Heightmap.Biome Biome;
            public string Name;
        }

        /// <summary>
        /// Matched against the prefab name with case ignored, so "tentaroot" is excluded as well.
        /// </summary>
        private static readonly HashSet<string> GearDropExcluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TentaRoot"
        };

        /// <summary>
        /// Each flag is set once its warning has been logged, so the warning appears once per
        /// process no matter how many kills hit the same case.
        /// </summary>
        private static bool _noPlayersLogged;
        private static bool _noBiomeLogged;

        public static void OnCharacterDeathPrefix(Character __instance, out DeathState __state)
        {
            __state = null;
            if (__instance == null)
            {
                return;
            }
            try
            {
                ZNetView zNetView = __instance.GetComponent<ZNetView>();
                // When there is no ZNetView, or it is no longer valid, the local instance counts
                // as the owner, so the drop can still happen.
                bool isOwner = zNetView == null || !zNetView.IsValid() || zNetView.IsOwner();
                Vector3 position = __instance.transform.position;
                // Stars is the level minus one, capped to 0..3, so level 3 gives 2 stars. The drop
                // point is lifted half a metre, while the biome is taken at the unlifted death
                // position.
                __state = new DeathState
                {
                    IsOwner = isOwner,
                    IsPlayer = __instance is Player || __instance.IsPlayer(),
                    IsTamed = __instance.IsTamed(),
                    IsBoss = __instance.IsBoss(),
                    Stars = Mathf.Clamp(__instance.GetLevel() - 1, 0, 3),
                    Position = position + Vector3.up * 0.5f,
                    Biome = Heightmap.FindBiome(position),
                    Name = PrefabName(__instance.gameObject.name),
                };
            }
            catch (Exception e)
            {
                Plugin.Instance?.Log.LogWarning("Дроп: ошибка в prefix OnDeath: " + e.Message);
            }
        }

        /// <summary>
        /// Each handler runs in its own try block, so an exception in the soul orbs still lets the
        /// loot roll happen.
        /// </summary>
        public static void OnCharacterDeathPostfix(Character __instance, DeathState __state)
        {
            if (__state == null)
            {
                return;
            }
            try
            {
                SoulOrbSpawner.OnDeath(__state);
            }
            catch (Exception e)
            {
                Plugin.Instance?.Log.LogWarning("Души: ошибка обработки смерти: " + e.Message);
            }
            try
            {
                HandleDeath(__state);
            }
            catch (Exception e)
            {
                Plugin.Instance?.Log.LogWarning("Дроп: ошибка обработки смерти: " + e.Message);
            }
        }

        private static void HandleDeath(DeathState state)
        {
            // Every early return below ends the kill without an item; only a missing biome and
            // missing players leave a warning.
            if (!MobLootConfig.Enabled)
            {
                return;
            }
            // Only the owner of the mob's network view continues, so the item is spawned by that
            // one instance.
            if (!state.IsOwner)
            {
                return;
            }
            // Игроки и прирученные животные лут не роняют.
            if (state.IsPlayer || state.IsTamed)
            {
                return;
            }

            if (GearDropExcluded.Contains(state.Name))
            {
                return;
            }

            if (state.Biome == Heightmap.Biome.None)
            {
                WarnNoBiome(state.Name);
                return;
            }

            // Bosses skip the roll only when BossGuaranteed is on; otherwise they roll like any
            // other mob. A draw at or below the chance passes, so a chance of 0.03 drops in about
            // 3 kills out of 100.
            if (!state.IsBoss || !MobLootConfig.BossGuaranteed)
            {
                double chance = DropChance.For(state.Stars, MobLootConfig.BaseChance, MobLootConfig.ChancePerStar);
                if (UnityEngine.Random.value > chance)
                {
                    return;
                }
            }

            IReadOnlyList<string> pool = BiomeLootTables.GetPool(state.Biome);
            if (pool == null || pool.Count == 0)
            {
                return;
            }
            ObjectDB objectDb = ObjectDB.instance;
            if (objectDb == null)
            {
                return;
            }

            // With the recipe filter on and no players present, no item could pass, so the kill is
            // skipped with a one-time warning.
            if (MobLootConfig.RequireKnownRecipe && Player.GetAllPlayers().Count == 0)
            {
                WarnNoPlayers();
                return;
            }

            // Первый предмет пула в случайном порядке, у которого есть рецепт
            // (и, если требуется, рецепт открыт хотя бы одним игроком).
            ItemDrop selected = null;
            // A random order plus taking the first match gives each qualifying pool item the same
            // chance, however many others fail the checks.
            foreach (int index in ShuffledIndexes(pool.Count))
            {
                GameObject prefab = objectDb.GetItemPrefab(pool[index]);
                if (prefab == null)
                {
                    continue;
                }
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    continue;
                }
                // Items without a recipe in ObjectDB are never chosen.
                if (objectDb.GetRecipe(itemDrop.m_itemData) == null)
                {
                    continue;
                }
                // The item's shared name serves as the recipe name in the known-recipe check.
                if (MobLootConfig.RequireKnownRecipe && !KnownByAnyone(Player.GetAllPlayers(), itemDrop.m_itemData.m_shared.m_name))
                {
                    continue;
                }
                selected = itemDrop;
                break;
            }
            if (selected == null)
            {
                return;
            }

            ItemDrop.ItemData data = selected.m_itemData.Clone();
            data.m_dropPrefab = selected.gameObject;
            // The dropped stack is forced to a single item, whatever the prefab's data holds.
            data.m_stack = 1;
            ApplyDurability(data);

            // A null result means nothing was spawned, and no log line is written for this kill.
            if (ItemDrop.DropItem(data, 1, state.Position, Quaternion.identity) == null)
            {
                return;
            }
            Plugin.Instance?.Log.LogInfo(string.Format("Дроп: {0} (звёзд: {1}, {2}) -> {3} ",
                state.Name, state.Stars, state.Biome, selected.gameObject.name)
                + string.Format("прочность {0:0}/{1:0}", data.m_durability, data.GetMaxDurability()));
        }

        /// <summary>
        /// Returns true at the first non-null player who knows the name. An exception from one
        /// player is ignored and the next player is checked, and an empty name never matches.
        /// </summary>
        private static bool KnownByAnyone(List<Player> players, string recipeName)
        {
            if (string.IsNullOrEmpty(recipeName))
            {
                return false;
            }
            foreach (Player player in players)
            {
                if (player == null)
                {
                    continue;
                }
                try
                {
                    if (player.IsRecipeKnown(recipeName))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        private static void WarnNoPlayers()
        {
            if (_noPlayersLogged)
            {
                return;
            }
            _noPlayersLogged = true;
            Plugin.Instance?.Log.LogWarning("Дроп: на владельце моба нет ни одного игрока — проверка рецептов не с кем сверить. Выключите Drops.RequireKnownRecipe, чтобы лут падал без фильтра.");
        }

        private static void WarnNoBiome(string mobName)
        {
            if (_noBiomeLogged)
            {
                return;
            }
            _noBiomeLogged = true;
            Plugin.Instance?.Log.LogWarning("Дроп: биом не определён для '" + mobName + "' (heightmap зоны не загружен) — дроп пропущен.");
        }

        private static void ApplyDurability(ItemDrop.ItemData data)
        {
            // Only items that use durability and have a positive maximum are changed; all others
            // keep their durability as it stands.
            if (data == null || !data.m_shared.m_useDurability)
            {
                return;
            }
            float max = data.GetMaxDurability();
            if (max <= 0f)
            {
                return;
            }
            // Остаточная прочность — случайная доля между минимумом и максимумом из конфига.
            float minFraction = Mathf.Min(MobLootConfig.MinDurabilityFraction, MobLootConfig.MaxDurabilityFraction);
            float maxFraction = Mathf.Max(MobLootConfig.MinDurabilityFraction, MobLootConfig.MaxDurabilityFraction);
            data.m_durability = Mathf.Clamp(max * UnityEngine.Random.Range(minFraction, maxFraction), 0f, max);
        }

        // Индексы 0..count-1 в случайном порядке.
        private static List<int> ShuffledIndexes(int count)
        {
            var indexes = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                indexes.Add(i);
            }
            // Fisher–Yates shuffle: each step swaps position i with a random position from 0 to i
            // (integer Range excludes its upper bound, hence i + 1). A count of 0 or 1 comes back
            // unshuffled.
            for (int i = indexes.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                int t = indexes[i];
                indexes[i] = indexes[j];
                indexes[j] = t;
            }
            return indexes;
        }

        // Имя префаба без суффикса клона.
        private static string PrefabName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                return objectName;
            }
            // Cuts at the first '(' or space, so "TentaRoot(Clone)" and "TentaRoot (1)" both give
            // "TentaRoot"; null and empty names come back unchanged.
            int bracket = objectName.IndexOfAny(new[] { '(', ' ' });
            return bracket < 0 ? objectName : objectName.Substring(0, bracket);
        }
    }
}
