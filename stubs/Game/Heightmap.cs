// Stand-in for the game's Heightmap (Valheim): the biome at a point. The stand-in world is laid out
// by a plain rule on x/z: rings of distance from the origin (Meadows, Black Forest, Swamp,
// Mountain, Plains, Mistlands, then Ocean), Ash Lands far south and Deep North far north.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    public static Biome FindBiome(Vector3 point)
    {
        if (point.z < -7000f) return Biome.AshLands;
        if (point.z > 7000f) return Biome.DeepNorth;
        float r = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        if (r > 10500f) return Biome.None; // past the world's edge: no heightmap
        if (r < 1000f) return Biome.Meadows;
        if (r < 2000f) return Biome.BlackForest;
        if (r < 3000f) return Biome.Swamp;
        if (r < 4000f) return Biome.Mountain;
        if (r < 5000f) return Biome.Plains;
        if (r < 6000f) return Biome.Mistlands;
        return Biome.Ocean;
    }
}
