// Stand-in for the game's Minimap (Valheim): the map's pins; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    private List<PinData> m_pins = new List<PinData>();

    public enum PinType { Icon0 = 0, Icon1 = 1, Icon2 = 2, Icon3 = 3, Death = 4, Bed = 5, Icon4 = 6 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_checked;
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The save flag and owner ID are ignored here; the game's AddPin keeps both on the pin.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }
}
