// Stand-in for the game's Smelter (Valheim): a smelter with an ore switch and a fuel switch. The ore
// queue (ZDOVars.s_queued and "item<i>") and the fuel (ZDOVars.s_fuel) are kept in its ZDO, added
// through its RPCs, and every m_secPerProduct seconds one ore and m_fuelPerProduct fuel turn into
// the product, dropped at the output point.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    public string m_name = "$piece_smelter";
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    /// <summary>
    /// Unlike the game's Smelter, which gives this switch a use handler, this stub never hooks
    /// m_emptyOreSwitch up in Awake, so using it does nothing here.
    /// </summary>
    public Switch m_emptyOreSwitch;
    public Transform m_outputPoint;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;
    /// <summary>
    /// Bake progress lives only in this field and grows by Time.deltaTime while this instance owns
    /// the ZDO. It is lost on unload or a change of owner, and time spent away is never caught up.
    /// The game's Smelter instead keeps its accumulated time in the ZDO.
    /// </summary>
    private float m_bakeTimer;

    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addOreSwitch != null)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch != null)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
        if (m_nview == null) return;
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public int GetQueueSize() => Zdo?.GetInt(ZDOVars.s_queued) ?? 0;

    public float GetFuel() => Zdo?.GetFloat(ZDOVars.s_fuel) ?? 0f;

    /// The queued ore, first in first.
    public string GetQueuedOre(int i) => Zdo?.GetString("item" + i) ?? "";

    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (var c in m_conversion)
            if (c.m_from != null && c.m_from.gameObject.name == itemName) return c;
        return null;
    }

    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (var c in m_conversion)
        {
            var item = inventory.GetItem(c.m_from.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            item = FindCookableItem(user.GetInventory());
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                return false;
            }
        }
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (GetItemConversion(prefab) == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", prefab, item.m_cheated);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (GetFuel() > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuel, true))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel);
        user.GetInventory().RemoveItem(fuel, 1, -1, true);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private string OnHoverAddOre() => Localize($"{m_name} ({GetQueueSize()}/{m_maxOre})\n[$KEY_Use] $piece_smelter_add");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string OnHoverAddFuel()
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        return Localize($"{m_name} ({fuel} {Mathf.Ceil(GetFuel())}/{m_maxFuel})\n[$KEY_Use] $piece_smelter_add {fuel}");
    }

    /// Whether the user (the local player) has something that switch takes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanUseItems(Switch switchRef)
    {
        var player = Player.m_localPlayer;
        if (player == null) return false;
        if (switchRef == m_addOreSwitch)
            return GetQueueSize() < m_maxOre && FindCookableItem(player.GetInventory()) != null;
        if (switchRef == m_addWoodSwitch)
            return GetFuel() <= m_maxFuel - 1 && player.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name, true);
        return false;
    }

    private void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || GetItemConversion(name) == null) return;
        var zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        if (GetQueueSize() == 0 || GetFuel() < m_fuelPerProduct)
        {
            m_bakeTimer = 0f;
            return;
        }
        m_bakeTimer += Time.deltaTime;
        if (m_bakeTimer < m_secPerProduct) return;
        m_bakeTimer = 0f;
        var zdo = m_nview.GetZDO();
        var conversion = GetItemConversion(GetQueuedOre(0));
        int queued = GetQueueSize();
        for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), GetQueuedOre(i));
        zdo.Set("item" + (queued - 1), "");
        zdo.Set(ZDOVars.s_queued, queued - 1);
        zdo.Set(ZDOVars.s_fuel, GetFuel() - m_fuelPerProduct);
        if (conversion == null) return;
        var output = m_outputPoint != null ? m_outputPoint : transform;
        var product = conversion.m_to.m_itemData.Clone();
        product.m_dropPrefab = conversion.m_to.gameObject;
        ItemDrop.DropItem(product, 1, output.position, output.rotation);
    }

    private static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;
}
