/*
 * Fills an EmcRegistry with fixed per-unit EMC prices for metals, stone, wood, plants, meat, fish,
 * dishes, hides, creature parts, trophies, molds, upgrade materials, seeds and assorted drops.
 * RegisterAll has no branches and no state: it makes one Register call per prefab name with an
 * integer price, grouped by kind under section headers. QualityPricing later asks the registry for
 * the unit price of each ingredient in an item's recipe, and a missing or non-positive price there
 * makes the quality bonus 0 and logs one warning per item and ingredient pair.
 */
namespace EquivalentExchange.Economy
{
    /// <summary>
    /// Фиксированные цены EMC для сырья, руд, ядер, еды, шкур, трофеев,
    /// форм, материалов улучшения, семян и прочих предметов.
    /// </summary>
    public static class RawGoodsPrices
    {
        /// <summary>
        /// Takes the registry as a parameter instead of holding one. QualityPricing caches bonuses
        /// per prefab and quality computed from these prices, so after the registry is refilled
        /// with new values QualityPricing.InvalidateCache is what drops stale results.
        /// </summary>
        public static void RegisterAll(EmcRegistry registry)
        {
            // ─── Золото и пламенный металл ───
            registry.Register("Gold", 640);
            // Refined metal sits just above its ore: FlametalNew 2048 against FlametalOreNew 2032,
            // and Gold 640 against GoldOre 624, a gap of 16 in both pairs.
            registry.Register("FlametalNew", 2048);

            // ─── Жидкости и порошки ───
            registry.Register("Eitr", 96);
            registry.Register("Poteitr", 128);
            // Poteitr and ProustitePowder share 128, a third above Eitr at 96.
            registry.Register("ProustitePowder", 128);

            // ─── Камень и прочее сырьё ───
            registry.Register("SulfurStone", 8);
            // The cheapest stones share 8, the same as Ice below.
            registry.Register("Grausten", 8);
            registry.Register("BlackMarble", 32);
            registry.Register("Obsidian", 16);
            registry.Register("Crystal", 32);
            registry.Register("Chitin", 32);
            // Carapace is priced at three times Chitin: 96 against 32.
            registry.Register("Carapace", 96);
            registry.Register("Tar", 24);
            registry.Register("WitheredBone", 24);
            registry.Register("Ice", 8);

            // ─── Самоцветы ───
            registry.Register("GemstoneRed", 128);
            // The three gemstones step down by 16 from red 128 through green 112 to blue 96, and
            // CrownJewel at 160 sits 32 above red.
            registry.Register("GemstoneGreen", 112);
            registry.Register("GemstoneBlue", 96);
            registry.Register("CrownJewel", 160);

            // ─── Ядра ───
            registry.Register("Wisp", 48);
            registry.Register("MoltenCore", 96);
            registry.Register("BlackCore", 64);
            registry.Register("FaderEmber", 128);
            // SurtlingCore at 24 is the cheapest core; MoltenCore at 96 is four times that.
            registry.Register("SurtlingCore", 24);

            // ─── Цепь ───
            registry.Register("Chain", 64);

            // ─── Древесина ───
            registry.Register("FineWood", 12);
            registry.Register("ElderBark", 12);
            registry.Register("RoundLog", 10);
            registry.Register("YggdrasilWood", 16);
            registry.Register("Frostwood", 16);
            registry.Register("Blackwood", 12);
            // Root at 6 is the lowest entry in the wood group, WrithanRoots at 32 the highest.
            registry.Register("Root", 6);
            registry.Register("Guck", 24);
            registry.Register("Sap", 16);
            registry.Register("AncientSeed", 24);
            registry.Register("WrithanRoots", 32);
            registry.Register("BarkaBranch", 8);

            // ─── Растения и грибы ───
            registry.Register("Dandelion", 6);
            registry.Register("Fiddleheadfern", 6);
            registry.Register("FreshSeaweed", 8);
            registry.Register("Thistle", 8);
            // BeechSeeds at 2 is the lowest price among the plants, below the cones at 3.
            registry.Register("BeechSeeds", 2);
            registry.Register("BirchSeeds", 4);
            registry.Register("PineCone", 3);
            registry.Register("FirCone", 3);
            registry.Register("FirConeFrost", 6);
            registry.Register("CarrotSeeds", 6);
            registry.Register("Blueberries", 8);
            registry.Register("Pukeberries", 4);
            registry.Register("Lingonberry", 8);
            registry.Register("Cloudberry", 12);
            registry.Register("Vineberry", 12);
            registry.Register("Honey", 8);
            // RoyalJelly at 48 is six times Honey at 8.
            registry.Register("RoyalJelly", 48);
            registry.Register("Mushroom", 8);
            registry.Register("MushroomYellow", 8);
            registry.Register("MushroomJotunPuffs", 12);
            registry.Register("MushroomMagecap", 16);
            registry.Register("MushroomSmokePuff", 16);
            registry.Register("MushroomBzerker", 16);
            registry.Register("Carrot", 8);
            registry.Register("Turnip", 8);
            registry.Register("Onion", 8);
            registry.Register("Kale", 8);
            registry.Register("Barley", 12);
            // Barley and Oat at 12 each are priced 8 below their flours, BarleyFlour and OatFlour
            // at 20.
            registry.Register("Oat", 12);

            // ─── Яйца и порошок ───
            registry.Register("ChickenEgg", 8);
            registry.Register("VoltureEgg", 12);
            // PowderedDragonEgg at 96 is eight times VoltureEgg at 12.
            registry.Register("PowderedDragonEgg", 96);

            // ─── Сырое мясо ───
            registry.Register("RawMeat", 8);
            // Each raw meat here has a cooked form priced higher in the cooked groups further
            // down, for example DeerMeat 8 to CookedDeerMeat 12 and NeckTail 6 to NeckTailGrilled
            // 10.
            registry.Register("DeerMeat", 8);
            registry.Register("NeckTail", 6);
            registry.Register("MooseMeat", 16);
            registry.Register("WolfMeat", 16);
            registry.Register("BjornMeat", 16);
            registry.Register("LoxMeat", 24);
            registry.Register("SerpentMeat", 24);
            registry.Register("BoneMawSerpentMeat", 32);
            registry.Register("BugMeat", 12);
            registry.Register("HareMeat", 12);
            registry.Register("AsksvinMeat", 24);
            registry.Register("ChickenMeat", 8);
            // ChickenMeat 8 and VoltureMeat 16 have their cooked forms in the food group further
            // down, at 16 and 20.
            registry.Register("VoltureMeat", 16);

            // ─── Рыба ───
            registry.Register("FishCooked", 12);
            // SerpentMeatCooked at 32 is 8 above SerpentMeat at 24.
            registry.Register("SerpentMeatCooked", 32);
            registry.Register("Fish1", 6);
            registry.Register("Fish2", 8);
            registry.Register("Fish3", 10);
            // Prices rise with the fish number from Fish1 at 6 to Fish12 at 40, except that
            // Fish4_cave at 16 is above Fish5 at 14.
            registry.Register("Fish4_cave", 16);
            registry.Register("Fish5", 14);
            registry.Register("Fish6", 16);
            registry.Register("Fish7", 18);
            registry.Register("Fish8", 20);
            registry.Register("Fish9", 24);
            registry.Register("Fish10", 28);
            registry.Register("Fish11", 32);
            registry.Register("Fish12", 40);

            // ─── Приманка ───
            registry.Register("FishingBait", 4);

            // ─── Жареное мясо ───
            registry.Register("CookedMeat", 12);
            registry.Register("CookedDeerMeat", 12);
            registry.Register("NeckTailGrilled", 10);
            // CookedLoxMeat at 32 is 8 above LoxMeat at 24, the largest raw-to-cooked gap among
            // the meats in this group.
            registry.Register("CookedLoxMeat", 32);
            registry.Register("CookedMooseMeat", 20);
            registry.Register("CookedBugMeat", 16);
            registry.Register("CookedBjornMeat", 20);
            registry.Register("CookedAsksvinMeat", 28);

            // ─── Блюда ───
            registry.Register("QueensJam", 20);
            registry.Register("DeerStew", 28);
            registry.Register("Sausages", 16);
            registry.Register("OnionSoup", 24);
            registry.Register("TurnipStew", 28);
            registry.Register("WolfMeatSkewer", 28);
            registry.Register("LoxPie", 48);
            registry.Register("MisthareSupreme", 64);
            registry.Register("YggdrasilPorridge", 40);
            registry.Register("BreadDough", 24);
            // Bread at 32 is 8 above BreadDough at 24.
            registry.Register("Bread", 32);
            registry.Register("BarleyFlour", 20);
            registry.Register("OatFlour", 20);
            registry.Register("OatMilk", 16);

            // ─── Прочие блюда ───
            registry.Register("ScorchingMedley", 26);
            registry.Register("FragrantBundle", 16);
            registry.Register("PungentPebbles", 16);
            registry.Register("CuredSquirrelHamstring", 24);

            // ─── Прочие компоненты ───
            registry.Register("BlobVial", 24);
            // FishRaw at 6 matches Fish1.
            registry.Register("FishRaw", 6);

            // ─── Специи ───
            registry.Register("SpicePlains", 24);
            // All seven spices in this group are 24, as is SpiceSwamp near the end of the table.
            registry.Register("SpiceForests", 24);
            registry.Register("SpiceMountains", 24);
            registry.Register("SpiceMistlands", 24);
            registry.Register("SpiceAshlands", 24);
            registry.Register("SpiceOceans", 24);
            registry.Register("SpiceDeepNorth", 24);

            // ─── Шкуры ───
            registry.Register("TrollHide", 48);
            registry.Register("WolfPelt", 48);
            registry.Register("MooseHide", 64);
            registry.Register("LoxPelt", 96);
            registry.Register("BjornHide", 64);
            registry.Register("ScaleHide", 112);
            // AskHide at 128 is the highest hide, followed by ScaleHide at 112.
            registry.Register("AskHide", 128);
            registry.Register("SealHide", 64);
            // SealBlubber at 16 becomes CookedSealBlubber at 24 in the food group.
            registry.Register("SealBlubber", 16);

            // ─── Материалы для крафта ───
            registry.Register("Leatherstraps", 16);
            registry.Register("LinenThread", 24);
            // NornThread at 64 is well over twice LinenThread at 24.
            registry.Register("NornThread", 64);
            registry.Register("WolfFang", 24);
            registry.Register("WolfClaw", 24);
            registry.Register("WolfHairBundle", 32);
            registry.Register("ElakingHairBundle", 32);
            registry.Register("FreezeGland", 16);
            registry.Register("Bloodbag", 16);
            registry.Register("Ooze", 8);
            registry.Register("OozeMork", 16);
            registry.Register("Entrails", 12);
            registry.Register("GreydwarfEye", 8);

            // ─── Материалы с существ ───
            registry.Register("HardAntler", 48);
            registry.Register("Mandible", 24);
            registry.Register("BjornPaw", 16);
            registry.Register("MorgenSinew", 48);
            registry.Register("MooseSinew", 24);
            // BonemawSerpentTooth shares the group's top price of 96 with MorgenHeart.
            registry.Register("BonemawSerpentTooth", 96);
            registry.Register("SerpentScale", 48);
            registry.Register("Needle", 24);
            registry.Register("MoleClaws", 24);
            registry.Register("Bilebag", 32);
            registry.Register("GiantBloodSack", 48);
            registry.Register("AskBladder", 16);
            registry.Register("CelestialFeather", 64);
            registry.Register("MorgenHeart", 96);
            registry.Register("UndeadBjornRibcage", 48);
            registry.Register("CharredBone", 24);
            registry.Register("Ectoplasm", 24);
            registry.Register("YmirRemains", 64);

            // ─── Трофеи боссов ───
            registry.Register("TrophyEikthyr", 256);
            // Boss trophies double from TrophyEikthyr 256 up to TrophyFader 8192, except
            // TrophyDragonQueen at 1536, halfway between TrophyBonemass 1024 and TrophyGoblinKing
            // 2048.
            registry.Register("TrophyTheElder", 512);
            registry.Register("TrophyBonemass", 1024);
            registry.Register("TrophyDragonQueen", 1536);
            registry.Register("TrophyGoblinKing", 2048);
            registry.Register("TrophySeekerQueen", 4096);
            registry.Register("TrophyFader", 8192);

            // ─── Ключ склепа ───
            registry.Register("CryptKey", 64);

            // ─── Трофеи существ ───
            registry.Register("TrophyDeer", 16);
            // Ordinary creature trophies run from 12 to 64, far below the lowest boss trophy at
            // 256.
            registry.Register("TrophyBoar", 16);
            registry.Register("TrophyNeck", 16);
            registry.Register("TrophyGreydwarf", 24);
            registry.Register("TrophyGreydwarfBrute", 24);
            registry.Register("TrophyGreydwarfShaman", 24);
            registry.Register("TrophyLeech", 24);
            registry.Register("TrophyDraugr", 24);
            registry.Register("TrophyDraugrElite", 32);
            registry.Register("TrophyDraugrFem", 24);
            registry.Register("TrophyBlob", 24);
            registry.Register("TrophyBlob_Morkhalla", 32);
            registry.Register("TrophySkeleton", 24);
            registry.Register("TrophySkeletonPoison", 24);
            registry.Register("TrophySurtling", 24);
            registry.Register("TrophyWolf", 24);
            registry.Register("TrophyFenring", 32);
            registry.Register("TrophyHatchling", 32);
            registry.Register("TrophyMoose", 32);
            registry.Register("TrophyGoblin", 32);
            registry.Register("TrophyGoblinBrute", 48);
            registry.Register("TrophyGoblinShaman", 48);
            registry.Register("TrophyLox", 64);
            registry.Register("TrophySerpent", 32);
            registry.Register("TrophyGrowth", 24);
            registry.Register("TrophyAbomination", 48);
            registry.Register("TrophySeeker", 48);
            registry.Register("TrophySeekerBrute", 64);
            registry.Register("TrophyGjall", 64);
            registry.Register("TrophySGolem", 64);
            registry.Register("TrophyJotunWitch", 64);
            registry.Register("TrophyMorgen", 64);
            registry.Register("TrophyDvergr", 48);
            registry.Register("TrophyCharredMelee", 48);
            registry.Register("TrophyCharredArcher", 48);
            registry.Register("TrophyCharredMage", 64);
            registry.Register("TrophyBjorn", 32);
            registry.Register("TrophyBjornUndead", 48);
            registry.Register("TrophyAsksvin", 48);
            registry.Register("TrophyVolture", 48);
            registry.Register("TrophyCultist", 48);
            registry.Register("TrophyFallenValkyrie", 64);
            registry.Register("TrophyFrostTroll", 64);
            // TrophyHare at 12 is among the cheapest trophies, together with TrophyTick,
            // TrophyChicken and TrophySquirrel.
            registry.Register("TrophyHare", 12);
            registry.Register("TrophyBarka", 48);
            registry.Register("TrophySeal", 16);
            registry.Register("TrophyDeerWhite", 32);
            registry.Register("TrophyBonemawSerpent", 64);
            registry.Register("TrophyElaking", 64);
            registry.Register("TrophyJotunWarrior", 64);
            registry.Register("TrophyMole", 24);
            registry.Register("TrophyUlv", 32);
            registry.Register("TrophyKvastur", 16);
            registry.Register("TrophySkeletonHildir", 48);
            registry.Register("TrophyGoblinBruteBrosBrute", 64);
            registry.Register("TrophyGoblinBruteBrosShaman", 64);
            registry.Register("TrophyCultist_Hildir", 64);
            // TrophyForestTroll at 24 and TrophyFrostTroll at 64 are separate entries from
            // TrophyTroll near the end of the table.
            registry.Register("TrophyForestTroll", 24);
            registry.Register("TrophyGhost", 24);
            registry.Register("TrophyWraith", 32);
            registry.Register("TrophyDeathsquito", 32);
            registry.Register("TrophyTick", 12);
            registry.Register("TrophyBlob_Frost", 24);
            registry.Register("TrophyBlob_Lava", 24);
            registry.Register("TrophyWrithan", 48);

            // ─── Формы кузнеца ───
            registry.Register("MoldAxe", 64);
            // Every mold in this group costs 64, and the mold-like entries in the last group do as
            // well.
            registry.Register("MoldAxe2H", 64);
            registry.Register("MoldAtgeir", 64);
            registry.Register("MoldBow", 64);
            registry.Register("MoldCrossbow", 64);
            registry.Register("MoldFistweapon", 64);
            registry.Register("MoldKnife", 64);
            registry.Register("MoldMace", 64);
            registry.Register("MoldMace2H", 64);
            registry.Register("MoldSpear", 64);
            registry.Register("MoldSword", 64);
            registry.Register("MoldSword2H", 64);
            registry.Register("MoldShieldBuckler", 64);
            registry.Register("MoldShieldRound", 64);
            registry.Register("MoldShieldTower", 64);
            registry.Register("MoldKeys", 64);
            registry.Register("MoldArmorGoldHelmet", 64);
            registry.Register("MoldArmorGoldChest", 64);
            registry.Register("MoldArmorGoldLegs", 64);
            registry.Register("MoldArmorMageHelmet", 64);
            registry.Register("MoldArmorMageChest", 64);
            registry.Register("MoldArmorMageLegs", 64);
            registry.Register("MoldArmorMediumHelmet", 64);
            registry.Register("MoldArmormediumChest", 64);
            registry.Register("MoldArmorMediumLegs", 64);
            registry.Register("MoldStafffrostorbs", 64);
            registry.Register("MoldStaffOrbofAhri", 64);
            registry.Register("MoldStaffspiritcaller", 64);
            registry.Register("MoldStaffthunderblood", 64);

            // ─── Материалы улучшения ───
            registry.Register("Upgrader0Weapon", 16);
            // The weapon and armor ladders use the same prices: 16, 32, 64, 96, 128, 192, 256, 384
            // for tiers 0 to 7. QualityPricing uses these whenever a recipe lists one of them as
            // an ingredient.
            registry.Register("Upgrader1Weapon", 32);
            registry.Register("Upgrader2Weapon", 64);
            registry.Register("Upgrader3Weapon", 96);
            registry.Register("Upgrader4Weapon", 128);
            registry.Register("Upgrader5Weapon", 192);
            registry.Register("Upgrader6Weapon", 256);
            registry.Register("Upgrader7Weapon", 384);
            registry.Register("Upgrader0Armor", 16);
            registry.Register("Upgrader1Armor", 32);
            registry.Register("Upgrader2Armor", 64);
            registry.Register("Upgrader3Armor", 96);
            registry.Register("Upgrader4Armor", 128);
            registry.Register("Upgrader5Armor", 192);
            registry.Register("Upgrader6Armor", 256);
            registry.Register("Upgrader7Armor", 384);

            // ─── Детали инструментов ───
            registry.Register("AxeHead1", 96);
            // AxeHead2 at 192 is twice AxeHead1 at 96, and SpearWood matches AxeHead1.
            registry.Register("AxeHead2", 192);
            registry.Register("Hook", 16);
            registry.Register("ScytheHandle", 64);
            registry.Register("SpearWood", 96);

            // ─── Сферы ───
            registry.Register("OrbThunderBlood", 256);
            // Both orbs share 256.
            registry.Register("OrbFrostFire", 256);

            // ─── Расходник ───
            registry.Register("FireworksRocket_White", 24);

            // ─── Фрагменты Дирнвина ───
            registry.Register("DyrnwynHiltFragment", 512);
            // All three fragments share 512.
            registry.Register("DyrnwynBladeFragment", 512);
            registry.Register("DyrnwynTipFragment", 512);

            // ─── Добывные руды и плавильные материалы ───
            registry.Register("IronOre", 96);
            registry.Register("GoldOre", 624);
            registry.Register("FlametalOreNew", 2032);
            // FlametalOre 128 and Flametal 144 keep the same 16 gap as the other ore and metal
            // pairs, while IronOre at 96 has no refined partner listed here.
            registry.Register("FlametalOre", 128);
            registry.Register("Flametal", 144);
            registry.Register("CopperScrap", 16);
            // BronzeScrap at 64 is four times CopperScrap at 16.
            registry.Register("BronzeScrap", 64);
            registry.Register("Ironpit", 64);
            registry.Register("Thunderstone", 128);
            registry.Register("FrostCore", 48);
            registry.Register("FrozenFuel", 16);

            // ─── Семена и прочее ───
            registry.Register("TurnipSeeds", 6);
            registry.Register("OnionSeeds", 6);
            registry.Register("KaleSeeds", 6);
            registry.Register("OatSeeds", 6);
            // PoteitrSeeds at 12 is twice the other crop seeds at 6.
            registry.Register("PoteitrSeeds", 12);
            registry.Register("VineberrySeeds", 8);
            registry.Register("VineGreenSeeds", 8);
            registry.Register("Acorn", 3);
            registry.Register("Flax", 12);
            registry.Register("QueenBee", 16);
            registry.Register("CharcoalResin", 8);
            registry.Register("MushroomBlue", 8);
            registry.Register("MemorialCoal", 8);
            registry.Register("FishAnglerRaw", 16);
            // RottenMeat at 2 is one of the lowest prices in the table, level with BeechSeeds.
            registry.Register("RottenMeat", 2);

            // ─── Еда ───
            registry.Register("CookedChickenMeat", 16);
            // CookedChickenMeat and CookedHareMeat at 16 are both above their raw meats, at 8 and
            // 12.
            registry.Register("CookedHareMeat", 16);
            registry.Register("CookedWolfMeat", 20);
            registry.Register("CookedVoltureMeat", 20);
            registry.Register("CookedSealBlubber", 24);
            registry.Register("CookedBoneMawSerpentMeat", 36);
            registry.Register("HoneyGlazedChicken", 32);
            registry.Register("MeatPlatter", 48);
            registry.Register("FishAndBread", 32);
            registry.Register("KaleChips", 16);
            registry.Register("OvenPancake", 24);
            registry.Register("MagicallyStuffedShroom", 32);
            // BakedPoteitr at 160 is the highest price in this food group.
            registry.Register("BakedPoteitr", 160);
            registry.Register("PiquantPie", 48);
            registry.Register("RoastedCrustPie", 48);
            registry.Register("VikingCupcake", 24);
            registry.Register("GlowWorm", 8);
            registry.Register("MeadTrollPheromones", 40);

            // ─── Пиры и прочее ───
            registry.Register("FeastMeadows", 96);
            // The first five feasts are 96 and the remaining four 128.
            registry.Register("FeastBlackforest", 96);
            registry.Register("FeastSwamps", 96);
            registry.Register("FeastMountains", 96);
            registry.Register("FeastOceans", 96);
            registry.Register("FeastPlains", 128);
            registry.Register("FeastMistlands", 128);
            registry.Register("FeastAshlands", 128);
            registry.Register("FeastDeepNorth", 128);
            registry.Register("Softtissue", 16);
            registry.Register("JuteRed", 16);
            registry.Register("JuteBlue", 16);
            registry.Register("Voidplasm", 32);

            // ─── Светоисточники ───
            registry.Register("Lantern_DN", 24);
            registry.Register("Lantern_hooded", 24);
            registry.Register("Sparkler", 24);
            registry.Register("TorchMist", 24);
            // CandleWick at 4 is the cheapest light source, one sixth of the others at 24.
            registry.Register("CandleWick", 4);

            // ─── Осколки и мелочи ───
            registry.Register("Pot_Shard_Green", 4);
            registry.Register("Pot_Shard_Red", 4);
            registry.Register("Charredskull", 12);
            registry.Register("CharredCogwheel", 64);
            registry.Register("StoneRock", 4);
            // StoneRock and both pot shards share 4.
            registry.Register("draugr_arrow", 8);

            // ─── Мусор и материал крафта ───
            registry.Register("AsksvinCarrionNeck", 12);
            registry.Register("AsksvinCarrionPelvic", 12);
            registry.Register("AsksvinCarrionRibcage", 12);
            registry.Register("AsksvinCarrionSkull", 12);
            // The four AsksvinCarrion parts share 12, a quarter of BonemawSerpentScale at 48.
            registry.Register("BonemawSerpentScale", 48);

            // ─── Улучшения здоровья/выносливости и добыча с боссов ───
            registry.Register("HealthUpgrade_GDKing", 512);
            // Health and stamina upgrades and boss drops range from 256 to 1024, in line with the
            // boss trophy scale.
            registry.Register("HealthUpgrade_Bonemass", 1024);
            registry.Register("StaminaUpgrade_Greydwarf", 256);
            registry.Register("StaminaUpgrade_Troll", 512);
            registry.Register("StaminaUpgrade_Wraith", 512);
            registry.Register("FaderDrop", 1024);
            registry.Register("FrozenKingDrop", 512);
            registry.Register("QueenDrop", 1024);
            registry.Register("VegvisirShard_Bonemass", 256);

            // ─── Прочее ───
            registry.Register("GenericMoldUncooked", 64);
            registry.Register("SmallPartsGoldUncooked", 64);
            registry.Register("MoldSmallParts", 64);
            registry.Register("LastBossGate_RuneTile", 64);
            registry.Register("Larva", 8);
            registry.Register("DvergrNeedle", 64);
            registry.Register("BellFragment", 128);
            registry.Register("DvergrKeyFragment", 256);
            registry.Register("DragonTear", 512);
            registry.Register("YagluthDrop", 512);
            // BarberKit at 500 is priced on its own and does not follow the steps of the
            // neighbouring entries.
            registry.Register("BarberKit", 500);
            registry.Register("BarrelRings", 16);
            registry.Register("Raspberry", 8);
            // SpiceSwamp at 24 matches the seven spices in the spice group.
            registry.Register("SpiceSwamp", 24);
            registry.Register("TrophyTroll", 24);
            registry.Register("TrophyDrake", 32);
            registry.Register("TrophyDvergrMage", 64);
            registry.Register("TrophyDvergrRogue", 48);
            registry.Register("TrophyChicken", 12);
            registry.Register("TrophySquirrel", 12);
            registry.Register("TrophyMollusk", 16);
            // TrophyWisp at 16 is a third of the Wisp core at 48.
            registry.Register("TrophyWisp", 16);
        }
    }
}
