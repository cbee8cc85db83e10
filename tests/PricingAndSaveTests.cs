/*
 * Checks where prices come from and how EMC data is kept. A world load prices valuables by the
 * coin rate, trader goods and recipes, with the fermenter included, and it rewrites trader prices.
 * CustomValues from the config pin prices and lift them again. Balance, cell contents and unlocked
 * slots are saved with each character, and new characters take an old data file or, once, the
 * config's starting balance. A changed setting reaches the cached values on a later frame. The
 * last group calls the pricing, trader, valuable and codec rules directly with worked numbers, and
 * log-based checks count captured log lines.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using EquivalentExchange.Core;
using EquivalentExchange.Economy;
using EquivalentExchange.InventoryUi;
using UnityEngine;
using Xunit;

namespace EquivalentExchange.Tests
{
    // Issue "Prices from the world, and EMC data saved with the game".
    public class PricingAndSaveTests
    {
        private static int LogCount(string text)
        {
            // Counts the captured log lines that contain the text, holding the list's lock while
            // it scans.
            lock (ManualLogSource.Lines) return ManualLogSource.Lines.FindAll(l => l.Contains(text)).Count;
        }

        [Fact]
        public void WorldLoadPricesValuablesTradersRecipesAndFermenterAndSyncsTheTrader()
        {
            // The registry lives as long as the plugin: forget what an earlier world priced.
            foreach (var name in new[] { "Amber", "BeltStrength", "Bronze", "BronzeNails", "MeadHealthMinor" })
                Plugin.Instance?.Registry.Unregister(name);
            // Starting the world runs the pricing passes that the ee_value answers below report.
            TestGame.Start();
            Assert.Equal("Amber = 50 EMC", TestGame.Run("ee_value Amber")); // value 5 × 10 EMC a coin
            Assert.Equal("BeltStrength = 9500 EMC", TestGame.Run("ee_value BeltStrength")); // 950 coins, no recipe
            Assert.Equal("Bronze = 92 EMC", TestGame.Run("ee_value Bronze")); // 2 Copper 32 + Tin 28
            Assert.Equal("BronzeNails = 10 EMC", TestGame.Run("ee_value BronzeNails")); // ceil(92 / 10)
            Assert.Equal("MeadHealthMinor = 14 EMC", TestGame.Run("ee_value MeadHealthMinor")); // ceil(84 / 6)
            // 20 bait at 4 EMC each now cost 20 × ceil(4 / 10) coins instead of 35.
            var haldor = ZNetScene.instance.GetPrefab("Haldor").GetComponent<Trader>();
            // The trader prefab itself now carries the price derived from EMC.
            Assert.Equal(20, haldor.m_items.Find(t => t.m_prefab.name == "FishingBait").m_price);
            // The priced registry is written to a CSV in the config folder, one name;value;source
            // record per item.
            Assert.Contains("BronzeNails;10;recipe", File.ReadAllText(Path.Combine(Paths.ConfigPath, "EquivalentExchange_registry.csv")));

            // In the main menu recipes are priced, the fermenter's outputs are left alone.
            TestGame.Plugin.Registry.Unregister("Bronze");
            TestGame.Plugin.Registry.Unregister("MeadHealthMinor");
            // Creating the main-menu objects triggers a pricing pass. Bronze, a recipe output, is
            // priced again, while the fermenter output stays unregistered.
            new GameObject("_Menu").AddComponent<FejdStartup>();
            new GameObject("_MenuObjectDB").AddComponent<ObjectDB>();
            Assert.True(TestGame.Plugin.Registry.TryGetValue("Bronze", out _));
            Assert.False(TestGame.Plugin.Registry.TryGetValue("MeadHealthMinor", out _));
        }

        [Fact]
        public void CustomValuesFixPricesAndGoAwayWhenRemoved()
        {
            TestGame.Start();
            try
            {
                // Entries without '=' or with a non-numeric value are skipped and logged, while
                // the valid ones apply.
                TestGame.EditConfig("CustomValues", "Amber=7;BronzeNails=3;Broken;Wood=x");
                Assert.Equal("BronzeNails = 3 EMC", TestGame.Run("ee_value BronzeNails"));
                // Wood keeps its derived 8 because its custom entry was skipped.
                Assert.Equal("Wood = 8 EMC", TestGame.Run("ee_value Wood"));
                Assert.True(LogCount("CustomValues: запись 'Broken' пропущена") > 0);
                Assert.True(LogCount("CustomValues: запись 'Wood=x' пропущена") > 0);
                TestGame.Start(); // the next world load does not reprice the valuable
                // The custom Amber price of 7 survives the next world load.
                Assert.Equal("Amber = 7 EMC", TestGame.Run("ee_value Amber"));
                TestGame.EditConfig("CustomValues", "BronzeNails=3");
                // Once Amber is dropped from CustomValues, its price is removed rather than
                // falling back to a derived one.
                Assert.Contains("is not registered", TestGame.Run("ee_value Amber"));
            }
            finally { TestGame.EditConfig("CustomValues", ""); }
        }

        [Fact]
        public void BalanceCellAndSlotsAreSavedWithTheCharacter()
        {
            TestGame.Start("Saver");
            TestGame.Run("ee_add 1000");
            // Unlocking the next Repair slot costs 100, leaving 900 of the 1000 added.
            Assert.True(EmcCell.TryUnlockNextSlot(EmcCell.CellBlock.Repair, out _)); // 100 EMC
            var inv = TestGame.Player.GetInventory();
            Assert.True(EmcCell.MoveItemFromPlayer(inv, EmcCell.CellBlock.Repair, inv.GetItem("$item_club")));
            EngineLoop.Frames(2);
            // The count of earlier snapshot lines is taken first, so the check after the save
            // proves the save itself wrote a new one.
            int snapshots = LogCount("Снимок записан (m_customData): balance=900, cell стеков=1");
            ZNet.instance.Save(true);
            Assert.True(LogCount("Снимок записан (m_customData): balance=900, cell стеков=1") > snapshots);

            // keepSave reloads the same character, which must come back with 900 EMC, two Repair
            // slots and the club in the cell.
            TestGame.Start("Saver", keepSave: true);
            Assert.Equal("EMC balance: 900", TestGame.Run("ee_balance"));
            Assert.Equal(2, EmcCell.UnlockedCount(EmcCell.CellBlock.Repair));
            Assert.Equal("Club", Assert.Single(TestGame.Plugin.Data.CellContents).Prefab);
        }

        [Fact]
        public void EachCharacterShowsItsOwnBalance()
        {
            var alpha = TestGame.Start("Alpha");
            TestGame.Run("ee_add 300");
            var beta = GameWorld.AddPeer("Beta");
            // Switching the local player changes whose balance the console commands read and
            // write.
            Player.m_localPlayer = beta;
            Assert.Equal("EMC balance: 0", TestGame.Run("ee_balance"));
            TestGame.Run("ee_add 5");
            Player.m_localPlayer = alpha;
            // Beta's 5 EMC never reached Alpha, who still shows 300.
            Assert.Equal("EMC balance: 300", TestGame.Run("ee_balance"));
        }

        [Fact]
        public void NewCharactersTakeTheOldFileOrOnceTheConfigBalance()
        {
            GameWorld.Boot(TestGame.Folder); // BepInEx's paths, before the first world
            // The old per-character file lives under the plugin folder as data/<name>.dat.
            string dat = Path.Combine(Paths.PluginPath, "EquivalentExchange", "data", "Migrant.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(dat));
            File.WriteAllText(dat, "balance=1500\ncell=Wood:5\n");
            try
            {
                TestGame.Start("Migrant");
                Assert.Equal("EMC balance: 1500", TestGame.Run("ee_balance"));
                // The migrated file supplies both the balance and a cell stack of 5 wood.
                Assert.Equal(5, Assert.Single(TestGame.Plugin.Data.CellContents).Stack);
                TestGame.EditConfig("Balance", "250");
                TestGame.Start("Heir");
                // A character with no file takes the config's starting balance, and the setting is
                // then set to 0, so only one character receives it.
                Assert.Equal("EMC balance: 250", TestGame.Run("ee_balance"));
                Assert.Contains("Balance = 0", File.ReadAllText(TestGame.ConfigPath));
                TestGame.Start("Latecomer");
                // A later new character therefore starts at 0.
                Assert.Equal("EMC balance: 0", TestGame.Run("ee_balance"));
            }
            finally
            {
                // The file and the setting are reset even after a failure, so they cannot leak
                // into other scenarios.
                File.Delete(dat);
                TestGame.EditConfig("Balance", "0");
            }
        }

        [Fact]
        public void AChangedSettingRefreshesTheCacheOnceOnTheNextFrame()
        {
            TestGame.Start();
            // Binding an existing section and key in BepInEx returns the existing entry, so
            // setting Value changes the plugin's live setting.
            var coin = TestGame.Plugin.Config.Bind("Economy", "CoinEmcValue", 10, "");
            int refreshes = LogCount("Конфиг перечитан — кэш обновлён.");
            try
            {
                coin.Value = 20;
                // The cached value still reads 10 immediately after the change, and the refresh
                // happens only on a later frame.
                Assert.Equal(10, TestGame.Plugin.CoinEmcValue);
                EngineLoop.Frames(3);
                Assert.Equal(20, TestGame.Plugin.CoinEmcValue);
                // Exactly one refresh log line is added for the single change.
                Assert.Equal(refreshes + 1, LogCount("Конфиг перечитан — кэш обновлён."));
            }
            finally
            {
                coin.Value = 10;
                EngineLoop.Frame();
            }
        }

        // --- the rules the jobs rest on ---

        [Fact]
        public void RecipesArePricedOverRoundsAndRoundedUp()
        {
            TestGame.Start();
            var registry = TestGame.Plugin.Registry;
            // The bronze axe's recipe comes before bronze's, so it waits for the next round.
            foreach (var name in new[] { "AxeBronze", "Bronze", "Club" })
                registry.Unregister(name);
            // Three items are priced over the rounds, and the axe waits for bronze's price from an
            // earlier round.
            Assert.Equal(3, RecipePricing.ComputeFromRecipes());
            Assert.True(registry.TryGetValue("AxeBronze", out long axe));
            // 4 wood at 8 plus 8 bronze at 92 gives 32 + 736 = 768.
            Assert.Equal(4 * 8 + 8 * 92, axe);
            Assert.True(registry.TryGetValue("Club", out long club));
            Assert.Equal(6 * 8, club); // the zero-amount leather adds nothing
            Assert.False(registry.TryGetValue("Demister", out _)); // the wishbone has no price

            // The ceiling of total over count: 10/3 becomes 4, while 10/2 is exactly 5.
            Assert.Equal(4, PricingPolicy.PerUnitCeiling(10, 3));
            Assert.Equal(5, PricingPolicy.PerUnitCeiling(10, 2));
            // A count of 0 leaves the total as it is, and a total of 0 stays 0.
            Assert.Equal(10, PricingPolicy.PerUnitCeiling(10, 0));
            Assert.Equal(0, PricingPolicy.PerUnitCeiling(0, 5));
        }

        [Fact]
        public void TraderAndValuablePricesFollowTheCoinRate()
        {
            // 30 coins times a rate of 10 over a stack of 4 is 300/4 = 75.
            Assert.Equal(75, TraderCost.PerItem(30, 4, 10)); // rounded down
            Assert.Equal(300, TraderCost.PerItem(30, 0, 10)); // a stack below 1 counts as 1
            // A negative coin price gives 0.
            Assert.Equal(0, TraderCost.PerItem(-30, 1, 10));
            // 75 EMC at 10 EMC a coin is 7.5, rounded up to 8 coins; 8 coins times a stack of 4 is
            // 32.
            Assert.Equal(32, TraderCost.PriceForEmc(75, 10, 4)); // 8 coins a piece, rounded up
            Assert.Equal(5, TraderCost.PriceForEmc(5, 0, 1)); // a rate below 1 counts as 1
            Assert.Equal(0, TraderCost.PriceForEmc(0, 10, 4));
            // 1e15 per item times 1e9 is far past long's range, so the price is clamped to
            // long.MaxValue.
            Assert.Equal(long.MaxValue, TraderCost.PriceForEmc(1e15, 1, 1e9));

            TestGame.Start();
            // A fresh registry isolates this pass from what the world load already priced.
            var registry = new EmcRegistry();
            // Marking the pearl as a quest item keeps it out of valuable pricing.
            ObjectDB.instance.GetItemPrefab("AmberPearl").GetComponent<ItemDrop>().m_itemData.m_shared.m_questItem = true;
            // Two valuables are priced at a rate of 10, among them Coins at exactly the rate.
            Assert.Equal(2, ValuablePricing.Apply(registry, 10));
            Assert.True(registry.TryGetValue("Coins", out long coin));
            Assert.Equal(10, coin);
            Assert.False(registry.TryGetValue("AmberPearl", out _));
            // A rate of 0 prices nothing.
            Assert.Equal(0, ValuablePricing.Apply(registry, 0));
        }

        [Fact]
        public void CellItemsSurviveTheCodec()
        {
            // The prefab, crafter name and custom data use ';', '|', '%' and a non-ASCII letter,
            // so the encoding must escape them to survive.
            var item = new CellItem
            {
                Prefab = "Odd|Name;1", Stack = 7, Quality = 3, Variant = 2, Durability = 12.5f, WorldLevel = 4,
                CrafterName = "Bjørn 50%", CrafterId = 99, PickedUp = true, GridX = 5, GridY = 1,
                CustomData = new Dictionary<string, string> { { "k;1", "v|2" } }
            };
            // The zero-stack Wood entry is dropped, so only the first item decodes.
            var back = Assert.Single(CellItemCodec.Decode(CellItemCodec.Encode(new[] { item, new CellItem { Prefab = "Wood", Stack = 0 } })));
            // Every field comes back unchanged, and Cheated keeps its default of false.
            Assert.Equal((item.Prefab, 7, 3, 2, 12.5f, (byte)4, "Bjørn 50%", 99L, true, false, 5, 1),
                (back.Prefab, back.Stack, back.Quality, back.Variant, back.Durability, back.WorldLevel, back.CrafterName,
                 back.CrafterId, back.PickedUp, back.Cheated, back.GridX, back.GridY));
            Assert.Equal("v|2", back.CustomData["k;1"]);

            // Older records: "Prefab:Stack", v2 (grid shifted by two), v1 (no grid); broken ones are skipped.
            var old = CellItemCodec.Decode("Stone:3;v2|Wood|2|1|0|-1|0|0||0|0|1|0|0;v1|Resin|4|1|0|-1|0|0||0|0|0;Bad:x;v9|Wood|1");
            // The legacy, v2 and v1 records decode in order, while "Bad:x" with its non-numeric
            // stack and the short v9 record are skipped.
            Assert.Equal(new[] { "Stone", "Wood", "Resin" }, old.ConvertAll(c => c.Prefab).ToArray());
            // The legacy record keeps stack 3, the v2 record's grid comes out at 3, and the v1
            // record, having no grid, gets -1.
            Assert.Equal((3, 3, -1), (old[0].Stack, old[1].GridX, old[2].GridX));
        }

        [Fact]
        public void TheOldDataFileIsReadLineByLine()
        {
            GameWorld.Boot(TestGame.Folder); // BepInEx's paths, before the first world
            string dat = Path.Combine(Paths.PluginPath, "EquivalentExchange", "data", "Oldtimer.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(dat));
            // Lines without a key or '=' are skipped, an unreadable balance is ignored, the last one wins.
            File.WriteAllText(dat, "old save\n=7\nbalance = 100\nBALANCE = 1500\nbalance=lots\ncell = Stone:9\nCell = Wood:5\n");
            try
            {
                TestGame.Start("Oldtimer");
                // "BALANCE = 1500" is the last readable balance, because "lots" is ignored and
                // keys match regardless of case and spaces.
                Assert.Equal("EMC balance: 1500", TestGame.Run("ee_balance"));
                // "Cell = Wood:5" replaces the earlier Stone line, so only wood is in the cell.
                Assert.Equal("Wood", Assert.Single(TestGame.Plugin.Data.CellContents).Prefab);
            }
            finally { File.Delete(dat); }
        }
    }
}
