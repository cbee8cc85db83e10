// Stand-in for the game's TeleportWorld (Valheim): a portal. Its tag is kept in its ZDO; two
// portals with the same tag are linked, and Teleport sends the player out in front of the other.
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

    /// Stand-in extra: the linked portal, the other live portal with the same tag (null when unlinked).
    public TeleportWorld GetTarget()
    {
        string tag = GetText();
        foreach (var other in Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
        {
            if (other != this && other.m_nview != null && other.m_nview.IsValid() && other.GetText() == tag)
                return other;
        }
        return null;
    }

    public bool TargetFound() => GetTarget() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string state = TargetFound() ? "$piece_portal_connected" : "$piece_portal_unconnected";
        return $"$piece_portal $piece_portal_tag:\"{GetText()}\"  [{state}]";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        var target = GetTarget();
        if (target == null || player == null) return;
        var t = target.transform;
        player.TeleportTo(t.position + t.forward * m_exitDistance + Vector3.up, t.rotation, true);
    }
}
