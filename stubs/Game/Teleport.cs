// Stand-in for the game's Teleport (Valheim): a dungeon door, outside or inside, that moves the
// user to its m_targetPoint (the door on the other side).
using UnityEngine;

public class Teleport : MonoBehaviour
{
    public Teleport m_targetPoint;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || !(character is Player player)) return false;
        var target = m_targetPoint.transform;
        return player.TeleportTo(target.position + target.forward, target.rotation, false);
    }
}
