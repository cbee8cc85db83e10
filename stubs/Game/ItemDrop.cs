// Stand-in for the game's ItemDrop (Valheim): an item lying in the world, and ItemData, the item
// itself (stack, quality, durability, grid position, custom data) with its shared prefab data.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;
    private uint m_loadedRevision = uint.MaxValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(PrefabName(gameObject.name));
        Load();
    }

    private static string PrefabName(string name)
    {
        int i = name.IndexOf('(');
        return (i < 0 ? name : name.Substring(0, i)).Trim();
    }

    private void Update() => Load();

    /// Reads the item back from the ZDO when its values changed since the last read.
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().DataRevision == m_loadedRevision) return;
        var zdo = m_nview.GetZDO();
        m_loadedRevision = zdo.DataRevision;
        if (zdo.GetInt(ZDOVars.s_stack) > 0) LoadFromZDO(m_itemData, zdo, 0);
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        SaveToZDO(m_itemData, m_nview.GetZDO(), 0);
        m_loadedRevision = m_nview.GetZDO().DataRevision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index)
    {
        string p = index == 0 ? "" : index + "_";
        zdo.Set(ZDO.Hash(p + "durability"), itemData.m_durability);
        zdo.Set(ZDOVars.s_stack + index, itemData.m_stack);
        zdo.Set(ZDO.Hash(p + "quality"), itemData.m_quality);
        zdo.Set(ZDO.Hash(p + "variant"), itemData.m_variant);
        zdo.Set(ZDO.Hash(p + "crafterID"), itemData.m_crafterID);
        zdo.Set(ZDO.Hash(p + "crafterName"), itemData.m_crafterName ?? "");
        zdo.Set(ZDO.Hash(p + "worldLevel"), itemData.m_worldLevel);
        zdo.Set(ZDO.Hash(p + "pickedUp"), itemData.m_pickedUp ? 1 : 0);
        zdo.Set(ZDO.Hash(p + "dataCount"), itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in itemData.m_customData)
        {
            zdo.Set(ZDO.Hash(p + "data_" + i), kv.Key);
            zdo.Set(ZDO.Hash(p + "data__" + i), kv.Value);
            i++;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index)
    {
        string p = index == 0 ? "" : index + "_";
        itemData.m_durability = zdo.GetFloat(ZDO.Hash(p + "durability"), itemData.m_durability);
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack + index, itemData.m_stack);
        itemData.m_quality = zdo.GetInt(ZDO.Hash(p + "quality"), itemData.m_quality);
        itemData.m_variant = zdo.GetInt(ZDO.Hash(p + "variant"), itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong(ZDO.Hash(p + "crafterID"), itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(ZDO.Hash(p + "crafterName"), itemData.m_crafterName);
        itemData.m_worldLevel = zdo.GetInt(ZDO.Hash(p + "worldLevel"), itemData.m_worldLevel);
        itemData.m_pickedUp = zdo.GetInt(ZDO.Hash(p + "pickedUp")) != 0;
        int n = zdo.GetInt(ZDO.Hash(p + "dataCount"));
        itemData.m_customData.Clear();
        for (int i = 0; i < n; i++)
            itemData.m_customData[zdo.GetString(ZDO.Hash(p + "data_" + i))] = zdo.GetString(ZDO.Hash(p + "data__" + i));
    }

    /// Drops a copy of the item into the world: the prefab is instantiated (its Awake runs).
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = Object.Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.Save();
        return drop;
    }

    /// Picked up or dropped by a player: the item is marked so the game keeps it.
    public void OnPlayerDrop()
    {
        m_itemData.m_pickedUp = true;
        Save();
    }

    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetWeight(int stackOverride = -1)
        {
            return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        }

        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            // Ammo is left out of this list, so ammo counts as not equipable here, while the
            // game's IsEquipable includes it.
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.Bow || t == ItemType.Shield
                || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs || t == ItemType.Shoulder
                || t == ItemType.Tool || t == ItemType.Torch || t == ItemType.Utility || t == ItemType.Trinket
                || t == ItemType.TwoHandedWeaponLeft;
        }

        public override string ToString() => m_shared.m_name + " x" + m_stack;

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_armor;
            public PieceTable m_buildPieces;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}
