// Stand-in for the game's Game (Valheim): the running world session and its world level.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}
