// Stand-in for the game's ZoneSystem (Valheim): the world's global keys and ground height (flat
// ground at Physics.GroundHeight). GameWorld creates it with AddComponent.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> m_globalKeysEnums = new HashSet<GlobalKeys>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Contains(key);

    public void SetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Add(key);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = Physics.GroundHeight;
        return true;
    }
}
