/*
 * Maps Valheim biomes to lists of item prefab names for monster drops, to a light-pillar colour,
 * and back from an item to a biome. The per-biome name tables are checked against ObjectDB on
 * demand by GetPool, and each biome's result is cached once it is non-empty. A reverse index,
 * built when the class is initialised, maps each listed name to the earliest biome in tier order
 * that contains it; TryGetItemBiome reads that index. Items missing from every pool can still get
 * a biome through TryGetBiomeByRecipe, which takes the highest-tier ingredient of the item's
 * recipe. Static initialisers run in textual order, so ItemBiomes must stay declared after
 * RawTables and TierOrder.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EquivalentExchange.Drops
{
    /// <summary>
    /// Per-biome loot pools for monster drops.
    /// Prefab names are raw Valheim prefab names resolved via ObjectDB.GetItemPrefab.
    ///
    /// Resolved lists are built lazily on first access, once ObjectDB is available.
    /// </summary>
    public static class BiomeLootTables
    {
        /// <summary>
        /// Per-biome cache of the prefab names that ObjectDB could resolve, filled only by GetPool.
        /// A biome that is absent here has either never been resolved or last resolved to an empty
        /// list.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, List<string>> Resolved = new Dictionary<Heightmap.Biome, List<string>>();

        /// <summary>
        /// Builds the name-to-biome index from RawTables by walking biomes in TierOrder. It runs
        /// from the ItemBiomes initialiser, which is declared after RawTables and TierOrder, so
        /// both are already set; if that declaration moved above them, this would read null and
        /// class initialisation would fail.
        /// </summary>
        private static Dictionary<string, Heightmap.Biome> BuildItemBiomes()
        {
            // Uses the default case-sensitive string comparer, unlike IngredientBiomes, so
            // TryGetItemBiome needs the exact casing used in RawTables.
            var dict = new Dictionary<string, Heightmap.Biome>();
            // Ocean is not in TierOrder, so its four names get no entry from it. KnifeChitin,
            // SpearChitin and TrinketChitinSwim are therefore absent from the index, and
            // ShieldSerpentscale is indexed as Plains.
            foreach (var biome in TierOrder)
            {
                foreach (var name in RawTables[biome])
                {
                    // The first biome in tier order wins for a name listed more than once.
                    // CapeTrollHide stays BlackForest even though Swamp also lists it, and
                    // StaffLightning and StaffClusterbomb stay AshLands rather than DeepNorth.
                    if (!dict.ContainsKey(name))
                    {
                        dict[name] = biome;
                    }
                }
            }
            // The returned dictionary is never changed after this, so TryGetItemBiome needs no
            // ObjectDB and works before the world has loaded.
            return dict;
        }

        /// <summary>
        /// Возвращает биом, в котором выпадает данный предмет-дроп по его префабному имени.
        /// Используется для цвета светового столба на выпавших предметах.
        /// Если предмета нет в RawTables — возвращает false.
        /// </summary>
        public static bool TryGetItemBiome(string prefabName, out Heightmap.Biome biome)
        {
            // A null name is replaced with an empty string before the lookup because
            // Dictionary.TryGetValue throws on a null key. When the lookup fails, biome is set to
            // the enum's default value, so callers must check the return value before using it.
            return ItemBiomes.TryGetValue(prefabName ?? string.Empty, out biome);
        }

        /// <summary>
        /// Ranks biomes for TryGetBiomeByRecipe, where a higher number wins. Zero is the "no tier"
        /// result for any biome not listed, and the caller also uses zero as its starting value.
        /// </summary>
        private static int TierIndex(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows: return 1;
                case Heightmap.Biome.BlackForest: return 2;
                case Heightmap.Biome.Swamp: return 3;
                // Ocean shares rank 3 with Swamp, so neither outranks the other. When a recipe has
                // ingredients from both, the one met first in the recipe is kept.
                case Heightmap.Biome.Ocean: return 3;
                case Heightmap.Biome.Mountain: return 4;
                case Heightmap.Biome.Plains: return 5;
                case Heightmap.Biome.Mistlands: return 6;
                case Heightmap.Biome.AshLands: return 7;
                case Heightmap.Biome.DeepNorth: return 8;
                // Any other value gets 0, including None and combined flag values. Such an entry
                // could never beat the starting value in TryGetBiomeByRecipe, but every biome used
                // in IngredientBiomes has a rank above zero.
                default: return 0;
            }
        }

        // Биом по ингредиенту рецепта — для предметов, которых нет в пуле.
        private static readonly Dictionary<string, Heightmap.Biome> IngredientBiomes = new Dictionary<string, Heightmap.Biome>(StringComparer.OrdinalIgnoreCase)
        {
            { "Wood"              , Heightmap.Biome.Meadows },
            { "Stone"             , Heightmap.Biome.Meadows },
            { "Flint"             , Heightmap.Biome.Meadows },
            { "Raspberry"         , Heightmap.Biome.Meadows },
            { "Resin"             , Heightmap.Biome.Meadows },
            { "DeerHide"          , Heightmap.Biome.Meadows },
            { "LeatherScraps"     , Heightmap.Biome.Meadows },
            { "BoneFragments"     , Heightmap.Biome.Meadows },
            { "Feathers"          , Heightmap.Biome.Meadows },
            { "Dandelion"         , Heightmap.Biome.Meadows },
            { "Mushroom"          , Heightmap.Biome.Meadows },
            { "Honey"             , Heightmap.Biome.Meadows },
            { "NeckTail"          , Heightmap.Biome.Meadows },
            { "RawMeat"           , Heightmap.Biome.Meadows },
            { "BeechSeeds"        , Heightmap.Biome.Meadows },
            { "Acorn"             , Heightmap.Biome.Meadows },
            { "ChickenEgg"        , Heightmap.Biome.Meadows },
            { "ChickenMeat"       , Heightmap.Biome.Meadows },
            { "Lingonberry"       , Heightmap.Biome.Meadows },
            { "Coal"              , Heightmap.Biome.Meadows },
            { "TrophyDeer"        , Heightmap.Biome.Meadows },
            { "TrophyBoar"        , Heightmap.Biome.Meadows },
            { "TrophyNeck"        , Heightmap.Biome.Meadows },
            { "FineWood"          , Heightmap.Biome.BlackForest },
            { "CopperOre"         , Heightmap.Biome.BlackForest },
            { "TinOre"            , Heightmap.Biome.BlackForest },
            { "Copper"            , Heightmap.Biome.BlackForest },
            { "Tin"               , Heightmap.Biome.BlackForest },
            { "Bronze"            , Heightmap.Biome.BlackForest },
            { "BronzeScrap"       , Heightmap.Biome.BlackForest },
            { "RoundLog"          , Heightmap.Biome.BlackForest },
            { "ElderBark"         , Heightmap.Biome.BlackForest },
            { "TrollHide"         , Heightmap.Biome.BlackForest },
            { "Blueberries"       , Heightmap.Biome.BlackForest },
            { "Thistle"           , Heightmap.Biome.BlackForest },
            { "SurtlingCore"      , Heightmap.Biome.BlackForest },
            { "BronzeNails"       , Heightmap.Biome.BlackForest },
            { "TrophyGreydwarf"   , Heightmap.Biome.BlackForest },
            { "TrophyTroll"       , Heightmap.Biome.BlackForest },
            { "GreydwarfEye"      , Heightmap.Biome.BlackForest },
            { "IronScrap"         , Heightmap.Biome.Swamp },
            { "Iron"              , Heightmap.Biome.Swamp },
            { "Ooze"              , Heightmap.Biome.Swamp },
            { "OozeMork"          , Heightmap.Biome.Swamp },
            { "Bloodbag"          , Heightmap.Biome.Swamp },
            { "Entrails"          , Heightmap.Biome.Swamp },
            { "WitheredBone"      , Heightmap.Biome.Swamp },
            { "AncientSeed"       , Heightmap.Biome.Swamp },
            { "Chain"             , Heightmap.Biome.Swamp },
            { "Turnip"            , Heightmap.Biome.Swamp },
            { "IronNails"         , Heightmap.Biome.Swamp },
            { "Ironpit"           , Heightmap.Biome.Swamp },
            { "Guck"              , Heightmap.Biome.Swamp },
            { "Root"              , Heightmap.Biome.Swamp },
            { "Chitin"            , Heightmap.Biome.Ocean },
            { "SerpentMeat"       , Heightmap.Biome.Ocean },
            { "SerpentScale"      , Heightmap.Biome.Ocean },
            { "FreshSeaweed"      , Heightmap.Biome.Ocean },
            { "FishAnglerRaw"     , Heightmap.Biome.Ocean },
            { "SilverOre"         , Heightmap.Biome.Mountain },
            { "Silver"            , Heightmap.Biome.Mountain },
            { "WolfFang"          , Heightmap.Biome.Mountain },
            { "WolfClaw"          , Heightmap.Biome.Mountain },
            { "WolfPelt"          , Heightmap.Biome.Mountain },
            { "WolfMeat"          , Heightmap.Biome.Mountain },
            { "WolfHairBundle"    , Heightmap.Biome.Mountain },
            { "FreezeGland"       , Heightmap.Biome.Mountain },
            { "Obsidian"          , Heightmap.Biome.Mountain },
            { "Crystal"           , Heightmap.Biome.Mountain },
            { "MooseMeat"         , Heightmap.Biome.Mountain },
            { "MooseHide"         , Heightmap.Biome.Mountain },
            { "MooseSinew"        , Heightmap.Biome.Mountain },
            { "HardAntler"        , Heightmap.Biome.Mountain },
            { "HareMeat"          , Heightmap.Biome.Mountain },
            { "FirCone"           , Heightmap.Biome.Mountain },
            { "Carrot"            , Heightmap.Biome.Mountain },
            { "Onion"             , Heightmap.Biome.Mountain },
            { "PowderedDragonEgg" , Heightmap.Biome.Mountain },
            { "BlackMetalScrap"   , Heightmap.Biome.Plains },
            { "BlackMetal"        , Heightmap.Biome.Plains },
            { "LoxMeat"           , Heightmap.Biome.Plains },
            { "LoxPelt"           , Heightmap.Biome.Plains },
            { "Barley"            , Heightmap.Biome.Plains },
            { "Cloudberry"        , Heightmap.Biome.Plains },
            { "Needle"            , Heightmap.Biome.Plains },
            { "Tar"               , Heightmap.Biome.Plains },
            { "LinenThread"       , Heightmap.Biome.Plains },
            { "Mandible"          , Heightmap.Biome.Plains },
            { "Oat"               , Heightmap.Biome.Plains },
            { "OatSeeds"          , Heightmap.Biome.Plains },
            { "BarleyFlour"       , Heightmap.Biome.Plains },
            { "OatFlour"          , Heightmap.Biome.Plains },
            { "OatMilk"           , Heightmap.Biome.Plains },
            { "Sap"               , Heightmap.Biome.Mistlands },
            { "RoyalJelly"        , Heightmap.Biome.Mistlands },
            { "BlackMarble"       , Heightmap.Biome.Mistlands },
            { "Eitr"              , Heightmap.Biome.Mistlands },
            { "Poteitr"           , Heightmap.Biome.Mistlands },
            { "PoteitrSeeds"      , Heightmap.Biome.Mistlands },
            { "MushroomMagecap"   , Heightmap.Biome.Mistlands },
            { "ScaleHide"         , Heightmap.Biome.Mistlands },
            { "Carapace"          , Heightmap.Biome.Mistlands },
            { "Softtissue"        , Heightmap.Biome.Mistlands },
            { "YggdrasilWood"     , Heightmap.Biome.Mistlands },
            { "Kale"              , Heightmap.Biome.Mistlands },
            { "KaleSeeds"         , Heightmap.Biome.Mistlands },
            { "Wisp"              , Heightmap.Biome.Mistlands },
            { "BlackCore"         , Heightmap.Biome.Mistlands },
            { "DvergrNeedle"      , Heightmap.Biome.Mistlands },
            { "MorgenSinew"       , Heightmap.Biome.Mistlands },
            { "Ectoplasm"         , Heightmap.Biome.Mistlands },
            { "Voidplasm"         , Heightmap.Biome.Mistlands },
            { "FlametalOreNew"    , Heightmap.Biome.AshLands },
            { "FlametalNew"       , Heightmap.Biome.AshLands },
            { "CharredBone"       , Heightmap.Biome.AshLands },
            { "AskHide"           , Heightmap.Biome.AshLands },
            { "AsksvinMeat"       , Heightmap.Biome.AshLands },
            { "MorgenHeart"       , Heightmap.Biome.AshLands },
            { "ProustitePowder"   , Heightmap.Biome.AshLands },
            { "SulfurStone"       , Heightmap.Biome.AshLands },
            { "Grausten"          , Heightmap.Biome.AshLands },
            { "Vineberry"         , Heightmap.Biome.AshLands },
            { "Fiddleheadfern"    , Heightmap.Biome.AshLands },
            { "MushroomBzerker"   , Heightmap.Biome.AshLands },
            { "MushroomSmokePuff" , Heightmap.Biome.AshLands },
            { "AsksvinCarrionNeck"    , Heightmap.Biome.AshLands },
            { "AsksvinCarrionPelvic"  , Heightmap.Biome.AshLands },
            { "AsksvinCarrionRibcage" , Heightmap.Biome.AshLands },
            { "AsksvinCarrionSkull"   , Heightmap.Biome.AshLands },
            { "Bilebag"           , Heightmap.Biome.AshLands },
            { "GiantBloodSack"    , Heightmap.Biome.AshLands },
            { "AskBladder"        , Heightmap.Biome.AshLands },
            { "CelestialFeather"  , Heightmap.Biome.AshLands },
            { "MoltenCore"        , Heightmap.Biome.AshLands },
            { "FaderEmber"        , Heightmap.Biome.AshLands },
            { "BugMeat"           , Heightmap.Biome.AshLands },
            { "VoltureMeat"       , Heightmap.Biome.AshLands },
            { "Pukeberries"       , Heightmap.Biome.AshLands },
            { "WrithanRoots"      , Heightmap.Biome.AshLands },
            { "Charredskull"      , Heightmap.Biome.AshLands },
            { "CharredCogwheel"   , Heightmap.Biome.AshLands },
            { "Thunderstone"      , Heightmap.Biome.AshLands },
            { "JuteRed"           , Heightmap.Biome.AshLands },
            { "JuteBlue"          , Heightmap.Biome.AshLands },
            { "VineGreenSeeds"    , Heightmap.Biome.AshLands },
            { "Frostwood"         , Heightmap.Biome.DeepNorth },
            { "Blackwood"         , Heightmap.Biome.DeepNorth },
            { "BjornMeat"         , Heightmap.Biome.BlackForest },
            { "BjornHide"         , Heightmap.Biome.BlackForest },
            { "BjornPaw"          , Heightmap.Biome.BlackForest },
            { "Ice"               , Heightmap.Biome.DeepNorth },
            { "FirConeFrost"      , Heightmap.Biome.DeepNorth },
            { "Gold"              , Heightmap.Biome.DeepNorth },
            { "GoldOre"           , Heightmap.Biome.DeepNorth },
            { "SealHide"          , Heightmap.Biome.DeepNorth },
            { "SealBlubber"       , Heightmap.Biome.DeepNorth },
            { "BonemawSerpentTooth"  , Heightmap.Biome.DeepNorth },
            { "BonemawSerpentScale"  , Heightmap.Biome.DeepNorth },
            { "BonemawSerpentMeat"   , Heightmap.Biome.DeepNorth },
            { "FrozenKingDrop"    , Heightmap.Biome.DeepNorth },
            { "BarkaBranch"       , Heightmap.Biome.DeepNorth },
            { "ElakingHairBundle" , Heightmap.Biome.DeepNorth },
            { "UndeadBjornRibcage", Heightmap.Biome.BlackForest },
        };

        // Биом по рецепту крафта, который даёт этот предмет. Запасной путь,
        // когда прямого имени нет в пуле: берём верхний биом ингредиента.
        public static bool TryGetBiomeByRecipe(ItemDrop.ItemData data, out Heightmap.Biome biome)
        {
            // An out parameter must be set on every path, so Meadows is the value callers see
            // whenever this returns false.
            biome = Heightmap.Biome.Meadows;
            var odb = ObjectDB.instance;
            // Without shared item data or a live ObjectDB there is no recipe to look up, for
            // example before the world has loaded.
            if (data?.m_shared == null || odb == null) return false;

            // Items with no recipe in ObjectDB, such as raw materials, end here with false.
            var recipe = odb.GetRecipe(data);
            if (recipe?.m_resources == null) return false;

            // Берём верхний биом ингредиента.
            Heightmap.Biome best = Heightmap.Biome.Meadows;
            // bestTier starts at 0, below every real rank, so the first matched ingredient always
            // replaces it. For example, a recipe of Wood (Meadows, 1), Bronze (BlackForest, 2) and
            // TrollHide (BlackForest, 2) ends with BlackForest at rank 2.
            var bestTier = 0;
            foreach (var req in recipe.m_resources)
            {
                // Null requirement entries and requirements without an item are skipped, so they
                // do not stop the scan.
                if (req?.m_resItem == null) continue;
                // IngredientBiomes is keyed by prefab name, so each ingredient's ItemDrop is
                // turned into its name first. Entries with no usable name are skipped on the next
                // line.
                var ingName = Economy.RecipePricing.PrefabNameOf(req.m_resItem);
                if (string.IsNullOrEmpty(ingName)) continue;
                // The lookup ignores case because of the OrdinalIgnoreCase comparer. Ingredients
                // missing from the table add nothing; a recipe made only of unlisted ingredients
                // leaves bestTier at 0.
                if (IngredientBiomes.TryGetValue(ingName, out var b))
                {
                    var ti = TierIndex(b);
                    // The comparison is strict, so on equal ranks the earlier ingredient keeps its
                    // place. For example, with Chitin (Ocean, 3) listed before Iron (Swamp, 3),
                    // the result is Ocean.
                    if (ti > bestTier) { bestTier = ti; best = b; }
                }
            }

            // A bestTier of zero means no ingredient was in the table. Returning false here tells
            // the caller there is no answer, instead of claiming the default of Meadows.
            if (bestTier == 0) return false;
            biome = best;
            return true;
        }

        /// <summary>
        /// Возвращает пул предметов биома, проверенный через ObjectDB.
        /// Пока ObjectDB нет — возвращает null.
        /// </summary>
        public static IReadOnlyList<string> GetPool(Heightmap.Biome biome)
        {
            // The cache is checked before ObjectDB, so once a biome is cached it is returned as
            // is. Later changes to ObjectDB do not update it.
            if (Resolved.TryGetValue(biome, out var cached))
            {
                return cached;
            }

            // Без ObjectDB резолвить нельзя — ничего не кешируем.
            var odb = ObjectDB.instance;
            // Returning null here, not an empty list, lets callers tell "ObjectDB not ready yet"
            // apart from "pool is empty". Nothing is cached, so a later call can still resolve the
            // pool.
            if (odb == null)
            {
                return null;
            }

            // For a biome with no raw table, such as None or a combined flag value, an empty list
            // is cached for good. Later calls return it straight from the cache and log nothing.
            if (!RawTables.TryGetValue(biome, out var raw))
            {
                var res = new List<string>();
                Resolved[biome] = res;
                return res;
            }

            // raw.Length is the largest possible result, because each raw name adds at most one
            // entry.
            var resolved = new List<string>(raw.Length);
            foreach (var name in raw)
            {
                // Each name is checked one by one, so a single unknown prefab, for example one
                // from a newer game build, drops only that entry and leaves the rest of the pool
                // intact.
                var prefab = odb.GetItemPrefab(name);
                if (prefab == null)
                {
                    // The warning is logged each time a pool is resolved. If a pool never gets
                    // cached, the same warnings repeat on every call.
                    Plugin.Instance?.Log.LogWarning($"Дроп: префаб '{name}' не найден — исключён из пула {biome}.");
                    continue;
                }
                // The raw name is stored, not the prefab, so callers must look the prefab up again
                // by name when spawning.
                resolved.Add(name);
            }

            // Кешируем только непустой результат: пустой пул
            // резолвится заново при следующем вызове.
            if (resolved.Count == 0)
            {
                // This path returns an empty list without caching it, so the next call resolves
                // again and logs again. Callers must handle a non-null list with zero items.
                Plugin.Instance?.Log.LogWarning($"Дроп: пул {biome} пуст — попробуем снова при следующей смерти.");
                return resolved;
            }

            // Only a non-empty result reaches the cache. For example, if 2 of Meadows' 14 names
            // were missing, the 12 found would be cached and the log would report 12 of 14.
            Resolved[biome] = resolved;
            Plugin.Instance?.Log.LogInfo($"Дроп: пул {biome} — доступно {resolved.Count} из {raw.Length} префабов.");

            // The list returned is the same instance stored in the cache, so every caller sees the
            // same object.
            return resolved;
        }

        /// <summary>
        /// Цвет светового столба для биома.
        /// </summary>
        public static Color GetBiomeColor(Heightmap.Biome biome)
        {
            // Colours use Unity's three-argument Color constructor, so alpha is always 1. Each
            // listed biome has its own hue, and each hue has at least one channel at full
            // strength, so the pillar stays bright.
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return new Color(0.1f, 1f, 0.1f);
                case Heightmap.Biome.BlackForest: return new Color(0.1f, 1f, 0.7f);
                case Heightmap.Biome.Swamp: return new Color(0.85f, 1f, 0.1f);
                case Heightmap.Biome.Mountain: return new Color(0.1f, 0.85f, 1f);
                case Heightmap.Biome.Plains: return new Color(1f, 0.7f, 0.1f);
                // Ocean gets its own colour here, yet TryGetItemBiome never returns Ocean, because
                // Ocean is not in TierOrder. This colour is only used when a caller gets Ocean
                // some other way, such as TryGetBiomeByRecipe or its own biome value.
                case Heightmap.Biome.Ocean: return new Color(0.1f, 0.33f, 1f);
                case Heightmap.Biome.Mistlands: return new Color(0.55f, 0.1f, 1f);
                case Heightmap.Biome.AshLands: return new Color(1f, 0.18f, 0.1f);
                case Heightmap.Biome.DeepNorth: return new Color(1f, 0.1f, 0.78f);
                // None, combined flags and any other unlisted value fall back to a neutral light
                // grey instead of failing.
                default: return new Color(0.85f, 0.85f, 0.85f);
            }
        }

            // Пулы предметов по биомам. Имена — ванильные префабы,
            // проверяются через ObjectDB.GetItemPrefab.
            private static readonly Dictionary<Heightmap.Biome, string[]> RawTables = new Dictionary<Heightmap.Biome, string[]>
        {
            {
                Heightmap.Biome.Meadows, new[]
                {
                    // ТИР 1 — начальное оружие, дерево/кожа
                    "AxeFlint", "SpearFlint", "KnifeFlint", "Bow",
                    "ShieldWood", "ArmorLeatherChest", "HelmetLeather",
                    "ArmorLeatherLegs", "CapeDeerHide",
                    "AxeStone", "Club", "SwordWood", "SpearWood",
                    "ShieldWoodTower",
                }
            },
            {
                Heightmap.Biome.BlackForest, new[]
                {
                    // ТИР 2 — бронза, броня тролля и берсерка
                    "AxeBronze", "SwordBronze", "MaceBronze", "AtgeirBronze",
                    "ShieldBronzeBuckler", "ArmorTrollLeatherChest", "HelmetTrollLeather",
                    "ArmorTrollLeatherLegs", "CapeTrollHide",
                    "Hammer", "PickaxeAntler", "BowFineWood", "PickaxeBronze",
                    "SledgeStagbreaker", "KnifeCopper",
                    "TrinketBronzeHealth", "TrinketBronzeStamina",
                    "FistBjornClaw",
                    "ArmorBerserkerChest", "HelmetBerserkerHood", "ArmorBerserkerLegs",
                }
            },
            {
                Heightmap.Biome.Swamp, new[]
                {
                    // ТИР 3 — железное оружие и броня
                    "SwordIron", "AxeIron", "MaceIron", "AtgeirIron",
                    "ShieldIronBuckler", "ArmorIronChest", "HelmetIron",
                    "ArmorIronLegs", "CapeTrollHide",
                    "Battleaxe", "SledgeIron", "ShieldBanded",
                    "ShieldBoneTower",
                    "BowHuntsman", "SpearElderbark",
                    "TrinketIronHealth", "TrinketIronStamina",
                }
            },
            {
                Heightmap.Biome.Mountain, new[]
                {
                    // ТИР 4 — серебро, волчья броня, дальнобойное
                    "SwordSilver", "MaceSilver", "SpearWolfFang", "BowDraugrFang",
                    "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf",
                    "ShieldIronTower", "KnifeSilver", "ShieldSilver", "BattleaxeCrystal",
                    "FistFenrirClaw",
                    "ArmorFenringChest", "HelmetFenring", "ArmorFenringLegs",
                    "HelmetDrake",
                }
            },
            {
                Heightmap.Biome.Plains, new[]
                {
                    // ТИР 5 — чёрный металл, лён, lox
                    "SwordBlackmetal", "AxeBlackMetal", "AtgeirBlackmetal", "KnifeBlackMetal",
                    "ShieldBlackmetal", "ShieldBlackmetalTower",
                    "ArmorPaddedCuirass", "HelmetPadded", "ArmorPaddedGreaves",
                    "CapeLox", "ArmorLoxChest", "HelmetLox", "ArmorLoxLegs", "CapeLinen",
                    "ShieldSerpentscale",
                    "MaceNeedle", "KnifeSkollAndHati",
                    "TrinketBlackDamageHealth", "TrinketBlackStamina"
                }
            },
            {
                Heightmap.Biome.Mistlands, new[]
                {
                    // ТИР 6 — карапакс, посохи, броня мага
                    "SwordMistwalker", "SpearCarapace",
                    "ShieldCarapace", "ShieldCarapaceBuckler",
                    "ArmorCarapaceChest", "HelmetCarapace", "ArmorCarapaceLegs", "CapeFeather",
                    "THSwordKrom", "AtgeirHimminAfl", "BattleaxeSkullSplittur",
                    "SledgeDemolisher",
                    "CrossbowArbalest",
                    "StaffFireball", "StaffIceShards", "StaffSkeleton",
                    "ArmorMageChest", "HelmetMage", "ArmorMageLegs",
                    "TrinketCarapaceEitr", "TrinketScaleStaminaDamage",
                }
            },
            {
                Heightmap.Biome.AshLands, new[]
                {
                    // ТИР 7 — пламенный металл, вариантное оружие, посохи
                    "ArmorFlametalChest", "HelmetFlametal", "ArmorFlametalLegs",
                    "ShieldFlametal", "ShieldFlametalTower",
                    "SwordNiedhogg", "SwordNiedhoggBlood", "SwordNiedhoggLightning",
                    "SwordNiedhoggNature",
                    "AxeBerzerkr", "AxeBerzerkrBlood", "AxeBerzerkrLightning", "AxeBerzerkrNature",
                    "THSwordSlayer", "THSwordSlayerBlood", "THSwordSlayerLightning",
                    "THSwordSlayerNature",
                    "MaceEldner", "MaceEldnerBlood", "MaceEldnerLightning", "MaceEldnerNature",
                    "SpearSplitner", "SpearSplitner_Blood", "SpearSplitner_Lightning",
                    "SpearSplitner_Nature",
                    "ArmorAshlandsMediumChest", "HelmetAshlandsMediumHood",
                    "ArmorAshlandsMediumlegs",
                    "CapeAsh", "CapeAsksvin",
                    "ArmorMageChest_Ashlands", "HelmetMage_Ashlands", "ArmorMageLegs_Ashlands",
                    "Shovel", "Scythe",
                    "StaffShield", "StaffLightning", "StaffClusterbomb", "StaffGreenRoots",
                    "CrossbowRipper", "CrossbowRipperBlood", "CrossbowRipperLightning",
                    "CrossbowRipperNature",
                    "BowAshlands", "BowAshlandsBlood", "BowAshlandsRoot", "BowAshlandsStorm",
                    "TrinketFlametalEitr", "TrinketFlametalStaminaHealth",
                }
            },
            {
                Heightmap.Biome.DeepNorth, new[]
                {
                    // ТИР 8 — золотое оружие и броня глубокого севера
                    "SwordGold", "AxeGold", "MaceGold", "AtgeirGold",
                    "BowGold", "CrossbowGold", "KnifeGold", "SpearGold",
                    "FistGold", "SledgeGold", "THSwordGold",
                    "ShieldGold", "ShieldGoldBuckler", "ShieldGoldTower",
                    "SwordGold_BloodLightning", "SwordGold_FrostFire",
                    "AxeGold_BloodLightning", "AxeGold_FrostFire",
                    "MaceGold_BloodLightning", "MaceGold_FrostFire",
                    "AtgeirGold_BloodLightning", "AtgeirGold_FrostFire",
                    "BowGold_BloodLightning", "BowGold_FrostFire",
                    "CrossbowGold_BloodLightning", "CrossbowGold_FrostFire",
                    "KnifeGold_BloodLightning", "KnifeGold_FrostFire",
                    "SpearGold_BloodLightning", "SpearGold_FrostFire",
                    "FistGold_BloodLightning", "FistGold_FrostFire",
                    "SledgeGold_BloodLightning", "SledgeGold_FrostFire",
                    "THSwordGold_BloodLightning", "THSwordGold_FrostFire",
                    "BattleaxeGold", "BattleaxeGold_BloodLightning", "BattleaxeGold_FrostFire",
                    "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs",
                    "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs",
                    "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs",
                    "HelmetDNHeavy", "HelmetDNMediumHood", "HelmetDNMage",
                    "CapeDeepNorth", "CapeDeepNorthMage",
                    "StaffLightning", "StaffClusterbomb", "StaffOrbofAhri", "StaffThunderBlood",
                    "StaffRedTroll", "StaffFrostOrbs", "StaffSpiritCaller",
                    "FistBjornUndeadClaw",
                    "TrinketBloodGoldHealth", "TrinketBloodGoldStamina"
                }
            },
            {
                Heightmap.Biome.Ocean, new[]
                {
                    // Океан — хитин, вне порядка тиров
                    "KnifeChitin", "SpearChitin", "TrinketChitinSwim", "ShieldSerpentscale"
                }
            },
        };

        // Порядок тиров для индекса ItemBiomes.
        private static readonly Heightmap.Biome[] TierOrder =
        {
            Heightmap.Biome.Meadows,
            Heightmap.Biome.BlackForest,
            Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains,
            Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands,
            Heightmap.Biome.DeepNorth,
        };

        // Вторичный индекс: item prefab name → первый по порядку тиров биом.
        // Строится один раз из RawTables. Используется ItemDrop.Awake
        // для расстановки цветных маркеров на выпавших предметах.
        private static readonly Dictionary<string, Heightmap.Biome> ItemBiomes = BuildItemBiomes();
    }
}
