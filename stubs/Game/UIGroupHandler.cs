// Stand-in for the game's UIGroupHandler (Valheim): a group of UI elements (a grid, the crafting
// panel) that InventoryGui makes the active one.
using UnityEngine;

public class UIGroupHandler : MonoBehaviour
{
}
