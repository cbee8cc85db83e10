// Stand-in for the game's DungeonGenerator (Valheim): the root of a dungeon interior. The game
// places its rooms at run time; the stand-in's rooms are already its children (Room components).
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
}
