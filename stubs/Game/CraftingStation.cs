// Stand-in for the game's CraftingStation (Valheim): a workbench-like station, found by name
// within its build range.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public bool m_upgrader;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var s in m_allStations)
            if (s != null && s.gameObject.activeInHierarchy && s.m_name == name
                && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild) return s;
        return null;
    }

    public static void ClearAll() => m_allStations.Clear();
}
