using System.Collections.Generic;
using UnityEngine;
namespace EquivalentExchange.Drops
{
public static class MobLootDrop
{
public sealed class DeathState
{
public bool IsOwner;
public bool IsPlayer;
public bool IsTamed;
public bool IsBoss;
public int Stars;
public Vector3 Position;
public Heightmap.Biome Biome;
public string Name;
}
/// <summary>
/// Data is taken before the original death code runs, while the character still exists; the result
/// goes to the postfix in __state.
/// </summary>
public static void OnCharacterDeathPrefix(Character __instance, out DeathState __state)
{
__state = null;
if ((UnityEngine.Object)__instance == (UnityEngine.Object)null)
{
return;
}
try
{
ZNetView component = ((Component)__instance).GetComponent<ZNetView>();
// No or invalid net view counts as owner, so only one client rolls a drop.
bool isOwner = (UnityEngine.Object)component == (UnityEngine.Object)null || !component.IsValid() || component.IsOwner();
Vector3 position = ((Component)__instance).transform.position;
__state = new DeathState
{
IsOwner = isOwner,
IsPlayer = (__instance is Player || __instance.IsPlayer()),
IsTamed = __instance.IsTamed(),
IsBoss = __instance.IsBoss(),
Stars = Mathf.Clamp(__instance.GetLevel() - 1, 0, 3),
Position = position + Vector3.up * 0.5f,
Biome = Heightmap.FindBiome(position),
Name = PrefabName(((UnityEngine.Object)__instance).name)
};
}
catch (System.Exception ex)
{
Plugin.Instance?.Log.LogWarning((object)("Дроп: ошибка в prefix OnDeath: " + ex.Message));
}
}
public static void OnCharacterDeathPostfix(Character __instance, DeathState __state)
{
if (__state == null)
{
return;
}
try
{
HandleDeath(__state);
}
catch (System.Exception ex)
{
Plugin.Instance?.Log.LogWarning((object)("Дроп: ошибка обработки смерти: " + ex.Message));
}
}
private static void HandleDeath(DeathState state)
{
if (!MobLootConfig.Enabled || !state.IsOwner || state.IsPlayer || state.IsTamed)
{
return;
}
Player localPlayer = Player.m_localPlayer;
if ((UnityEngine.Object)localPlayer == (UnityEngine.Object)null)
{
return;
}
// Bosses skip the roll only while BossGuaranteed is on. E.g. base 1% plus 1% per star at 2 stars
// gives 0.03.
if (!state.IsBoss || !MobLootConfig.BossGuaranteed)
{
float chance = MobLootConfig.BaseChance + MobLootConfig.ChancePerStar * (float)state.Stars;
if (UnityEngine.Random.value > chance)
{
return;
}
}
IReadOnlyList<string> pool = BiomeLootTables.GetPool(state.Biome);
if (pool == null || pool.Count == 0)
{
return;
}
ObjectDB instance = ObjectDB.instance;
if ((UnityEngine.Object)instance == (UnityEngine.Object)null)
{
return;
}
ItemDrop itemDrop = null;
// Random order, with the first item that has a recipe known to the local player winning, so the
// drop never exceeds what that player can craft.
foreach (int index in ShuffledIndexes(pool.Count))
{
string text = pool[index];
GameObject itemPrefab = instance.GetItemPrefab(text);
if ((UnityEngine.Object)itemPrefab == (UnityEngine.Object)null)
{
continue;
}
ItemDrop component = itemPrefab.GetComponent<ItemDrop>();
if ((UnityEngine.Object)component == (UnityEngine.Object)null)
{
continue;
}
if ((UnityEngine.Object)instance.GetRecipe(component.m_itemData) == (UnityEngine.Object)null)
{
continue;
}
if (!localPlayer.IsRecipeKnown(component.m_itemData.m_shared.m_name))
{
continue;
}
itemDrop = component;
break;
}
if ((UnityEngine.Object)itemDrop == (UnityEngine.Object)null)
{
return;
}
// Cloned so the prefab's shared ItemData is not changed.
ItemDrop.ItemData itemData = itemDrop.m_itemData.Clone();
itemData.m_dropPrefab = ((Component)itemDrop).gameObject;
itemData.m_stack = 1;
ApplyDurability(itemData);
ItemDrop droppedItem = ItemDrop.DropItem(itemData, 1, state.Position, Quaternion.identity);
if (!((UnityEngine.Object)droppedItem == (UnityEngine.Object)null))
{
Plugin.Instance?.Log.LogInfo((object)($"Дроп: {state.Name} (звёзд: {state.Stars}, {state.Biome}) -> {((UnityEngine.Object)((Component)itemDrop).gameObject).name} " + $"прочность {itemData.m_durability:0}/{itemData.GetMaxDurability():0}"));
}
}
private static void ApplyDurability(ItemDrop.ItemData data)
{
if (data == null || !data.m_shared.m_useDurability)
{
return;
}
float maxDurability = data.GetMaxDurability();
if (!(maxDurability <= 0f))
{
// Min and max are swapped if set in reverse. E.g. max 200, range 0.2–0.75 gives 40–150.
float min = Mathf.Min(MobLootConfig.MinDurabilityFraction, MobLootConfig.MaxDurabilityFraction);
float max = Mathf.Max(MobLootConfig.MinDurabilityFraction, MobLootConfig.MaxDurabilityFraction);
data.m_durability = Mathf.Clamp(maxDurability * UnityEngine.Random.Range(min, max), 0f, maxDurability);
}
}
private static List<int> ShuffledIndexes(int count)
{
List<int> list = new List<int>(count);
for (int i = 0; i < count; i++)
{
list.Add(i);
}
// Fisher–Yates shuffle; each order is equally likely.
for (int i = list.Count - 1; i > 0; i--)
{
int index = UnityEngine.Random.Range(0, i + 1);
int value = list[i];
list[i] = list[index];
list[index] = value;
}
return list;
}
private static string PrefabName(string objectName)
{
if (string.IsNullOrEmpty(objectName))
{
return objectName;
}
int index = objectName.IndexOfAny(new char[2] { '(', ' ' });
if (index < 0)
{
return objectName;
}
return objectName.Substring(0, index);
}
}
}
