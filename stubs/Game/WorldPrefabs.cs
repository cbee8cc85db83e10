// Stand-in for the game's world content (Valheim's smelter, fire pit, torch, portal, dungeon,
// trader, fermenter, wood wall and chest prefabs): built once from ObjectDB's item prefabs, and
// registered by ZNetScene.Awake. Tests and the host place them with Object.Instantiate.
using System.Collections.Generic;
using UnityEngine;

public static class WorldPrefabs
{
    public static List<GameObject> Create(ObjectDB db)
    {
        var list = new List<GameObject>();
        ItemDrop Item(string name) => db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
        GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<ZNetView>();
            list.Add(go);
            return go;
        }
        T Child<T>(GameObject parent, string name, Vector3 localPosition) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go.AddComponent<T>();
        }
        Piece.Requirement[] Cost(string item, int amount) => new[] { new Piece.Requirement { m_resItem = Item(item), m_amount = amount } };
        var workbench = FindStation(db, "$piece_workbench");

        // Smelter: copper ore into copper, burning coal.
        var smelterGo = Prefab("smelter");
        var smelter = smelterGo.AddComponent<Smelter>();
        smelter.m_addOreSwitch = Child<Switch>(smelterGo, "add_ore", new Vector3(0.8f, 1f, 0f));
        smelter.m_addWoodSwitch = Child<Switch>(smelterGo, "add_fuel", new Vector3(-0.8f, 1f, 0f));
        smelter.m_emptyOreSwitch = Child<Switch>(smelterGo, "empty", new Vector3(0f, 0.5f, 1f));
        smelter.m_outputPoint = Child<Transform>(smelterGo, "output", new Vector3(0f, 0.5f, 1.5f));
        smelter.m_fuelItem = Item("Coal");
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("CopperOre"), m_to = Item("Copper") });

        // Fire pit (wood) and standing torch (resin, can be turned off).
        var fire = Prefab("fire_pit").AddComponent<Fireplace>();
        fire.m_fuelItem = Item("Wood");
        var torch = Prefab("piece_groundtorch_wood").AddComponent<Fireplace>();
        torch.m_name = "$piece_groundtorchwood";
        torch.m_fuelItem = Item("Resin");
        torch.m_maxFuel = 4f;
        torch.m_startFuel = 2f;
        torch.m_secPerFuel = 10000f;
        torch.m_canTurnOff = true;

        // Portal: linked to the portal with the same tag.
        Prefab("portal_wood").AddComponent<TeleportWorld>();

        // Dungeon: the entrance door outside, the interior 5000 m up (the game's interior height)
        // with its rooms, the exit door in the entrance room and a chest with loot in the chamber.
        var crypt = new GameObject("Crypt2");
        list.Add(crypt);
        var entrance = Child<Teleport>(crypt, "Entrance", new Vector3(0f, 0f, -4f));
        var interior = Child<DungeonGenerator>(crypt, "Interior", new Vector3(0f, 5000f, 0f));
        var hall = Child<Room>(interior.gameObject, "Room_entrance", Vector3.zero);
        hall.m_entrance = true;
        var chamber = Child<Room>(interior.gameObject, "Room_chamber", new Vector3(0f, 0f, 8f));
        var exit = Child<Teleport>(hall.gameObject, "Exit", new Vector3(0f, 0f, -2f));
        exit.m_hoverText = "$location_exit";
        entrance.m_targetPoint = exit;
        exit.m_targetPoint = entrance;
        var chestGo = new GameObject("TreasureChest_crypt");
        chestGo.transform.SetParent(chamber.transform, false);
        chestGo.AddComponent<ZNetView>();
        var chest = chestGo.AddComponent<Container>();
        chest.m_defaultItems.Add(Item("Coins") ?? Item("Copper"));

        // Trader and his goods.
        var trader = Prefab("Haldor").AddComponent<Trader>();
        foreach (var (name, stack, price) in new[] { ("YmirRemains", 1, 120), ("BeltStrength", 1, 950), ("FishingBait", 20, 35) })
            if (Item(name) != null) trader.m_items.Add(new Trader.TradeItem { m_prefab = Item(name), m_stack = stack, m_price = price });

        // Fermenter: every mead base in ObjectDB into its mead.
        var fermenter = Prefab("fermenter").AddComponent<Fermenter>();
        foreach (var go in db.m_items)
            if (go.name.StartsWith("MeadBase") && Item("Mead" + go.name.Substring(8)) != null)
                fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = go.GetComponent<ItemDrop>(), m_to = Item("Mead" + go.name.Substring(8)), m_producedItems = 6 });

        // Build pieces: a wood wall and a wood chest, built at the workbench.
        var wallGo = Prefab("woodwall");
        var wall = wallGo.AddComponent<Piece>();
        wall.m_name = "$piece_woodwall";
        wall.m_resources = Cost("Wood", 2);
        wall.m_craftingStation = workbench;
        wallGo.AddComponent<WearNTear>().m_health = 400f;
        var boxGo = Prefab("piece_chest_wood");
        var box = boxGo.AddComponent<Piece>();
        box.m_name = "$piece_chestwood";
        box.m_resources = Cost("Wood", 10);
        box.m_craftingStation = workbench;
        boxGo.AddComponent<Container>().m_width = 5;
        boxGo.AddComponent<WearNTear>().m_health = 200f;
        return list;
    }

    private static CraftingStation FindStation(ObjectDB db, string name)
    {
        foreach (var go in db.m_pieces)
        {
            var station = go.GetComponent<CraftingStation>();
            if (station != null && station.m_name == name) return station;
        }
        return null;
    }
}
