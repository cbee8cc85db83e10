using UnityEngine;

namespace EquivalentExchange.Economy
{
    /// <summary>
    /// Fixed EMC prices for items that have no recipe to derive a price from, plus a few crafted
    /// goods that get an explicit price instead of one derived from ingredients.
    /// </summary>
    public static class RawGoodsPrices
    {
        /// <summary>
        /// Must run before RecipePricing.ComputeFromRecipes, because a recipe is priced only when
        /// every ingredient already has a registered price; an item missing here leaves every
        /// recipe that uses it unpriced.
        /// </summary>
        public static void RegisterAll(EmcRegistry registry)
        {
            // Prices are EMC per single unit; a stack of 20 Gold is worth 20 × 640 = 12800 EMC
            // before any sell multiplier.
            registry.Register("Gold", 640);
            // The most expensive raw material here, so its price flows into every recipe that uses
            // it; changing it reprices all of those recipes on the next computation.
            registry.Register("FlametalNew", 2048);
            registry.Register("Eitr", 96);
            registry.Register("Poteitr", 128);
            registry.Register("ProustitePowder", 64);
            registry.Register("SulfurStone", 8);
            registry.Register("Grausten", 8);
            registry.Register("BlackMarble", 32);
            registry.Register("Obsidian", 16);
            registry.Register("Crystal", 32);
            registry.Register("Chitin", 64);
            registry.Register("Carapace", 96);
            registry.Register("Tar", 24);
            registry.Register("WitheredBone", 24);
            registry.Register("Ice", 8);
            registry.Register("GemstoneRed", 128);
            registry.Register("GemstoneGreen", 112);
            registry.Register("GemstoneBlue", 96);
            registry.Register("CrownJewel", 160);
            registry.Register("Wisp", 48);
            registry.Register("MoltenCore", 96);
            registry.Register("BlackCore", 64);
            registry.Register("FaderEmber", 128);
            registry.Register("SurtlingCore", 48);
            registry.Register("Chain", 64);
            registry.Register("FineWood", 12);
            registry.Register("ElderBark", 12);
            // Wood prices sit close together, so crafted wooden items come out near the ingredient
            // sum: 10 RoundLog at 10 each add 100 EMC to a recipe.
            registry.Register("RoundLog", 10);
            registry.Register("YggdrasilWood", 16);
            registry.Register("Frostwood", 16);
            registry.Register("Blackwood", 12);
            registry.Register("Root", 6);
            registry.Register("Guck", 24);
            registry.Register("Sap", 16);
            registry.Register("AncientSeed", 24);
            registry.Register("WrithanRoots", 32);
            registry.Register("BarkaBranch", 8);
            registry.Register("Dandelion", 6);
            registry.Register("Fiddleheadfern", 6);
            registry.Register("FreshSeaweed", 8);
            registry.Register("Thistle", 8);
            // The smallest prices in the table; with a low sell multiplier, rounding in
            // ItemPricing can bring these close to zero per unit.
            registry.Register("BeechSeeds", 2);
            registry.Register("BirchSeeds", 4);
            registry.Register("PineCone", 3);
            registry.Register("FirCone", 3);
            registry.Register("FirConeFrost", 6);
            registry.Register("CarrotSeeds", 6);
            registry.Register("Raspberry", 8);
            registry.Register("Blueberries", 8);
            registry.Register("Pukeberries", 4);
            registry.Register("Lingonberry", 8);
            registry.Register("Cloudberry", 12);
            registry.Register("Vineberry", 8);
            registry.Register("Honey", 8);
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
            registry.Register("Oat", 12);
            registry.Register("ChickenEgg", 8);
            registry.Register("VoltureEgg", 12);
            registry.Register("PowderedDragonEgg", 96);
            registry.Register("RawMeat", 8);
            registry.Register("DeerMeat", 8);
            registry.Register("NeckTail", 6);
            registry.Register("MooseMeat", 16);
            registry.Register("WolfMeat", 16);
            registry.Register("BjornMeat", 20);
            registry.Register("LoxMeat", 24);
            registry.Register("SerpentMeat", 24);
            registry.Register("BugMeat", 8);
            registry.Register("HareMeat", 12);
            registry.Register("AsksvinMeat", 16);
            registry.Register("ChickenMeat", 8);
            registry.Register("VoltureMeat", 12);
            registry.Register("FishRaw", 8);
            // Cooked food is registered directly, so recipe pricing skips it because it already
            // has a registry value.
            registry.Register("FishCooked", 12);
            registry.Register("SerpentMeatCooked", 32);
            registry.Register("Fish1", 6);
            registry.Register("Fish2", 8);
            registry.Register("Fish3", 10);
            registry.Register("Fish4_cave", 16);
            registry.Register("Fish5", 14);
            registry.Register("Fish6", 16);
            registry.Register("Fish7", 18);
            registry.Register("Fish8", 20);
            registry.Register("Fish9", 24);
            registry.Register("Fish10", 28);
            registry.Register("Fish11", 32);
            registry.Register("Fish12", 40);
            registry.Register("FishingBait", 4);
            registry.Register("CookedMeat", 12);
            registry.Register("CookedDeerMeat", 12);
            registry.Register("NeckTailGrilled", 10);
            registry.Register("CookedLoxMeat", 32);
            registry.Register("CookedMooseMeat", 20);
            registry.Register("CookedBugMeat", 10);
            registry.Register("CookedBjornMeat", 24);
            registry.Register("CookedAsksvinMeat", 20);

            // Prepared dishes are priced here explicitly rather than from their ingredients; a
            // registered name is never overwritten by the recipe passes.
            registry.Register("QueensJam", 20);
            registry.Register("DeerStew", 32);
            registry.Register("Sausages", 32);
            registry.Register("OnionSoup", 24);
            registry.Register("TurnipStew", 28);
            registry.Register("WolfMeatSkewer", 28);
            registry.Register("LoxPie", 48);
            registry.Register("MisthareSupreme", 64);
            registry.Register("YggdrasilPorridge", 40);
            registry.Register("BreadDough", 24);
            registry.Register("Bread", 32);
            registry.Register("BarleyFlour", 20);
            registry.Register("OatFlour", 20);
            registry.Register("OatMilk", 16);
            registry.Register("ScorchingMedley", 32);
            registry.Register("FragrantBundle", 16);
            registry.Register("PungentPebbles", 16);
            registry.Register("CuredSquirrelHamstring", 24);
            registry.Register("BlobVial", 24);
            registry.Register("SpicePlains", 24);
            registry.Register("SpiceForests", 24);
            registry.Register("SpiceMountains", 24);
            registry.Register("SpiceSwamp", 24);
            registry.Register("SpiceMistlands", 24);
            registry.Register("SpiceAshlands", 24);
            registry.Register("SpiceOceans", 24);
            registry.Register("SpiceDeepNorth", 24);

            // Hides, pelts and creature drops come only from creatures, so they need fixed prices
            // here to make their recipes priceable.
            registry.Register("TrollHide", 48);
            registry.Register("WolfPelt", 48);
            registry.Register("MooseHide", 64);
            registry.Register("LoxPelt", 96);
            registry.Register("BjornHide", 80);
            registry.Register("ScaleHide", 72);
            registry.Register("AskHide", 96);
            registry.Register("SealHide", 48);
            registry.Register("SealBlubber", 16);
            registry.Register("Leatherstraps", 16);
            registry.Register("LinenThread", 24);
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
            registry.Register("HardAntler", 48);
            registry.Register("Mandible", 24);
            registry.Register("BjornPaw", 32);
            registry.Register("MorgenSinew", 48);
            registry.Register("MooseSinew", 24);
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

            // Boss trophies roughly double from one boss to the next: 256, 512, 1024, then 1536,
            // 2048, 4096, 8192.
            registry.Register("TrophyEikthyr", 256);
            registry.Register("TrophyTheElder", 512);
            registry.Register("TrophyBonemass", 1024);
            registry.Register("TrophyDragonQueen", 1536);
            registry.Register("TrophyGoblinKing", 2048);
            registry.Register("TrophySeekerQueen", 4096);
            registry.Register("TrophyFader", 8192);
            // Ordinary creature trophies stay in a narrow 12–64 band, well below the boss
            // trophies.
            registry.Register("TrophyDeer", 16);
            registry.Register("TrophyBoar", 16);
            registry.Register("TrophyNeck", 16);
            registry.Register("TrophyGreydwarf", 24);
            registry.Register("TrophyGreydwarfBrute", 24);
            registry.Register("TrophyGreydwarfShaman", 24);
            registry.Register("TrophyTroll", 24);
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
            registry.Register("TrophyDrake", 32);
            registry.Register("TrophyMoose", 32);
            registry.Register("TrophyGoblin", 32);
            registry.Register("TrophyGoblinBrute", 48);
            registry.Register("TrophyGoblinShaman", 48);
            registry.Register("TrophyLox", 64);
            registry.Register("TrophySerpent", 64);
            registry.Register("TrophyGrowth", 24);
            registry.Register("TrophyAbomination", 48);
            registry.Register("TrophySeeker", 48);
            registry.Register("TrophySeekerBrute", 64);
            registry.Register("TrophyGjall", 64);
            registry.Register("TrophySGolem", 64);
            registry.Register("TrophyJotunWitch", 64);
            registry.Register("TrophyMorgen", 64);
            registry.Register("TrophyDvergr", 48);
            registry.Register("TrophyDvergrMage", 64);
            registry.Register("TrophyDvergrRogue", 48);
            registry.Register("TrophyCharredMelee", 48);
            registry.Register("TrophyCharredArcher", 48);
            registry.Register("TrophyCharredMage", 64);
            registry.Register("TrophyBjorn", 48);
            registry.Register("TrophyBjornUndead", 48);
            registry.Register("TrophyAsksvin", 48);
            registry.Register("TrophyVolture", 48);
            registry.Register("TrophyCultist", 48);
            registry.Register("TrophyFallenValkyrie", 64);
            registry.Register("TrophyFrostTroll", 48);
            registry.Register("TrophyHare", 12);
            registry.Register("TrophyChicken", 12);
            registry.Register("TrophySquirrel", 12);
            registry.Register("TrophyMollusk", 16);
            registry.Register("TrophyWisp", 16);

            // Every mold has the same flat price of 64.
            registry.Register("MoldAxe", 64);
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

            // Upgrader prices rise per tier on a separate curve for weapon and armor (16, 32, 64,
            // 96, 128, 192, 256, 384). Recipes skip requirements flagged as upgrader resources, so
            // these prices do not feed into crafted-item prices through those requirements.
            registry.Register("Upgrader0Weapon", 16);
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
            registry.Register("AxeHead1", 96);
            registry.Register("AxeHead2", 192);
            registry.Register("Hook", 16);
            registry.Register("ScytheHandle", 64);
            registry.Register("SpearWood", 96);
            registry.Register("OrbThunderBlood", 256);
            registry.Register("OrbFrostFire", 256);
            registry.Register("FireworksRocket_White", 24);
            // Each of the three fragments costs 512, so a full set costs 1536 EMC.
            registry.Register("DyrnwynHiltFragment", 512);
            registry.Register("DyrnwynBladeFragment", 512);
            registry.Register("DyrnwynTipFragment", 512);
        }
    }
}
