/*
 * Checks the repair and durability side of the mod. The workbench repair is hidden and does
 * nothing. The hammer repair charges EMC for a piece's missing share of its build price, or by
 * missing health when the piece has no price, and is free under NoBuildCost. A price label beside
 * the piece health bar changes colour by affordability. A durability factor rescales items
 * carried, in chests, lying in the world and reloaded with the character. The last rules are
 * checked directly on RepairCost and DurabilityTuning with worked numbers.
 */
using System;
using EquivalentExchange.Core;
using EquivalentExchange.InventoryUi;
using TMPro;
using UnityEngine;
using Xunit;

namespace EquivalentExchange.Tests
{
    // Issue "Repair, durability and the crafting tabs": the workbench and hammer repairs, the repair
    // price beside the piece's health bar, the durability factor and the crafting tab sound.
    public class RepairTests
    {
        private static string LastMessage() => MessageHud.instance.Messages[MessageHud.instance.Messages.Count - 1];

        private static ItemDrop.ItemData Item(string name) => TestGame.Player.GetInventory().GetItem(name);

        // The hammer out with the repair piece selected, aiming at a wood wall (400 health) beside
        // the workbench that has taken `damage`.
        private static WearNTear DamagedWall(Player player, float damage)
        {
            // The hammer's repair piece must be selected so a place request acts as a repair
            // swing.
            player.EquipItem(Item("$item_hammer"));
            Assert.True(player.GetBuildTool().SetSelectedPiece("piece_repair"));
            var wall = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), new Vector3(2f, 0f, 1f), Quaternion.identity);
            var wnt = wall.GetComponent<WearNTear>();
            wnt.ApplyDamage(damage);
            // Setting the hovered piece makes the next swing target this wall without any aiming.
            player.m_hoveringPiece = wall.GetComponent<Piece>();
            return wnt;
        }

        private static void SwingHammer(Player player)
        {
            // A place request followed by one frame is one hammer swing.
            player.m_placeRequested = true;
            EngineLoop.Frame();
        }

        /// <summary>
        /// Returns -1 for an unpriced prefab, so a missing price stays visible in the arithmetic.
        /// </summary>
        private static long Price(string prefab) => TestGame.Plugin.Registry.TryGetValue(prefab, out var emc) ? emc : -1;

        [Fact]
        public void WorkbenchRepairDoesNothingAndIsHidden()
        {
            var player = TestGame.Start();
            var club = Item("$item_club");
            club.m_durability = 10f;
            var gui = InventoryGui.instance;
            gui.Show(null);
            EngineLoop.Frame();
            // The repair button and both repair panels are all hidden while the inventory is open.
            Assert.False(gui.m_repairButton.gameObject.activeSelf);
            Assert.False(gui.m_repairPanel.gameObject.activeSelf);
            Assert.False(gui.m_repairPanelSelection.gameObject.activeSelf);

            gui.m_repairButton.onClick.Invoke();
            // Invoking the hidden button anyway leaves the club's durability at 10.
            Assert.Equal(10f, club.m_durability);
        }

        [Fact]
        public void HammerRepairCostsEmcByBuildPriceOrHealthAndIsFreeWithoutBuildCost()
        {
            var player = TestGame.Start();
            var wall = DamagedWall(player, 100f);
            // 100 of the wall's 400 health is a quarter, so the cost is ceil(2 wood × wood price ×
            // 0.25). With wood at 8 that is 4.
            long cost = (long)Math.Ceiling(2 * Price("Wood") * 0.25);
            TestGame.Plugin.AddEmc(cost - 1);
            SwingHammer(player);
            Assert.Equal($"Not enough EMC to repair the structure ({cost} needed)", LastMessage());
            // One EMC short refuses the repair, names the needed amount and leaves the health at
            // 0.75.
            Assert.Equal(0.75f, wall.GetHealthPercentage());

            TestGame.Plugin.AddEmc(1);
            SwingHammer(player);
            Assert.Equal(1f, wall.GetHealthPercentage());
            Assert.Equal(0, TestGame.Plugin.EmcBalance);
            // With the exact cost the wall is fully repaired, the balance drops to 0, and the
            // charge is reported with a minus sign.
            Assert.Contains($"Repaired Wood wall: −{cost} EMC", MessageHud.instance.Messages);

            // An unpriced piece: 100 missing health at 0.02 EMC each.
            wall.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wishbone").GetComponent<ItemDrop>(), m_amount = 1 } };
            wall.ApplyDamage(100f);
            TestGame.Plugin.AddEmc(10);
            SwingHammer(player);
            Assert.Equal(1f, wall.GetHealthPercentage());
            // 100 missing health at 0.02 EMC each is 2, so 10 becomes 8.
            Assert.Equal(8, TestGame.Plugin.EmcBalance);

            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
            wall.ApplyDamage(300f);
            // Under NoBuildCost a 300-damage repair is completed without touching the balance.
            SwingHammer(player);
            Assert.Equal(1f, wall.GetHealthPercentage());
            Assert.Equal(8, TestGame.Plugin.EmcBalance);
        }

        [Fact]
        public void AimingAtADamagedPieceShowsTheRepairPrice()
        {
            var player = TestGame.Start();
            DamagedWall(player, 200f);
            // 200 of 400 health is half, so with wood at 8 the price is ceil(2 × 8 × 0.5) = 8.
            long cost = (long)Math.Ceiling(2 * Price("Wood") * 0.5);
            TestGame.Plugin.AddEmc(cost);
            EngineLoop.Frame();
            var label = Hud.instance.m_pieceHealthRoot.parent.Find("EEV_RepairCost").GetComponent<TMP_Text>();
            Assert.True(label.gameObject.activeSelf);
            Assert.Equal($"−{cost} EMC", label.text);
            // With exactly enough EMC the label is yellow, and one EMC short turns it red.
            Assert.Equal(new Color(1f, 0.85f, 0.2f), label.color);

            Assert.True(TestGame.Plugin.TrySpendEmc(1, out _));
            EngineLoop.Frame();
            Assert.Equal(new Color(1f, 0.4f, 0.35f), label.color);

            player.m_hoveringPiece = null;
            EngineLoop.Frame();
            // With no hovered piece the label is hidden.
            Assert.False(label.gameObject.activeSelf);
        }

        [Fact]
        public void DurabilityFollowsTheFactorOnThePlayerInChestsAndInTheWorld()
        {
            var player = TestGame.Start();
            var club = Item("$item_club");
            // The club's base max of 100 is multiplied by the factor of 100.
            Assert.Equal(100f * 100f, club.GetMaxDurability());
            club.m_durability = 5000f;
            // The save stores the club at factor 100 before the copies in the chest and on the
            // ground are made.
            ZNet.instance.Save(true);
            var chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(1f, 0f, 1f), Quaternion.identity).GetComponent<Container>();
            Assert.True(chest.GetInventory().AddItem(club.Clone()));
            var dropped = ItemDrop.DropItem(club, 1, new Vector3(-1f, 0f, 1f), Quaternion.identity);
            try
            {
                TestGame.EditConfig("MaxMultiplier", "50");
                Assert.Equal(100f * 50f, club.GetMaxDurability());
                // Halving the factor halves the max, and the current 5000 becomes 2500 in all
                // three places.
                Assert.Equal(2500f, club.m_durability);
                Assert.Equal(2500f, chest.GetInventory().GetItem("$item_club").m_durability);
                Assert.Equal(2500f, dropped.m_itemData.m_durability);

                // The chest and the item as the world loads them again from their saved data.
                var reloaded = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(1f, 0f, 3f), Quaternion.identity).GetComponent<Container>();
                // Copying the saved items string into a new chest's ZDO, plus a frame, makes it
                // load the item as the world would.
                reloaded.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_items, chest.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_items));
                EngineLoop.Frame();
                Assert.Equal(2500f, reloaded.GetInventory().GetItem("$item_club").m_durability);
                var lying = dropped.m_itemData.Clone();
                // Loading the dropped item from its ZDO also gives the rescaled 2500.
                ItemDrop.LoadFromZDO(lying, dropped.GetComponent<ZNetView>().GetZDO(), 0);
                Assert.Equal(2500f, lying.m_durability);

                // Saved with the character at 50, loaded at 100: doubled.
                ZNet.instance.Save(true);
                TestGame.EditConfig("MaxMultiplier", "100");
                player = TestGame.Start(keepSave: true);
                // Saved at 2500 under factor 50 and loaded under 100, the club comes back at 5000.
                Assert.Equal(5000f, Item("$item_club").m_durability);
            }
            finally
            {
                // The factor is reset even after a failure, so other scenarios see 100.
                TestGame.EditConfig("MaxMultiplier", "100");
            }
        }

        [Fact]
        public void SwitchingCraftingTabsClicksOnce()
        {
            TestGame.Start();
            var gui = InventoryGui.instance;
            gui.Show(null);
            int before = gui.ClickSounds;
            gui.m_tabUpgrade.onClick.Invoke();
            // Each tab switch adds exactly one click sound.
            Assert.Equal(before + 1, gui.ClickSounds);
            Assert.True(gui.InUpradeTab());
            gui.m_tabCraft.onClick.Invoke();
            Assert.Equal(before + 2, gui.ClickSounds);
        }

        [Fact]
        public void RepairCostRules()
        {
            // 25 of 100 health missing is a quarter of the 40 build price: 10.
            Assert.Equal(10, RepairCost.FromBuildCost(40, 25f, 100f));
            // A fraction of an EMC, 0.4 here, rounds up to 1.
            Assert.Equal(1, RepairCost.FromBuildCost(40, 1f, 100f));
            // Missing health above the max is capped at the full build price.
            Assert.Equal(40, RepairCost.FromBuildCost(40, 500f, 100f));
            Assert.Equal(0, RepairCost.FromBuildCost(40, 0f, 100f));
            // A damaged piece with a build price of 0 still costs 1, and a piece with no missing
            // health costs 0.
            Assert.Equal(1, RepairCost.FromBuildCost(0, 10f, 100f));
            // The full long.MaxValue price does not overflow.
            Assert.Equal(long.MaxValue, RepairCost.FromBuildCost(long.MaxValue, 100f, 100f));
            Assert.Equal(2, RepairCost.PerHealth(100f, 0.02));
            // 1 health at 0.02 is 0.02, rounded up to 1, and infinite missing health clamps to
            // long.MaxValue.
            Assert.Equal(1, RepairCost.PerHealth(1f, 0.02));
            Assert.Equal(0, RepairCost.PerHealth(0f, 0.02));
            Assert.Equal(long.MaxValue, RepairCost.PerHealth(float.PositiveInfinity, 1.0));
            // 250 × 0.3 is 75. 5 × 0.01 rounds up to 1, a fraction above 1 is capped at the value,
            // and 0 gives 0.
            Assert.Equal(75, RepairCost.FromItemValue(250, 0.3));
            Assert.Equal(1, RepairCost.FromItemValue(5, 0.01));
            Assert.Equal(250, RepairCost.FromItemValue(250, 2.0));
            Assert.Equal(0, RepairCost.FromItemValue(250, 0));
            // 25 restored of a 50 max is half, so half of 100 is 50.
            Assert.Equal(50, RepairCost.FromRestoredValue(100, 25f, 50f));
            Assert.Equal(0, RepairCost.FromRestoredValue(100, 0f, 50f));
        }

        [Fact]
        public void DurabilityRescaleRules()
        {
            TestGame.Start();
            var club = Item("$item_club");
            // No marker reads as vanilla (1): durability 50 at factor 100 becomes 5000, clamped to max.
            club.m_customData.Remove("EEV_DurFactor");
            club.m_durability = 50f;
            DurabilityTuning.Migrate(club);
            Assert.Equal(5000f, club.m_durability);
            Assert.Equal("100", club.m_customData["EEV_DurFactor"]);
            // Same factor: no change; a bad marker reads as 1 and the result is clamped to the max.
            DurabilityTuning.Migrate(club);
            // Running again at the same factor changes nothing.
            Assert.Equal(5000f, club.m_durability);
            club.m_customData["EEV_DurFactor"] = "x";
            DurabilityTuning.Migrate(club);
            // The unreadable marker counts as factor 1, so 5000 would be multiplied by 100 and is
            // clamped to the max of 10000.
            Assert.Equal(club.GetMaxDurability(), club.m_durability);
            // Stamp writes the marker and leaves the durability.
            club.m_customData["EEV_DurFactor"] = "2";
            DurabilityTuning.Stamp(club);
            Assert.Equal("100", club.m_customData["EEV_DurFactor"]);
            Assert.Equal(club.GetMaxDurability(), club.m_durability);
            // Items without durability are left alone.
            var wood = Item("$item_wood");
            DurabilityTuning.Migrate(wood);
            // Wood has no durability, so no marker is written.
            Assert.False(wood.m_customData.ContainsKey("EEV_DurFactor"));
        }
    }
}
