// Stand-in for the game's Container (Valheim): a chest. Its inventory is saved into its ZDO (a
// ZPackage as a base64 string) whenever it changes, and loaded back from there when it wakes and
// whenever the ZDO's items change.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "$piece_chest";
    public int m_width = 4;
    public int m_height = 2;
    /// Stand-in for the game's drop table: items put in once, when the chest is first created.
    public List<ItemDrop> m_defaultItems = new List<ItemDrop>();
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_loading;
    private string m_lastData = "";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetString(ZDOVars.s_items) != "")
        {
            Load();
            return;
        }
        foreach (var drop in m_defaultItems)
        {
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = drop.gameObject;
            m_inventory.AddItem(item);
        }
    }

    public Inventory GetInventory() => m_inventory;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player) || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_items) != m_lastData) Load();
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview != null && m_nview.IsValid()) Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastData = Convert.ToBase64String(pkg.GetArray());
        m_nview.GetZDO().Set(ZDOVars.s_items, m_lastData);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        string data = m_lastData = m_nview.GetZDO().GetString(ZDOVars.s_items);
        if (data == "") return;
        m_loading = true;
        m_inventory.Load(new ZPackage(Convert.FromBase64String(data)));
        m_loading = false;
    }
}
