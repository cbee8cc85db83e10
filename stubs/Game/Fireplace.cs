// Stand-in for the game's Fireplace (Valheim): a fire pit, torch or hearth. Its fuel is kept in its
// ZDO (ZDOVars.s_fuel, up to m_maxFuel) and burns down by one every m_secPerFuel seconds while it
// is lit; one that m_canTurnOff is switched on and off (ZDOVars.s_state) by a plain press.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public string m_name = "$piece_firepit";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_ToggleOn", RPC_ToggleOn);
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;

    public bool IsOn() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string fuel = m_infiniteFuel ? "" : $"\n( $piece_fire_fuel {Mathf.Ceil(GetFuel())}/{m_maxFuel} )";
        string use = m_canRefill && !m_infiniteFuel ? $"\n[$KEY_Use] $piece_use {m_fuelItem.m_itemData.m_shared.m_name}" : "";
        return Localize(m_name + fuel + use);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_canTurnOff && !alt && GetFuel() > 0f)
        {
            m_nview.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        if (!m_canRefill || m_infiniteFuel) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        var inventory = user.GetInventory();
        if (!inventory.HaveItem(fuel, true))
        {
            user.Message(MessageHud.MessageType.Center, Localize("$msg_outof " + fuel));
            return false;
        }
        if (Mathf.CeilToInt(GetFuel()) >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, Localize("$msg_cantaddmore", fuel));
            return false;
        }
        user.Message(MessageHud.MessageType.Center, Localize("$msg_fireadding", fuel));
        inventory.RemoveItem(fuel, 1, -1, true);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanUseItems(Humanoid user, bool sendErrorMessage = true)
    {
        if (!m_canRefill || m_infiniteFuel || m_fuelItem == null) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel, true))
        {
            if (sendErrorMessage) user.Message(MessageHud.MessageType.Center, Localize("$msg_outof " + fuel));
            return false;
        }
        if (Mathf.CeilToInt(GetFuel()) >= m_maxFuel)
        {
            if (sendErrorMessage) user.Message(MessageHud.MessageType.Center, Localize("$msg_cantaddmore", fuel));
            return false;
        }
        return true;
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
        m_nview.GetZDO().Set(ZDOVars.s_state, 1);
    }

    private void RPC_ToggleOn(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_state, IsOn() ? 0 : 1);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_infiniteFuel || !IsOn()) return;
        float fuel = GetFuel();
        // Fuel burns only by frame time while the object updates, so a jump in game time such as
        // sleep burns nothing. Valheim's Fireplace measures the world time elapsed since its last
        // update instead.
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }

    private static string Localize(string text, params string[] words)
    {
        return Localization.instance != null ? Localization.instance.Localize(text, words) : text;
    }
}
