// Stand-in for the game's InventoryGui (Valheim): the inventory screen. Awake builds a plain
// layout (player panel with Armor/Weight, container panel, crafting panel with the recipe list,
// tabs, craft, cancel and repair buttons) and runs the game's flows: Show/Hide, the recipe list,
// crafting and upgrading on a timer through Player.ConsumeResources, the tabs and groups, item
// select/drag/drop/move between grids, right-click use, and repair at a station.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ItemData = ItemDrop.ItemData;

/// <summary>
/// Show records the open container and refreshes the recipe list and both grids. While visible,
/// Update refreshes the grids, armor and weight text, advances a running craft and updates the
/// repair button, and it closes the screen when the player dies. A craft runs as a timer from 0 to
/// m_craftDuration, after which DoCrafting takes resources and rebuilds the list. The grids report
/// clicks through OnSelectedItem and OnRightClickItem, and m_dragItem, m_dragInventory and
/// m_dragAmount hold a picked-up item until a later click drops it. The order of m_uiGroups
/// (container, player, crafting) gives the group indices used by m_activeGroup and CraftingGroup.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private const int CraftingGroup = 2;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public RectTransform m_repairPanel;
    public RectTransform m_repairPanelSelection;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_craftButton;
    public Button m_craftCancelButton;
    public Button m_repairButton;
    public Button m_stackAllButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public TMP_Text m_containerName;
    public TMP_Text m_containerWeight;
    public TMP_Text m_recipeName;
    public TMP_Text m_weight;
    public TMP_Text m_armor;
    public UIGroupHandler[] m_uiGroups;
    public int m_multiCraftAmount = 1;
    public float m_craftDuration = 1f;
    /// Stand-in extra: the click sounds played (tab buttons and group switches), for the tests.
    public int ClickSounds;

    private List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private Recipe m_craftRecipe;
    private ItemData m_craftUpgradeItem;
    private float m_craftTimer = -1f;
    private bool m_multiCrafting;
    private bool m_touchMultiCrafting;
    private bool m_upgradeTab;
    private int m_activeGroup = 1;
    private Container m_currentContainer;
    private ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;

    private class RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }

        public RecipeDataPair(Recipe recipe, ItemData itemData, GameObject interfaceElement)
        {
            Recipe = recipe;
            ItemData = itemData;
            InterfaceElement = interfaceElement;
        }
    }

    public InventoryGrid ContainerGrid => m_containerGrid;
    public int ActiveGroup => m_activeGroup;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_inventoryRoot = UiRect("root", transform, Vector2.zero, new Vector2(1920f, 1080f));
        var dark = new Color(0.1f, 0.08f, 0.06f, 0.9f);

        m_player = UiRect("Player", m_inventoryRoot, new Vector2(-420f, 200f), new Vector2(720f, 330f));
        Stretch(UiImage("Bkg", m_player, Vector2.zero, Vector2.zero, dark).rectTransform);
        var armor = UiRect("Armor", m_player, new Vector2(320f, 70f), new Vector2(64f, 64f));
        UiImage("armor_icon", armor, new Vector2(0f, 8f), new Vector2(40f, 40f), Color.white);
        m_armor = UiText("ac_text", armor, new Vector2(0f, -22f), new Vector2(64f, 20f), "0", 16f);
        var weight = UiRect("Weight", m_player, new Vector2(320f, -70f), new Vector2(64f, 64f));
        UiImage("weight_icon", weight, new Vector2(0f, 8f), new Vector2(40f, 40f), Color.white);
        m_weight = UiText("weight_text", weight, new Vector2(0f, -22f), new Vector2(64f, 20f), "0", 16f);
        m_playerGrid = Grid("PlayerGrid", m_player, new Vector2(-40f, 0f), 8, 4);

        m_container = UiRect("Container", m_inventoryRoot, new Vector2(-420f, -200f), new Vector2(720f, 330f));
        Stretch(UiImage("Bkg", m_container, Vector2.zero, Vector2.zero, dark).rectTransform);
        UiImage("sunken", m_container, new Vector2(-40f, -10f), new Vector2(520f, 264f), new Color(0f, 0f, 0f, 0.6f));
        m_containerName = UiText("container_name", m_container, new Vector2(-40f, 140f), new Vector2(400f, 24f), "", 18f);
        m_containerWeight = UiText("container_weight", m_container, new Vector2(320f, 100f), new Vector2(100f, 24f), "0", 16f);
        m_containerGrid = Grid("ContainerGrid", m_container, new Vector2(-40f, -10f), 8, 4);
        UiButton("TakeAll", m_container, new Vector2(300f, 40f), new Vector2(140f, 40f), "Take all", OnTakeAll);
        m_stackAllButton = UiButton("StackAll", m_container, new Vector2(300f, -20f), new Vector2(140f, 40f), "Stack all", OnStackAll);
        m_container.gameObject.SetActive(false);

        m_crafting = UiRect("Crafting", m_inventoryRoot, new Vector2(420f, 0f), new Vector2(720f, 730f));
        Stretch(UiImage("Bkg", m_crafting, Vector2.zero, Vector2.zero, dark).rectTransform);
        m_tabCraft = UiButton("TabCraft", m_crafting, new Vector2(-260f, 330f), new Vector2(160f, 40f), "Craft", OnTabCraftPressed);
        m_tabUpgrade = UiButton("TabUpgrade", m_crafting, new Vector2(-90f, 330f), new Vector2(160f, 40f), "Upgrade", OnTabUpgradePressed);
        var list = UiRect("RecipeList", m_crafting, new Vector2(-180f, -10f), new Vector2(320f, 580f));
        m_recipeListRoot = Stretch(UiRect("Root", list, Vector2.zero, Vector2.zero));
        m_recipeName = UiText("RecipeName", m_crafting, new Vector2(170f, 280f), new Vector2(340f, 30f), "", 20f);
        m_craftButton = UiButton("CraftButton", m_crafting, new Vector2(170f, -310f), new Vector2(200f, 40f), "Craft", OnCraftPressed);
        m_craftCancelButton = UiButton("CraftCancelButton", m_crafting, new Vector2(170f, -310f), new Vector2(200f, 40f), "Cancel", OnCraftCancelPressed);
        m_craftCancelButton.gameObject.SetActive(false);
        m_repairPanel = UiImage("RepairPanel", m_crafting, new Vector2(300f, 330f), new Vector2(60f, 60f), dark).rectTransform;
        m_repairPanelSelection = Stretch(UiImage("Selected", m_repairPanel, Vector2.zero, Vector2.zero, new Color(1f, 0.8f, 0.3f, 0.3f)).rectTransform);
        m_repairButton = UiButton("RepairButton", m_repairPanel, Vector2.zero, new Vector2(50f, 50f), "Repair", OnRepairPressed);

        m_uiGroups = new[] { m_containerGrid.m_uiGroup, m_playerGrid.m_uiGroup, m_crafting.gameObject.AddComponent<UIGroupHandler>() };
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private InventoryGrid Grid(string name, RectTransform parent, Vector2 pos, int width, int height)
    {
        var rt = UiRect(name, parent, pos, new Vector2(width * 64f, height * 64f));
        var grid = rt.gameObject.AddComponent<InventoryGrid>();
        grid.m_gridRoot = Stretch(UiRect("Root", rt, Vector2.zero, Vector2.zero));
        grid.m_tooltipAnchor = rt;
        grid.m_uiGroup = parent.gameObject.AddComponent<UIGroupHandler>();
        grid.m_onSelected = OnSelectedItem;
        grid.m_onRightClick = OnRightClickItem;
        return grid;
    }

    // ---- plain layout helpers (also used by InventoryGrid and Hud) ----

    internal static RectTransform UiRect(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return rt;
    }

    internal static RectTransform Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
        return rt;
    }

    internal static Image UiImage(string name, Transform parent, Vector2 pos, Vector2 size, Color color)
    {
        var image = UiRect(name, parent, pos, size).gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    internal static TMP_Text UiText(string name, Transform parent, Vector2 pos, Vector2 size, string text, float fontSize)
    {
        var label = UiRect(name, parent, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
        label.font = TMP_Settings.defaultFontAsset;
        label.fontSize = fontSize;
        label.alignment = TextAlignmentOptions.Center;
        label.text = text;
        return label;
    }

    /// A button whose click is wired as the prefab's persistent call.
    internal static Button UiButton(string name, Transform parent, Vector2 pos, Vector2 size, string label, UnityAction onClick)
    {
        var image = UiImage(name, parent, pos, size, new Color(0.45f, 0.35f, 0.25f));
        var button = image.gameObject.AddComponent<Button>();
        image.gameObject.AddComponent<UITooltip>().Set("", label);
        Stretch(UiText("Text", image.transform, Vector2.zero, size, Localization.instance.Localize(label), 16f).rectTransform);
        button.onClick.AddPersistentCall(onClick);
        return button;
    }

    // ---- show and hide ----

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.gameObject.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        m_inventoryRoot.gameObject.SetActive(true);
        m_currentContainer = container;
        SetActiveGroup(activeGroup, false);
        UpdateCraftingPanel();
        UpdateContainer(player);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    /// Closing the screen drops the drag and stops a running craft.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_inventoryRoot.gameObject.SetActive(false);
        CloseContainer();
        SetupDragItem(null, null, 1);
        m_craftTimer = -1f;
        m_multiCrafting = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CloseContainer()
    {
        if (m_currentContainer != null && m_dragInventory == m_currentContainer.GetInventory()) SetupDragItem(null, null, 1);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (!IsVisible() || player == null) return;
        if (player.IsDead())
        {
            Hide();
            return;
        }
        UpdateContainer(player);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        float armor = 0f;
        foreach (var item in player.GetInventory().GetEquippedItems()) armor += item.m_shared.m_armor;
        m_armor.text = Mathf.RoundToInt(armor).ToString();
        m_weight.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()) + "/" + Mathf.RoundToInt(player.GetMaxCarryWeight());
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            m_currentContainer = null;
            if (m_container.gameObject.activeSelf) m_container.gameObject.SetActive(false);
            return;
        }
        m_container.gameObject.SetActive(true);
        var inventory = m_currentContainer.GetInventory();
        m_containerGrid.UpdateInventory(inventory, player, m_dragItem);
        m_containerName.text = Localization.instance.Localize(inventory.GetName());
        m_containerWeight.text = Mathf.CeilToInt(inventory.GetTotalWeight()).ToString();
    }

    private void OnTakeAll()
    {
        var player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        var from = m_currentContainer.GetInventory();
        foreach (var item in from.GetAllItems().ToArray()) player.GetInventory().MoveItemToThis(from, item);
    }

    private void OnStackAll()
    {
        var player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        var to = m_currentContainer.GetInventory();
        foreach (var item in player.GetInventory().GetAllItems().ToArray())
            if (!item.m_equipped && to.HaveItem(item.m_shared.m_name, false)) to.MoveItemToThis(player.GetInventory(), item);
    }

    // ---- groups and tabs ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetActiveGroup(int index, bool playSound)
    {
        if (index < 0 || index >= m_uiGroups.Length) return;
        if (playSound) ClickSounds++;
        m_activeGroup = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetActiveGroup(UIGroupHandler group, bool playSound)
    {
        int index = Array.IndexOf(m_uiGroups, group);
        if (index >= 0) SetActiveGroup(index, playSound);
    }

    /// The tab button clicks, then the crafting group is activated (which clicks when asked to).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabCraftPressed()
    {
        ClickSounds++;
        m_upgradeTab = false;
        SetActiveGroup(CraftingGroup, true);
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabUpgradePressed()
    {
        ClickSounds++;
        m_upgradeTab = true;
        SetActiveGroup(CraftingGroup, true);
        UpdateCraftingPanel();
    }

    public bool InUpradeTab() => m_upgradeTab;

    // ---- recipes and crafting ----

    private void UpdateCraftingPanel()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        UpdateRecipeList(recipes);
    }

    /// Lists the recipes (in the upgrade tab: the player's items each recipe can upgrade) and keeps
    /// the selection, else selects the first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        var player = Player.m_localPlayer;
        var selected = m_selectedRecipe;
        foreach (var pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        foreach (var recipe in recipes)
        {
            if (!InUpradeTab())
            {
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
                continue;
            }
            var items = new List<ItemData>();
            player.GetInventory().GetAllItems(recipe.m_item.m_itemData.m_shared.m_name, items);
            foreach (var item in items)
                if (item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
        }
        m_selectedRecipe = null;
        foreach (var pair in m_availableRecipes)
            if (selected != null && pair.Recipe == selected.Recipe && pair.ItemData == selected.ItemData) m_selectedRecipe = pair;
        if (m_selectedRecipe == null && m_availableRecipes.Count > 0) m_selectedRecipe = m_availableRecipes[0];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemData item, bool canCraft)
    {
        var image = UiImage("RecipeElement", m_recipeListRoot, new Vector2(0f, -16f - m_availableRecipes.Count * 32f), new Vector2(300f, 30f), new Color(0f, 0f, 0f, 0.4f));
        image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        string name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        var label = UiText("name", image.transform, Vector2.zero, new Vector2(290f, 30f), item != null ? name + " " + (item.m_quality + 1) : name, 16f);
        label.color = canCraft ? Color.white : new Color(0.6f, 0.6f, 0.6f);
        var pair = new RecipeDataPair(recipe, item, image.gameObject);
        image.gameObject.AddComponent<Button>().onClick.AddListener(() => m_selectedRecipe = pair);
        m_availableRecipes.Add(pair);
    }

    /// Stand-in extra for the host and tests: clicks the listed recipe (for an upgrade, the one of
    /// that item); false when it isn't listed.
    public bool SelectRecipe(Recipe recipe, ItemData upgradeItem = null)
    {
        foreach (var pair in m_availableRecipes)
        {
            if (pair.Recipe != recipe || (upgradeItem != null && pair.ItemData != upgradeItem)) continue;
            pair.InterfaceElement.GetComponent<Button>().onClick.Invoke();
            return true;
        }
        return false;
    }

    /// Stand-in extra: the listed recipes with their upgrade item (null when crafting).
    public List<KeyValuePair<Recipe, ItemData>> GetListedRecipes()
    {
        var list = new List<KeyValuePair<Recipe, ItemData>>();
        foreach (var pair in m_availableRecipes) list.Add(new KeyValuePair<Recipe, ItemData>(pair.Recipe, pair.ItemData));
        return list;
    }

    /// The selected recipe's panel and button; a running craft advances and finishes in DoCrafting.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        var recipe = m_selectedRecipe != null ? m_selectedRecipe.Recipe : null;
        var upgrade = m_selectedRecipe != null ? m_selectedRecipe.ItemData : null;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        m_recipeName.text = recipe == null ? ""
            : Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (upgrade != null ? " " + quality : "");
        m_craftButton.interactable = recipe != null && player.HaveRequirements(recipe, false, quality);
        bool crafting = m_craftTimer >= 0f;
        m_craftButton.gameObject.SetActive(!crafting);
        m_craftCancelButton.gameObject.SetActive(crafting);
        if (!crafting) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftPressed()
    {
        if (Player.m_localPlayer == null || m_selectedRecipe == null || m_craftTimer >= 0f) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_multiCrafting = m_craftUpgradeItem == null && (ZInput.GetButton("AltPlace") || m_touchMultiCrafting);
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftCancelPressed()
    {
        m_craftTimer = -1f;
        m_multiCrafting = false;
    }

    /// Checks the requirements, takes the resources through Player.ConsumeResources, then adds the
    /// item (or raises the upgraded item's quality and mends it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        m_craftTimer = -1f;
        var recipe = m_craftRecipe;
        var upgrade = m_craftUpgradeItem;
        int multiplier = m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        m_multiCrafting = false;
        if (recipe == null || (upgrade != null && !player.GetInventory().ContainsItem(upgrade))) return;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        bool free = player.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
        if (!free && !player.HaveRequirements(recipe, false, quality, multiplier))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (upgrade == null && !player.GetInventory().CanAddItem(recipe.m_item.gameObject, recipe.m_amount * multiplier))
        {
            player.Message(MessageHud.MessageType.Center, "Inventory full");
            return;
        }
        if (!free) player.ConsumeResources(recipe.m_resources, quality, -1, multiplier);
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.GetMaxDurability();
        }
        else
        {
            player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount * multiplier);
        }
        UpdateCraftingPanel();
    }

    // ---- repair at a station ----

    private bool CanRepair(ItemData item)
    {
        var station = Player.m_localPlayer.GetCurrentCraftingStation();
        if (station == null || !item.m_shared.m_useDurability || !item.m_shared.m_canBeReparied || item.m_durability >= item.GetMaxDurability())
            return false;
        var recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
        var need = recipe == null ? null : recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
        return recipe != null && (need == null || need.m_name == station.m_name);
    }

    /// The repair button and panel show at a station; the button works when an item can be mended
    /// (one made at this station, or at none).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRepair()
    {
        var player = Player.m_localPlayer;
        bool show = player != null && player.GetCurrentCraftingStation() != null;
        m_repairPanel.gameObject.SetActive(show);
        m_repairButton.gameObject.SetActive(show);
        m_repairPanelSelection.gameObject.SetActive(show);
        if (!show) return;
        bool any = false;
        foreach (var item in player.GetInventory().GetAllItems()) any |= CanRepair(item);
        m_repairButton.interactable = any;
    }

    private void OnRepairPressed()
    {
        RepairOneItem();
        UpdateRepair();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RepairOneItem()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.GetCurrentCraftingStation() == null) return;
        foreach (var item in player.GetInventory().GetAllItems())
        {
            if (!CanRepair(item)) continue;
            item.m_durability = item.GetMaxDurability();
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired", item.m_shared.m_name));
            return;
        }
    }

    // ---- items: select, drag, drop, move, use ----

    private void SetupDragItem(ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// With an item dragged, drops it at pos; else Move sends the item to the other open inventory
    /// and Select/Split pick it up (Split half the stack).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (player == null || grid == null) return;
        SetActiveGroup(grid.m_uiGroup, false);
        var inventory = grid.GetInventory();
        var playerInventory = player.GetInventory();
        if (m_dragItem != null)
        {
            if (m_dragInventory == playerInventory && inventory != playerInventory)
            {
                player.RemoveEquipAction(m_dragItem);
                player.UnequipItem(m_dragItem);
            }
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            var target = inventory != playerInventory ? playerInventory
                : m_currentContainer != null ? m_currentContainer.GetInventory() : null;
            if (target == null) return;
            if (inventory == playerInventory)
            {
                player.RemoveEquipAction(item);
                player.UnequipItem(item);
            }
            target.MoveItemToThis(inventory, item);
            return;
        }
        SetupDragItem(item, inventory, mod == InventoryGrid.Modifier.Split && item.m_stack > 1 ? item.m_stack / 2 : item.m_stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemData item, Vector2i pos)
    {
        var player = Player.m_localPlayer;
        if (item != null && player != null) player.UseItem(grid.GetInventory(), item, true);
    }
}
