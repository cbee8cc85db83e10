// Stand-in for the game's Humanoid (Valheim): a character with an inventory and equipped items.
using ItemData = ItemDrop.ItemData;

/// <summary>
/// EquipItem first unequips the slot's previous item and UnequipItem clears every slot holding the
/// item, keeping slots and each item's m_equipped flag in step; UseItem switches between the two.
/// </summary>
public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemData m_rightItem;
    public ItemData m_leftItem;
    public ItemData m_chestItem;
    public ItemData m_legItem;
    public ItemData m_helmetItem;
    public ItemData m_shoulderItem;
    public ItemData m_utilityItem;
    public ItemData m_trinketItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    /// Uses an item: food is eaten, gear is equipped or, when worn, taken off.
    public bool UseItem(Inventory inventory, ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemData.ItemType.Consumable)
            return this is Player p && p.ConsumeItem(inventory, item);
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    public bool IsItemEquiped(ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);

    /// <summary>
    /// triggerEquipEffects is ignored in this stub, whereas Valheim uses it to decide whether equip
    /// effects play.
    /// </summary>
    public virtual bool EquipItem(ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemData.ItemType.Chest: UnequipItem(m_chestItem); m_chestItem = item; break;
            case ItemData.ItemType.Legs: UnequipItem(m_legItem); m_legItem = item; break;
            case ItemData.ItemType.Helmet: UnequipItem(m_helmetItem); m_helmetItem = item; break;
            case ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem); m_shoulderItem = item; break;
            case ItemData.ItemType.Utility: UnequipItem(m_utilityItem); m_utilityItem = item; break;
            case ItemData.ItemType.Trinket: UnequipItem(m_trinketItem); m_trinketItem = item; break;
            case ItemData.ItemType.Shield: UnequipItem(m_leftItem); m_leftItem = item; break;
            default: UnequipItem(m_rightItem); m_rightItem = item; break;
        }
        item.m_equipped = true;
        return true;
    }

    public virtual void UnequipItem(ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
    }

    public void UnequipAllItems()
    {
        foreach (var item in m_inventory.GetEquippedItems()) UnequipItem(item);
    }
}
