// Stand-in for the game's UITooltip (Valheim): the hover text of a UI element; nothing is drawn.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    private string m_text = "";

    public void Set(string topic, string text)
    {
        m_text = text;
    }
}
