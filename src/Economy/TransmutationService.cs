/*
 * Lets the local player exchange inventory items for EMC and EMC for items, and reports what the
 * inventory is worth. TrySell and TryBuy share a guard order: a local player, ready character
 * data, a registered and tradable registry price, then item-specific checks; each failure returns
 * false with a localized message in error. Selling values each removed stack through
 * ItemPricing.SellValue with the sell multiplier and credits Plugin.AddEmc; buying prices through
 * PricingPolicy.BuyPrice, adds the items first and charges afterwards. Items are matched to
 * registry keys by PrefabName, case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.Economy
{
    /// <summary>Трансмутация: обзор инвентаря и его стоимости в EMC.</summary>
    public static class TransmutationService
    {
        /// <summary>
        /// Pass as amount to TrySell to sell every sellable copy; TrySell tests for it explicitly
        /// before capping by what is available.
        /// </summary>
        public const int All = -1;

        /// <summary>Имя префаба из m_dropPrefab, иначе m_shared.m_name.</summary>
        public static string PrefabName(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab != null
                ? item.m_dropPrefab.name
                : item.m_shared.m_name;
        }

        /// <summary>
        /// Returns the local player, or null with a localized message in error when none is in a
        /// world; TrySell and TryBuy stop on null and hand that message back unchanged.
        /// </summary>
        private static Player GetPlayer(out string error)
        {
            error = null;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                error = Loc.Tr("Нужно зайти в мир.", "You need to enter a world first.");
            }
            return player;
        }

        // Sells copies found in the player's own inventory.
        public static bool TrySell(string prefabName, int amount, out int removed, out long gained, out string error)
        {
            removed = 0;
            gained = 0L;
            error = null;

            Player player = GetPlayer(out error);
            if (player == null)
            {
                return false;
            }

            // Checked before any inventory change, so a refused trade leaves items and balance as
            // they were.
            if (!Plugin.Instance.Data.IsAvailable)
            {
                error = Loc.Tr("Данные персонажа ещё не готовы — попробуйте ещё раз.", "Character data is not ready yet — try again.");
                return false;
            }

            // The registry price only gates the sale here; the amount credited comes from
            // SellValue per stack below.
            if (!Plugin.Instance.Registry.TryGetValue(prefabName, out long price))
            {
                error = Loc.Tr("Предмет '" + prefabName + "' не зарегистрирован в реестре EMC (см. ee_value).", "Item '" + prefabName + "' is not registered in the EMC registry (see ee_value).");
                return false;
            }

            if (!PricingPolicy.IsTradable(price))
            {
                error = Loc.Tr("Предмет '" + prefabName + "' имеет нулевую EMC-цену и не может быть продан.", "Item '" + prefabName + "' has zero EMC value and cannot be sold.");
                return false;
            }

            Inventory inventory = player.GetInventory();
            // copies still includes quest items, so the empty case below can tell a quest-only
            // inventory from one holding none of the item.
            List<ItemDrop.ItemData> copies = inventory.GetAllItems()
                .Where(i => string.Equals(PrefabName(i), prefabName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Quest items are held until the quest needs them — never sell or delete one out from under it.
            List<ItemDrop.ItemData> sellable = copies.Where(i => !i.m_shared.m_questItem).ToList();
            int available = sellable.Sum(i => i.m_stack);

            if (available == 0)
            {
                error = copies.Any(i => i.m_shared.m_questItem)
                    ? Loc.Tr("Квестовые предметы '" + prefabName + "' нельзя продавать.", "Quest items '" + prefabName + "' cannot be sold.")
                    : Loc.Tr("В инвентаре нет предметов '" + prefabName + "'. Проверьте имена: ee_inv.", "No '" + prefabName + "' items in the inventory. Check names: ee_inv.");
                return false;
            }

            // Example: amount 30 with 25 available gives target 25, and All also gives 25. An
            // amount of 0 or a negative other than All leaves nothing to take and ends in the
            // removal error below.
            int target = amount == All ? available : Math.Min(amount, available);
            int remaining = target;

            foreach (ItemDrop.ItemData item in sellable)
            {
                if (remaining <= 0)
                {
                    break;
                }

                // Stacks are taken in inventory order, the last one partially: with remaining 7
                // and a stack of 20, take is 7.
                int take = Math.Min(item.m_stack, remaining);
                long value = ItemPricing.SellValue(item, Plugin.Instance.Registry, Plugin.Instance.SellPriceMultiplier);
                // A stack that SellValue prices at zero or less is kept and the loop moves on, so
                // fewer than target may be sold.
                if (value <= 0)
                {
                    continue;
                }

                // A stack the inventory refuses to give up is neither counted nor paid for.
                if (!inventory.RemoveItem(item, take))
                {
                    continue;
                }

                removed += take;
                remaining -= take;
                // The cast keeps take × value in long; example: 7 taken at 15 EMC adds 105.
                gained += (long)take * value;
            }

            if (removed == 0)
            {
                error = Loc.Tr("Не удалось изъять предметы из инвентаря.", "Failed to remove the items from the inventory.");
                return false;
            }

            // Credit happens once, after all removals, with the summed value of what actually left
            // the inventory.
            Plugin.Instance.AddEmc(gained);
            return true;
        }

        // Buys a registered item with EMC at its buy price (configured multiplier × EMC value);
        // only the items actually added to the inventory are charged.
        public static bool TryBuy(string prefabName, int amount, out int added, out long spent, out string error)
        {
            added = 0;
            spent = 0L;
            error = null;

            Player player = GetPlayer(out error);
            if (player == null)
            {
                return false;
            }

            if (!Plugin.Instance.Data.IsAvailable)
            {
                error = Loc.Tr("Данные персонажа ещё не готовы — попробуйте ещё раз.", "Character data is not ready yet — try again.");
                return false;
            }

            if (!Plugin.Instance.AllowDirectBuy)
            {
                error = Loc.Tr("Прямая покупка отключена (Economy.AllowDirectBuy=false).", "Direct purchase is disabled (Economy.AllowDirectBuy=false).");
                return false;
            }

            if (!Plugin.Instance.Registry.TryGetValue(prefabName, out long price))
            {
                error = Loc.Tr("Предмет '" + prefabName + "' не зарегистрирован в реестре EMC (см. ee_value).", "Item '" + prefabName + "' is not registered in the EMC registry (see ee_value).");
                return false;
            }

            if (!PricingPolicy.IsTradable(price))
            {
                error = Loc.Tr("Предмет '" + prefabName + "' имеет нулевую EMC-цену и не может быть куплен.", "Item '" + prefabName + "' has zero EMC value and cannot be bought.");
                return false;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null)
            {
                error = Loc.Tr("Префаб '" + prefabName + "' не найден в ObjectDB — имя предмета неверно.", "Prefab '" + prefabName + "' not found in ObjectDB — the item name is wrong.");
                return false;
            }

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                error = Loc.Tr("Префаб '" + prefabName + "' не является предметом.", "Prefab '" + prefabName + "' is not an item.");
                return false;
            }

            // Quest items must not be a way to clone a held quest item.
            if (itemDrop.m_itemData.m_shared.m_questItem)
            {
                error = Loc.Tr("Квестовый предмет '" + prefabName + "' нельзя купить.", "Quest item '" + prefabName + "' cannot be bought.");
                return false;
            }

            long buyPrice = PricingPolicy.BuyPrice(price, Plugin.Instance.BuyPriceMultiplier);
            // Dividing instead of multiplying rejects an amount whose total would exceed
            // long.MaxValue without the check itself overflowing; a non-positive buy price is
            // refused here too.
            if (buyPrice <= 0 || amount > long.MaxValue / buyPrice)
            {
                error = Loc.Tr("Стоимость покупки слишком велика.", "The purchase cost is too large.");
                return false;
            }

            long total = (long)amount * buyPrice;
            // The full requested total must be affordable even if fewer items end up added.
            if (Plugin.Instance.EmcBalance < total)
            {
                error = Loc.Fmt($"Недостаточно EMC: нужно {total}, есть {Plugin.Instance.EmcBalance}.", $"Not enough EMC: {total} needed, you have {Plugin.Instance.EmcBalance}.");
                return false;
            }

            Inventory inventory = player.GetInventory();
            // The space check covers the whole amount up front; fewer may still be added, which
            // the warning below records.
            if (!inventory.CanAddItem(prefab, amount))
            {
                error = Loc.Tr("В инвентаре нет места для такого количества.", "Not enough room in the inventory for that amount.");
                return false;
            }

            int maxStack = Math.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);
            // maxStack is clamped to at least 1 for AddAll; each batch it requests is added
            // through inventory.AddItem, and the returned count drives both the charge and the
            // warning.
            added = ItemGrant.AddAll(amount, maxStack, batch => inventory.AddItem(prefab, batch));

            if (added <= 0)
            {
                error = Loc.Tr("Не удалось добавить предметы в инвентарь.", "Failed to add the items to the inventory.");
                return false;
            }

            spent = (long)added * buyPrice;
            if (!Plugin.Instance.TrySpendEmc(spent, out _))
            {
                error = Loc.Tr("Не удалось списать EMC за покупку.", "Failed to charge EMC for the purchase.");
                return false;
            }

            if (added < amount)
            {
                Plugin.Instance.Log.LogWarning($"ee_buy: добавлено {added} из {amount} x {prefabName} (инвентарь заполнился).");
            }

            return true;
        }

        /// <summary>
        /// Builds a text report: one line per prefab name with its total count and, when
        /// registered, its sell value, then a closing line with the summed value and the current
        /// EMC balance.
        /// </summary>
        public static string BuildInventoryOverview()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return Loc.Tr("Нужно зайти в мир.", "You need to enter a world first.");
            }

            EmcRegistry registry = Plugin.Instance.Registry;
            // Grouping and sorting are case-insensitive, matching how TrySell looks items up.
            IOrderedEnumerable<IGrouping<string, ItemDrop.ItemData>> groups = player.GetInventory().GetAllItems()
                .GroupBy(PrefabName, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

            var builder = new System.Text.StringBuilder();
            long total = 0L;

            foreach (IGrouping<string, ItemDrop.ItemData> group in groups)
            {
                int count = group.Sum(i => i.m_stack);
                if (registry.TryGetValue(group.Key, out _))
                {
                    // Each stack is valued as TrySell values it, through SellValue with the sell
                    // multiplier; quest items are included here although TrySell refuses them.
                    long value = group.Sum(i => i.m_stack * ItemPricing.SellValue(i, registry, Plugin.Instance.SellPriceMultiplier));
                    total += value;
                    builder.AppendLine(Loc.Fmt($"  {group.Key}: {count} шт., потенциал {value} EMC", $"  {group.Key}: {count} pcs, potential {value} EMC"));
                }
                else
                {
                    builder.AppendLine(Loc.Fmt($"  {group.Key}: {count} шт. (нет в реестре EMC)", $"  {group.Key}: {count} pcs (not in the EMC registry)"));
                }
            }

            // The builder is empty only when there are no groups, that is, no items at all;
            // unregistered items still add a line.
            if (builder.Length == 0)
            {
                return Loc.Tr("Инвентарь пуст.", "The inventory is empty.");
            }

            builder.AppendLine(Loc.Fmt($"Потенциал инвентаря: {total} EMC. Баланс: {Plugin.Instance.EmcBalance} EMC.", $"Inventory potential: {total} EMC. Balance: {Plugin.Instance.EmcBalance} EMC."));
            // TrimEnd drops the newline that AppendLine leaves after the last line.
            return builder.ToString().TrimEnd();
        }
    }
}
