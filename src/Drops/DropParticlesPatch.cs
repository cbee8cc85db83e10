using UnityEngine;
namespace EquivalentExchange.Drops
{
public static class DropParticlesPatch
{
/// <summary>
/// Runs for every ItemDrop that wakes, including items thrown down and items loaded from a save,
/// not only creature drops.
/// </summary>
public static void OnItemDropAwakePostfix(ItemDrop __instance)
{
if ((Object)__instance == (Object)null || !MobLootConfig.GroundParticles)
{
return;
}
try
{
ItemDrop.ItemData itemData = __instance.m_itemData;
// Only items with a positive max durability get a beam; stacks, materials and food are skipped.
if ((itemData == null || itemData.m_shared == null) || !itemData.m_shared.m_useDurability || itemData.GetMaxDurability() <= 0f)
{
return;
}
// A spawned clone may lack m_dropPrefab; then the object name cut at the first "(" or space serves
// as the prefab name.
string prefabName = ((Object)itemData.m_dropPrefab != (Object)null) ? ((Object)itemData.m_dropPrefab).name : StripCloneSuffix(((Object)((Component)__instance).gameObject).name);
if (!BiomeLootTables.TryGetItemBiome(prefabName, out var biome))
{
// Items outside every pool take the colour of the biome they lie in.
biome = Heightmap.FindBiome(((Component)__instance).transform.position);
}
LootBeam.Attach(((Component)__instance).gameObject, BiomeLootTables.GetBiomeColor(biome));
}
catch (System.Exception ex)
{
Plugin.Instance?.Log.LogWarning((object)("Дроп: не удалось создать световой столб: " + ex.Message));
}
}
private static string StripCloneSuffix(string name)
{
int index = name.IndexOfAny(new char[2] { '(', ' ' });
if (index < 0)
{
return name;
}
return name.Substring(0, index);
}
}
}
