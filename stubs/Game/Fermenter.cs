// Stand-in for the game's Fermenter (Valheim): a barrel that turns a mead base into several
// portions of mead (m_conversion).
using System.Collections.Generic;
using UnityEngine;

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
}
