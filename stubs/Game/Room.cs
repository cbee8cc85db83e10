// Stand-in for the game's Room (Valheim): one room of a dungeon, a box of m_size around its
// position; the entrance room has m_entrance.
using UnityEngine;

public class Room : MonoBehaviour
{
    public Vector3 m_size = new Vector3(8f, 4f, 8f);
    public bool m_entrance;
}
