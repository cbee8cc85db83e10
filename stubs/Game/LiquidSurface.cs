// Stand-in for the game's LiquidSurface (Valheim): a liquid's surface. The stand-in world has one
// water level everywhere, s_waterLevel (settable; the default lies far below the ground: no water).
using UnityEngine;

public class LiquidSurface : MonoBehaviour
{
    public static float s_waterLevel = -1000f;
    public LiquidType m_liquidType = LiquidType.Water;

    public LiquidType GetLiquidType() => m_liquidType;

    public float GetSurface(Vector3 p) => s_waterLevel;
}
