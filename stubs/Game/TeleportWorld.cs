// Stand-in for the game's TeleportWorld (Valheim): a portal. Its tag is kept in its ZDO; two
// portals with the same tag are linked through their ZDOs (Game links them), and Teleport sends the
// player out in front of the other.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, text ?? "");
    }

    // The ZDO of the portal this one is linked to (Game links them by tag); null when unlinked.
    private ZDO GetTargetZDO() => m_nview != null && m_nview.IsValid()
        ? ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) : null;

    public bool TargetFound() => GetTargetZDO() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string state = TargetFound() ? "$piece_portal_connected" : "$piece_portal_unconnected";
        return $"$piece_portal $piece_portal_tag:\"{GetText()}\"  [{state}]";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        var target = GetTargetZDO();
        if (target == null || player == null) return;
        var rotation = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up, rotation, true);
    }
}
