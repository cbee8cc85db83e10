// Stand-in for the game's InventoryElement (Valheim): one slot of an InventoryGrid, a button with
// the item's icon, amount and equipped mark.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement
{
    public GameObject m_go;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public Button m_button;
    public UITooltip m_tooltip;
    public bool m_used;

    public Vector2i Position { get; set; }
}
