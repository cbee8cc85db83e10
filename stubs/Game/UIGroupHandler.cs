// Stand-in for the game's UIGroupHandler (Valheim): a group of UI elements (a grid, the crafting
// panel) that InventoryGui makes the active one.
using UnityEngine;

public class UIGroupHandler : MonoBehaviour
{
    /// Set by InventoryGui.SetActiveGroup.
    public bool m_active;
}
