// Stand-in for the game's Floating (Valheim): the liquid level under a point, which in the stand-in
// world is the one water level (LiquidSurface.s_waterLevel).
using UnityEngine;

public static class Floating
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
        => LiquidSurface.s_waterLevel;
}
