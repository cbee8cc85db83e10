// Stand-in for the game's Switch (Valheim): a button on a station (a smelter's add-ore or add-fuel
// switch) that hands a use to its owner's callback.
using UnityEngine;

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_onUse == null) return false;
        return m_onUse(this, character, null);
    }

    public string GetHoverText() => m_onHover != null ? m_onHover() : m_hoverText;
}
