/*
 * Makes storage cells count as part of the local player's inventory while some crafting and
 * building UI code runs. Prefix and finalizer pairs raise and lower a depth counter around
 * InventoryGui.UpdateRecipeList, UpdateRecipe and SetupPieceInfo, and Harmony postfixes on
 * Inventory lookup methods add cell stock only while that counter is positive and the target is
 * the player's own inventory. TakeShortfallFromCells and the RemoveItem prefix take items out of
 * the cells' own inventories. A right-click prefix moves an equipable item from a cell into the
 * player's inventory before using it. Apply installs only the inventory hooks, not the UI pairs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using EquivalentExchange.Core;
using HarmonyLib;
using UnityEngine;

namespace EquivalentExchange.InventoryUi
{
    internal static class EmcCellStock
    {
        /// <summary>
        /// This is a counter rather than a flag, so when one push/pop pair sits inside another, the
        /// inner pop does not switch stock counting off for the outer block.
        /// </summary>
        private static int _stockDepth;   // глубина вложенных блоков, где ячейки учитываются как инвентарь
        /// <summary>
        /// This counts separately from _stockDepth because only GetAllItemsNamedPostfix reads it,
        /// so items are appended to ingredient lists inside UpdateRecipeList blocks alone.
        /// </summary>
        private static int _recipeListDepth; // внутри InventoryGui.UpdateRecipeList (список, тултип, крафт)

        internal static bool Enabled => CellStockConfig.AsInventory;
        /// <summary>
        /// Both the config switch and at least one open block are required; with the option off,
        /// pushes still change the counter but nothing is added.
        /// </summary>
        internal static bool StockActive => Enabled && _stockDepth > 0;

        internal static void PushStock() { _stockDepth++; }
        /// <summary>
        /// Clamped at zero, so an extra pop cannot leave the counter negative and silently cancel a
        /// later push.
        /// </summary>
        internal static void PopStock()  { if (_stockDepth > 0) _stockDepth--; }

        /// <summary>
        /// <c>InventoryGui.UpdateRecipeList</c>: показ рецептов и список ингредиентов — внутри блока с
        /// учётом ячеек.
        /// </summary>
        internal static void UpdateRecipeListPrefix()
        {
            // Raises both counters, so this block enables stock counting and list appending
            // together.
            _recipeListDepth++;
            PushStock();
        }

        /// <summary>
        /// Undoes both increments of the prefix. Run as a Harmony finalizer, it still runs when the
        /// method throws, so the counters cannot stay raised.
        /// </summary>
        internal static void UpdateRecipeListFinalizer()
        {
            if (_recipeListDepth > 0) { _recipeListDepth--; }
            PopStock();
        }

        /// <summary>
        /// <see cref="InventoryGui.UpdateRecipe"/>: тултип ингредиентов рецепта справа — с учётом ячеек.
        /// </summary>
        internal static void UpdateRecipePrefix() => PushStock();
        internal static void UpdateRecipeFinalizer() => PopStock();

        /// <summary>
        /// <see cref="InventoryGui.SetupPieceInfo"/>: инфо-панель здания — с учётом ячеек.
        /// </summary>
        internal static void SetupPieceInfoPrefix() => PushStock();
        internal static void SetupPieceInfoFinalizer() => PopStock();

        /// <summary>
        /// This is a reference comparison with the local player's inventory. With no local player,
        /// no inventory or any other inventory (chests, the cells themselves), it returns false and
        /// the postfixes leave results untouched.
        /// </summary>
        private static bool IsPlayerInventory(Inventory inv)
        {
            Player local = Player.m_localPlayer;
            return local != null && inv != null && inv == local.GetInventory();
        }

        /// <summary>
        /// Each target is looked up by its exact parameter types. A missing overload only logs a
        /// warning and the other hooks are still patched. GetFirstRequiredItem is looked up by name
        /// alone.
        /// </summary>
        internal static void Apply(Harmony harmony, ManualLogSource log)
        {
            PatchPostfix(harmony, log,
                AccessTools.Method(typeof(Inventory), nameof(Inventory.CountItems),
                    new[] { typeof(string), typeof(int), typeof(bool) }),
                nameof(CountItemsPostfix), "Inventory.CountItems");
            PatchPostfix(harmony, log,
                AccessTools.Method(typeof(Inventory), nameof(Inventory.HaveItem),
                    new[] { typeof(string), typeof(bool) }),
                nameof(HaveItemPostfix), "Inventory.HaveItem");
            PatchPostfix(harmony, log,
                AccessTools.Method(typeof(Inventory), nameof(Inventory.GetAllItems),
                    new[] { typeof(string), typeof(List<ItemDrop.ItemData>) }),
                nameof(GetAllItemsNamedPostfix), "Inventory.GetAllItems(string, List)");
            PatchPostfix(harmony, log,
                AccessTools.Method(typeof(Inventory), nameof(Inventory.ContainsItem),
                    new[] { typeof(ItemDrop.ItemData) }),
                nameof(ContainsItemPostfix), "Inventory.ContainsItem");
            PatchPostfix(harmony, log,
                AccessTools.Method(typeof(Player), nameof(Player.GetFirstRequiredItem)),
                nameof(FirstRequiredItemPostfix), "Player.GetFirstRequiredItem");

            // This is a prefix rather than a postfix because it has to replace the original
            // removal when the item lives in a cell.
            MethodInfo removeOne = AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem),
                new[] { typeof(ItemDrop.ItemData) });
            if (removeOne != null)
            {
                harmony.Patch(removeOne,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(EmcCellStock), nameof(RemoveItemSinglePrefix))));
                log.LogInfo("Ячейки-инвентарь: Inventory.RemoveItem(ItemData) префикс — удаление предмета блока при улучшении.");
            }
            else
            {
                log.LogWarning("Ячейки-инвентарь: Inventory.RemoveItem(ItemData) не найден — при улучшении предмета из блока старый останется в блоке.");
            }
        }

        /// <summary>
        /// If the target or the named postfix cannot be resolved, it logs a warning and skips that
        /// patch rather than throwing.
        /// </summary>
        private static void PatchPostfix(Harmony harmony, ManualLogSource log, MethodInfo target,
            string postfixName, string label)
        {
            if (target == null)
            {
                log.LogWarning("Ячейки-инвентарь: " + label + " не найден — мост неполный.");
                return;
            }
            MethodInfo post = AccessTools.Method(typeof(EmcCellStock), postfixName);
            if (post == null)
            {
                log.LogWarning("Ячейки-инвентарь: постфикс " + postfixName + " не найден.");
                return;
            }
            harmony.Patch(target, postfix: new HarmonyMethod(post));
            log.LogInfo("Ячейки-инвентарь: " + label + " постфикс (" + postfixName + ").");
        }

        /// <summary>
        /// This adds cell stock on top of the player's own count. For example, 3 wood carried plus
        /// 10 in cells gives 13. A negative result is passed through unchanged.
        /// </summary>
        internal static void CountItemsPostfix(Inventory __instance, string name, int quality, bool matchWorldLevel,
            ref int __result)
        {
            if (__result < 0 || !StockActive || !IsPlayerInventory(__instance))
            {
                return;
            }
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            __result = __result + EmcCell.CountStock(name, quality, matchWorldLevel);
        }

        internal static void HaveItemPostfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            // It can only turn false into true. A result that is already true is never recounted.
            if (__result || !StockActive || !IsPlayerInventory(__instance))
            {
                return;
            }
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            __result = EmcCell.CountStock(name, -1, matchWorldLevel) > 0;
        }

        /// <summary>
        /// Gated by Enabled and _recipeListDepth rather than StockActive, so UpdateRecipe and
        /// SetupPieceInfo blocks do not append items. Cell items are added to the caller's list in
        /// place.
        /// </summary>
        internal static void GetAllItemsNamedPostfix(Inventory __instance, string name, List<ItemDrop.ItemData> items)
        {
            // Список ингредиентов рецепта в UI (все качества) — только во время UpdateRecipeList.
            if (!Enabled || _recipeListDepth <= 0)
            {
                return;
            }
            if (!IsPlayerInventory(__instance))
            {
                return;
            }
            if (string.IsNullOrEmpty(name) || items == null)
            {
                return;
            }
            EmcCell.AppendStockItems(name, items);
        }

        internal static void ContainsItemPostfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__result || !StockActive || !IsPlayerInventory(__instance) || item == null)
            {
                return;
            }
            // Any item that belongs to a cell block is reported as contained in the player's
            // inventory.
            if (EmcCell.BlockOfItem(item) != null)
            {
                __result = true;
            }
        }

        /// <summary>
        /// <see cref="Player.GetFirstRequiredItem"/> ищет предмет ТОЛЬКО в <c>inventory</c> игрока. Если там
        /// ничего не нашлось, ищем подходящий предмет в ячейках.
        /// </summary>
        internal static void FirstRequiredItemPostfix(Player __instance, Inventory inventory, Recipe recipe, int qualityLevel,
            ref int amount, ref int extraAmount, int craftMultiplier, ref ItemDrop.ItemData __result)
        {
            // This only runs when the original search found nothing, so items the player actually
            // carries always take precedence.
            if (__result != null || !StockActive || !IsPlayerInventory(inventory))
            {
                return;
            }
            if (recipe?.m_resources == null)
            {
                return;
            }
            CraftingStation station = __instance.GetCurrentCraftingStation();
            // A multiplier of zero or below is treated as 1, so the requirement is never zeroed by
            // it.
            int mult = Math.Max(1, craftMultiplier);
            foreach (Piece.Requirement resource in recipe.m_resources)
            {
                if (!Applies(resource, station))
                {
                    continue;
                }
                // For example, GetAmount(2) of 4 with craftMultiplier 3 gives req 12. Requirements
                // that work out to zero or less are skipped.
                int req = resource.GetAmount(qualityLevel) * mult;
                if (req <= 0)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData shared = resource.m_resItem.m_itemData?.m_shared;
                if (shared == null)
                {
                    continue;
                }
                // Qualities are tried from 1 upward. Because StockActive holds here, CountItems
                // passes through CountItemsPostfix and counts player plus cell stock. The first
                // quality whose combined count reaches req and that has a cell item is chosen.
                for (int q = 1; q <= shared.m_maxQuality; q++)
                {
                    if (inventory.CountItems(shared.m_name, q, true) < req)
                    {
                        continue;
                    }
                    ItemDrop.ItemData stock = EmcCell.FindStockItem(shared.m_name, q, true);
                    if (stock == null)
                    {
                        continue;
                    }
                    // The cell item is returned together with the required amount and the
                    // requirement's extra amount, which become the caller's out values.
                    amount = req;
                    extraAmount = resource.m_extraAmountOnlyOneIngredient;
                    __result = stock;
                    return;
                }
            }
        }

        /// <summary>
        /// At a station, only requirements whose upgrader flag equals the station's apply. With no
        /// station, upgrader resources are excluded.
        /// </summary>
        private static bool Applies(Piece.Requirement req, CraftingStation station)
        {
            if (req?.m_resItem == null)
            {
                return false;
            }
            if (station != null && station.m_upgrader != req.m_upgraderResource)
            {
                return false;
            }
            if (station == null && req.m_upgraderResource)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Если <c>amount</c> больше, чем есть в инвентаре игрока, недостача списывается из ячеек,
        /// а <c>amount</c> уменьшается до фактически доступного количества.
        /// </summary>
        internal static void TakeShortfallFromCells(Inventory playerInv, ref int amount, string name, int quality,
            bool worldLevelBased)
        {
            // Counts matching stacks the player really carries and pulls only the missing part
            // from the cells. For example, with amount 10, 4 carried and 5 obtainable from cells,
            // amount becomes 9.
            if (!StockActive || amount <= 0 || string.IsNullOrEmpty(name))
            {
                return;
            }
            int real = 0;
            // Matching goes through StockCount.Matches with the current Game.m_worldLevel, so the
            // rule for name, quality and world level is the same one the cell side uses.
            foreach (ItemDrop.ItemData it in playerInv.GetAllItems())
            {
                if (it?.m_shared != null
                    && StockCount.Matches(new StockStack(it.m_shared.m_name, it.m_quality, it.m_stack, it.m_worldLevel),
                        name, quality, worldLevelBased, Game.m_worldLevel))
                {
                    real += it.m_stack;
                }
            }
            if (real >= amount)
            {
                return;
            }
            int pulled = EmcCell.RemoveStock(name, amount - real, quality, worldLevelBased);
            amount = real + pulled;
        }

        /// <summary>
        /// Переносит предмет из ячейки в инвентарь игрока. Возвращает
        /// <c>true</c>, когда предмет уже в инвентаре и его безопасно применять через UseItem/EquipItem.
        /// Если в инвентаре нет места — <c>false</c>, предмет остаётся в ячейке.
        /// </summary>
        internal static bool PullItemToInventory(ItemDrop.ItemData item)
        {
            // A null item or one not found in any cell counts as already in the inventory, so the
            // caller may go on using it.
            if (item == null)
            {
                return true;
            }
            EmcCell.CellBlock? block = EmcCell.BlockOfItem(item);
            if (block == null)
            {
                return true;
            }
            Inventory inv = Player.m_localPlayer?.GetInventory();
            if (inv == null)
            {
                return false;
            }
            Inventory cell = EmcCell.GetInventory(block.Value);
            // The item is added to the player's inventory first. If there is no room, it returns
            // before the cell is touched, so the item stays in the cell.
            if (!inv.AddItem(item))
            {
                return false;
            }
            cell.RemoveItem(item);
            return true;
        }

        /// <summary>
        /// Префикс <c>Inventory.RemoveItem(ItemData)</c>.
        /// Если предмет в нашем инвентарь-блоке — удаляем его из инвентаря блока.
        /// Если не найден — оставляем оригинал.
        /// </summary>
        internal static bool RemoveItemSinglePrefix(Inventory __instance, ItemDrop.ItemData item)
        {
            // Returning true lets the original removal run. Returning false skips it after
            // removing a cell item from its cell's inventory, so upgrading with cell stock
            // consumes that stock.
            if (!StockActive || !IsPlayerInventory(__instance) || item == null)
            {
                return true;
            }
            EmcCell.CellBlock? block = EmcCell.BlockOfItem(item);
            if (block == null)
            {
                return true;
            }
            Inventory cell = EmcCell.GetInventory(block.Value);
            cell.RemoveItem(item);
            return false;
        }

        /// <summary>
        /// ПКМ по предмету в ячейке: «вытащить в инвентарь и надеть/использовать». Префикс
        /// <c>InventoryGui.OnRightClickItem</c>: если item в ячейке и он <c>IsEquipable</c> —
        /// <see cref="PullItemToInventory"/> + <see cref="Humanoid.UseItem"/>. Иначе оставляем оригинал.
        /// </summary>
        internal static bool OnRightClickItemPrefix(InventoryGrid grid, ItemDrop.ItemData item)
        {
            // It acts only when the clicked grid shows a cell inventory and the item is equipable.
            // Everything else falls through to the original handler.
            if (grid == null || item == null)
            {
                return true;
            }
            if (EmcCell.BlockOf(grid.GetInventory()) == null)
            {
                return true;
            }
            if (!item.IsEquipable())
            {
                return true;
            }
            Player player = Player.m_localPlayer;
            Inventory inv = player?.GetInventory();
            if (player == null || inv == null)
            {
                return true;
            }
            if (!PullItemToInventory(item))
            {
                Message(Loc.Tr("В инвентаре нет места — предмет остался в ячейке", "No room in the inventory — the item stayed in the cell"));
                // It still returns false on failure, so the original handler never acts on an item
                // left in the cell.
                return false;
            }
            // The player's inventory is passed because the item was just moved there.
            player.UseItem(inv, item, fromInventoryGui: true);
            return false;
        }

        /// <summary>
        /// The HUD message is best effort and any exception is swallowed. The text is always
        /// written to the plugin log when the plugin instance exists.
        /// </summary>
        private static void Message(string text)
        {
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
            }
            catch
            {
                // до загрузки HUD — только лог
            }
            Plugin.Instance?.Log.LogInfo(text);
        }
    }
}
