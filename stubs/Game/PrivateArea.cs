// Stand-in for the game's PrivateArea (Valheim): a ward. Inside an enabled ward's radius no one
// may build or repair (no player is on a ward's permitted list here).
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var area in m_allAreas)
        {
            if (area != null && area.m_enabled
                && Vector3.Distance(area.transform.position, point) < area.m_radius + radius)
                return false;
        }
        return true;
    }
}
