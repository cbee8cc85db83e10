/*
 * Tests the three EMC cells (Feed, Repair and Convert) in two ways. The game tests start a game
 * with TestGame.Start, open the inventory and act through the helpers below: they click tabs, slot
 * covers and grid positions, then run frames with EngineLoop.Frames so the UI and the timed cell
 * work can catch up. They check results through the cell inventories, TestGame.Plugin.EmcBalance
 * and the newest MessageHud line. The rule tests call CellLayout, CellSlots, CellSwapRule,
 * ExtractTime, StockCount, EmcCell.Fits and CellItemCodec directly with fixed inputs. Tests that
 * change config or write a data file undo it in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using EquivalentExchange.Core;
using EquivalentExchange.InventoryUi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Block = EquivalentExchange.InventoryUi.EmcCell.CellBlock;
using Mod = InventoryGrid.Modifier;

namespace EquivalentExchange.Tests
{
    // Issue "The EMC cells": the three cells under the inventory, driven as a player drives them
    // (the inventory opened, tab buttons and slot covers clicked, items shift-clicked and dragged,
    // frames run, a sleep jumping the game's clock).
    public class CellTests
    {
        /// <summary>
        /// Read from InventoryGui.instance on every use rather than kept, so the helpers always
        /// reach the current instance, even after a test calls TestGame.Start again.
        /// </summary>
        private static InventoryGui Gui => InventoryGui.instance;
        /// <summary>
        /// The block's enum name fills the path, so Block.Feed gives
        /// "EEV_CellSlot_Feed/EEV_CellPanel_Feed". Find walks it one child name at a time and
        /// returns null if any step is missing, so a renamed object makes the callers fail with a
        /// null reference.
        /// </summary>
        private static Transform Panel(Block b) => Gui.m_player.Find($"EEV_CellSlot_{b}/EEV_CellPanel_{b}");
        private static Button Tab(Block b) => Panel(b).Find($"EEV_CellTab_{b}").GetComponent<Button>();
        private static InventoryGrid Grid(Block b) => Panel(b).Find($"EEV_CellGrid_{b}").GetComponent<InventoryGrid>();
        /// <summary>
        /// Grid elements are named by column then row: (1,0) is the second slot of the first row,
        /// and (0,1) is the first slot of the second row.
        /// </summary>
        private static Transform Cover(Block b, int x, int y) => Grid(b).m_gridRoot.Find($"Element ({x},{y})/EEV_SlotCover");
        /// <summary>
        /// The panel's slide position. Tests read it before and after a tab click: a panel counts
        /// as out when it sits more than 100 below the closed value. The cast throws if the panel
        /// is not a RectTransform.
        /// </summary>
        private static float SlideY(Block b) => ((RectTransform)Panel(b)).anchoredPosition.y;
        /// <summary>
        /// Messages is a List, so this throws ArgumentOutOfRangeException when no message has been
        /// shown yet. Callers only use it after an action that posts one.
        /// </summary>
        private static string LastMessage() => MessageHud.instance.Messages[MessageHud.instance.Messages.Count - 1];
        /// <summary>
        /// Items are looked up by their token name (for example "$item_wood"), while TestGame.Count
        /// takes prefab names such as "Wood". The returned item's m_gridPos is the spot the click
        /// helpers aim at.
        /// </summary>
        private static ItemDrop.ItemData Item(string name) => TestGame.Player.GetInventory().GetItem(name);
        private static int InCell(Block b, string name) => EmcCell.GetInventory(b).CountItems(name);

        /// <summary>
        /// keepSave is passed through, so a second start of the same character can reload what the
        /// first one saved. The two frames let the shown inventory run its per-frame updates before
        /// any lookup.
        /// </summary>
        private static Player OpenInventory(string name = "Tester", bool keepSave = false)
        {
            var player = TestGame.Start(name, keepSave);
            Gui.Show(null);
            EngineLoop.Frames(2);
            return player;
        }

        /// <summary>
        /// The same tab click also closes an open panel, as the last pill test shows. The 20 frames
        /// give the slide time to settle before SlideY is compared.
        /// </summary>
        private static void Open(Block b)
        {
            Tab(b).onClick.Invoke();
            EngineLoop.Frames(20);
        }

        /// <summary>
        /// Runs no frames: callers that then read UI text, such as the badge or the value pills,
        /// run frames themselves, while checks on inventory contents follow at once.
        /// </summary>
        private static void ShiftClick(InventoryGrid grid, ItemDrop.ItemData item) => grid.Click(item.m_gridPos, Mod.Move);

        /// <summary>
        /// The first Select click picks the item up and the second drops it at pos in the target
        /// grid. A drop the cell refuses leaves the item held, which is why ItemsMoveByTheCellRules
        /// clicks the stone back and drops the club with a bare click.
        /// </summary>
        private static void Drag(InventoryGrid from, Vector2i at, InventoryGrid to, Vector2i pos)
        {
            from.Click(at, Mod.Select);
            to.Click(pos, Mod.Select);
            EngineLoop.Frames(2);
        }

        /// <summary>
        /// Locked slots are covered by a button: "+" with a cost on the next slot in order, and a
        /// lock on the slots after it. Clicking the cover tries to unlock that slot.
        /// </summary>
        private static void ClickCover(Block b, int x, int y)
        {
            Cover(b, x, y).GetComponent<Button>().onClick.Invoke();
            EngineLoop.Frames(2);
        }

        [Fact]
        public void TabsSlideOnePanelOutCloseAChestAndCountTheItems()
        {
            var player = OpenInventory();
            // Recorded before any panel opens and used as the closed value for all three panels,
            // so they are expected to share one closed y.
            float closed = SlideY(Block.Feed);
            Open(Block.Feed);
            Assert.True(SlideY(Block.Feed) < closed - 100f);
            Assert.Equal(4, Grid(Block.Feed).m_gridRoot.childCount);
            Assert.Equal("Feed", Tab(Block.Feed).GetComponentInChildren<TMP_Text>().text);
            // Only one panel is out at a time: opening Repair must return Feed exactly to the
            // closed value.
            Open(Block.Repair);
            Assert.Equal(closed, SlideY(Block.Feed));
            Assert.True(SlideY(Block.Repair) < closed - 100f);

            // Opening a chest shuts the cell panel; a tab opened then shuts the chest.
            var chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(1f, 0f, 1f), Quaternion.identity);
            chest.GetComponent<Container>().Interact(player, false, false);
            EngineLoop.Frames(2);
            Assert.Equal(closed, SlideY(Block.Repair));
            Assert.True(Gui.m_container.gameObject.activeSelf);
            Open(Block.Convert);
            Assert.False(Gui.m_container.gameObject.activeSelf);

            // The whole 30-unit wood stack lands in Convert, yet the badge reads "1", so the badge
            // counts stacks, not units. The empty Feed block shows an empty string rather than
            // "0".
            ShiftClick(Gui.m_playerGrid, Item("$item_wood"));
            EngineLoop.Frames(2);
            var badge = Tab(Block.Convert).transform.Find("badge").GetComponent<TMP_Text>();
            Assert.Equal("1", badge.text);
            Assert.Equal(new Color(1f, 0.85f, 0.4f), badge.color);
            Assert.Equal("", Tab(Block.Feed).transform.Find("badge").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void ItemsMoveByTheCellRules()
        {
            var player = OpenInventory();
            var inv = player.GetInventory();
            var playerGrid = Gui.m_playerGrid;
            Open(Block.Feed);
            // The whole stack of 10 raspberries moves in one shift-click.
            ShiftClick(playerGrid, Item("$item_raspberries"));
            Assert.Equal(10, InCell(Block.Feed, "$item_raspberries"));
            // Wood is no food: a shift-click with the Feed cell open sends it to Extraction.
            ShiftClick(playerGrid, Item("$item_wood"));
            Assert.Equal(30, InCell(Block.Convert, "$item_wood"));
            // Wishbone is the item without a value. It must be refused with a message and stay in
            // the inventory, so its count is still 1.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wishbone"), 1);
            ShiftClick(playerGrid, Item("$item_wishbone"));
            Assert.Equal("Wishbone has no EMC value and cannot be deposited", LastMessage());
            Assert.Equal(1, TestGame.Count("Wishbone"));

            Open(Block.Repair);
            var repair = Grid(Block.Repair);
            Drag(playerGrid, Item("$item_stone").m_gridPos, repair, new Vector2i(0, 0));
            Assert.Equal("Stone: the Repair block accepts only gear with durability", LastMessage());
            playerGrid.Click(Item("$item_stone").m_gridPos, Mod.Select); // put the stone back
            var club = Item("$item_club");
            // At the start only the first slot of each block is open, so slot (1,0) refuses the
            // club. The club stays held, and the bare click on (0,0) places it: Assert.Same shows
            // the cell holds that same object, not a copy.
            Drag(playerGrid, club.m_gridPos, repair, new Vector2i(1, 0));
            Assert.Equal("The slot is locked — unlock it with the \"+\" button for 100 EMC", LastMessage());
            repair.Click(new Vector2i(0, 0), Mod.Select);
            Assert.Same(club, EmcCell.RepairInventory.GetItemAt(0, 0));

            // Dropped on the stone, the club would swap the stone into the Repair cell: the stone goes
            // elsewhere in the inventory instead.
            var stone = Item("$item_stone");
            var at = stone.m_gridPos;
            Drag(repair, new Vector2i(0, 0), playerGrid, at);
            Assert.Same(club, inv.GetItemAt(at.x, at.y));
            Assert.True(inv.ContainsItem(stone));
            Assert.Equal(0, EmcCell.RepairInventory.NrOfItems());

            // Shift-clicking the stack in the cell sends all 30 wood back to the inventory.
            ShiftClick(Grid(Block.Convert), EmcCell.ConvertInventory.GetItemAt(0, 0));
            Assert.Equal(30, TestGame.Count("Wood"));
        }

        [Fact]
        public void SlotsUnlockInOrderForEmc()
        {
            OpenInventory();
            Open(Block.Convert);
            // The first slot never has an active cover, because CellSlots.IsUnlocked treats slot 0
            // as open even at count 0.
            Assert.False(Cover(Block.Convert, 0, 0).gameObject.activeSelf);
            var plus = Cover(Block.Convert, 1, 0);
            Assert.Equal("+", plus.Find("plus").GetComponent<TMP_Text>().text);
            var cost = plus.Find("cost").GetComponent<TMP_Text>();
            Assert.Equal("100 EMC", cost.text);
            // Red while the balance (0 at a fresh start) can't pay the 100; after AddEmc(150) and
            // two frames the same label turns the gold used for the badge.
            Assert.Equal(new Color(1f, 0.42f, 0.42f), cost.color);
            Assert.True(Cover(Block.Convert, 0, 1).Find("lock").gameObject.activeSelf);
            Assert.True(Cover(Block.Convert, 1, 1).Find("lock").gameObject.activeSelf);

            TestGame.Plugin.AddEmc(150);
            EngineLoop.Frames(2);
            Assert.Equal(new Color(1f, 0.85f, 0.4f), cost.color);
            // Unlocking slot (1,0) costs 100, so 150 − 100 = 50 remains and two slots are open.
            // The "+" moves on to (0,1), which costs 200, the default second price
            // CellSlots.NextCost also falls back to.
            ClickCover(Block.Convert, 1, 0);
            Assert.Equal(50, TestGame.Plugin.EmcBalance);
            Assert.Equal(2, EmcCell.UnlockedCount(Block.Convert));
            Assert.False(Cover(Block.Convert, 1, 0).gameObject.activeSelf);
            Assert.Equal("200 EMC", Cover(Block.Convert, 0, 1).Find("cost").GetComponent<TMP_Text>().text);

            // (1,1) is two steps ahead, so it is refused for order before any price check. (0,1)
            // is next in order but costs 200 against 50, so it is refused for price. Neither click
            // changes the count of 2.
            ClickCover(Block.Convert, 1, 1);
            Assert.Equal("This slot is locked — unlock the previous slot with the \"+\" button first.", LastMessage());
            ClickCover(Block.Convert, 0, 1);
            Assert.Equal("Slot: not enough EMC — 200 needed (balance 50)", LastMessage());
            Assert.Equal(2, EmcCell.UnlockedCount(Block.Convert));
        }

        [Fact]
        public void CellsAreKeptWithTheCharacterAndLockedSlotsDropTheirItems()
        {
            var player = OpenInventory("Keeper");
            // Exactly the 100 the first Repair unlock costs, so slot (1,0) can take the hammer
            // after the club fills (0,0).
            TestGame.Plugin.AddEmc(100);
            Open(Block.Repair);
            ClickCover(Block.Repair, 1, 0);
            var club = Item("$item_club");
            (club.m_quality, club.m_variant, club.m_durability, club.m_crafterID, club.m_crafterName) = (2, 1, 37.5f, 42L, "Keeper");
            ShiftClick(Gui.m_playerGrid, club);
            Drag(Gui.m_playerGrid, Item("$item_hammer").m_gridPos, Grid(Block.Repair), new Vector2i(1, 0));
            ZNet.instance.Save(true);

            // A second start with keepSave reloads the cells from the save. The club and hammer
            // are expected back in the Repair slots, and neither shows up again in TestGame.Count,
            // so they are not duplicated.
            TestGame.Start("Keeper", keepSave: true);
            var back = EmcCell.RepairInventory.GetItemAt(0, 0);
            Assert.Equal(("$item_club", 2, 1, 37.5f, 42L, "Keeper"),
                (back.m_shared.m_name, back.m_quality, back.m_variant, back.m_durability, back.m_crafterID, back.m_crafterName));
            Assert.Equal("$item_hammer", EmcCell.RepairInventory.GetItemAt(1, 0).m_shared.m_name);
            Assert.Equal(0, TestGame.Count("Club") + TestGame.Count("Hammer"));

            // A character whose saved cell holds items in slots it has not unlocked (an older data
            // file): the slot it has keeps its item, the others are dropped in front of it.
            string dat = Path.Combine(Paths.PluginPath, "EquivalentExchange", "data", "Dropper.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(dat));
            // A data file with balance 5 and a cell line of two records, written before Dropper
            // first starts. Dropper has the default single open slot per block (EncodeCounts(null)
            // gives "1;1;1"), so only one record can keep its slot. The test expects 5 wood in
            // Convert and the 3 stone on the ground.
            File.WriteAllText(dat, "balance=5\ncell=v3|Wood|5|1|0|-1|0|0||0|0|4|0|0;v3|Stone|3|1|0|-1|0|0||0|0|5|0|0\n");
            try
            {
                player = TestGame.Start("Dropper");
                Assert.Equal(5, InCell(Block.Convert, "$item_wood"));
                Assert.Equal(0, InCell(Block.Convert, "$item_stone"));
                var dropped = Assert.Single(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_shared.m_name == "$item_stone");
                Assert.Equal(3, dropped.m_itemData.m_stack);
                // The drop point is checked against one unit ahead of the player (position +
                // forward), within 1.5.
                Assert.True(Vector3.Distance(dropped.transform.position, player.transform.position + player.transform.forward) < 1.5f);
                Assert.Contains("Cell: 3 item(s) from locked slots were dropped in front of you", string.Join("\n", MessageHud.instance.Messages));
            }
            finally { File.Delete(dat); }
        }

        [Fact]
        public void ExtractionTurnsOneUnitAtATimeIntoEmcWithTheInventoryClosed()
        {
            OpenInventory();
            Open(Block.Convert);
            ShiftClick(Gui.m_playerGrid, Item("$item_wood"));
            Gui.Hide();
            // 95 frames of 0.2 s are 19 s, short of the 20 s a unit of wood takes (weight 2 × 10
            // s, as ExtractTime.ForUnit(2, 10, 2) gives). Ten more frames make 21 s, so exactly
            // one unit is extracted.
            EngineLoop.Frames(95, 0.2f); // Wood weighs 2: 20 s a unit
            Assert.Equal(30, InCell(Block.Convert, "$item_wood"));
            EngineLoop.Frames(10, 0.2f);
            Assert.Equal(29, InCell(Block.Convert, "$item_wood"));
            Assert.Equal(6, TestGame.Plugin.EmcBalance); // 8 × 0.8
            Assert.Equal("Wood → +6 EMC", LastMessage());

            // An item without a tradable price goes back to the inventory (the hammer is priced again
            // from its recipe in the next world).
            Gui.Show(null);
            Open(Block.Convert);
            // The wood goes back out first, so the hammer is the only item in Convert. With Hammer
            // set to 0 in CustomValues, 110 frames of 0.2 s (22 s) must return the hammer to the
            // inventory and leave the balance at 6.
            ShiftClick(Grid(Block.Convert), EmcCell.ConvertInventory.GetItemAt(0, 0));
            ShiftClick(Gui.m_playerGrid, Item("$item_hammer"));
            Assert.Equal(1, InCell(Block.Convert, "$item_hammer"));
            try
            {
                TestGame.EditConfig("CustomValues", "Hammer=0");
                EngineLoop.Frames(110, 0.2f);
                Assert.Equal(0, EmcCell.ConvertInventory.NrOfItems());
                Assert.Equal(1, TestGame.Count("Hammer"));
                Assert.Equal(6, TestGame.Plugin.EmcBalance);
            }
            finally { TestGame.EditConfig("CustomValues", ""); }
        }

        [Fact]
        public void RepairCellMendsOneDamagedItemEvery30SecondsForEmc()
        {
            OpenInventory();
            Open(Block.Repair);
            var club = Item("$item_club");
            club.m_durability = 50f;
            ShiftClick(Gui.m_playerGrid, club);
            Gui.Hide();
            // 29 s pass with no Repair message. The 30th second is the first attempt, which fails
            // at balance 0 and leaves durability at 50. After AddEmc(10), 31 more seconds reach
            // the next 30-second mark: one repair, 50 → 150 durability and 10 → 9 EMC.
            EngineLoop.Frames(29, 1f);
            Assert.DoesNotContain(MessageHud.instance.Messages, m => m.StartsWith("Repair"));
            EngineLoop.Frames(1, 1f);
            Assert.Equal("Repair: not enough EMC — 1 needed (balance 0)", LastMessage());
            Assert.Equal(50f, club.m_durability);
            TestGame.Plugin.AddEmc(10);
            EngineLoop.Frames(31, 1f);
            Assert.Equal(150f, club.m_durability); // 1 % of 100 × Durability.MaxMultiplier 100
            Assert.Equal(9, TestGame.Plugin.EmcBalance);
            Assert.Equal("Repair: Club +100 durability (−1 EMC)", LastMessage());
        }

        [Fact]
        public void FeedCellFeedsThePlayerEveryMinuteForOneEmc()
        {
            var player = OpenInventory();
            Open(Block.Feed);
            ShiftClick(Gui.m_playerGrid, Item("$item_raspberries"));
            Gui.Hide();
            // At 61 s the first minute has passed with no EMC, so no meal was taken. The 59 more
            // seconds reach 120 s, the next minute mark, where one raspberry is eaten: 10 → 9 in
            // the cell and 3 → 2 EMC.
            EngineLoop.Frames(61, 1f); // no EMC: no meal
            Assert.Empty(player.GetFoods());
            TestGame.Plugin.AddEmc(3);
            EngineLoop.Frames(59, 1f);
            Assert.Single(player.GetFoods());
            Assert.Equal(9, InCell(Block.Feed, "$item_raspberries"));
            Assert.Equal(2, TestGame.Plugin.EmcBalance);
            Assert.Equal("Feeding: Raspberries for 1 EMC", LastMessage());
        }

        [Fact]
        public void SleepCatchesUpExtractionRepairAndMealsWithOneSummaryEach()
        {
            var player = OpenInventory();
            Open(Block.Feed);
            ShiftClick(Gui.m_playerGrid, Item("$item_raspberries"));
            ShiftClick(Gui.m_playerGrid, Item("$item_wood"));
            Open(Block.Repair);
            var club = Item("$item_club");
            club.m_durability = 50f;
            ShiftClick(Gui.m_playerGrid, club);
            Gui.Hide();
            int before = MessageHud.instance.Messages.Count;

            // Moving the net clock forward by 310 s and running two frames stands in for a sleep.
            // The cells catch up in one step rather than frame by frame.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 310);
            EngineLoop.Frames(2);
            // 310 s: 15 units of wood (20 s each), 10 repairs (30 s each) paid from that, one meal
            // (a second raspberry can't be eaten yet).
            Assert.Equal(15, 30 - InCell(Block.Convert, "$item_wood"));
            Assert.Equal(1050f, club.m_durability);
            Assert.Single(player.GetFoods());
            // 310 / 20 = 15.5 gives 15 wood units at 6 EMC each. 310 / 30 = 10.3 gives 10 repairs
            // of +100 each, taking the club from 50 to 1050 for 1 EMC each. One meal costs 1 more.
            // That leaves 90 − 10 − 1 = 79.
            Assert.Equal(15 * 6 - 10 - 1, TestGame.Plugin.EmcBalance);
            Assert.Equal(new[] { "Sleep: extracted 15 items → +90 EMC", "Sleep: repaired 1 items, −10 EMC", "Sleep: ate 1 food for 1 EMC" },
                MessageHud.instance.Messages.GetRange(before, MessageHud.instance.Messages.Count - before).FindAll(m => m.StartsWith("Sleep")));

            // A sleep counts one day at most: at 10000 s a unit, three days extract the unit begun
            // before and 8 more.
            try
            {
                // 5000 s per unit of weight × wood's weight 2 = 10000 s a unit. One day is 86400
                // s, which holds 8.64 units: the unit already begun plus 8 more is the expected 9.
                TestGame.EditConfig("ExtractSecondsPerWeight", "5000");
                int left = InCell(Block.Convert, "$item_wood");
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 3 * 86400);
                EngineLoop.Frames(2);
                Assert.Equal(9, left - InCell(Block.Convert, "$item_wood"));
            }
            finally { TestGame.EditConfig("ExtractSecondsPerWeight", "10"); }

            // Entering a world whose clock is ahead is no sleep.
            int kept = InCell(Block.Convert, "$item_wood");
            double now = ZNet.instance.GetTimeSeconds();
            // The save is written with the clock 3600 s ahead, then the clock is put back before
            // reloading. 3600 s would extract 180 units at 20 s each, far more than remain, yet
            // the count must not change.
            ZNet.instance.SetNetTime(now + 3600);
            ZNet.instance.Save(true);
            ZNet.instance.SetNetTime(now);
            TestGame.Start(keepSave: true);
            Assert.Equal(kept, InCell(Block.Convert, "$item_wood"));
        }

        [Fact]
        public void CellsCountAsInventoryForCraftingUpgradesAndBuilding()
        {
            var player = OpenInventory();
            var inv = player.GetInventory();
            Open(Block.Convert);
            ShiftClick(Gui.m_playerGrid, Item("$item_wood"));
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 2);
            var clubRecipe = ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_Club");

            // A club takes 6 wood: the 2 in the inventory, then 4 from the cell.
            Gui.m_tabCraft.onClick.Invoke();
            Assert.True(Gui.SelectRecipe(clubRecipe));
            Gui.m_craftButton.onClick.Invoke();
            EngineLoop.Frames(60);
            Assert.Equal(2, TestGame.Count("Club"));
            Assert.Equal(0, TestGame.Count("Wood"));
            Assert.Equal(26, InCell(Block.Convert, "$item_wood"));

            // A club in the Repair cell is listed for an upgrade and moved to the inventory first.
            Open(Block.Repair);
            var stored = Item("$item_club");
            ShiftClick(Gui.m_playerGrid, stored);
            Gui.m_tabUpgrade.onClick.Invoke();
            // The upgrade uses 3 more wood from the cell (26 → 23). The club in Repair ends up in
            // the inventory at quality 2, leaving the Repair cell empty.
            Assert.True(Gui.SelectRecipe(clubRecipe, stored));
            Gui.m_craftButton.onClick.Invoke();
            EngineLoop.Frames(60);
            Assert.Equal(2, stored.m_quality);
            Assert.True(inv.ContainsItem(stored));
            Assert.Equal(0, EmcCell.RepairInventory.NrOfItems());
            Assert.Equal(23, InCell(Block.Convert, "$item_wood"));

            // A right click on gear in a cell equips it.
            var other = inv.GetItem("$item_club", 1);
            ShiftClick(Gui.m_playerGrid, other);
            Grid(Block.Repair).RightClick(new Vector2i(0, 0));
            Assert.Same(other, player.m_rightItem);
            Assert.True(inv.ContainsItem(other));

            // A chest (10 wood) is built from the wood in the cell.
            Gui.m_playerGrid.RightClick(Item("$item_hammer").m_gridPos);
            Gui.Hide();
            Assert.True(player.GetBuildTool().SetSelectedPiece("piece_chest_wood"));
            player.m_placeRequested = true;
            EngineLoop.Frames(2);
            Assert.NotNull(player.m_lastPlacedPiece);
            Assert.Equal(13, InCell(Block.Convert, "$item_wood"));
        }

        [Fact]
        public void OpenPanelsShowSellPricesAndCellsWeighOnThePlayer()
        {
            var player = OpenInventory();
            float weight = player.GetInventory().GetTotalWeight();
            Transform Pill(InventoryGrid grid, Vector2i at) => grid.m_gridRoot.Find($"Element ({at.x},{at.y})/emc_value");
            var stone = Item("$item_stone").m_gridPos;
            // The stone's value pill may be missing or hidden while no panel is open; either
            // passes.
            Assert.True(Pill(Gui.m_playerGrid, stone) == null || !Pill(Gui.m_playerGrid, stone).gameObject.activeSelf);

            Open(Block.Convert);
            ShiftClick(Gui.m_playerGrid, Item("$item_wood"));
            EngineLoop.Frames(2);
            // Pills show one unit's price, not the stack's: stone 4 × 0.8 = 3.2 shows "3", and the
            // 30-unit wood stack in the cell shows "6" (8 × 0.8 = 6.4). The total weight must not
            // change to three decimals, so items in a cell still weigh on the player.
            Assert.Equal("3", Pill(Gui.m_playerGrid, stone).GetComponentInChildren<TMP_Text>().text); // 4 × 0.8 a unit
            Assert.Equal("6", Pill(Grid(Block.Convert), new Vector2i(0, 0)).GetComponentInChildren<TMP_Text>().text);
            Assert.Equal(weight, player.GetInventory().GetTotalWeight(), 3);
            Assert.Equal(Mathf.CeilToInt(weight) + "/300", Gui.m_weight.text);

            // A second click on the open tab closes the panel, and the pills hide again.
            Tab(Block.Convert).onClick.Invoke();
            EngineLoop.Frames(20);
            Assert.False(Pill(Gui.m_playerGrid, stone).gameObject.activeSelf);
        }

        // ---- the rules the cells rest on ----

        [Fact]
        public void BlocksSlotsAndTheRestorePlan()
        {
            // These cases fit blocks two columns wide: column 3 is block 1 at x 1, ConvertBlock
            // starts at column 4, and column 6 lies past the last block, which gives false with
            // block ConvertBlock and x and y of −1.
            Assert.True(CellLayout.Resolve(3, 1, out int block, out int x, out int y));
            Assert.Equal((1, 1, 1), (block, x, y));
            Assert.False(CellLayout.Resolve(6, 0, out block, out x, out y));
            Assert.Equal((CellLayout.ConvertBlock, -1, -1), (block, x, y));
            Assert.Equal(4, CellLayout.StartColumn(CellLayout.ConvertBlock));

            // Slots count along rows of two, so with 2 unlocked, (1,0) is slot 1 and open while
            // (0,1) is slot 2 and closed. x 2 is outside the block even though 2 < 4.
            Assert.True(CellSlots.IsUnlocked(2, 1, 0));
            Assert.False(CellSlots.IsUnlocked(2, 0, 1));
            Assert.True(CellSlots.IsUnlocked(0, 0, 0)); // the first slot is always open
            Assert.False(CellSlots.IsUnlocked(4, 2, 0));
            long[] costs = { 10, 20, 30 };
            // The price is read at index count − 1: count 1 gives 10 and count 3 gives 30. Count 4
            // gives null, with nothing left to buy. A list shorter than needed uses the default
            // 200, and a negative price counts as 0.
            Assert.Equal(new long?[] { 10, 30, null }, new[] { CellSlots.NextCost(1, costs), CellSlots.NextCost(3, costs), CellSlots.NextCost(4, costs) });
            Assert.Equal(200, CellSlots.NextCost(2, new long[] { 5 })); // a short list falls back to the default
            Assert.Equal(0, CellSlots.NextCost(1, new long[] { -5, 1, 1 }));
            // Exactly three non-negative entries, spaces trimmed; two entries, a negative one or
            // an empty string all fail.
            Assert.True(CellSlots.TryParseCosts(" 10;20 ; 30", out long[] parsed));
            Assert.Equal(costs, parsed);
            Assert.False(CellSlots.TryParseCosts("1;2", out _));
            Assert.False(CellSlots.TryParseCosts("1;-2;3", out _));
            Assert.False(CellSlots.TryParseCosts("", out _));
            // An entry that isn't a number becomes 1, and 9 is capped at 4, the slots in a
            // two-by-two block.
            Assert.Equal(new[] { 4, 1, 4 }, CellSlots.ParseCounts("4;abc;9"));
            Assert.Equal("1;1;1", CellSlots.EncodeCounts(null));
            Assert.Equal("2;3;4", CellSlots.EncodeCounts(CellSlots.ParseCounts("2;3;4")));

            int[] unlocked = { 1, 2, 1 };
            CellItem At(int gx, int gy, int stack = 1) => new CellItem { Prefab = "Club", Stack = stack, GridX = gx, GridY = gy };
            // With counts {1, 2, 1}: column 3 row 0 is block 1, slot 1 < 2, so the item keeps its
            // slot. Column 2 row 1 is block 1, slot 2, which is locked, so it is ejected. No
            // position (−1, −1) means auto-placement, and an empty stack is ejected.
            Assert.Equal(CellSlots.RestoreAction.Slot, CellSlots.PlanRestore(unlocked, At(3, 0), out block, out x, out y));
            Assert.Equal((1, 1, 0), (block, x, y));
            Assert.Equal(CellSlots.RestoreAction.Eject, CellSlots.PlanRestore(unlocked, At(2, 1), out _, out _, out _));
            Assert.Equal(CellSlots.RestoreAction.AutoPlace, CellSlots.PlanRestore(unlocked, At(-1, -1), out _, out _, out _));
            Assert.Equal(CellSlots.RestoreAction.Eject, CellSlots.PlanRestore(unlocked, At(0, 0, 0), out _, out _, out _));
        }

        [Fact]
        public void ADropSwapsOnlyWholeStacksThatDoNotMerge()
        {
            // The first two cases differ only in the last value: 5 of 10 gives no swap, 10 of 10 a
            // swap. Clubs swap at equal or different quality, while same-named wood at different
            // qualities does not.
            Assert.False(CellSwapRule.WouldSwap("$wood", 1, 50, "$stone", 1, 1, 10, 5)); // part of a stack
            Assert.True(CellSwapRule.WouldSwap("$wood", 1, 50, "$stone", 1, 1, 10, 10));
            Assert.True(CellSwapRule.WouldSwap("$club", 1, 1, "$club", 2, 4, 1, 1));
            Assert.False(CellSwapRule.WouldSwap("$wood", 1, 50, "$wood", 2, 1, 10, 10));
            Assert.True(CellSwapRule.WouldSwap("$club", 1, 1, "$club", 1, 4, 1, 1));
        }

        [Fact]
        public void ExtractionTimeFollowsTheUnitWeightAboveTheMinimum()
        {
            // The time is weight × the second value, never below the third: 2 × 10 = 20, and 0.1 ×
            // 10 = 1 rises to 2. A negative weight, NaN or a product that overflows gives the
            // minimum. A negative minimum is ignored when the product is above it, and a negative
            // rate with minimum 0 gives 0.
            Assert.Equal(20f, ExtractTime.ForUnit(2f, 10f, 2f));
            Assert.Equal(2f, ExtractTime.ForUnit(0.1f, 10f, 2f));
            Assert.Equal(2f, ExtractTime.ForUnit(-1f, 10f, 2f));
            Assert.Equal(2f, ExtractTime.ForUnit(float.NaN, 10f, 2f));
            Assert.Equal(2f, ExtractTime.ForUnit(float.MaxValue, 10f, 2f)); // an overflow takes the minimum
            Assert.Equal(20f, ExtractTime.ForUnit(2f, 10f, -1f));
            Assert.Equal(0f, ExtractTime.ForUnit(2f, -10f, 0f));
        }

        [Fact]
        public void StockCountsMatchingStacksByNameQualityAndWorldLevel()
        {
            var stacks = new[]
            {
                new StockStack("$wood", 1, 10, 0), new StockStack("$wood", 2, 5, 2), new StockStack("$wood", 1, 0, 2),
                new StockStack("$stone", 1, 7, 2)
            };
            // All wood gives 10 + 5 + 0 = 15, and quality 1 alone gives 10. With true and 1, the
            // stack whose last value is 0 drops out, leaving 5. Names match case-sensitively, and
            // an empty name or a null list gives 0.
            Assert.Equal(15, StockCount.Count(stacks, "$wood", -1, false, 0));
            Assert.Equal(10, StockCount.Count(stacks, "$wood", 1, false, 0));
            Assert.Equal(5, StockCount.Count(stacks, "$wood", -1, true, 1));
            Assert.Equal(0, StockCount.Count(stacks, "", -1, false, 0));
            Assert.Equal(0, StockCount.Count(stacks, "$Wood", -1, false, 0));
            Assert.Equal(0, StockCount.Count(null, "$wood", -1, false, 0));
        }

        [Fact]
        public void EachCellTakesOnlyWhatFitsIt()
        {
            TestGame.Start();
            // Reads the shared item data straight from the prefab, so the quest flag set on amber
            // below lives on that object.
            ItemDrop.ItemData Data(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
            Assert.True(EmcCell.Fits(Block.Feed, Data("Raspberry")));
            Assert.False(EmcCell.Fits(Block.Feed, Data("MeadBaseHealthMinor"))); // an ingredient, not food
            Assert.True(EmcCell.Fits(Block.Repair, Data("Club")));
            Assert.False(EmcCell.Fits(Block.Repair, Data("Wood")));
            Assert.True(EmcCell.Fits(Block.Convert, Data("Wood")));
            Assert.False(EmcCell.Fits(Block.Convert, Data("Wishbone")));
            Assert.Equal("Wood: the Feed block accepts only food", EmcCell.DescribeRejection(Block.Feed, Data("Wood")));
            var amber = Data("Amber");
            amber.m_shared.m_questItem = true;
            Assert.False(EmcCell.Fits(Block.Convert, amber));
            Assert.Equal("Amber is a quest item — depositing is not allowed", EmcCell.DescribeRejection(Block.Convert, amber));
        }

        [Fact]
        public void CodecFloorsQualityAndKeepsTheCustomPairsARecordHolds()
        {
            Assert.Equal("", CellItemCodec.Encode(null));
            // Encoding then decoding raises quality 0 to 1 and variant −3 to 0. Unset durability
            // and grid position come back as −1.
            var back = Assert.Single(CellItemCodec.Decode(CellItemCodec.Encode(new[] { new CellItem { Prefab = "Club", Stack = 1, Quality = 0, Variant = -3 } })));
            Assert.Equal((1, 0, -1f, -1, -1), (back.Quality, back.Variant, back.Durability, back.GridX, back.GridY));
            // The non-numeric durability field "x" decodes to −1. Of the trailing fields, the pair
            // k, v is kept as custom data, while the lone name with no value is not.
            var item = Assert.Single(CellItemCodec.Decode("v3|Club|1|2|0|x|0|0||0|0|2|0|3|k|v|lone"));
            Assert.Equal(-1f, item.Durability);
            Assert.Equal(new Dictionary<string, string> { { "k", "v" } }, item.CustomData);
        }
    }
}
