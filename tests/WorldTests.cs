/*
 * Integration tests that place real prefabs from ZNetScene and drive them as a player would.
 * Smelters and fireplaces are fed first from the convert cell block and then with fuel bought with
 * EMC. Portals charge, refuse and refund EMC, and dungeon map pins tick when their chests are
 * emptied. Small helpers place prefabs, move items into the cell, call the private CanUseItems
 * check by reflection, and read the last HUD message and the minimap pin list. Tests restart
 * TestGame and advance the engine with EngineLoop frames so updates run before each assertion.
 */
using System.Collections.Generic;
using EquivalentExchange.Core;
using EquivalentExchange.Fuel;
using EquivalentExchange.InventoryUi;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EquivalentExchange.Tests
{
    // Issue "Fuel, portals and dungeon pins": smelters, fireplaces, portals and dungeons placed from
    // ZNetScene and used as a player uses them.
    public class WorldTests
    {
        /// <summary>
        /// The prefab is instantiated at the given position with no rotation, and its component of
        /// type T is returned.
        /// </summary>
        private static T Place<T>(string prefab, Vector3 at) where T : Component
            => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();

        /// <summary>
        /// Trims the player's stack down to exactly keep items, then moves that stack into the
        /// convert block and asserts the move worked. So keep is the number the cell receives.
        /// </summary>
        private static void ToCell(Inventory inv, string name, int keep)
        {
            inv.RemoveItem(name, inv.CountItems(name) - keep);
            Assert.True(EmcCell.MoveItemFromPlayer(inv, EmcCell.CellBlock.Convert, inv.GetItem(name)));
        }

        private static int InCell(string name) => EmcCell.ConvertInventory.CountItems(name);

        /// <summary>
        /// Calls the device's CanUseItems by reflection with the given arguments. Smelters are
        /// passed a switch; fireplaces are passed the player and a bool.
        /// </summary>
        private static bool CanUse(object device, params object[] args) => Traverse.Create(device).Method("CanUseItems", args).GetValue<bool>();

        private static string LastMessage() => MessageHud.instance.Messages[MessageHud.instance.Messages.Count - 1];

        /// <summary>
        /// Reads the minimap's private m_pins list directly, so the tests see every pin, including
        /// ones the plugin added.
        /// </summary>
        private static List<Minimap.PinData> Pins() => (List<Minimap.PinData>)AccessTools.Field(typeof(Minimap), "m_pins").GetValue(Minimap.instance);

        [Fact]
        public void SmelterTakesOreAndFuelFromTheCellThenBuysFuel()
        {
            var player = TestGame.Start();
            var inv = player.GetInventory();
            var smelter = Place<Smelter>("smelter", new Vector3(2f, 0f, 2f));
            TestGame.Plugin.AddEmc(100);
            // The 100 EMC is spent on unlocking a convert slot; the hover text below reports a
            // balance of 0 afterwards.
            Assert.True(EmcCell.TryUnlockNextSlot(EmcCell.CellBlock.Convert, out _));
            ToCell(inv, "$item_copperore", 2);
            ToCell(inv, "$item_coal", 1);
            Assert.True(CanUse(smelter, smelter.m_addOreSwitch));
            Assert.True(CanUse(smelter, smelter.m_addWoodSwitch));

            // Each switch press takes one item from the cell. That gives queue 1 and fuel 1,
            // leaves one ore in the cell and no coal, so the fuel check turns false.
            smelter.m_addOreSwitch.Interact(player, false, false);
            smelter.m_addWoodSwitch.Interact(player, false, false);
            Assert.Equal(1, smelter.GetQueueSize());
            Assert.Equal(1f, smelter.GetFuel());
            Assert.Equal(1, InCell("$item_copperore"));
            Assert.Equal(0, InCell("$item_coal"));
            Assert.False(CanUse(smelter, smelter.m_addWoodSwitch));

            // Coal is 8 EMC; with the balance short the press stays the game's and adds nothing.
            Assert.EndsWith("No fuel — need 8 EMC (balance 0)</color>", smelter.m_addWoodSwitch.GetHoverText());
            smelter.m_addWoodSwitch.Interact(player, false, false);
            Assert.Equal(1f, smelter.GetFuel());
            // With 10 EMC the next press buys one coal at 8, so fuel goes from 1 to 2 and the
            // balance from 10 to 2.
            TestGame.Plugin.AddEmc(10);
            Assert.EndsWith("No fuel — next addition: 8 EMC</color>", smelter.m_addWoodSwitch.GetHoverText());
            smelter.m_addWoodSwitch.Interact(player, false, false);
            Assert.Equal(2f, smelter.GetFuel());
            Assert.Equal(2, TestGame.Plugin.EmcBalance);
            Assert.Equal("Fuel paid: −8 EMC (Coal)", LastMessage());
        }

        [Fact]
        public void FireplaceTakesFuelFromTheCellThenBuysItAndALitTorchStillTurnsOff()
        {
            var player = TestGame.Start();
            var inv = player.GetInventory();
            var fire = Place<Fireplace>("fire_pit", new Vector3(2f, 0f, 2f));
            ToCell(inv, "$item_wood", 1);
            Assert.True(CanUse(fire, player, false));
            fire.Interact(player, false, false);
            // One wood from the cell is added; the fuel level is rounded up before comparing.
            Assert.Equal(4, Mathf.CeilToInt(fire.GetFuel()));
            Assert.Equal(0, InCell("$item_wood"));
            Assert.False(CanUse(fire, player, false));

            // Wood is 8 EMC.
            Assert.EndsWith("No fuel — need 8 EMC (balance 0)</color>", fire.GetHoverText());
            fire.Interact(player, false, false);
            Assert.Equal(4, Mathf.CeilToInt(fire.GetFuel()));
            // Exactly 8 EMC buys one wood and leaves a balance of 0.
            TestGame.Plugin.AddEmc(8);
            Assert.EndsWith("No fuel — next addition: 8 EMC</color>", fire.GetHoverText());
            fire.Interact(player, false, false);
            Assert.Equal(5, Mathf.CeilToInt(fire.GetFuel()));
            Assert.Equal(0, TestGame.Plugin.EmcBalance);
            Assert.Equal("Fuel paid: −8 EMC (Wood)", LastMessage());

            // A lit torch, with no resin carried and 100 EMC available, is only switched off by
            // the press. Its fuel stays at 2 and no EMC is spent.
            var torch = Place<Fireplace>("piece_groundtorch_wood", new Vector3(-2f, 0f, 2f));
            inv.RemoveItem("$item_resin", inv.CountItems("$item_resin"));
            TestGame.Plugin.AddEmc(100);
            torch.Interact(player, false, false);
            Assert.False(torch.IsOn());
            Assert.Equal(2, Mathf.CeilToInt(torch.GetFuel()));
            Assert.Equal(100, TestGame.Plugin.EmcBalance);
        }

        [Fact]
        public void PortalTripCostsEmcAndIsRefusedOrRefunded()
        {
            var player = TestGame.Start();
            var from = Place<TeleportWorld>("portal_wood", Vector3.zero);
            var to = Place<TeleportWorld>("portal_wood", new Vector3(100f, 0f, 0f));
            from.SetText("home");
            to.SetText("home");
            EngineLoop.Frame();
            // Distance 100 and the player's current weight, with the other factors fixed, give the
            // price that every hover text and message below must quote.
            long cost = PortalCost.Calculate(100, player.GetInventory().GetTotalWeight(), 10, 0.5, 0.01, 10);

            Assert.EndsWith($"Teleport: need {cost} EMC (balance 0)</color>", from.GetHoverText());
            // With a balance of 0 the jump is refused and the player stays at the origin.
            from.Teleport(player);
            Assert.Equal(Vector3.zero, player.transform.position);
            Assert.Equal($"Portal: {cost} EMC required — not enough (balance 0)", LastMessage());

            // Paying cost from cost + 5 leaves the 5 that the message reports.
            TestGame.Plugin.AddEmc(cost + 5);
            Assert.EndsWith($"Teleport: {cost} EMC</color>", from.GetHoverText());
            from.Teleport(player);
            Assert.True(Vector3.Distance(player.transform.position, to.transform.position) < 3f);
            Assert.Equal(5, TestGame.Plugin.EmcBalance);
            Assert.Equal($"Portal: −{cost} EMC (balance 5)", LastMessage());

            // A dead player's jump does not start: the charge comes back.
            TestGame.Plugin.AddEmc(cost);
            // With health 0 the jump does not start, so the charge is returned and the balance is
            // back to cost + 5.
            player.SetHealth(0f);
            to.Teleport(player);
            Assert.Equal(cost + 5, TestGame.Plugin.EmcBalance);
            Assert.Equal($"Portal: teleport did not start — {cost} EMC refunded", LastMessage());

            // Another tag unlinks the pair: no trip, no price.
            to.SetText("away");
            EngineLoop.Frame();
            Assert.DoesNotContain("EMC", from.GetHoverText());
        }

        [Fact]
        public void DungeonPinIsAddedAtTheEntranceAndTickedWhenLooted()
        {
            var player = TestGame.Start();
            // The crypt sits at (100, 0, 100); the pin is expected exactly there.
            var crypt = Object.Instantiate(ZNetScene.instance.GetPrefab("Crypt2"), new Vector3(100f, 0f, 100f), Quaternion.identity);
            var door = crypt.transform.Find("Entrance").GetComponent<Teleport>();
            var exit = door.m_targetPoint;
            var chest = crypt.GetComponentInChildren<Container>(true).GetInventory();
            EngineLoop.Frames(30);
            // Each trip goes in through the entrance and out through its target point, waiting
            // frames after each step. It then expects exactly one Icon3 pin at the crypt and
            // returns whether that pin is checked.
            bool Trip()
            {
                door.Interact(player, false, false);
                EngineLoop.Frames(30);
                exit.Interact(player, false, false);
                EngineLoop.Frames(30);
                var pin = Assert.Single(Pins());
                Assert.Equal(new Vector3(100f, 0f, 100f), pin.m_pos);
                Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
                return pin.m_checked;
            }

            // The pin follows the chest's current contents on every exit: unchecked while loot is
            // inside, checked once emptied, unchecked again when one item is put back.
            Assert.False(Trip());
            var loot = chest.GetAllItems()[0].Clone();
            chest.RemoveAll();
            Assert.True(Trip());
            chest.AddItem(loot);
            Assert.False(Trip());
        }

        [Fact]
        public void PastTheWorldsEdgeUpdateBiomeLogsNoError()
        {
            var player = TestGame.Start();
            EngineLoop.Frames(60);
            // x = 12000 lies past the world's edge. The biome there must read as Meadows, and no
            // GetBiome error may be logged.
            player.TeleportTo(new Vector3(12000f, 0f, 0f), Quaternion.identity, false);
            EngineLoop.Frames(60);
            Assert.Equal(Heightmap.Biome.Meadows, player.GetCurrentBiome());
            Assert.DoesNotContain(ZLog.Lines, l => l.Contains("GetBiome error"));
        }

        [Fact]
        public void FuelIsPricedByTheRegistryAndBoughtOnlyWithEnoughEmc()
        {
            TestGame.Start();
            // Coal is priced at 8 from the registry; an unknown name and null are both priced 0.
            Assert.Equal(8, EmcFuelService.GetFuelEmcPrice("Coal"));
            Assert.Equal(0, EmcFuelService.GetFuelEmcPrice("NoSuchFuel"));
            Assert.Equal(0, EmcFuelService.GetFuelEmcPrice(null));

            // Unknown fuel fails with cost 0. A balance of 7 is one short of Coal's 8, so the
            // purchase fails while still reporting the cost. One more EMC pays it exactly and
            // leaves 0.
            Assert.False(EmcFuelService.TryPayForFuel("NoSuchFuel", out long cost));
            Assert.Equal(0, cost);
            TestGame.Plugin.AddEmc(7);
            Assert.False(EmcFuelService.TryPayForFuel("Coal", out cost));
            Assert.Equal(8, cost);
            TestGame.Plugin.AddEmc(1);
            Assert.True(EmcFuelService.TryPayForFuel("Coal", out cost));
            Assert.Equal(0, TestGame.Plugin.EmcBalance);
        }

        [Fact]
        public void PortalCostGrowsWithDistanceAndWeightAndKeepsItsMinimum()
        {
            // Distance 100 with weight 20 costs 72. A fractional distance of 100.5 with a zero
            // weight factor costs 61. Zero or negative inputs fall back to the minimum of 10. With
            // every factor zero and a minimum of −3 the result is 0.
            Assert.Equal(72, PortalCost.Calculate(100, 20, 10, 0.5, 0.01, 10));
            Assert.Equal(61, PortalCost.Calculate(100.5, 0, 10, 0.5, 0, 10));
            Assert.Equal(10, PortalCost.Calculate(0, 0, 2, 0.5, 0.01, 10));
            Assert.Equal(10, PortalCost.Calculate(-100, -50, -5, 0.5, 0.01, 10));
            Assert.Equal(0, PortalCost.Calculate(0, 0, 0, 0, 0, -3));
        }

        [Fact]
        public void RoomsWithoutAGeneratorClusterAndOnlyChestsInTheirBoxesCount()
        {
            var player = TestGame.Start();
            // A bare GameObject carrying a Room component, placed at the given point, with the
            // entrance flag set as asked.
            Room AddRoom(Vector3 at, bool entrance)
            {
                var room = new GameObject("Room").AddComponent<Room>();
                room.transform.position = at;
                room.m_entrance = entrance;
                return room;
            }
            Inventory AddChest(Vector3 at)
            {
                var chest = Place<Container>("piece_chest_wood", at).GetInventory();
                chest.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 1);
                return chest;
            }
            // The rooms sit at height 5000. The hall at x 0 and the entrance at x 20 lie close
            // enough to cluster; the room at x 200 is far outside.
            var hall = AddRoom(new Vector3(0f, 5000f, 0f), false);
            AddRoom(new Vector3(20f, 5000f, 0f), true);
            var far = AddRoom(new Vector3(200f, 5000f, 0f), false);
            AddChest(far.transform.position);
            // This chest lies between the rooms, not inside any room's box.
            AddChest(new Vector3(10f, 5000f, 20f));
            EngineLoop.Frames(30);
            // Steps into the hall, then back to the origin, so the dungeon is both entered and
            // left.
            void Visit()
            {
                player.TeleportTo(hall.transform.position, Quaternion.identity, false);
                EngineLoop.Frames(30);
                player.TeleportTo(Vector3.zero, Quaternion.identity, false);
                EngineLoop.Frames(30);
            }

            // The far room is no part of the dungeon and the chest between the rooms is in none.
            Visit();
            var pin = Assert.Single(Pins());
            // The pin takes the entrance room's x and z, with y set to 0.
            Assert.Equal(new Vector3(20f, 0f, 0f), pin.m_pos);
            Assert.True(pin.m_checked);

            // A chest holding a stone inside the hall's box is counted, so the pin becomes
            // unchecked.
            AddChest(hall.transform.position);
            Visit();
            Assert.False(Assert.Single(Pins()).m_checked);
        }
    }
}
