/*
 * Runs each ee_ console command through TestGame.Run and compares the exact reply text. It then
 * checks the balance, the inventory counts or the registry to confirm what the command changed.
 * Every CommandTests case begins with TestGame.Start(). Any case that edits config or swaps the
 * local player puts it back in a finally block, so later tests see the defaults. PricingRuleTests
 * calls the pricing, quality, durability, custom-value and registry rules directly with worked
 * numbers, without starting the game.
 */
using EquivalentExchange.Core;
using Xunit;

namespace EquivalentExchange.Tests
{
    // Issue "Build, start, and the console commands": each job typed into the game's console.
    public class CommandTests
    {
        [Fact]
        public void BalanceShowsTheBalanceOrAsksForAWorld()
        {
            TestGame.Start();
            TestGame.Plugin.AddEmc(42);
            Assert.Equal("EMC balance: 42", TestGame.Run("ee_balance"));

            // The local player is cleared to reach the no-world reply, and restored in finally so
            // the shared game keeps its player for the tests after this one.
            var player = Player.m_localPlayer;
            Player.m_localPlayer = null;
            try { Assert.Equal("You need to enter a world first.", TestGame.Run("ee_balance")); }
            finally { Player.m_localPlayer = player; }
        }

        [Fact]
        public void AddGrantsAPositiveAmountOnly()
        {
            TestGame.Start();
            TestGame.Run("ee_add 500");
            Assert.Equal(500, TestGame.Plugin.EmcBalance);
            // Zero, a negative number and a non-number all take the usage branch. The unchanged
            // 500 afterwards shows that none of them granted anything.
            foreach (var bad in new[] { "ee_add 0", "ee_add -5", "ee_add lots" })
                Assert.StartsWith("Usage: ee_add", TestGame.Run(bad));
            Assert.Equal(500, TestGame.Plugin.EmcBalance);
        }

        [Fact]
        public void SpendShowsWhatIsLeftAndRefusesAShortfall()
        {
            TestGame.Start();
            TestGame.Plugin.AddEmc(100);
            Assert.Equal("Spent 40 EMC. Remaining: 60", TestGame.Run("ee_spend 40"));
            // A shortfall names both the amount asked and the balance, and the 60 is left
            // untouched.
            Assert.Equal("Not enough EMC: 100 needed, you have 60.", TestGame.Run("ee_spend 100"));
            Assert.Equal(60, TestGame.Plugin.EmcBalance);
        }

        [Fact]
        public void SellTurnsItemsIntoEmcAtTheSellPrice()
        {
            TestGame.Start();
            int wood = TestGame.Count("Wood");
            // Wood is 8 EMC; the default sell multiplier 0.8 gives 6 each.
            Assert.Equal("Transmutation: 5 x Wood -> 30 EMC. Balance: 30 EMC.", TestGame.Run("ee_sell Wood 5"));
            // Five Wood leave the inventory. The next asserts cover no arguments, an item the
            // player does not carry, and a name the registry does not know.
            Assert.Equal(wood - 5, TestGame.Count("Wood"));
            Assert.StartsWith("Usage: ee_sell", TestGame.Run("ee_sell"));
            Assert.Contains("No 'Iron' items in the inventory", TestGame.Run("ee_sell Iron"));
            Assert.Contains("is not registered", TestGame.Run("ee_sell Nothing"));
        }

        [Fact]
        public void SellCountsWearOnADamagedTool()
        {
            TestGame.Start();
            var club = TestGame.Player.GetInventory().GetItem("$item_club");
            // The multiplier is 1.0, so the full-durability value is the base price. At half of
            // GetMaxDurability the value halves too; for example, a 100 EMC club would sell for
            // 50.
            long full = Economy.ItemPricing.SellValue(club, TestGame.Plugin.Registry, 1.0);
            club.m_durability = club.GetMaxDurability() / 2;
            Assert.Equal(full / 2, Economy.ItemPricing.SellValue(club, TestGame.Plugin.Registry, 1.0));
        }

        [Fact]
        public void BuyNeedsAllowDirectBuyAndEnoughEmc()
        {
            TestGame.Start();
            // AllowDirectBuy is off by default, so the first buy is refused before any price
            // check. It is switched back off in finally.
            Assert.StartsWith("Direct purchase is disabled", TestGame.Run("ee_buy Stone 2"));
            TestGame.EditConfig("AllowDirectBuy", "true");
            try
            {
                int stone = TestGame.Count("Stone");
                // With no EMC, 2 Stone at 5 each need 10.
                Assert.Equal("Not enough EMC: 10 needed, you have 0.", TestGame.Run("ee_buy Stone 2"));
                TestGame.Plugin.AddEmc(100);
                // Stone is 4 EMC; the buy multiplier 1.25 makes it 5.
                Assert.Equal("Created 2 x Stone. Spent 10 EMC. Balance: 90 EMC.", TestGame.Run("ee_buy Stone 2"));
                Assert.Equal(stone + 2, TestGame.Count("Stone"));
            }
            finally { TestGame.EditConfig("AllowDirectBuy", "false"); }
        }

        [Fact]
        public void InventoryListsPotentialTotalAndBalance()
        {
            TestGame.Start();
            string text = TestGame.Run("ee_inv");
            // The potential uses the sell price. Stone's 4 EMC times 0.8 is 3.2, floored to 3, and
            // 20 pieces give 60.
            Assert.Contains("  Stone: 20 pcs, potential 60 EMC", text);
            Assert.Contains("Balance: 0 EMC.", text);
        }

        [Fact]
        public void ValueShowsOneItemAnUnknownOneOrTheRegistry()
        {
            TestGame.Start();
            Assert.Equal("Wood = 8 EMC", TestGame.Run("ee_value Wood"));
            Assert.StartsWith("Item 'Nothing' is not registered", TestGame.Run("ee_value Nothing"));
            // With no argument the whole registry is listed, headed by its Count.
            Assert.StartsWith($"EMC registry ({TestGame.Plugin.Registry.Count} items):", TestGame.Run("ee_value"));
        }

        [Fact]
        public void MissingListsUnpricedMaterials()
        {
            TestGame.Start();
            // Wishbone has no price by default, and one recipe uses it.
            Assert.Contains("Wishbone — needed by 1 recipes", TestGame.Run("ee_missing"));
        }

        [Fact]
        public void TrinketsListsTrinketAndUtilityPrices()
        {
            TestGame.Start();
            string text = TestGame.Run("ee_trinkets");
            Assert.Contains("BeltStrength:", text);
            // Trinket and utility items without a registry price are listed with a note rather
            // than skipped.
            Assert.Contains("Demister: not in the registry", text);
        }

        [Fact]
        public void ConfigReloadAppliesEditedValues()
        {
            TestGame.Start();
            // Both edits apply without a restart. The custom value registers Wishbone at 77, and
            // the 0.5 sell multiplier makes Wood 4 each, so 2 give 8.
            TestGame.EditConfig("CustomValues", "Wishbone=77");
            TestGame.EditConfig("SellPriceMultiplier", "0.5");
            try
            {
                Assert.Equal("Wishbone = 77 EMC", TestGame.Run("ee_value Wishbone"));
                Assert.Equal("Transmutation: 2 x Wood -> 8 EMC. Balance: 8 EMC.", TestGame.Run("ee_sell Wood 2"));
            }
            finally
            {
                TestGame.EditConfig("CustomValues", "");
                TestGame.EditConfig("SellPriceMultiplier", "0.8");
            }
            // Clearing CustomValues unregisters Wishbone again, so removed entries do not stay in
            // the registry.
            Assert.StartsWith("Item 'Wishbone' is not registered", TestGame.Run("ee_value Wishbone"));
        }

        [Fact]
        public void RussianLanguageSwitchesRepliesAndDescriptions()
        {
            TestGame.Start();
            Localization.instance.SetLanguage("Russian");
            try
            {
                // One frame runs after each language switch before any reply is read. Both the
                // reply text and the command's Description follow the new language.
                UnityEngine.EngineLoop.Frame();
                Assert.Equal("Баланс EMC: 0", TestGame.Run("ee_balance"));
                Assert.StartsWith("ee_balance — показать", Terminal.commands["ee_balance"].Description);
            }
            finally { Localization.instance.SetLanguage("English"); }
            UnityEngine.EngineLoop.Frame();
            Assert.Equal("EMC balance: 0", TestGame.Run("ee_balance"));
            Assert.StartsWith("ee_balance — show", Terminal.commands["ee_balance"].Description);
        }
    }

    // The rules the commands rest on.
    public class PricingRuleTests
    {
        [Fact]
        public void BuyRoundsUpAndNeverBelowTheRegistryPrice()
        {
            // 7 x 1.5 = 10.5 rounds up to 11. A multiplier of 0.5 would give 3.5, but the price
            // never falls below the registry's 7, and a zero price stays zero.
            Assert.Equal(11, PricingPolicy.BuyPrice(7, 1.5));
            Assert.Equal(7, PricingPolicy.BuyPrice(7, 0.5));
            Assert.Equal(0, PricingPolicy.BuyPrice(0, 2));
        }

        [Fact]
        public void SellRoundsDownClampsTheMultiplierAndRefusesOverflow()
        {
            // The first two values are added. 10 x 0.25 = 2.5 rounds down to 2, and a multiplier
            // of 4 is held at 1, giving 10. A negative second value counts as nothing, leaving 7,
            // and a sum past long.MaxValue gives 0 instead of wrapping.
            Assert.Equal(2, PricingPolicy.SellPrice(7, 3, 0.25));
            Assert.Equal(10, PricingPolicy.SellPrice(7, 3, 4));
            Assert.Equal(7, PricingPolicy.SellPrice(7, -3, 1));
            Assert.Equal(0, PricingPolicy.SellPrice(5, long.MaxValue, 1));
        }

        [Fact]
        public void QualityAddsEachLevelsCostAndNeedsEveryPrice()
        {
            // The units for levels 2 and 3 total 9, and at 10 each they give 90. Level 1 adds
            // nothing, and a zero first value makes AddedValue null rather than a partial sum.
            var reqs = new[] { new QualityRequirement(10, 5, 3, false) };
            // Levels 2 and 3 take 3 and 6.
            Assert.Equal(90, QualityValue.AddedValue(reqs, 3));
            Assert.Equal(0, QualityValue.AddedValue(reqs, 1));
            Assert.Equal(13, QualityValue.GetAmount(new QualityRequirement(1, 0, 3, false), 5));
            Assert.Null(QualityValue.AddedValue(new[] { new QualityRequirement(0, 5, 3, false) }, 2));
        }

        [Fact]
        public void DurabilityScalesDownButNeverToZero()
        {
            // The value scales by durability over max: 100 x 50 / 200 = 25. Likewise 100 x 0.4 /
            // 100 = 0.4 is raised to 1, and a max of 0 leaves the value whole.
            Assert.Equal(25, DurabilityValue.Apply(100, 50, 200));
            Assert.Equal(1, DurabilityValue.Apply(100, 0.4f, 100));
            Assert.Equal(100, DurabilityValue.Apply(100, 10, 0));
        }

        [Fact]
        public void CustomValuesPlanRegistersRemovesAndWarns()
        {
            // Wood is registered again, and Amber=0 still counts as a register. Coal was in the
            // earlier list but not in the text, so it is removed. ' Bad ' without '=' and
            // 'Stone=x' without a number become warnings, with their spaces kept.
            var plan = CustomValues.Plan("Wood=5; Bad ;Stone=x;Amber=0", new[] { "Wood", "Coal" });
            Assert.Equal(new[] { "Wood", "Amber" }, plan.Registers.ConvertAll(r => r.Prefab));
            Assert.Equal(new[] { "Coal" }, plan.Removes);
            Assert.Equal(new[] { " Bad ", "Stone=x" }, plan.Warnings);
        }

        [Fact]
        public void RegistryKeepsEachPricesSource()
        {
            var registry = new Economy.EmcRegistry();
            registry.RegisterDefaults();
            // Lookup ignores case. Registering Copper again at a new price keeps its 'smelted'
            // source, and after Unregister the source is null.
            Assert.Equal("smelted", registry.GetSource("Copper"));
            Assert.Equal(32, registry.TryGetValue("copper", out long copper) ? copper : -1);
            registry.Register("Copper", 40);
            Assert.Equal("smelted", registry.GetSource("Copper"));
            Assert.Equal("default", registry.GetSource("Wood"));
            Assert.True(registry.Unregister("Wood"));
            Assert.Null(registry.GetSource("Wood"));
        }
    }
}
