// Stand-in for the game's world content (Valheim's smelter, fire pit, torch, portal, dungeon,
// trader, fermenter, wood wall and chest prefabs): built from ObjectDB's item prefabs while it
// wakes, kept inactive under ObjectDB.PrefabRoot, and registered by ZNetScene. Tests and the host
// place them with Object.Instantiate.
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
            go.transform.SetParent(ObjectDB.PrefabRoot, false);
            go.AddComponent<ZNetView>();
            list.Add(go);
            return go;
        }
        GameObject Node(GameObject parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }
        T Child<T>(GameObject parent, string name, Vector3 localPosition) where T : Component => Node(parent, name, localPosition).AddComponent<T>();
        Piece.Requirement[] Cost(string item, int amount) => new[] { new Piece.Requirement { m_resItem = Item(item), m_amount = amount } };
        Piece Build(string prefab, string name, string item, int amount)
        {
            var piece = Prefab(prefab).AddComponent<Piece>();
            piece.m_name = name;
            piece.m_resources = Cost(item, amount);
            return piece;
        }
        var workbench = FindStation(db, "$piece_workbench");

        // Smelter: copper ore into copper, burning coal.
        var smelterGo = Prefab("smelter");
        var smelter = smelterGo.AddComponent<Smelter>();
        smelter.m_addOreSwitch = Child<Switch>(smelterGo, "add_ore", new Vector3(0.8f, 1f, 0f));
        smelter.m_addWoodSwitch = Child<Switch>(smelterGo, "add_fuel", new Vector3(-0.8f, 1f, 0f));
        smelter.m_emptyOreSwitch = Child<Switch>(smelterGo, "empty", new Vector3(0f, 0.5f, 1f));
        smelter.m_outputPoint = Node(smelterGo, "output", new Vector3(0f, 0.5f, 1.5f)).transform;
        smelter.m_fuelItem = Item("Coal");
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("CopperOre"), m_to = Item("Copper") });

        // Fire pit and hearth (wood) and standing torch (resin, can be turned off), all build pieces.
        var fire = Build("fire_pit", "$piece_firepit", "Stone", 5).gameObject.AddComponent<Fireplace>();
        fire.m_fuelItem = Item("Wood");
        var hearth = Build("hearth", "$piece_hearth", "Stone", 15).gameObject.AddComponent<Fireplace>();
        hearth.m_name = "$piece_hearth";
        hearth.m_fuelItem = Item("Wood");
        hearth.m_maxFuel = 20f;
        var torch = Build("piece_groundtorch_wood", "$piece_groundtorchwood", "Wood", 2).gameObject.AddComponent<Fireplace>();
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
        crypt.transform.SetParent(ObjectDB.PrefabRoot, false);
        // A prefab is an asset: its rooms and doors are not found among the world's objects.
        list.Add(crypt);
        var entrance = Child<Teleport>(crypt, "Entrance", new Vector3(0f, 0f, -4f));
        var interior = Child<DungeonGenerator>(crypt, "Interior", new Vector3(0f, 5000f, 0f));
        var hall = Child<Room>(interior.gameObject, "Room_entrance", Vector3.zero);
        hall.m_entrance = true;
        var chamber = Child<Room>(interior.gameObject, "Room_chamber", new Vector3(0f, 0f, 8f));
        var exit = Child<Teleport>(hall.gameObject, "Exit", new Vector3(0f, 0f, -2f));
        entrance.m_targetPoint = exit;
        exit.m_targetPoint = entrance;
        var chestGo = Node(chamber.gameObject, "TreasureChest_crypt", Vector3.zero);
        chestGo.AddComponent<ZNetView>();
        var chest = chestGo.AddComponent<Container>();
        chest.m_defaultItems.Add(Item("Coins") ?? Item("Copper"));

        // Trader and his goods.
        var trader = Prefab("Haldor").AddComponent<Trader>();
        foreach (var (name, stack, price) in new[] { ("HelmetDverger", 1, 620), ("YmirRemains", 1, 120), ("BeltStrength", 1, 950), ("FishingBait", 20, 35) })
            if (Item(name) != null) trader.m_items.Add(new Trader.TradeItem { m_prefab = Item(name), m_stack = stack, m_price = price });

        // Fermenter: every mead base in ObjectDB into its mead.
        var fermenter = Prefab("fermenter").AddComponent<Fermenter>();
        foreach (var go in db.m_items)
            if (go.name.StartsWith("MeadBase") && Item("Mead" + go.name.Substring(8)) != null)
                fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = go.GetComponent<ItemDrop>(), m_to = Item("Mead" + go.name.Substring(8)), m_producedItems = 6 });

        // Build pieces: a wood wall and a wood chest, built at the workbench.
        var wall = Build("woodwall", "$piece_woodwall", "Wood", 2);
        wall.m_craftingStation = workbench;
        wall.gameObject.AddComponent<WearNTear>().m_health = 400f;
        var box = Build("piece_chest_wood", "$piece_chestwood", "Wood", 10);
        box.m_craftingStation = workbench;
        box.gameObject.AddComponent<Container>().m_width = 5;
        box.gameObject.AddComponent<WearNTear>().m_health = 200f;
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
