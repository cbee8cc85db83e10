using EquivalentExchange.Core;
using EquivalentExchange.Economy;
using HarmonyLib;
using UnityEngine;

namespace EquivalentExchange.Fuel
{
    /// <summary>
    /// Печь, домна и прочие плавильни: если нужного нет в инвентаре, печь берёт его из EMC-хранилища.
    ///
    /// Топливо и руда: изъятие из EMC-ячейки подменяет взятие из инвентаря
    /// (под флагом CellStockConfig.AsInventory). Топливо, кроме того, можно оплатить EMC.
    /// </summary>
    public static class SmelterFuelPatch
    {
        /// <summary>Руда: загрузка из EMC-ячейки, если подходящей руды нет в инвентаре.</summary>
        public static bool OnAddOrePrefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item)
        {
            // A specific item was passed in, so the stock code handles it. This prefix acts only
            // on a plain Add Ore press. Returning true lets the patched method run, and false
            // skips it.
            if (item != null) return true;
            if (!InventoryUi.CellStockConfig.AsInventory) return true;
            var inv = user?.GetInventory();
            if (inv == null) return true;

            // Если любая подходящая руда есть в инвентаре — не вмешиваемся.
            foreach (var c in __instance.m_conversion)
            {
                var s = c?.m_from?.m_itemData?.m_shared;
                if (s != null && inv.GetItem(s.m_name, -1) != null) return true;
            }
            // The first conversion in m_conversion order that has stock in the cell is the one
            // loaded.
            foreach (var c in __instance.m_conversion)
            {
                var s = c?.m_from?.m_itemData?.m_shared;
                if (s == null) continue;
                var it = InventoryUi.EmcCell.FindStockItem(s.m_name, -1, true);
                if (it == null) continue;
                // The full check comes only after a matching cell item is found. With nothing in
                // the cell, the stock path still runs and shows its own message.
                if (GetQueueSize(__instance) >= __instance.m_maxOre)
                {
                    user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                    return false;
                }
                // The RPC needs a prefab name. It uses the stock item's drop prefab when set,
                // otherwise the conversion's source object.
                var prefab = it.m_dropPrefab != null
                    ? it.m_dropPrefab.name
                    : c.m_from.gameObject.name;
                // Exactly one unit leaves the cell per press. The ore queue itself changes only
                // through the RPC.
                InventoryUi.EmcCell.RemoveStock(s.m_name, 1, -1, true);
                GetNview(__instance)?.InvokeRPC("RPC_AddOre", prefab, it.m_cheated);
                user.Message(MessageHud.MessageType.Center, "$msg_added " + s.m_name);
                return false; // руда взята из ячейки — штатный путь пропускаем
            }
            return true; // руды нет ни в инвентаре, ни в ячейке → штатный Add Ore
        }

        /// <summary>
        /// Если у игрока нет топлива и печь не полна — берём топливо из EMC-ячейки,
        /// а если его там нет — оплачиваем вклад из EMC-баланса.
        /// Возвращаем true (штатный путь), когда топливо есть в инвентаре или печь уже полна —
        /// тогда игра сама выдаёт своё сообщение.
        /// </summary>
        public static bool OnAddFuelPrefix(Smelter __instance, Humanoid user)
        {
            var fuelItem = __instance.m_fuelItem;
            if (fuelItem?.m_itemData?.m_shared == null) return true;
            if (EmcFuelService.PlayerHasFuel(user, fuelItem)) return true;
            if (IsFuelFull(__instance)) return true;

            // Приоритет — топливо из EMC-ячейки.
            if (TakeFuelFromCell(__instance, fuelItem, user)) return false;

            // Taking fuel from the cell does not depend on EmcFuelConfig.Enabled; only paying with
            // EMC does.
            if (!EmcFuelConfig.Enabled) return true;

            var prefab = EmcFuelService.FuelPrefabName(fuelItem);
            // If payment fails, the stock path runs as if this prefix had not acted.
            if (!EmcFuelService.TryPayForFuel(prefab, out var price)) return true;

            // Payment is taken before the fuel RPC is sent.
            EmcFuelService.InvokeVanillaAddFuel(GetNview(__instance));
            EmcFuelService.Message(Loc.Fmt(
                $"Заправка оплачена: −{price} EMC ({prefab})",
                $"Fuel paid: −{price} EMC ({prefab})"));
            return false;
        }

        /// <summary>
        /// UI-подсказка по кнопке «Добавить топливо»: цена следующего вклада
        /// и хватает ли на него баланса.
        /// </summary>
        public static void OnHoverAddFuelPostfix(Smelter __instance, ref string __result)
        {
            if (!EmcFuelConfig.Enabled) return;

            var fuelItem = __instance.m_fuelItem;
            if (fuelItem?.m_itemData?.m_shared == null) return;

            var player = Player.m_localPlayer;
            if (player == null) return;
            // These checks follow OnAddFuelPrefix, so the price line appears only when a press
            // would actually be paid for.
            if (EmcFuelService.PlayerHasFuel(player, fuelItem)) return;
            if (HasFuelInCell(fuelItem)) return;              // есть чем заправить бесплатно
            if (IsFuelFull(__instance)) return;

            var price = EmcFuelService.GetFuelEmcPrice(EmcFuelService.FuelPrefabName(fuelItem));
            if (price <= 0L) return;

            // Without a plugin instance the balance counts as 0, so the red line is shown.
            // Example: price 12 and balance 10 give "need 12 EMC (balance 10)".
            var balance = Plugin.Instance?.EmcBalance ?? 0L;
            __result += balance >= price
                ? Loc.Fmt(
                    $"\n<color=#FFD700>Нет топлива — следующий вклад: {price} EMC</color>",
                    $"\n<color=#FFD700>No fuel — next addition: {price} EMC</color>")
                : Loc.Fmt(
                    $"\n<color=#FF6A6A>Нет топлива — нужно {price} EMC (баланс {balance})</color>",
                    $"\n<color=#FF6A6A>No fuel — need {price} EMC (balance {balance})</color>");
        }

        /// <summary>
        /// Печь и домна: CanUseItems считает «чем-то можно заняться» только по инвентарю.
        /// При пустом инвентаре, но с топливом/рудой в EMC-ячейке, кнопки деактивируются —
        /// и загрузка из ячейки недостижима. Добавляем проверку ячейки, когда
        /// включено хранение в ячейке (CellStockConfig.AsInventory).
        /// </summary>
        public static void CanUseItemsPostfix(Smelter __instance, Switch switchRef, ref bool __result)
        {
            // This only turns false into true. A switch the game already enables is never
            // disabled.
            if (__result || !InventoryUi.CellStockConfig.AsInventory) return;
            // Emptying the queue needs nothing from the cell.
            if (switchRef == __instance.m_emptyOreSwitch) return;

            if (switchRef == __instance.m_addOreSwitch)
            {
                if (GetQueueSize(__instance) >= __instance.m_maxOre) return; // itsfull — кнопка всё равно бесполезна
                foreach (var c in __instance.m_conversion)
                {
                    var s = c?.m_from?.m_itemData?.m_shared;
                    if (s != null && InventoryUi.EmcCell.CountStock(s.m_name, -1, true) > 0)
                    { __result = true; return; }
                }
                return;
            }

            if (switchRef == __instance.m_addWoodSwitch && !IsFuelFull(__instance))
            {
                var s = __instance.m_fuelItem?.m_itemData?.m_shared;
                if (s != null && InventoryUi.EmcCell.CountStock(s.m_name, -1, true) > 0)
                    __result = true;
            }
        }

        // ─── вспомогательное: ячейка и vanilla-поля печи ───

        private static bool TakeFuelFromCell(Smelter smelter, ItemDrop fuelItem, Humanoid user)
        {
            if (!InventoryUi.CellStockConfig.AsInventory) return false;
            var name = fuelItem.m_itemData.m_shared.m_name;
            if (InventoryUi.EmcCell.CountStock(name, -1, true) <= 0) return false;

            // One unit per press, as for ore taken from the cell.
            user.Message(MessageHud.MessageType.Center, "$msg_added " + name);
            InventoryUi.EmcCell.RemoveStock(name, 1, -1, true);
            EmcFuelService.InvokeVanillaAddFuel(GetNview(smelter));
            return true;
        }

        private static bool HasFuelInCell(ItemDrop fuelItem)
        {
            if (!InventoryUi.CellStockConfig.AsInventory) return false;
            var s = fuelItem.m_itemData?.m_shared;
            return s != null && InventoryUi.EmcCell.CountStock(s.m_name, -1, true) > 0;
        }

        private static ZNetView GetNview(Smelter smelter)
        {
            var nview = smelter.GetComponent<ZNetView>();
            // The network view may sit on a parent object rather than on the smelter itself.
            if (nview == null) nview = smelter.GetComponentInParent<ZNetView>();
            return nview;
        }

        private static float GetFuel(Smelter smelter)
        {
            var nview = GetNview(smelter);
            // With no valid network view, fuel reads as 0, so the smelter never counts as full.
            return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
        }

        private static bool IsFuelFull(Smelter smelter)
        {
            // Full means less than one unit of room is left. Example: m_maxFuel 10 and fuel 9.5
            // give 9.5 > 9, which is full; fuel 9 is not.
            return GetFuel(smelter) > smelter.m_maxFuel - 1;
        }

        private static int GetQueueSize(Smelter smelter)
        {
            var nview = GetNview(smelter);
            // Reads 0 without a valid network view, so the ore queue then never counts as full.
            return nview != null && nview.IsValid() ? nview.GetZDO().GetInt(ZDOVars.s_queued) : 0;
        }
    }
}
