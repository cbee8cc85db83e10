// Stand-in for the game's Inventory (Valheim): a grid of items that adds, stacks, counts, moves
// and removes them, with weight, and raises m_onChanged on every change.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

/// <summary>
/// Items live in one list, each carrying its own grid position, and every change ends in Changed,
/// which here does nothing but invoke m_onChanged. AddItem(item) checks CanAddItem first, tops up
/// matching stacks, then fills empty slots from FindEmptySlot, cloning off full stacks while more
/// than the maximum stack size remains. The moves take the item straight out of the source's list
/// and add it here, raising Changed on both. Save and Load read and write the same fields in the
/// same order.
/// </summary>
public class Inventory
{
    private string m_name;
    private int m_width;
    private int m_height;
    private List<ItemData> m_inventory = new List<ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is ignored in this stub, whereas Valheim keeps it for the inventory
    /// grid.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemData> GetAllItems() => m_inventory;

    public void GetAllItems(string name, List<ItemData> items)
    {
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name) items.Add(item);
    }

    public List<ItemData> GetEquippedItems()
    {
        var list = new List<ItemData>();
        foreach (var item in m_inventory)
            if (item.m_equipped) list.Add(item);
        return list;
    }

    public ItemData GetItemAt(int x, int y)
    {
        foreach (var item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var item in m_inventory)
        {
            string n = isPrefabName ? (item.m_dropPrefab != null ? item.m_dropPrefab.name : null) : item.m_shared.m_name;
            if (n == name && (quality < 0 || item.m_quality == quality)) return item;
        }
        return null;
    }

    public bool ContainsItem(ItemData item) => m_inventory.Contains(item);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)
                && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
                n += item.m_stack;
        return n;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (var item in m_inventory) w += item.GetWeight();
        return w;
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    /// <summary>
    /// topFirst is ignored in this stub, which always scans from the top row down; Valheim searches
    /// from the bottom row up when it is false.
    /// </summary>
    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private static bool Stacks(ItemData a, ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel
        && a.m_shared.m_maxStackSize > 1;

    /// Room for `stack` units of the item: free room on matching stacks plus empty slots.
    public bool CanAddItem(ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (var other in m_inventory)
            if (other != item && Stacks(other, item)) room += other.m_shared.m_maxStackSize - other.m_stack;
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab.GetComponent<ItemDrop>();
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    /// Adds all of the item (topping up matching stacks first), or nothing when it doesn't fit.
    public bool AddItem(ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (var other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (other == item || !Stacks(other, item)) continue;
            int move = Math.Min(other.m_shared.m_maxStackSize - other.m_stack, item.m_stack);
            other.m_stack += move;
            item.m_stack -= move;
        }
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        while (item.m_stack > 0)
        {
            var slot = FindEmptySlot();
            if (item.m_stack <= max)
            {
                item.m_gridPos = slot;
                m_inventory.Add(item);
                break;
            }
            var part = item.Clone();
            part.m_stack = max;
            item.m_stack -= max;
            part.m_gridPos = slot;
            m_inventory.Add(part);
        }
        Changed(false, false);
        return true;
    }

    public bool AddItem(ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y, true);

    /// Puts `amount` of the item at (x, y): into the empty slot, or onto a matching stack there.
    public bool AddItem(ItemData item, int amount, int x, int y, bool autoStack)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Math.Min(amount, item.m_stack);
        var at = GetItemAt(x, y);
        if (at == null)
        {
            var placed = item;
            if (amount < item.m_stack)
            {
                placed = item.Clone();
                placed.m_stack = amount;
                item.m_stack -= amount;
            }
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        else
        {
            if (!autoStack || at == item || !Stacks(at, item) || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
            item.m_stack -= amount;
        }
        Changed(false, false);
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab.GetComponent<ItemDrop>();
        if (drop == null || amount <= 0) return false;
        var item = drop.m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        item.m_durability = item.GetMaxDurability();
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item);
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemData item)
    {
        if (!CanAddItem(item)) return false;
        fromInventory.m_inventory.Remove(item);
        AddItem(item);
        fromInventory.Changed(false, false);
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount == item.m_stack && GetItemAt(x, y) == null && x >= 0 && y >= 0 && x < m_width && y < m_height)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
            fromInventory.Changed(false, false);
            Changed(false, false);
            return true;
        }
        var part = item.Clone();
        part.m_stack = amount;
        if (!AddItem(part, amount, x, y, true)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public bool RemoveItem(ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)
                || (worldLevelBased && item.m_worldLevel < Game.m_worldLevel)) continue;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed(false, false);
    }

    private void Changed(bool a, bool b)
    {
        m_onChanged?.Invoke();
    }

    /// Writes the items (prefab name, stack, durability, position, quality, crafter, data).
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write((double)item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            var item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = (float)pkg.ReadDouble();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            item.m_customData = new Dictionary<string, string>();
            int c = pkg.ReadInt();
            for (int j = 0; j < c; j++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab != null) m_inventory.Add(item);
        }
        Changed(false, false);
    }
}
