using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EquivalentExchange.Core;
using EquivalentExchange.Economy;
using HarmonyLib;
using UnityEngine;

namespace EquivalentExchange.InventoryUi
{
    /// <summary>
    /// Custom-ячейка инвентарного UI: три блока с сеткой 2×2 (кормление, ремонт, извлечение EMC).
    /// Работает и при закрытой панели:
    /// - Repair: раз в минуту +1 прочность за 1 EMC каждому повреждённому предмету блока
    ///   и каждому надетому предмету;
    /// - Convert: раз в 30 с одна единица случайного предмета блока превращается в EMC
    ///   по цене продажи.
    /// Предметы, не подходящие блоку, возвращаются игроку. Содержимое блоков
    /// синхронизируется в данные плагина (CellContents) и восстанавливается при входе игрока.
    /// </summary>
    public static class EmcCell
    {
        private const float ConvertInterval = 30f;
        private const float RepairInterval = 60f;
        private const int RepairCostPerUnit = 1;
        private const float RepairDurabilityPerCycle = 1f;
        /// <summary>
        /// Damage smaller than this tolerance is ignored by the repair check.
        /// </summary>
        private const float DamagedEpsilon = 0.01f;

        private static Player _owner;
        private static float _nextConvert;
        private static float _nextRepair;
        private static bool _restorePending;
        private static float _nextRestoreAttempt;
        private static bool _syncPaused;
        private static bool _enforcing;
        private static MethodInfo _inventoryChanged;
        private static bool _addItemAtMissingLogged;
        private static readonly MethodInfo AddItemAtMethod = AccessTools.Method(
            typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });

        /// <summary>Запасной (устаревший) позиционный AddItem, если 5-арг версия исчезла.</summary>
        private static readonly MethodInfo AddItemAtPosMethod = AccessTools.Method(
            typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) });

        /// <summary>Блоки custom-ячейки: 0 Feed / 1 Repair / 2 Convert.</summary>
        public enum CellBlock { Feed, Repair, Convert }

        private static readonly Inventory[] _blocks = new Inventory[3];
        private static int _lastSyncedStacks = -1;

        public static Inventory FeedInventory => GetInventory(CellBlock.Feed);
        public static Inventory RepairInventory => GetInventory(CellBlock.Repair);
        public static Inventory ConvertInventory => GetInventory(CellBlock.Convert);

        public static Inventory GetInventory(CellBlock block)
        {
            // Block inventories are created lazily on first access and kept for the whole session.
            // The array index matches the enum value.
            return _blocks[(int)block] ?? (_blocks[(int)block] = CreateBlockInventory(block));
        }

        /// <summary>К какому блоку относится инвентарь (null — не блок custom-ячейки).</summary>
        public static CellBlock? BlockOf(Inventory inv)
        {
            int idx = Array.IndexOf(_blocks, inv);
            // This works only because _blocks is indexed in CellBlock order. An inventory that is
            // not a block gives -1 and therefore null.
            return idx < 0 ? (CellBlock?)null : (CellBlock)idx;
        }

        public static float TotalWeight
        {
            get
            {
                float w = 0f;
                foreach (CellBlock b in Enum.GetValues(typeof(CellBlock)))
                    w += GetInventory(b).GetTotalWeight();
                return w;
            }
        }

        public static string BlockName(CellBlock block)
        {
            switch (block)
            {
                case CellBlock.Feed: return Loc.Tr("Кормление", "Feed");
                case CellBlock.Repair: return Loc.Tr("Ремонт", "Repair");
                default: return Loc.Tr("Извлечение EMC", "EMC Extraction");
            }
        }

        public static string BlockHint(CellBlock block)
        {
            switch (block)
            {
                case CellBlock.Feed: return Loc.Tr("Раз в минуту съедает одну единицу еды из блока за 1 EMC.", "Eats one food item from the block once a minute for 1 EMC.");
                case CellBlock.Repair: return Loc.Tr("Раз в минуту чинит снаряжение из блока и всё надетое: +1 прочность за 1 EMC.", "Once a minute repairs block gear and everything equipped: +1 durability for 1 EMC.");
                default: return Loc.Tr("Раз в 30 секунд извлекает EMC из одного предмета блока. Работает и при закрытой панели.", "Extracts EMC from one item in the block every 30 seconds. Works while the panel is closed.");
            }
        }

        private static Inventory CreateBlockInventory(CellBlock block)
        {
            // 2 колонки × 2 строки.
            var inv = new Inventory(BlockName(block), null, 2, 2);
            var field = AccessTools.Field(typeof(Inventory), "m_onChanged");
            var prev = field?.GetValue(inv) as Action;
            // Appends to the existing m_onChanged delegate instead of replacing it, so the
            // inventory's own change handling still runs before this block's handler.
            field?.SetValue(inv, prev + (() => OnBlockInventoryChanged(block)));
            return inv;
        }

        /// <summary>Что кладётся в блок кормления: еда с переваримым питанием.</summary>
        public static bool IsFeedable(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
            return item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        }

        public static bool IsRepairable(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_useDurability && item.GetMaxDurability() > 0f;
        }

        public static bool IsConvertible(ItemDrop.ItemData item)
        {
            // Quest items are never convertible, whatever their registry value.
            if (item?.m_shared == null || item.m_shared.m_questItem) return false;
            EmcRegistry registry = Plugin.Instance?.Registry;
            long emc;
            return registry != null && registry.TryGetValue(TransmutationService.PrefabName(item), out emc) && PricingPolicy.IsTradable(emc);
        }

        public static bool Fits(CellBlock block, ItemDrop.ItemData item)
        {
            switch (block)
            {
                case CellBlock.Feed: return IsFeedable(item);
                case CellBlock.Repair: return IsRepairable(item);
                default: return IsConvertible(item);
            }
        }

        public static string DescribeRejection(CellBlock block, ItemDrop.ItemData item)
        {
            string name = TransmutationService.PrefabName(item);
            if (item?.m_shared != null && item.m_shared.m_questItem)
                return Loc.Fmt($"{name} — квестовый предмет, вложение запрещено", $"{name} is a quest item — depositing is not allowed");
            switch (block)
            {
                case CellBlock.Feed: return Loc.Fmt($"{name}: в блок «Кормление» кладётся только еда", $"{name}: the Feed block accepts only food");
                case CellBlock.Repair: return Loc.Fmt($"{name}: в блок «Ремонт» — только снаряжение с прочностью", $"{name}: the Repair block accepts only gear with durability");
                default: return Loc.Fmt($"{name} не имеет EMC и не может быть вложен", $"{name} has no EMC value and cannot be deposited");
            }
        }

        /// <summary>Есть ли в блоке кормления еда.</summary>
        public static bool HasFeedItems()
        {
            foreach (var item in FeedInventory.GetAllItems())
                if (IsFeedable(item)) return true;
            return false;
        }

        /// <summary>
        /// Принять предмет (или часть стека) в блок, снимая его с инвентаря игрока.
        /// Донабор в существующие стеки того же предмета, остаток — в первый свободный
        /// слот сетки блока; не влезло — предмет возвращается игроку.
        /// </summary>
        public static bool MoveItemFromPlayer(Inventory playerInv, CellBlock block, ItemDrop.ItemData item, bool announce = true)
        {
            if (playerInv == null || item == null) return false;
            if (!Fits(block, item))
            {
                if (announce) Message(DescribeRejection(block, item));
                return false;
            }

            Inventory target = GetInventory(block);
            string prefab = TransmutationService.PrefabName(item);
            // Max(1, …) keeps the stack arithmetic valid when the max stack size is 0.
            int maxStack = Math.Max(1, item.m_shared.m_maxStackSize);
            bool any = false;

            // 1) Донабор в существующие стеки того же предмета
            foreach (var stackItem in target.GetAllItems().ToList())
            {
                // RemoveItem(item, take) lowers item.m_stack, so this loop ends once the whole
                // stack has been merged.
                if (item.m_stack <= 0) break;
                if (stackItem.m_stack >= maxStack) continue;
                if (!string.Equals(TransmutationService.PrefabName(stackItem), prefab, StringComparison.OrdinalIgnoreCase)) continue;
                if (stackItem.m_quality != item.m_quality || stackItem.m_worldLevel != item.m_worldLevel) continue;
                int take = Math.Min(maxStack - stackItem.m_stack, item.m_stack);
                // If the player inventory refuses the removal, nothing has been added yet, so the
                // counts stay consistent.
                if (!playerInv.RemoveItem(item, take)) break;
                stackItem.m_stack += take;
                any = true;
            }

            // 2) Остаток — в первый свободный слот сетки блока
            if (item.m_stack > 0)
            {
                bool placed = false;
                for (int y = 0; y < 2 && !placed; y++)
                {
                    for (int x = 0; x < 2 && !placed; x++)
                    {
                        if (target.GetItemAt(x, y) != null) continue;
                        // RemoveItem for the whole stack can leave m_stack at 0. The count is
                        // restored so the same object goes into the block with its full stack, for
                        // example 20 in and 20 out.
                        int stackBackup = item.m_stack;
                        if (!playerInv.RemoveItem(item, stackBackup)) break;
                        item.m_stack = stackBackup;
                        // The positional add is tried first. The plain AddItem is a fallback that
                        // lets the inventory pick the slot.
                        if (AddItemAtSlot(target, item, x, y) || target.AddItem(item)) { placed = true; any = true; }
                        else playerInv.AddItem(item); // блок полон — возвращаем игроку
                    }
                }
                // This message is shown only when nothing moved at all. A partial merge into
                // existing stacks counts as success.
                if (!placed && !any && announce) Message(Loc.Fmt($"В блоке «{BlockName(block)}» нет свободного места.", $"No free space in the \"{BlockName(block)}\" block."));
            }

            if (any) SyncCellToData();
            return any;
        }

        private static void ReturnToPlayer(CellBlock block, ItemDrop.ItemData item)
        {
            Inventory playerInv = Player.m_localPlayer?.GetInventory();
            playerInv?.MoveItemToThis(GetInventory(block), item);
        }

        /// <summary>Вытолкнуть из блока предметы, которые не подходят его назначению.</summary>
        private static void EnforceBlockRules(CellBlock block)
        {
            Inventory playerInv = Player.m_localPlayer?.GetInventory();
            if (playerInv == null) return;
            Inventory inv = GetInventory(block);
            foreach (var item in inv.GetAllItems().ToList())
            {
                if (Fits(block, item)) continue;
                string name = TransmutationService.PrefabName(item);
                playerInv.MoveItemToThis(inv, item);
                // If the player inventory has no room, the item stays in the block and no message
                // is shown.
                if (inv.ContainsItem(item))
                    continue;

                Message(Loc.Fmt($"{name}: предмет не подходит блоку «{BlockName(block)}» — возвращён", $"{name}: item does not belong to the \"{BlockName(block)}\" block — returned"));
            }
        }

        private static void OnBlockInventoryChanged(CellBlock block)
        {
            // Moving an item out during enforcement changes the block again and re-enters this
            // handler. The paused flag makes those nested calls return at once, so only the final
            // state is synced, once, below.
            if (_syncPaused) return;
            if (!_enforcing && Player.m_localPlayer != null)
            {
                // _enforcing and _syncPaused are always cleared in finally, so an exception in
                // enforcement cannot leave syncing switched off for good.
                _enforcing = true;
                _syncPaused = true;
                try
                {
                    EnforceBlockRules(block);
                }
                finally
                {
                    _syncPaused = false;
                    _enforcing = false;
                }
            }

            SyncCellToData();
        }

        private static void ResetTimers()
        {
            // Both cycles start a full interval after a login or restore, never straight away.
            _nextConvert = Time.time + ConvertInterval;
            _nextRepair = Time.time + RepairInterval;
        }

        /// <summary>
        /// Каждый кадр. При смене локального игрока восстанавливает содержимое блоков
        /// из данных плагина и сбрасывает таймеры. Затем работает блок ремонта:
        /// раз в 60 с +1 прочность за 1 EMC у повреждённых предметов; и блок
        /// конвертации: раз в 30 с одна единица случайного предмета → EMC по цене продажи.
        /// </summary>
        public static void Tick()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;

            if (!ReferenceEquals(_owner, player))
            {
                var data = Plugin.Instance?.Data;
                // Returns before _owner is set, so the restore is tried again on a later frame
                // once the plugin data becomes available.
                if (data?.IsAvailable != true) return;

                _owner = player;
                Plugin.Instance?.Log.LogInfo("Ячейка: перезаход — восстановление содержимого из файла.");
                // Sync is paused while the blocks are emptied. Otherwise each removal would write
                // an empty list over the saved CellContents that is about to be restored.
                _syncPaused = true;
                try
                {
                    ClearAllBlocks();
                }
                finally
                {
                    _syncPaused = false;
                }

                // If the restore cannot run yet (ObjectDB not ready, a prefab not found, or a
                // partial add), the saved data is left as it is and the restore is retried after
                // _nextRestoreAttempt.
                if (!ApplyPending(data?.CellContents))
                {
                    _restorePending = true;
                    _nextRestoreAttempt = Time.time + 5f;
                    Plugin.Instance?.Log.LogWarning("Ячейка: восстановление отложено — данные сохранены.");
                    return;
                }

                _restorePending = false;
                EnforceAllBlocks();
                SyncCellToData();
                ResetTimers();
            }
            else if (_restorePending && Time.time >= _nextRestoreAttempt)
            {
                // Pending ends if the retry succeeds or if the blocks already hold items. Pending
                // stays only while the blocks are empty and the restore still fails.
                if (!(AllBlocksEmpty() && !ApplyPending(Plugin.Instance?.Data?.CellContents)))
                    _restorePending = false;
            }

            // Repair and conversion wait until the restore is done, so neither can sync a
            // half-empty cell over the saved contents.
            if (_restorePending) return;

            Plugin plugin = Plugin.Instance;
            if (plugin?.Data == null || !plugin.Data.IsAvailable) return;

            float now = Time.time;

            // 1) Ремонт раз в минуту: 1 EMC → +1 прочность у каждого повреждённого предмета.
            if (now >= _nextRepair)
            {
                // The next time is counted from now, not from the old deadline, so a long pause
                // gives one cycle, not a burst of missed cycles.
                _nextRepair = now + RepairInterval;
                RepairGear(plugin);
            }

            if (now < _nextConvert) return;
            _nextConvert = now + ConvertInterval;

            // 2) Извлечение EMC раз в 30 с — одна единица случайного предмета блока.
            List<ItemDrop.ItemData> items = ConvertInventory.GetAllItems().ToList();
            if (items.Count == 0) return;

            // The int overload of Random.Range excludes the max, so the index is always in range
            // [0, Count).
            ItemDrop.ItemData chosen = items[UnityEngine.Random.Range(0, items.Count)];
            string prefab = TransmutationService.PrefabName(chosen);

            long emc;
            // An item can sit in the block and still stop being convertible if its registry entry
            // changes. Such an item goes back to the player instead of being consumed.
            if (!plugin.Registry.TryGetValue(prefab, out emc) || !PricingPolicy.IsTradable(emc) || chosen.m_shared.m_questItem)
            {
                ReturnToPlayer(CellBlock.Convert, chosen);
                return;
            }

            long sellValue = ItemPricing.SellValue(chosen, plugin.Registry, plugin.SellPriceMultiplier);
            if (sellValue <= 0L)
            {
                ReturnToPlayer(CellBlock.Convert, chosen);
                return;
            }
            // Exactly one unit is taken per cycle. A stack of 5 takes five cycles, 150 s, if it is
            // the only item in the block.
            ConvertInventory.RemoveItem(chosen, 1);
            plugin.AddEmc(sellValue);
            Message($"{prefab} → +{sellValue} EMC");
        }

        private static bool AllBlocksEmpty()
        {
            foreach (CellBlock b in Enum.GetValues(typeof(CellBlock)))
                if (GetInventory(b).GetAllItems().Count > 0) return false;
            return true;
        }

        private static void ClearAllBlocks()
        {
            foreach (CellBlock b in Enum.GetValues(typeof(CellBlock)))
            {
                var inv = GetInventory(b);
                foreach (var it in inv.GetAllItems().ToList()) inv.RemoveItem(it, it.m_stack);
            }
        }

        private static void EnforceAllBlocks()
        {
            foreach (CellBlock b in Enum.GetValues(typeof(CellBlock)))
                EnforceBlockRules(b);
        }

        /// <summary>
        /// Ремонт раз в 60 с: 1 EMC → +1 прочность у каждого повреждённого предмета из блока,
        /// затем у каждого повреждённого надетого. Кончился EMC — ремонт прекращается.
        /// </summary>
        private static void RepairGear(Plugin plugin)
        {
            int repairedInBlock = 0;
            bool emcEmpty = false;

            // 1) Предметы из блока: каждый повреждённый — +1 прочность.
            foreach (ItemDrop.ItemData item in RepairInventory.GetAllItems().ToList())
            {
                if (!IsRepairable(item)) continue;
                float max = item.GetMaxDurability();
                // The epsilon keeps float noise from counting as damage. At a max of 100,
                // durability 99.995 is treated as full and costs nothing.
                if (item.m_durability >= max - DamagedEpsilon) continue;
                long before;
                // Each damaged item costs RepairCostPerUnit. Three damaged block items plus two
                // damaged equipped items take 5 EMC in one cycle.
                if (!plugin.TrySpendEmc(RepairCostPerUnit, out before))
                {
                    // When EMC runs out in the block pass, the equipped pass is skipped as well.
                    emcEmpty = true;
                    break;
                }
                // The result is clamped to the max: 99.5 + 1 gives 100, not 100.5, and the cost is
                // still 1 EMC.
                item.m_durability = Mathf.Min(max, item.m_durability + RepairDurabilityPerCycle);
                repairedInBlock++;
            }

            // Only block items are part of CellContents. Equipped items live in the player
            // inventory and only need a UI refresh.
            if (repairedInBlock > 0)
                SyncCellToData();

            int repairedEquipped = 0;
            Inventory playerInv = Player.m_localPlayer?.GetInventory();
            if (!emcEmpty && playerInv != null)
            {
                // 2) Всё надетое: каждый повреждённый предмет — +1 прочность.
                foreach (ItemDrop.ItemData item in playerInv.GetEquippedItems().ToList())
                {
                    if (item?.m_shared == null || !item.m_shared.m_useDurability) continue;
                    float max = item.GetMaxDurability();
                    if (item.m_durability >= max - DamagedEpsilon) continue;
                    long before;
                    if (!plugin.TrySpendEmc(RepairCostPerUnit, out before)) break;
                    item.m_durability = Mathf.Min(max, item.m_durability + RepairDurabilityPerCycle);
                    repairedEquipped++;
                }
                if (repairedEquipped > 0)
                    RefreshInventoryUi(playerInv);
            }

            int repaired = repairedInBlock + repairedEquipped;
            if (repaired <= 0) return;

            Message(Loc.Fmt($"Ремонт: +{RepairDurabilityPerCycle:0} прочность у {repaired} предм. (−{repaired} EMC)", $"Repair: +{RepairDurabilityPerCycle:0} durability on {repaired} item(s) (−{repaired} EMC)"));
        }

        private static void RefreshInventoryUi(Inventory inventory)
        {
            try
            {
                // The method lookup is cached after the first call. Any failure is logged and not
                // rethrown, so a UI refresh can never stop a repair that has already been paid
                // for.
                _inventoryChanged ??= AccessTools.Method(typeof(Inventory), "Changed");
                _inventoryChanged?.Invoke(inventory, new object[] { false, false });
            }
            catch (Exception ex)
            {
                Plugin.Instance?.Log.LogWarning("Не удалось обновить UI после ремонта: " + ex.Message);
            }
        }

        private static bool ApplyPending(List<CellItem> pending)
        {
            // Nothing saved counts as a successful restore, so an empty cell never stays pending.
            if (pending == null || pending.Count == 0) return true;

            var ob = ObjectDB.instance;
            if (ob == null)
            {
                Plugin.Instance?.Log.LogWarning("Ячейка: ObjectDB ещё не готова — восстановление отложено.");
                return false;
            }

            // Every prefab is resolved before any item is added, so a missing prefab aborts the
            // restore without leaving the blocks partly filled.
            var entries = new List<(CellItem cell, GameObject prefab)>();
            foreach (CellItem ci in pending)
            {
                if (ci == null || string.IsNullOrEmpty(ci.Prefab) || ci.Stack <= 0) continue;
                GameObject prefab = ob.GetItemPrefab(ci.Prefab);
                if (prefab == null)
                {
                    Plugin.Instance?.Log.LogWarning($"Ячейка: префаб '{ci.Prefab}' не найден — восстановление отложено, данные сохранены.");
                    return false;
                }
                entries.Add((ci, prefab));
            }

            _syncPaused = true;
            bool allOk = true;
            try
            {
                foreach (var entry in entries)
                {
                    var itemPrefab = entry.prefab.GetComponent<ItemDrop>();
                    int maxStack = itemPrefab != null ? Math.Max(1, itemPrefab.m_itemData.m_shared.m_maxStackSize) : 1;
                    int added = ItemGrant.AddAll(entry.cell.Stack, maxStack,
                        batch => AddClone(entry.prefab, entry.cell, batch));
                    // AddAll must place the whole saved stack. Any shortfall fails the entire
                    // restore.
                    if (added != entry.cell.Stack)
                    {
                        allOk = false;
                        break;
                    }
                }

                // After a partial restore the blocks are emptied again while sync is still paused,
                // so the saved data stays intact for the next try.
                if (!allOk) ClearAllBlocks();
            }
            finally
            {
                _syncPaused = false;
            }

            if (!allOk)
            {
                Plugin.Instance?.Log.LogWarning("Ячейка: не удалось восстановить содержимое — данные сохранены.");
                return false;
            }

            // Sync runs only after every entry has been added, so the saved layout is rewritten
            // once, from the full state.
            SyncCellToData();
            ResetTimers();
            Plugin.Instance?.Log.LogInfo("Ячейка: содержимое восстановлено по блокам.");
            return true;
        }

        private static bool AddClone(GameObject prefab, CellItem source, int stack)
        {
            var it = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (it == null) return false;

            ItemDrop.ItemData clone = it.m_itemData.Clone();
            clone.m_dropPrefab = prefab;
            clone.m_stack = stack;
            clone.m_quality = Math.Max(1, source.Quality);
            clone.m_variant = Math.Max(0, source.Variant);
            float maxDurability = clone.GetMaxDurability();
            // A negative saved durability means full durability. Other values are clamped to [0,
            // max] of the current item.
            clone.m_durability = source.Durability < 0f ? maxDurability : Mathf.Clamp(source.Durability, 0f, maxDurability);
            clone.m_worldLevel = source.WorldLevel;
            clone.m_crafterID = source.CrafterId;
            clone.m_crafterName = source.CrafterName ?? "";
            clone.m_pickedUp = source.PickedUp;
            clone.m_cheated = source.Cheated;
            clone.m_equipped = false;
            clone.m_customData = source.CustomData != null
                ? new Dictionary<string, string>(source.CustomData)
                : new Dictionary<string, string>();

            // GridX holds the block's start column plus the slot x, as written by SyncCellToData.
            // Resolve splits it back into the block index and the slot.
            CellLayout.Resolve(source.GridX, source.GridY, out int blockIdx, out int slotX, out int slotY);
            Inventory into = GetInventory((CellBlock)blockIdx);

            // 1) Блоки EMC-ячейки: предмет в свой слот своей сетки.
            if (slotX >= 0 && slotY >= 0 && into.GetItemAt(slotX, slotY) == null
                && AddItemAtSlot(into, clone, slotX, slotY)) return true;
            // 2) Свой слот занят или не задан: свободная ячейка того же блока.
            if (AddFirstFree(into, clone)) return true;
            // 3) Блок полон — свободная ячейка блока конвертации.
            return blockIdx != (int)CellBlock.Convert && AddFirstFree(ConvertInventory, clone);
        }

        /// <summary>Первая свободная ячейка сетки инвентаря: слоты по строкам (y внешний).</summary>
        private static bool AddFirstFree(Inventory inv, ItemDrop.ItemData item)
        {
            for (int y = 0; y < 2; y++)
            {
                for (int x = 0; x < 2; x++)
                {
                    if (inv.GetItemAt(x, y) != null) continue;
                    if (AddItemAtSlot(inv, item, x, y)) return true;
                }
            }
            return false;
        }

        private static bool AddItemAtSlot(Inventory inv, ItemDrop.ItemData item, int x, int y)
        {
            if (AddItemAtMethod != null)
            {
                try
                {
                    // The call reports success through its bool result. A null or non-bool result
                    // counts as failure.
                    object res = AddItemAtMethod.Invoke(inv, new object[] { item, item.m_stack, x, y, true });
                    return res is bool b && b;
                }
                catch (Exception ex)
                {
                    Plugin.Instance?.Log.LogWarning($"Ячейка: не удалось положить предмет в слот {x},{y}: {ex.Message}");
                    return false;
                }
            }

            if (AddItemAtPosMethod != null)
            {
                try
                {
                    object res = AddItemAtPosMethod.Invoke(inv, new object[] { item, new Vector2i(x, y) });
                    return res is bool b && b;
                }
                catch (Exception ex)
                {
                    Plugin.Instance?.Log.LogWarning($"Ячейка: не удалось положить предмет в слот {x},{y}: {ex.Message}");
                    return false;
                }
            }

            // The warning is logged once per session, not on every failed placement.
            if (!_addItemAtMissingLogged)
            {
                _addItemAtMissingLogged = true;
                Plugin.Instance?.Log.LogWarning("Ячейка: позиционная укладка Inventory.AddItem не найдена — слоты заполняются автоматически.");
            }
            return false;
        }

        /// <summary>
        /// Перенести содержимое трёх блоков в данные плагина (CellContents).
        /// Позиция — начальный столбец блока в общей раскладке (CellLayout) плюс
        /// координаты слота внутри блока.
        /// </summary>
        private static void SyncCellToData()
        {
            if (_syncPaused) return;

            Plugin plugin = Plugin.Instance;
            if (plugin?.Data == null) return;

            var items = new List<CellItem>();
            foreach (CellBlock b in Enum.GetValues(typeof(CellBlock)))
            {
                Inventory inv = GetInventory(b);
                // This is the inverse of CellLayout.Resolve used on restore. Changing one of them
                // without the other puts restored items in the wrong blocks.
                int startColumn = CellLayout.StartColumn((int)b);
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    items.Add(new CellItem
                    {
                        Prefab = TransmutationService.PrefabName(item),
                        Stack = item.m_stack,
                        Quality = item.m_quality,
                        Variant = item.m_variant,
                        Durability = item.m_durability,
                        WorldLevel = (byte)Math.Max(0, Math.Min(255, item.m_worldLevel)),
                        CrafterId = item.m_crafterID,
                        CrafterName = item.m_crafterName ?? "",
                        PickedUp = item.m_pickedUp,
                        Cheated = item.m_cheated,
                        GridX = startColumn + item.m_gridPos.x,
                        GridY = item.m_gridPos.y,
                        CustomData = item.m_customData != null
                            ? new Dictionary<string, string>(item.m_customData)
                            : new Dictionary<string, string>()
                    });
                }
            }

            // The whole list is replaced on every sync. The saved data is always a full snapshot,
            // never a merge.
            plugin.Data.CellContents = items;
            // Only changes in the stack count are logged, to avoid a log line on every durability
            // tick.
            if (items.Count != _lastSyncedStacks)
            {
                _lastSyncedStacks = items.Count;
                Plugin.Instance?.Log.LogInfo($"Ячейка: содержимое синхронизировано ({items.Count} стеков).");
            }
        }

        private static void Message(string text)
        {
            // HUD errors are swallowed so a message never breaks the caller. The text still goes
            // to the log below.
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);
            }
            catch
            {
            }
            Plugin.Instance?.Log.LogInfo(text);
        }
    }
}
