using System.Collections.Generic;
using EquivalentExchange.Core;
using EquivalentExchange.InventoryUi;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace EquivalentExchange.Tests
{
    public class CellTests
    {
        private readonly ITestOutputHelper _out;
        public CellTests(ITestOutputHelper o) { _out = o; }

        private void Dump(Transform t, string ind)
        {
            _out.WriteLine(ind + t.name + (t.gameObject.activeSelf ? "" : " (off)"));
            if (t.name.StartsWith("Element")) return;
            for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), ind + "  ");
        }

        [Fact]
        public void CellScratch()
        {
            var player = TestGame.Start();
            var gui = InventoryGui.instance;
            gui.Show(null);
            EngineLoop.Frames(2);
            Dump(gui.m_player, "");
            var tabBtn = gui.m_player.Find("EEV_CellSlot_Repair/EEV_CellPanel_Repair/EEV_CellTab_Repair").GetComponent<Button>();
            var grid = gui.m_player.Find("EEV_CellSlot_Repair/EEV_CellPanel_Repair/EEV_CellGrid_Repair").GetComponent<InventoryGrid>();
            _out.WriteLine("gridRoot parent: " + grid.m_gridRoot.parent.name + " " + (grid.m_gridRoot.parent == grid.transform));
            tabBtn.onClick.Invoke();
            EngineLoop.Frames(20);
            Dump(gui.m_player.Find("EEV_CellSlot_Repair"), "");
            _out.WriteLine(((RectTransform)gui.m_player.Find("EEV_CellSlot_Repair/EEV_CellPanel_Repair")).anchoredPosition.ToString());
            var inv = player.GetInventory();
            var club = inv.GetItem("$item_club");
            club.m_durability = 50f;
            gui.m_playerGrid.Click(club.m_gridPos, InventoryGrid.Modifier.Move);
            EngineLoop.Frames(2);
            _out.WriteLine("in repair: " + EmcCell.RepairInventory.NrOfItems());
            foreach (var m in MessageHud.instance.Messages) _out.WriteLine("MSG " + m);
            Dump(gui.m_player.Find("EEV_CellSlot_Repair"), "");
        }
    }
}
