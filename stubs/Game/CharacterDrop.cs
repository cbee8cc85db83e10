// Stand-in for the game's CharacterDrop (Valheim): what a creature drops when it dies.
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        var character = GetComponent<Character>();
        int level = character != null ? character.GetLevel() : 1;
        foreach (var d in m_drops)
        {
            if (d.m_prefab == null || Random.value > d.m_chance) continue;
            int amount = Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier) amount *= Mathf.Max(1, level);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }

    /// Drops the items around the creature.
    public void OnDeath()
    {
        foreach (var kv in GenerateDropList())
        {
            var item = kv.Key.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = kv.Key;
            item.m_durability = item.GetMaxDurability();
            ItemDrop.DropItem(item, kv.Value, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }
}
