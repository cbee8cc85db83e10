/*
 * Works out the EMC a kill is worth from a mob's prefab name. Resolve takes the first base that
 * applies, in this order: a config override, the built-in PrefabPrices table, a price derived from
 * the mob's trophy in the plugin registry, or a biome fallback. It passes that base and the star
 * count to MobValueMath.Apply, together with the config's star bonus and multiplier. Trophy
 * pricing reads the mob prefab from ZNetScene without spawning it and scans its CharacterDrop
 * entries. Unknown mobs that reach the fallback are logged once per name through the static
 * WarnedMobs set.
 */
using System;
using System.Collections.Generic;
using EquivalentExchange.Core;

namespace EquivalentExchange.Economy
{
    /// <summary>
    /// Подушевая цена убийства моба в EMC: переопределения из конфига, таблица ниже,
    /// цена по трофею моба, фолбэк по биому.
    /// </summary>
    public static class MobEmcPrices
    {
        /// <summary>
        /// Read-only view of the built-in table; lookups through it keep its case-insensitive
        /// comparer.
        /// </summary>
        public static IReadOnlyDictionary<string, long> Table => PrefabPrices;

        /// <summary>
        /// Цена по префабу моба: переопределение из конфига &gt; таблица &gt; трофей &gt; фолбэк биома.
        /// Поверх — бонус за звёзды и общий множитель.
        /// </summary>
        public static long Resolve(string prefabName, Heightmap.Biome biome, int stars)
        {
            // An empty name returns 0 before any lookup, so no star bonus or multiplier is
            // applied.
            if (string.IsNullOrEmpty(prefabName)) return 0;

            long baseEmc;
            // A lookup that finds a price ends the chain even when that price is 0, so table zeros
            // such as Hen or the training dummies never fall through to trophy or biome pricing.
            if (Drops.SoulOrbConfig.Overrides.TryGetValue(prefabName, out var over))
                baseEmc = over;
            else if (PrefabPrices.TryGetValue(prefabName, out var known))
                baseEmc = known;
            else if (TryResolveFromTrophy(prefabName, out var derived))
                baseEmc = derived;
            else
            {
                // Reached only when override, table and trophy all miss; the trophy path also
                // misses when the trophy is unregistered or priced at 0.
                baseEmc = FallbackForBiome(biome);
                WarnOnce(prefabName, biome, baseEmc);
            }

            // Every resolved base, the fallback included, gets the same star and multiplier
            // treatment.
            return MobValueMath.Apply(baseEmc, stars,
                Drops.SoulOrbConfig.StarBonusPercent, Drops.SoulOrbConfig.Multiplier);
        }

        /// <summary>
        /// Префаб первого трофея в loot-таблице моба (ItemType.Trophy).
        /// Null, если префаба нет или трофея в его дропе нет.
        /// </summary>
        public static string TrophyNameOf(string prefabName)
        {
            // Берём префаб, не инстанцируя.
            var prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(prefabName)
                : null;
            // A missing scene, prefab or CharacterDrop component each end as null, which callers
            // treat as no trophy.
            var drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
            if (drop?.m_drops == null) return null;

            // Entries are checked in drop-list order and the first trophy wins; entries without a
            // prefab, an ItemDrop or shared item data are skipped rather than failing.
            foreach (var entry in drop.m_drops)
            {
                if (entry?.m_prefab == null) continue;
                var item = entry.m_prefab.GetComponent<ItemDrop>();
                var shared = item != null && item.m_itemData != null
                    ? item.m_itemData.m_shared
                    : null;
                if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    return entry.m_prefab.name;
            }
            return null;
        }

        /// <summary>
        /// EMC, зарегистрированная за трофеем моба;
        /// null, если у моба нет трофея или трофей не в реестре.
        /// </summary>
        public static long? TrophyEmcOf(string prefabName)
        {
            // Unlike TryResolveFromTrophy, this returns the trophy's registered price unchanged,
            // with no boss check and no division. A trophy registered at 0 yields 0 rather than
            // null.
            var trophy = TrophyNameOf(prefabName);
            if (string.IsNullOrEmpty(trophy)) return null;
            var reg = Plugin.Instance?.Registry;
            if (reg == null || !reg.TryGetValue(trophy, out var emc)) return null;
            return emc;
        }

        /// <summary>
        /// Цена моба по цене его трофея: босс — полная цена трофея,
        /// остальные — ⌈цена трофея / 8⌉.
        /// </summary>
        public static bool TryResolveFromTrophy(string prefabName, out long emc)
        {
            // Set first so that every false return leaves emc at 0.
            emc = 0;
            var trophy = TrophyNameOf(prefabName);
            if (string.IsNullOrEmpty(trophy)) return false;

            var reg = Plugin.Instance?.Registry;
            if (reg == null || !reg.TryGetValue(trophy, out var trophyEmc)) return false;

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            // A missing prefab or Character component makes the chain null, which the comparison
            // with true turns into false, so such mobs are priced as non-bosses.
            bool isBoss = prefab?.GetComponent<Character>()?.IsBoss() == true;

            // Example: a trophy worth 100 EMC gives a boss 100, and any other mob the ceiling of
            // 100 / 8, which is 13.
            emc = isBoss
                ? trophyEmc
                : PricingPolicy.PerUnitCeiling(trophyEmc, 8);
            // A result of 0 reports failure, so Resolve moves on to the biome fallback.
            return emc > 0;
        }

        /// <summary>Фолбэк по биому: самый дорогой биом, в котором встречается моб.</summary>
        public static long FallbackForBiome(Heightmap.Biome biome)
        {
            // The biome is a flag mask, and each listed flag raises v to its price. A mob spanning
            // several biomes therefore gets the highest one, whatever the order of the checks.
            // Example: Swamp plus BlackForest gives max(8, 4) = 8.
            long v = 0;
            if ((biome & Heightmap.Biome.Meadows) != 0) v = Math.Max(v, 2);
            if ((biome & Heightmap.Biome.Swamp) != 0) v = Math.Max(v, 8);
            if ((biome & Heightmap.Biome.BlackForest) != 0) v = Math.Max(v, 4);
            if ((biome & Heightmap.Biome.Plains) != 0) v = Math.Max(v, 16);
            if ((biome & Heightmap.Biome.Mistlands) != 0) v = Math.Max(v, 24);
            if ((biome & Heightmap.Biome.DeepNorth) != 0) v = Math.Max(v, 48);
            if ((biome & Heightmap.Biome.Mountain) != 0) v = Math.Max(v, 12);
            if ((biome & Heightmap.Biome.AshLands) != 0) v = Math.Max(v, 40);
            if ((biome & Heightmap.Biome.Ocean) != 0) v = Math.Max(v, 64);
            // A mask with none of the listed flags, such as an empty one, falls back to 8.
            return v > 0 ? v : 8;
        }

        private static void WarnOnce(string prefabName, Heightmap.Biome biome, long fallback)
        {
            // Add returns false for a name already seen, so each prefab is warned about once while
            // the process runs. The ordinal comparer means names that differ only in case warn
            // separately, even though the price table ignores case.
            if (!WarnedMobs.Add(prefabName)) return;
            Plugin.Instance?.Log.LogWarning(
                $"Души: неизвестный моб '{prefabName}' ({biome}) — цена по фолбэку биома " +
                $"{fallback} EMC. Внесите в MobEmcPrices или Souls.MobValues.");
        }

        /// <summary>
        /// Static and never cleared, and shared by every Resolve call.
        /// </summary>
        private static readonly HashSet<string> WarnedMobs = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Таблица цен по префабам мобов.
        /// </summary>
        private static readonly Dictionary<string, long> PrefabPrices =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
        {
            {"Boar", 2}, {"Neck", 2}, {"Greyling", 2},
            {"Deer", 3},
            {"Eikthyr", 256},
            {"Greydwarf", 4},
            {"Greydwarf_Shaman", 6},
            {"Greydwarf_Elite", 8},
            {"Skeleton", 4}, {"Ghost", 4},
            {"Troll", 24},
            {"Bjorn", 32},
            {"gd_king", 512},
            {"Draugr", 8},
            {"Draugr_Ranged", 8},
            {"Draugr_Elite", 16},
            {"Blob", 6}, {"Leech", 6},
            {"Surtling", 6},
            {"Oozer", 12},
            {"Wraith", 10},
            {"Abomination", 40},
            {"Bonemass", 1024},

            {"Wolf", 12},
            {"Ulv", 12},
            {"Hatchling", 8},
            {"Fenring", 20},
            {"Cultist", 20},
            {"StoneGolem", 40},
            {"Dragon", 1536},
            {"Goblin", 16},
            {"GoblinArcher", 16},
            {"GoblinShaman", 24},
            {"GoblinBrute", 32},
            {"Deathsquito", 12},
            {"Growth", 24},
            {"Lox", 32},
            {"GoblinKing", 2048},
            {"Seeker", 24},
            {"SeekerMage", 32},
            {"SeekerBrute", 48},
            {"Dvergr", 24},
            {"Tick", 4},
            {"Hare", 4}, {"Brood", 8},
            {"Gjall", 48},
            {"SeekerQueen", 4096},
            {"Charred_Melee", 40},
            {"Charred_Archer", 40},
            {"Charred_Mage", 56},
            {"Twitcher", 24},
            {"Asksvin", 40},
            {"Volture", 32},
            {"Morgen", 80},
            {"Valkyrie", 80},
            {"Fader", 8192},
            {"Moose", 48},
            {"BjornUndead", 64},
            {"FrostTroll", 96},
            {"Serpent", 64},
            {"FrozenKing", 2048}, {"FrozenKing_p2", 2048}, {"FrozenKing_p3", 2048},
            {"JotunWarrior", 96},
            {"JotunWarriorDualWield", 96},
            {"JotunWitch", 96},
            {"Elaking", 96},
            {"ElakingLantern", 96},
            {"ElakingMole", 96},
            {"BonemawSerpent", 96},
            {"FallenValkyrie", 80},
            {"Morgen_NonSleeping", 80},
            {"Unbjorn", 48},
            {"Hive", 24},
            {"TheHive", 24},
            {"Seal", 16}, {"Seal_Pup", 4},

            {"Barka", 16},
            {"Deer_White", 4},
            {"GoblinBrute_Hildir", 64},
            {"GoblinBruteBros", 64}, {"GoblinBruteBros_nochest", 64},
            {"GoblinShaman_Hildir", 48}, {"GoblinShaman_Hildir_nochest", 48},
            {"Fenring_Cultist_Hildir", 48}, {"Fenring_Cultist_Hildir_nochest", 48},
            {"Skeleton_Hildir", 8}, {"Skeleton_Hildir_nochest", 8},
            {"Greydwarf_Frozen", 4}, {"Greydwarf_Shaman_Frozen", 6},

            // Варианты и прочие.
            {"Skeleton_Meadows", 4}, {"Skeleton_Mountains", 4}, {"Skeleton_Swamps", 4},
            {"Skeleton_Meadows_noarcher", 4}, {"Skeleton_Mountains_noarcher", 4},
            {"Skeleton_Swamps_noarcher", 4}, {"Skeleton_NoArcher", 4}, {"Skeleton_Poison", 4},
            {"Skeleton_DeepNorth", 4},
            {"Bjorn_sleeping", 32},
            {"Goblin_Gem", 16},
            {"TrollFrost", 24}, {"Troll_sleeping", 24}, {"Troll_Summoned", 24},
            {"Draugr_sleeping", 8}, {"Draugr_Ranged_sleeping", 8}, {"Draugr_Elite_sleeping", 16},
            {"Ghost_old", 4}, {"Ghost_sleeping", 4}, {"Ghost_Void", 4},
            {"BlobFrost", 6}, {"BlobLava", 6}, {"BlobTar", 6},
            {"BlobMork", 6}, {"BlobAspect", 6}, {"BlobElite", 12}, {"BlobMorkMini", 4},
            {"Leech_cave", 4}, {"Bat", 2}, {"Bat_Swamp", 2},
            {"Dverger", 24}, {"DvergerDeepNorth", 24},
            {"DvergerMage", 32}, {"DvergerMageFire", 32}, {"DvergerMageIce", 32},
            {"DvergerMageSupport", 32}, {"DvergerAshlands", 32},
            {"ShadowPerson", 16}, {"BogWitchKvastur", 8},
            {"Mistile", 8}, {"Frysling", 8}, {"FrostWisp", 8},
            {"Wolf_cub", 12}, {"Boar_piggy", 2}, {"Lox_Calf", 24}, {"Moose_calf", 24},
            {"Wolf_spiritcaller", 24}, {"Boar_spiritcaller", 4}, {"Moose_spiritcaller", 64}, {"Bjorn_spiritcaller", 64},
            {"Fenring_Cultist", 24},
            {"Charred_Melee_Fader", 56}, {"Charred_Archer_Fader", 40}, {"Charred_Twitcher", 24},
            {"Charred_Melee_Dyrnwyn", 96},
            {"TentaRoot_wild", 16}, {"Tendril", 8}, {"Tendril_back", 8}, {"Writhan", 16},
            {"Asksvin_hatchling", 8}, {"SeekerBrood", 4}, {"GoblinDeepNorth", 16},
            {"FallenWarrior", 24},

            // Нули — служебные, ручные и призванные цели.
            {"TrainingDummy", 0}, {"piece_TrainingDummy", 0},
            {"Hen", 0}, {"Chicken", 0},
            {"Skeleton_Friendly", 0},

            {"staff_greenroots_tentaroot", 0}, {"TentaRoot", 0}, {"Charred_Twitcher_Summoned", 0},
            {"DvergerTest", 0},

            {"Aspect_Bonemass", 0}, {"Aspect_Eikthyr", 0}, {"Aspect_Elder", 0},
            {"Aspect_Moder", 0}, {"Aspect_Yagluth", 0}, {"Aspect_SeekerQueen", 0},
            {"Aspect_Fader", 0}, {"Aspect_TentaRoot", 0}, {"Skeleton_aspect", 0},
        };
    }
}
