using System.Collections.Generic;
using UnityEngine;
namespace EquivalentExchange.Drops
{
/// <summary>
/// Static item pools per biome tier, used both to pick creature drops and to colour the ground beam
/// of a worn item.
/// </summary>
public static class BiomeLootTables
{
/// <summary>
/// Prefab names per biome. A name may appear under several biomes; only its earliest tier in
/// TierOrder counts for colour.
/// </summary>
private static readonly Dictionary<Heightmap.Biome, string[]> RawTables =
new Dictionary<Heightmap.Biome, string[]>
{
{
Heightmap.Biome.Meadows,
new string[] { "AxeFlint", "SpearFlint", "KnifeFlint", "Bow", "ShieldWood", "ArmorLeatherChest", "HelmetLeather", "ArmorLeatherLegs", "CapeDeerHide" }
},
{
Heightmap.Biome.BlackForest,
new string[] { "AxeBronze", "SwordBronze", "MaceBronze", "AtgeirBronze", "ShieldBronzeBuckler", "ArmorTrollLeatherChest", "HelmetTrollLeather", "ArmorTrollLeatherLegs", "CapeTrollHide", "Hammer", "PickaxeAntler" }
},
{
Heightmap.Biome.Swamp,
new string[] { "SwordIron", "AxeIron", "MaceIron", "AtgeirIron", "ShieldIronBuckler", "ShieldIronSquare", "ArmorIronChest", "HelmetIron", "ArmorIronLegs", "CapeTrollHide" }
},
{
Heightmap.Biome.Mountain,
new string[] { "SwordSilver", "MaceSilver", "SpearWolfFang", "BowDraugrFang", "ArmorWolfChest", "HelmetWolf", "ArmorWolfLegs", "CapeWolf", "ShieldIronTower" }
},
{
Heightmap.Biome.Plains,
new string[] { "SwordBlackMetal", "AxeBlackMetal", "MaceBlackMetal", "AtgeirBlackMetal", "KnifeBlackMetal", "ShieldBlackMetal", "ShieldBlackMetalTower", "ArmorPaddedCuirass", "HelmetPadded", "ArmorPaddedGreaves", "CapeLox" }
},
{
Heightmap.Biome.Mistlands,
new string[] { "SwordMistwalker", "AxeMistwalker", "MaceMistwalker", "AtgeirMistwalker", "SpearCarapace", "ShieldCarapace", "ShieldCarapaceBuckler", "ArmorCarapaceChest", "HelmetCarapace", "ArmorCarapaceLegs", "CapeFeather" }
},
{
Heightmap.Biome.AshLands,
new string[] { "SwordFlametal", "AxeFlametal", "MaceFlametal", "AtgeirFlametal", "ArmorFlametalChest", "HelmetFlametal", "ArmorFlametalLegs" }
},
{
Heightmap.Biome.DeepNorth,
new string[] { "SwordMistwalker", "AxeFlametal", "CapeWolf" }
}
};
/// <summary>
/// Pools checked against ObjectDB. A pool is cached only once it has at least one prefab, or when
/// the biome has no table at all.
/// </summary>
private static readonly Dictionary<Heightmap.Biome, List<string>> Resolved = new Dictionary<Heightmap.Biome, List<string>>();
/// <summary>
/// Progression order. BuildItemBiomes walks it so a shared prefab such as "CapeTrollHide" maps to
/// BlackForest rather than Swamp.
/// </summary>
private static readonly Heightmap.Biome[] TierOrder = new Heightmap.Biome[]
{
Heightmap.Biome.Meadows,
Heightmap.Biome.BlackForest,
Heightmap.Biome.Swamp,
Heightmap.Biome.Mountain,
Heightmap.Biome.Plains,
Heightmap.Biome.Mistlands,
Heightmap.Biome.AshLands,
Heightmap.Biome.DeepNorth
};
/// <summary>
/// Built in the static initializer, so every TierOrder entry must have a RawTables key or the type
/// fails to load.
/// </summary>
private static readonly Dictionary<string, Heightmap.Biome> ItemBiomes = BuildItemBiomes();
private static Dictionary<string, Heightmap.Biome> BuildItemBiomes()
{
Dictionary<string, Heightmap.Biome> dictionary = new Dictionary<string, Heightmap.Biome>();
foreach (Heightmap.Biome tier in TierOrder)
{
string[] array = RawTables[tier];
foreach (string prefab in array)
{
// First tier wins; later biomes that list the same prefab do not override it.
if (!dictionary.ContainsKey(prefab))
{
dictionary[prefab] = tier;
}
}
}
return dictionary;
}
public static bool TryGetItemBiome(string prefabName, out Heightmap.Biome biome)
{
// Null is turned into an empty name so TryGetValue cannot throw; it simply finds no biome.
return ItemBiomes.TryGetValue(prefabName ?? string.Empty, out biome);
}
/// <summary>
/// Returns null while ObjectDB is not loaded, so callers must treat null as "try later", not as an
/// empty pool.
/// </summary>
public static IReadOnlyList<string> GetPool(Heightmap.Biome biome)
{
if (Resolved.TryGetValue(biome, out var cached))
{
return cached;
}
ObjectDB instance = ObjectDB.instance;
if ((Object)instance == (Object)null)
{
return null;
}
if (!RawTables.TryGetValue(biome, out var rawNames))
{
// A biome without a table, such as Ocean, gets a cached empty pool so it is not looked up again.
List<string> empty = new List<string>();
Resolved[biome] = empty;
return empty;
}
List<string> list = new List<string>();
string[] array = rawNames;
foreach (string text in array)
{
if ((Object)instance.GetItemPrefab(text) != (Object)null)
{
list.Add(text);
}
else
{
Plugin.Instance?.Log.LogWarning((object)$"Дроп: префаб '{text}' не найден — исключён из пула {biome}.");
}
}
// An empty result is not cached, so a pool read before item prefabs are registered is built again
// on the next death.
if (list.Count == 0)
{
Plugin.Instance?.Log.LogWarning((object)$"Дроп: пул {biome} пуст — попробуем снова при следующей смерти.");
return list;
}
Resolved[biome] = list;
Plugin.Instance?.Log.LogInfo((object)$"Дроп: пул {biome} — доступно {list.Count} из {rawNames.Length} префабов.");
return list;
}
public static Color GetBiomeColor(Heightmap.Biome biome)
{
// Any biome not listed falls back to light grey, which Neon later turns into a saturated cyan.
return biome switch
{
Heightmap.Biome.Meadows => new Color(0.1f, 1f, 0.1f),
Heightmap.Biome.BlackForest => new Color(0.1f, 1f, 0.7f),
Heightmap.Biome.Swamp => new Color(0.85f, 1f, 0.1f),
Heightmap.Biome.Mountain => new Color(0.1f, 0.85f, 1f),
Heightmap.Biome.Plains => new Color(1f, 0.7f, 0.1f),
Heightmap.Biome.Ocean => new Color(0.1f, 0.33f, 1f),
Heightmap.Biome.Mistlands => new Color(0.55f, 0.1f, 1f),
Heightmap.Biome.AshLands => new Color(1f, 0.18f, 0.1f),
Heightmap.Biome.DeepNorth => new Color(1f, 0.1f, 0.78f),
_ => new Color(0.85f, 0.85f, 0.85f),
};
}
}
}
