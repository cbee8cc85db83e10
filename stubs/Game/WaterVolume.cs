// Stand-in for the game's WaterVolume (Valheim): a body of water; its surface is the world's water
// level (LiquidSurface.s_waterLevel).
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => LiquidSurface.s_waterLevel;
}
