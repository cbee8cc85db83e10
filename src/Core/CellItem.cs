/*
 * Holds one item's state as plain mutable fields, from prefab name and stack count to crafter,
 * flags, custom string pairs and grid position.
 */
using System.Collections.Generic;
namespace EquivalentExchange.Core
{
public sealed class CellItem
{
public string Prefab = "";
public int Stack;
public int Variant;
public int Quality = 1;
public float Durability = -1f;
public byte WorldLevel;
public string CrafterName = "";
public long CrafterId;
public bool PickedUp;
public bool Cheated;
/// <summary>
/// Each instance gets its own empty dictionary, so entries can be added without a null check.
/// </summary>
public Dictionary<string, string> CustomData = new Dictionary<string, string>();
public int GridX = -1;
public int GridY = -1;
}
}
