// Stand-in for the game's Player (Valheim): the player character: custom data, known recipes,
// foods, crafting station, building with the build tool (placement, requirements, resources,
// repair), teleport, and the save and load of the character into a ZPackage.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxCarryWeight = 300f;
    /// Stand-in extra: the piece under the crosshair (the game finds it by a ray).
    public Piece m_hoveringPiece;
    /// Stand-in extra: the build input (attack with the build tool): the next UpdatePlacement
    /// that takes input places the selected piece, or repairs with the repair piece.
    public bool m_placeRequested;
    /// Stand-in extra: the last piece this player placed.
    public Piece m_lastPlacedPiece;

    private string m_playerName = "";
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly List<Food> m_foods = new List<Food>();
    private CraftingStation m_currentStation;
    private PieceTable m_buildPieces;
    private Heightmap.Biome m_currentBiome;
    private float m_biomeTimer;

    public class Food
    {
        public string m_name;
        public ItemData m_item;
        public float m_time;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public enum RequirementMode
    {
        CanBuild = 0,
        IsKnown = 1,
        CanAlmostBuild = 2,
    }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        if (!IsOwner() || m_dead) return;
        float dt = Time.deltaTime;
        // Walking out of the station's range leaves it, as in the game.
        if (m_currentStation != null && Vector3.Distance(m_currentStation.transform.position, transform.position) > m_currentStation.m_rangeBuild)
            m_currentStation = null;
        UpdateFood(dt);
        UpdatePlacement(!InventoryGui.IsVisible(), dt);
        UpdateBiome(dt);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerName(string name) => m_playerName = name;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public List<Food> GetFoods() => m_foods;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- recipes and crafting ----

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);

    public CraftingStation GetCurrentCraftingStation() => m_currentStation != null ? m_currentStation : null;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    /// The known recipes that the current station (or none) can make.
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (ObjectDB.instance == null) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe.m_enabled || recipe.m_item == null || !IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name)) continue;
            var station = GetCurrentCraftingStation();
            if (recipe.m_craftingStation == null || (station != null && station.m_name == recipe.m_craftingStation.m_name))
                available.Add(recipe);
        }
    }

    /// The no-cost cheat is never switched on here.
    public bool NoCostCheat() => false;

    private bool FreeKey(GlobalKeys key) => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.IsKnown) return true;
        if (piece.m_craftingStation != null && !FreeKey(GlobalKeys.NoWorkbench)
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            return false;
        if (FreeKey(piece.FreeBuildKey())) return true;
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null || req.m_amount <= 0) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanBuild ? have < req.m_amount : have <= 0) return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover)
        {
            foreach (var req in recipe.m_resources)
                if (req.m_resItem != null && m_inventory.HaveItem(req.m_resItem.m_itemData.m_shared.m_name)) return true;
            return false;
        }
        if (FreeKey(GlobalKeys.NoCraftCost)) return true;
        bool any = false;
        foreach (var req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need <= 0) continue;
            bool ok = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= need;
            if (recipe.m_requireOnlyOneIngredient) any |= ok;
            else if (!ok) return false;
        }
        return !recipe.m_requireOnlyOneIngredient || any;
    }

    /// The first ingredient the inventory holds enough of (recipes that need only one of them).
    public ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier = 1)
    {
        foreach (var req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int need = req.GetAmount(qualityLevel) * craftMultiplier;
            if (need > 0 && inventory.CountItems(name) >= need)
            {
                amount = need;
                extraAmount = req.m_extraAmountOnlyOneIngredient;
                return inventory.GetItem(name);
            }
        }
        amount = 0;
        extraAmount = 0;
        return null;
    }

    /// Takes the requirements' items out of the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // ---- food ----

    public bool CanEat(ItemData item, bool silent)
    {
        var s = item.m_shared;
        if (s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f) return false;
        foreach (var food in m_foods)
        {
            if (food.m_name != s.m_name) continue;
            if (food.CanEatAgain()) return true;
            if (!silent) Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_nomore", s.m_name));
            return false;
        }
        if (m_foods.Count < 3) return true;
        foreach (var food in m_foods) if (food.CanEatAgain()) return true;
        if (!silent) Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_isfull"));
        return false;
    }

    public bool ConsumeItem(Inventory inventory, ItemData item, bool silent = false)
    {
        if (!CanEat(item, silent)) return false;
        EatFood(item);
        inventory.RemoveItem(item, 1);
        return true;
    }

    private void EatFood(ItemData item)
    {
        Food slot = null;
        foreach (var food in m_foods) if (food.m_name == item.m_shared.m_name) slot = food;
        if (slot == null && m_foods.Count >= 3)
            foreach (var food in m_foods) if (slot == null && food.CanEatAgain()) slot = food;
        if (slot == null) m_foods.Add(slot = new Food());
        slot.m_name = item.m_shared.m_name;
        slot.m_item = item.Clone();
        slot.m_time = item.m_shared.m_foodBurnTime;
    }

    private void UpdateFood(float dt)
    {
        foreach (var food in m_foods.ToArray())
        {
            food.m_time -= dt;
            if (food.m_time <= 0f) m_foods.Remove(food);
        }
    }

    // ---- building ----

    public override bool EquipItem(ItemData item, bool triggerEquipEffects = true)
    {
        if (!base.EquipItem(item, triggerEquipEffects)) return false;
        if (item == m_rightItem) m_buildPieces = item.m_shared.m_buildPieces;
        return true;
    }

    public override void UnequipItem(ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null && item == m_rightItem) m_buildPieces = null;
        base.UnequipItem(item, triggerEquipEffects);
    }

    /// Equips happen at once here, so there is never a queued equip action to remove.
    public bool RemoveEquipAction(ItemData item) => false;

    public bool InPlaceMode() => m_buildPieces != null;
    public PieceTable GetBuildTool() => m_buildPieces;
    public Piece GetHoveringPiece() => m_hoveringPiece != null ? m_hoveringPiece : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            m_placeRequested = false;
            return;
        }
        if (!takeInput || !m_placeRequested) return;
        m_placeRequested = false;
        var piece = m_buildPieces.GetSelectedPiece();
        if (piece == null) return;
        if (piece.m_repairPiece) Repair(m_rightItem, piece);
        else PlacePiece(piece);
    }

    private bool PlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_missingrequirement"));
            return false;
        }
        // Places the piece 2 m in front of the player at the player's rotation, with no placement
        // ghost and no ground or overlap check; the game puts the piece where its placement ghost
        // stands.
        var go = Object.Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        m_lastPlacedPiece = go.GetComponent<Piece>();
        if (!FreeKey(piece.FreeBuildKey()))
            ConsumeResources(piece.m_resources, 0, -1);
        return true;
    }

    /// Repairs the hovered piece (a build station in range when it needs one).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Repair(ItemData toolItem, Piece repairPiece)
    {
        // The tool item is never worn down here, while a repair in the game takes durability from
        // the tool.
        if (!InPlaceMode()) return;
        var hovering = GetHoveringPiece();
        if (hovering == null) return;
        var wnt = hovering.GetComponent<WearNTear>();
        if (wnt == null) return;
        if (hovering.m_craftingStation != null && !FreeKey(GlobalKeys.NoWorkbench)
            && CraftingStation.HaveBuildStationInRange(hovering.m_craftingStation.m_name, transform.position) == null)
        {
            Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_missingstation"));
            return;
        }
        if (wnt.Repair())
            Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_repaired", hovering.m_name));
        else
            Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_doesnotneedrepair", hovering.m_name));
    }

    // ---- moving ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // Moves the player at once and returns; the game's TeleportTo instead starts a teleport
        // that waits for the target area to load before the player arrives.
        if (m_dead) return false;
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBiome(float dt)
    {
        m_biomeTimer += dt;
        if (m_biomeTimer < 1f) return;
        m_biomeTimer = 0f;
        Heightmap.Biome biome = Heightmap.FindBiome(transform.position);
        if (biome == Heightmap.Biome.None)
        {
            ZLog.LogWarning("GetBiome error");
            return;
        }
        m_currentBiome = biome;
    }

    // ---- save and load ----

    /// Writes the character: custom data, inventory, known recipes and foods.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // This package layout, with version 1 and only custom data, inventory, recipes and foods,
        // is this stub's own. A character package written by the game has many more fields, and
        // Load here neither reads them nor checks the version it reads.
        pkg.Write(1);
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count);
        foreach (var name in m_knownRecipes) pkg.Write(name);
        pkg.Write(m_foods.Count);
        foreach (var food in m_foods)
        {
            pkg.Write(food.m_item.m_dropPrefab != null ? food.m_item.m_dropPrefab.name : "");
            pkg.Write((double)food.m_time);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_customData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        UnequipAllItems();
        m_inventory.Load(pkg);
        foreach (var item in m_inventory.GetEquippedItems()) EquipItem(item, false);
        m_knownRecipes.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_knownRecipes.Add(pkg.ReadString());
        m_foods.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            float time = (float)pkg.ReadDouble();
            if (prefab == null) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_foods.Add(new Food { m_name = item.m_shared.m_name, m_item = item, m_time = time });
        }
    }
}
