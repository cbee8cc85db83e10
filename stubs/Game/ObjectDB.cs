// Stand-in for the game's ObjectDB (Valheim): the item prefabs and recipes. Its Awake builds
// the plain content the world runs on (items with ItemDrop, recipes, the hammer's build pieces)
// the way the game's data holds it: prefabs kept inactive under one root.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SharedData = ItemDrop.ItemData.SharedData;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    /// Stand-in extra: the build piece prefabs (workbench, repair, shrine and the world's pieces).
    public List<GameObject> m_pieces = new List<GameObject>();
    /// Stand-in extra: the world-object prefabs (WorldPrefabs), there before this Awake ends, as
    /// the game's prefabs are loaded before its ObjectDB wakes.
    public List<GameObject> m_worldPrefabs = new List<GameObject>();
    private static GameObject s_prefabRoot;

    /// Stand-in extra: the inactive parent of all prefabs; like Unity's assets they never run and
    /// scene searches don't find them.
    public static Transform PrefabRoot
    {
        get
        {
            if (s_prefabRoot == null)
            {
                s_prefabRoot = new GameObject("_Prefabs");
                s_prefabRoot.SetActive(false);
                s_prefabRoot.hideFlags = HideFlags.DontSave;
            }
            return s_prefabRoot.transform;
        }
    }

    private void Awake()
    {
        instance = this;
        if (m_items.Count == 0) CreateContent();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (var go in m_items) if (go != null && go.name == name) return go;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (var r in m_recipes)
            if (r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }

    private static GameObject NewPrefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(PrefabRoot, false);
        return go;
    }

    private SharedData Item(string prefab, string token, ItemType type, int stack, float weight)
    {
        var go = NewPrefab(prefab);
        go.AddComponent<ZNetView>();
        var drop = go.AddComponent<ItemDrop>();
        var s = drop.m_itemData.m_shared;
        s.m_name = token;
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        drop.m_itemData.m_dropPrefab = go;
        m_items.Add(go);
        return s;
    }

    private static SharedData Gear(SharedData s, float durability, float perLevel, int maxQuality)
    {
        s.m_useDurability = true;
        s.m_maxDurability = durability;
        s.m_durabilityPerLevel = perLevel;
        s.m_maxQuality = maxQuality;
        return s;
    }

    private static SharedData Food(SharedData s, float health, float stamina, float burnTime)
    {
        s.m_food = health;
        s.m_foodStamina = stamina;
        s.m_foodBurnTime = burnTime;
        return s;
    }

    private Piece.Requirement Req(string item, int amount, int perLevel = 0) =>
        new Piece.Requirement { m_resItem = GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = perLevel };

    private void AddRecipe(string item, int amount, CraftingStation station, params Piece.Requirement[] resources)
    {
        var r = new Recipe
        {
            name = "Recipe_" + item,
            m_item = GetItemPrefab(item).GetComponent<ItemDrop>(),
            m_amount = amount,
            m_craftingStation = station,
            m_repairStation = station,
            m_resources = resources,
        };
        m_recipes.Add(r);
    }

    private Piece AddPiece(string prefab, string token, params Piece.Requirement[] resources)
    {
        var go = NewPrefab(prefab);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = resources;
        m_pieces.Add(go);
        return piece;
    }

    /// <summary>
    /// Only these items, pieces and recipes exist here, with the stats given below; the game's
    /// ObjectDB takes its whole set of prefabs and recipes from the game's assets.
    /// </summary>
    private void CreateContent()
    {
        // Materials
        Item("Wood", "$item_wood", ItemType.Material, 50, 2f);
        Item("Stone", "$item_stone", ItemType.Material, 50, 2f);
        Item("Resin", "$item_resin", ItemType.Material, 50, 0.3f);
        Item("Flint", "$item_flint", ItemType.Material, 50, 1f);
        Item("CopperOre", "$item_copperore", ItemType.Material, 30, 10f);
        Item("TinOre", "$item_tinore", ItemType.Material, 30, 10f);
        Item("Copper", "$item_copper", ItemType.Material, 30, 10f);
        Item("Tin", "$item_tin", ItemType.Material, 30, 10f);
        Item("Bronze", "$item_bronze", ItemType.Material, 30, 10f);
        Item("BronzeNails", "$item_bronzenails", ItemType.Material, 100, 0.5f);
        Item("Coal", "$item_coal", ItemType.Material, 50, 2f);
        Item("LeatherScraps", "$item_leatherscraps", ItemType.Material, 50, 0.5f);
        Item("DeerHide", "$item_deerhide", ItemType.Material, 50, 1f);
        Item("HardAntler", "$item_hardantler", ItemType.Material, 50, 1f);
        Item("RawMeat", "$item_boar_meat", ItemType.Material, 20, 0.5f);
        Item("FishingBait", "$item_fishingbait", ItemType.Material, 100, 0.1f);
        Item("Wishbone", "$item_wishbone", ItemType.Misc, 1, 0.1f);
        // Food and mead
        Food(Item("Raspberry", "$item_raspberries", ItemType.Consumable, 50, 0.1f), 7f, 20f, 600f);
        Food(Item("CookedMeat", "$item_boar_meat_cooked", ItemType.Consumable, 20, 0.5f), 30f, 10f, 1200f);
        Item("MeadBaseHealthMinor", "$item_mead_hp_minor_base", ItemType.Material, 10, 1f);
        Item("MeadHealthMinor", "$item_mead_hp_minor", ItemType.Consumable, 10, 0.5f);
        // Valuables
        Item("Coins", "$item_coins", ItemType.Material, 999, 0.01f).m_value = 1;
        Item("Amber", "$item_amber", ItemType.Material, 20, 0.1f).m_value = 5;
        Item("AmberPearl", "$item_amberpearl", ItemType.Material, 50, 0.1f).m_value = 10;
        // Trophies
        Item("TrophyDeer", "$item_trophy_deer", ItemType.Trophy, 20, 2f);
        Item("TrophyBoar", "$item_trophy_boar", ItemType.Trophy, 20, 2f);
        Item("TrophyNeck", "$item_trophy_neck", ItemType.Trophy, 20, 2f);
        Item("TrophyGreydwarf", "$item_trophy_greydwarf", ItemType.Trophy, 20, 2f);
        Item("TrophyEikthyr", "$item_trophy_eikthyr", ItemType.Trophy, 20, 2f);
        // Tools, weapons, armor, trinket, utility
        Gear(Item("Hammer", "$item_hammer", ItemType.Tool, 1, 2f), 100f, 50f, 1);
        Gear(Item("Club", "$item_club", ItemType.OneHandedWeapon, 1, 2f), 100f, 50f, 4);
        Gear(Item("AxeBronze", "$item_axe_bronze", ItemType.OneHandedWeapon, 1, 2f), 200f, 50f, 4);
        Gear(Item("SwordBronze", "$item_sword_bronze", ItemType.OneHandedWeapon, 1, 1.5f), 200f, 50f, 4);
        Gear(Item("ArmorLeatherChest", "$item_chest_leather", ItemType.Chest, 1, 5f), 1000f, 200f, 4).m_armor = 2f;
        Item("TrinketBronzeHealth", "$item_trinket_bronzehealth", ItemType.Trinket, 1, 0.5f);
        Item("BeltStrength", "$item_beltstrength", ItemType.Utility, 1, 1f);
        Item("Demister", "$item_demister", ItemType.Utility, 1, 0.5f);

        // The workbench, the repair piece and a shrine made of an unpriced item
        var bench = AddPiece("piece_workbench", "$piece_workbench", Req("Wood", 10));
        var station = bench.gameObject.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        AddPiece("piece_repair", "$piece_repair").m_repairPiece = true;
        AddPiece("piece_wishbone_shrine", "$piece_wishbone_shrine", Req("Wishbone", 1), Req("Wood", 2)).m_craftingStation = station;

        var table = NewPrefab("_HammerPieceTable").AddComponent<PieceTable>();
        foreach (var p in m_pieces) table.m_pieces.Add(p);
        GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        // Recipes
        AddRecipe("Hammer", 1, null, Req("Wood", 3), Req("Stone", 2));
        AddRecipe("Club", 1, null, Req("Wood", 6, 3), Req("LeatherScraps", 0, 2));
        AddRecipe("AxeBronze", 1, station, Req("Wood", 4, 2), Req("Bronze", 8, 4));
        AddRecipe("SwordBronze", 1, station, Req("Wood", 2, 1), Req("Bronze", 8, 4), Req("LeatherScraps", 2, 1));
        AddRecipe("ArmorLeatherChest", 1, station, Req("DeerHide", 6, 2), Req("LeatherScraps", 2, 2));
        AddRecipe("Bronze", 1, station, Req("Copper", 2), Req("Tin", 1));
        AddRecipe("BronzeNails", 10, station, Req("Bronze", 1));
        AddRecipe("MeadBaseHealthMinor", 1, null, Req("Raspberry", 10), Req("Resin", 1));
        AddRecipe("TrinketBronzeHealth", 1, station, Req("Bronze", 5), Req("Amber", 2));
        AddRecipe("Demister", 1, station, Req("Wishbone", 1), Req("Resin", 2));

        // The world's objects; its build pieces (the wall, the fires) join the hammer's table.
        foreach (var go in WorldPrefabs.Create(this))
        {
            go.transform.SetParent(PrefabRoot, false);
            m_worldPrefabs.Add(go);
            if (go.GetComponent<Piece>() == null) continue;
            m_pieces.Add(go);
            table.m_pieces.Add(go);
        }
    }
}
