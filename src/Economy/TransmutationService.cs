using System;
using System.Linq;
using System.Text;
using EquivalentExchange.Core;

namespace EquivalentExchange.Economy
{
    /// <summary>Трансмутация: обзор инвентаря и его стоимости в EMC.</summary>
    public static class TransmutationService
    {
        /// <summary>Имя префаба из m_dropPrefab, иначе m_shared.m_name.</summary>
        public static string PrefabName(ItemDrop.ItemData item)
        {
            // Without a drop prefab, the shared m_name becomes the key and is used as-is for
            // registry lookups.
            return item.m_dropPrefab != null
                ? item.m_dropPrefab.name
                : item.m_shared.m_name;
        }

        /// <summary>Command 'emc inventory': содержимое инвентаря и его потенциал, без изменений.</summary>
        public static string BuildInventoryOverview()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return Loc.Tr("Нужно зайти в мир.", "You need to enter a world first.");

            EmcRegistry registry = Plugin.Instance.Registry;
            // Stacks of one prefab are merged case-insensitively and listed alphabetically, with
            // their counts summed.
            var groups = player.GetInventory().GetAllItems()
                .GroupBy(PrefabName, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

            var sb = new StringBuilder();
            long inventoryTotal = 0;
            foreach (var group in groups)
            {
                int count = group.Sum(i => i.m_stack);
                if (registry.TryGetValue(group.Key, out long unit))
                {
                    // Potential is the sum of SellValue for each stack using the sell multiplier,
                    // not unit times count.
                    long potential = group.Sum(i => ItemPricing.SellValue(i, registry, Plugin.Instance.SellPriceMultiplier));
                    inventoryTotal += potential;
                    sb.AppendLine(Loc.Fmt($"  {group.Key}: {count} шт., потенциал {potential} EMC", $"  {group.Key}: {count} pcs, potential {potential} EMC"));
                }
                else
                {
                    sb.AppendLine(Loc.Fmt($"  {group.Key}: {count} шт. (нет в реестре EMC)", $"  {group.Key}: {count} pcs (not in the EMC registry)"));
                }
            }

            // Every group appends a line, so an empty builder can only mean the inventory has no
            // items.
            if (sb.Length == 0)
                return Loc.Tr("Инвентарь пуст.", "The inventory is empty.");

            sb.AppendLine(Loc.Fmt($"Потенциал инвентаря: {inventoryTotal} EMC. Баланс: {Plugin.Instance.EmcBalance} EMC.", $"Inventory potential: {inventoryTotal} EMC. Balance: {Plugin.Instance.EmcBalance} EMC."));
            // TrimEnd drops the trailing newline added by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
