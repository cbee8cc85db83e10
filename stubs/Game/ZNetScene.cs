// Stand-in for the game's ZNetScene (Valheim): the registry of network prefabs by name (the
// items, build pieces and world objects of ObjectDB's content, and the mobs made here) and the
// destruction of networked objects.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        var db = ObjectDB.instance;
        if (db != null)
        {
            m_prefabs.AddRange(db.m_items);
            m_prefabs.AddRange(db.m_pieces);
            foreach (var go in db.m_worldPrefabs) if (!m_prefabs.Contains(go)) m_prefabs.Add(go);
            m_prefabs.AddRange(CreateMobs(db));
        }
        foreach (var go in m_prefabs) m_namedPrefabs[go.name] = go;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => name != null && m_namedPrefabs.TryGetValue(name, out var go) ? go : null;

    /// Removes a networked object: its ZDO is gone and the object is destroyed.
    public void Destroy(GameObject go)
    {
        var nview = go.GetComponent<ZNetView>();
        if (nview != null) nview.ResetZDO();
        Object.Destroy(go);
    }

    // The mobs: a Character with a level, a ZNetView and a CharacterDrop with its trophy.
    private static List<GameObject> CreateMobs(ObjectDB db)
    {
        var list = new List<GameObject>();
        void Mob(string prefab, float health, bool boss, params (string item, int min, int max, float chance)[] drops)
        {
            var go = new GameObject(prefab);
            go.transform.SetParent(ObjectDB.PrefabRoot, false);
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Character>();
            c.m_health = health;
            c.m_boss = boss;
            var cd = go.AddComponent<CharacterDrop>();
            foreach (var d in drops)
                cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = db.GetItemPrefab(d.item), m_amountMin = d.min, m_amountMax = d.max, m_chance = d.chance });
            list.Add(go);
        }
        Mob("Deer", 10f, false, ("TrophyDeer", 1, 1, 0.5f), ("DeerHide", 1, 2, 1f), ("RawMeat", 1, 2, 1f));
        Mob("Boar", 10f, false, ("TrophyBoar", 1, 1, 0.2f), ("LeatherScraps", 1, 2, 1f), ("RawMeat", 1, 1, 1f));
        Mob("Neck", 5f, false, ("TrophyNeck", 1, 1, 0.2f));
        Mob("Greydwarf", 40f, false, ("TrophyGreydwarf", 1, 1, 0.05f), ("Resin", 1, 1, 0.5f), ("Wood", 1, 1, 0.5f));
        Mob("Eikthyr", 500f, true, ("TrophyEikthyr", 1, 1, 1f), ("HardAntler", 1, 1, 1f));
        return list;
    }
}
