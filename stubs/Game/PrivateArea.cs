// Stand-in for the game's PrivateArea (Valheim): a ward. Inside an enabled ward's radius only
// permitted players may build or repair.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    /// Stand-in extra: whether the local player is on the ward's permitted list.
    public bool m_permitted;

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var area in m_allAreas)
        {
            if (area != null && area.m_enabled && !area.m_permitted
                && Vector3.Distance(area.transform.position, point) < area.m_radius + radius)
                return false;
        }
        return true;
    }
}
