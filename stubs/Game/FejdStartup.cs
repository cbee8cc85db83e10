// Stand-in for the game's FejdStartup (Valheim): the main menu; instance is null in a world.
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
