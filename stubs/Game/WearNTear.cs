// Stand-in for the game's WearNTear (Valheim): a build piece's health. m_health is the full
// health; the current health is kept in the piece's ZDO (ZDOVars.s_health).
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealthPercentage()
    {
        if (m_nview == null || !m_nview.IsValid()) return 1f;
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }

    /// Stand-in extra: takes health off the piece (the game's damage path); true while it stands.
    public bool ApplyDamage(float damage)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
        return health > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }
}
