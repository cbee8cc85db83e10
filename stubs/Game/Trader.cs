// Stand-in for the game's Trader (Valheim): a merchant and the goods he sells (item, stack, price
// in coins).
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public List<TradeItem> m_items = new List<TradeItem>();

    [System.Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
    }
}
