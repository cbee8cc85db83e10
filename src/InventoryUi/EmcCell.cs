/*
 * Keeps a three-block item store, where each block is its own 2x2 game Inventory. The inventories
 * are created lazily and held in a static array indexed by the CellBlock value. Items enter
 * through MoveItemFromPlayer or through direct drops, which fire each inventory's change callback;
 * that callback returns anything unfit or lying in a locked slot, then writes a snapshot of all
 * blocks into the player data. Tick runs every frame: when it sees a new local player it clears
 * the blocks and rebuilds them from the saved snapshot, retrying every 5 seconds while the object
 * database or a prefab is missing, and otherwise it drives the repair timer and the per-unit
 * extraction countdown. AdvanceSleep replays the same repair and extraction work for time spent
 * asleep. The shared flags _syncPaused, _restorePending and _enforcing keep internal moves from
 * overwriting the saved snapshot or re-entering the change callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using EquivalentExchange.Core;
using EquivalentExchange.Economy;
using HarmonyLib;
using UnityEngine;

namespace EquivalentExchange.InventoryUi
{
    /// <summary>
    /// Ячейка EMC: три независимых блока по 4 слота (2x2). «Кормление» хранит еду. «Ремонт» раз в 30 с чинит
    /// случайный предмет на 1% прочности за EMC. «Извлечение EMC» переводит случайный предмет в EMC за время,
    /// зависящее от веса. Каждый блок принимает только подходящее ему. Содержимое синхронизируется с данными
    /// игрока и восстанавливается при входе в мир. Работает, пока данные игрока доступны.
    /// </summary>
    public static class EmcCell
    {
        /// <summary>Блоки ячейки; каждый независим: свой инвентарь, своя логика тика и своё правило приёма.</summary>
        public enum CellBlock
        {
            /// <summary>
            /// The numeric values 0, 1 and 2 serve as indexes into _blocks, as the block index for
            /// player-data slot counts, and as the input to CellLayout.StartColumn when the save
            /// column is built, so reordering members would remap saved contents to other blocks.
            /// </summary>
            Feed,
            Repair,
            Convert
        }

        /// <summary>
        /// Indexed by (int)CellBlock in GetInventory, so CellLayout.BlockCount must be at least the
        /// number of enum members; BlockOf maps an inventory back to its block by its position in
        /// this array.
        /// </summary>
        private static readonly Inventory[] _blocks = new Inventory[CellLayout.BlockCount];

        /// <summary>
        /// Each of these properties goes through GetInventory, so the first read creates the block
        /// inventory.
        /// </summary>
        public static Inventory FeedInventory => GetInventory(CellBlock.Feed);
        public static Inventory RepairInventory => GetInventory(CellBlock.Repair);
        public static Inventory ConvertInventory => GetInventory(CellBlock.Convert);

        // Ремонт — раз в 30 секунд на 1% прочности
        private const float RepairInterval = 30f;
        private const float ConvertInterval = 30f;
        private const int RepairCostPerUnit = 1;
        private const float RepairDurabilityPerCycle = 1f;
        /// <summary>
        /// Fraction of maximum durability restored per repair cycle: an item with max 200 gains 2
        /// per cycle, or less if fewer points are missing.
        /// </summary>
        private const float RepairFraction = 0.01f;
        /// <summary>
        /// An item counts as damaged only when its durability is below max minus 0.01, so float
        /// rounding after a repair does not keep a practically full item as a candidate.
        /// </summary>
        private const float DamagedEpsilon = 0.01f;

        /// <summary>
        /// The Player object the blocks were last restored for; Tick compares it by reference, so a
        /// new Player instance (entering a world) triggers a clear and a fresh restore.
        /// </summary>
        private static Player _owner;
        // Один предмет в процессе извлечения: единица «ждёт своих секунд»
        private static ItemDrop.ItemData _extractTarget;
        /// <summary>
        /// Seconds left before one unit of _extractTarget is extracted; frame time counts it down
        /// in TickConvert and slept time counts it down in SleepConvert, and picking a new target
        /// resets it to ExtractionSeconds.
        /// </summary>
        private static float _extractRemaining;
        // Предел числа извлечений за один сон
        private const int SleepExtractCycleCap = 43200;
        // Предел числа циклов ремонта за один сон
        private const int SleepCycleCap = 2880;
        /// <summary>
        /// Time.time at which the next repair cycle runs; AdvanceSleep moves it back by the slept
        /// span to count the cycles that were missed.
        /// </summary>
        private static float _nextRepair;
        private static float _nextConvert;
        // Восстановление содержимого отложено (ObjectDB или префабы ещё не готовы) — данные остаются в сохранении
        private static bool _restorePending;
        /// <summary>
        /// Time.time before which a deferred restore is not retried; each attempt pushes it 5
        /// seconds ahead.
        /// </summary>
        private static float _nextRestoreAttempt;
        /// <summary>
        /// Limits the "ObjectDB not ready" warning to one per owner change; Tick resets it.
        /// </summary>
        private static bool _restoreDbWarned;
        /// <summary>
        /// Time.time before which NotifyRestorePending stays silent, giving at most one notice
        /// every 5 seconds.
        /// </summary>
        private static float _nextPendingNotice;
        /// <summary>
        /// While true, SyncCellToData and the change callback do nothing; it is set around bulk
        /// changes (clearing, restoring, enforcement, sleep) so the snapshot is written once after
        /// they finish.
        /// </summary>
        private static bool _syncPaused;
        /// <summary>
        /// Re-entrancy guard: moving items out of a block fires that block's change callback again,
        /// and this flag stops the nested call from enforcing or bouncing a second time.
        /// </summary>
        private static bool _enforcing;
        /// <summary>
        /// Cached reflection handle for the inventory's Changed method, resolved on first use.
        /// </summary>
        private static MethodInfo _inventoryChanged;
        /// <summary>
        /// Prefab names already reported as missing, compared case-insensitively, so each one is
        /// logged once; Tick clears the set on an owner change.
        /// </summary>
        private static readonly HashSet<string> _missingPrefabWarned =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stack count of the last logged sync; it starts at -1 so the first sync always logs, and
        /// later syncs log only when the count changes.
        /// </summary>
        private static int _lastSyncedStacks = -1;

        // Позиционная укладка в слот — позднее связывание: сигнатура зависит от версии игры;
        // вариант с координатами и флагом
        private static readonly MethodInfo AddItemAtMethod = AccessTools.Method(
            typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });

        // Вариант позиционной укладки: AddItem(ItemDrop.ItemData item, Vector2i position) → bool —
        // используется, когда 5-аргументной версии нет
        private static readonly MethodInfo AddItemAtPosMethod = AccessTools.Method(
            typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) });

        /// <summary>
        /// Ensures the warning about a missing positional AddItem is logged only once per session.
        /// </summary>
        private static bool _addItemAtMissingLogged;

        // === ИНВЕНТАРИ БЛОКОВ ЯЧЕЙКИ ===
        //
        // Каждый блок — отдельный инвентарь 2x2, который сохраняется, восстанавливается и очищается
        // независимо от двух остальных.

        /// <summary>
        /// Инвентарь отдельного блока ячейки — сохраняется, восстанавливается, очищается и считается независимо
        /// от двух остальных блоков.
        /// </summary>
        public static Inventory GetInventory(CellBlock block)
        {
            // Creates the block inventory on first request and keeps it for the lifetime of the
            // program; on a player change Tick empties these same inventories rather than
            // replacing them.
            return _blocks[(int)block] ?? (_blocks[(int)block] = CreateBlockInventory(block));
        }

        /// <summary>К какому блоку относится инвентарь (null — не блок custom-ячейки).</summary>
        public static CellBlock? BlockOf(Inventory inv)
        {
            // An inventory not created here, or a block not yet created, gives -1 and therefore
            // null.
            int idx = Array.IndexOf(_blocks, inv);
            return idx < 0 ? (CellBlock?)null : (CellBlock)idx;
        }

        /// <summary>Суммарный вес содержимого всех блоков.</summary>
        public static float TotalWeight
        {
            get
            {
                // Calls GetInventory for every block, so reading the total also creates any block
                // not yet built.
                float total = 0f;
                foreach (CellBlock block in Enum.GetValues(typeof(CellBlock)))
                    total += GetInventory(block).GetTotalWeight();
                return total;
            }
        }

        private static Inventory CreateBlockInventory(CellBlock block)
        {
            // The grid is CellLayout.BlockColumns by BlockRows and is named with BlockName in the
            // current language.
            Inventory inv = new Inventory(BlockName(block), null, CellLayout.BlockColumns, CellLayout.BlockRows);
            // The inventory's m_onChanged delegate is read by reflection and the cell callback is
            // chained after any existing handler; the lambda captures block, so each inventory
            // reports its own block. If the field is not found, direct changes to that block get
            // no enforcement or sync.
            FieldInfo changed = AccessTools.Field(typeof(Inventory), "m_onChanged");
            Action existing = changed?.GetValue(inv) as Action;
            if (changed != null)
                changed.SetValue(inv, (Action)Delegate.Combine(existing, (Action)(() => OnBlockInventoryChanged(block))));
            return inv;
        }

        /// <summary>
        /// Еда — расходуемый предмет с положительным food-здоровьем, выносливостью или эйтром.
        /// </summary>
        public static bool IsFeedable(ItemDrop.ItemData item)
        {
            // Requires the Consumable type and at least one positive food stat; a null item or
            // null shared data gives false.
            return item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                   (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f);
        }

        /// <summary>
        /// Чинится — снаряжение (`m_useDurability` + положительная максимальная прочность).
        /// </summary>
        public static bool IsRepairable(ItemDrop.ItemData item)
        {
            // Both the durability flag and a positive maximum are required, so gear whose maximum
            // durability is 0 is refused.
            return item?.m_shared != null && item.m_shared.m_useDurability && item.GetMaxDurability() > 0f;
        }

        /// <summary>
        /// Годен к извлечению — любой неквестовый предмет с торгуемым EMC-значением в реестре.
        /// </summary>
        public static bool IsConvertible(ItemDrop.ItemData item)
        {
            // Quest items are refused before any price lookup.
            if (item?.m_shared == null || item.m_shared.m_questItem)
                return false;
            EmcRegistry reg = Plugin.Instance?.Registry;
            // The registry is keyed by prefab name; without a plugin or registry nothing is
            // convertible, and a found value must still pass PricingPolicy.IsTradable.
            return reg != null && reg.TryGetValue(TransmutationService.PrefabName(item), out long v) && PricingPolicy.IsTradable(v);
        }

        /// <summary>По критерию блока — или отброс.</summary>
        public static bool Fits(CellBlock block, ItemDrop.ItemData item)
        {
            // Convert and any unlisted value fall to the default branch and use the extraction
            // rule.
            switch (block)
            {
                case CellBlock.Feed:
                    return IsFeedable(item);
                case CellBlock.Repair:
                    return IsRepairable(item);
                default:
                    return IsConvertible(item);
            }
        }

        /// <summary>Причина отказа — что именно не подходит под блок — для сообщения игроку.</summary>
        public static string DescribeRejection(CellBlock block, ItemDrop.ItemData item)
        {
            // The quest-item reason is checked before the block-specific one, so a quest item gets
            // that message whichever block refused it.
            string name = TransmutationService.PrefabName(item);
            if (item?.m_shared != null && item.m_shared.m_questItem)
            {
                return Loc.Fmt(name + " — квестовый предмет, вложение запрещено",
                    name + " is a quest item — depositing is not allowed");
            }

            switch (block)
            {
                case CellBlock.Feed:
                    return Loc.Fmt(name + ": в блок «Кормление» кладётся только еда",
                        name + ": the Feed block accepts only food");
                case CellBlock.Repair:
                    return Loc.Fmt(name + ": в блок «Ремонт» — только снаряжение с прочностью",
                        name + ": the Repair block accepts only gear with durability");
                default:
                    return Loc.Fmt(name + " не имеет EMC и не может быть вложен",
                        name + " has no EMC value and cannot be deposited");
            }
        }

        /// <summary>Сколько слотов открыто в блоке; без доступных данных — 1.</summary>
        public static int UnlockedCount(CellBlock block)
        {
            PlayerEmcData data = Plugin.Instance?.Data;
            // The count comes from player data indexed by block ordinal; while data is missing or
            // unavailable one slot is reported, so the first slot stays usable.
            return data == null || !data.IsAvailable ? 1 : data.GetCellSlotCount((int)block);
        }

        private static int[] UnlockedCounts()
        {
            // Counts are built in enum order because CellSlots.PlanRestore reads them by block
            // number.
            return new[]
            {
                UnlockedCount(CellBlock.Feed), UnlockedCount(CellBlock.Repair), UnlockedCount(CellBlock.Convert)
            };
        }

        public static bool IsSlotUnlocked(CellBlock block, int x, int y)
        {
            // CellSlots.IsUnlocked decides from the block's unlocked count and the in-block
            // coordinates whether that slot is open.
            return CellSlots.IsUnlocked(UnlockedCount(block), x, y);
        }

        /// <summary>Стоимость открытия следующего слота блока; null — открывать больше нечего.</summary>
        public static long? NextUnlockCost(CellBlock block)
        {
            // CellSlots.NextCost looks up the cost for the current count in the configured table;
            // a null result means the block is fully open.
            return CellSlots.NextCost(UnlockedCount(block), CellStockConfig.SlotUnlockCosts);
        }

        // Открыть следующий слот блока за EMC; результат сообщается игроку
        public static bool TryUnlockNextSlot(CellBlock block, out long cost)
        {
            // cost stays 0 on every early exit, including unavailable data and a fully unlocked
            // block.
            cost = 0;
            Plugin plugin = Plugin.Instance;
            if (plugin?.Data == null || !plugin.Data.IsAvailable)
                return false;

            long? next = NextUnlockCost(block);
            if (!next.HasValue)
                return false;
            cost = next.Value;

            // A zero cost unlocks for free; a positive cost must be spent first, so the count is
            // never raised without payment.
            if (cost > 0 && !plugin.TrySpendEmc(cost, out _))
            {
                Message(Loc.Fmt($"Слот: не хватает EMC — нужно {cost} (баланс {plugin.EmcBalance})",
                    $"Slot: not enough EMC — {cost} needed (balance {plugin.EmcBalance})"));
                return false;
            }

            // The new count is written to player data, which every later UnlockedCount and
            // IsSlotUnlocked call reads; the message shows it out of 4 because each block has four
            // slots.
            int newCount = UnlockedCount(block) + 1;
            plugin.Data.SetCellSlotCount((int)block, newCount);
            Message(cost > 0
                ? Loc.Fmt($"Слот открыт: {newCount}/4 в блоке «{BlockName(block)}» (−{cost} EMC)",
                    $"Slot unlocked: {newCount}/4 in the \"{BlockName(block)}\" block (−{cost} EMC)")
                : Loc.Fmt($"Слот открыт: {newCount}/4 в блоке «{BlockName(block)}»",
                    $"Slot unlocked: {newCount}/4 in the \"{BlockName(block)}\" block"));
            return true;
        }

        /// <summary>Есть ли в блоке кормления еда.</summary>
        public static bool HasFeedItems()
        {
            // The food rule is checked per item, so the result is true only when at least one
            // stack in the Feed block is food.
            foreach (var item in FeedInventory.GetAllItems())
                if (IsFeedable(item)) return true;
            return false;
        }

        public static string BlockName(CellBlock block)
        {
            switch (block)
            {
                case CellBlock.Feed:
                    return Loc.Tr("Кормление", "Feed");
                case CellBlock.Repair:
                    return Loc.Tr("Ремонт", "Repair");
                default:
                    return Loc.Tr("Извлечение EMC", "EMC Extraction");
            }
        }

        /// <summary>Короткая подсказка-описание для блока.</summary>
        public static string BlockHint(CellBlock block)
        {
            switch (block)
            {
                case CellBlock.Feed:
                    return Loc.Tr("Раз в минуту съедает одну единицу еды из блока за 1 EMC.",
                        "Eats one food item from the block once a minute for 1 EMC.");
                case CellBlock.Repair:
                    return Loc.Tr("Раз в 30 секунд чинит один случайный предмет из блока на 1% прочности. Цена — 1% стоимости целого предмета за каждый восстановленный процент, минимум 1 EMC. Надетое не чинится.",
                        "Every 30 seconds repairs one random item in the block by 1% durability. Costs 1% of the intact item's value per restored percent, min 1 EMC. Equipped gear is not repaired.");
                default:
                    return Loc.Tr("Извлекает EMC по одному предмету: случайный кандидат, время — по весу единицы (от 2 с). Работает и при закрытой панели.",
                        "Extracts EMC one item at a time: a random candidate, duration scales with unit weight (min 2 s). Works while the panel is closed.");
            }
        }

        // === ПЕРЕСЫЛКА ИЗ/В ИНВЕНТАРЬ ИГРОКА ===

        /// <summary>
        /// Положить предмет из инвентаря игрока в блок ячейки: сперва дополнить такие же стеки, затем первый
        /// свободный открытый слот; при отказе — сообщение с причиной.
        /// </summary>
        public static bool MoveItemFromPlayer(Inventory playerInv, CellBlock block, ItemDrop.ItemData item, bool announce = true)
        {
            // A missing player inventory or item moves nothing and shows no message.
            if (playerInv == null || item == null)
                return false;

            // While a restore is pending, deposits are refused, because syncing now would
            // overwrite the saved snapshot that the restore still needs.
            if (_restorePending)
            {
                if (announce)
                    NotifyRestorePending();
                return false;
            }

            if (!Fits(block, item))
            {
                if (announce)
                    Message(DescribeRejection(block, item));
                return false;
            }

            Inventory blockInv = GetInventory(block);
            string prefab = TransmutationService.PrefabName(item);
            // The stack limit is at least 1, so an item with a zero maximum stack still moves one
            // stack at a time.
            int maxStack = Math.Max(1, item.m_shared.m_maxStackSize);
            bool dirty = false;
            // 1) Дополнить имеющиеся стеки того же вида в открытых слотах блока (максимум до стека)
            foreach (ItemDrop.ItemData existing in blockInv.GetAllItems().ToList())
            {
                // After a partial removal the loop reads item.m_stack again as the remainder, and
                // it stops once nothing is left.
                if (item.m_stack <= 0)
                    break;
                if (existing.m_stack >= maxStack)
                    continue;
                // Stacks in locked slots are never topped up, so items are not added where
                // enforcement would bounce them.
                if (!IsSlotUnlocked(block, existing.m_gridPos.x, existing.m_gridPos.y))
                    continue;
                if (!string.Equals(TransmutationService.PrefabName(existing), prefab, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Разное качество или уровень мира — отдельный стек
                if (existing.m_quality != item.m_quality || existing.m_worldLevel != item.m_worldLevel)
                    continue;

                // Takes only what fits: with a max stack of 50, an existing 42 and an incoming 20,
                // eight units move and 12 remain for the next stack or a free slot.
                int canTake = Math.Min(maxStack - existing.m_stack, item.m_stack);
                // Сперва изъять, затем нарастить: иначе при отказе изъятия стек задублируется
                if (!playerInv.RemoveItem(item, canTake))
                    break;
                // The existing stack is enlarged directly rather than through AddItem, so dirty is
                // what triggers the single sync at the end.
                existing.m_stack += canTake;
                dirty = true;
            }

            // 2) Остаток — в первый свободный открытый слот
            if (item.m_stack > 0)
            {
                bool placed = false;
                // Slots are scanned row by row, left to right, and the first open empty slot takes
                // the whole remainder.
                for (int y = 0; y < CellLayout.BlockRows && !placed; y++)
                {
                    for (int x = 0; x < CellLayout.BlockColumns && !placed; x++)
                    {
                        if (!IsSlotUnlocked(block, x, y) || blockInv.GetItemAt(x, y) != null)
                            continue;
                        // The entire remainder goes into one slot; moving into a slot does not
                        // split a stack.
                        int amount = item.m_stack;
                        // Изъять ДО укладки в слот: иначе при отказе укладки остаток оставался бы в обоих инвентарях
                        if (!playerInv.RemoveItem(item, amount))
                            break;
                        // The stack count is set back to the removed amount before the same item
                        // object is placed in the block.
                        item.m_stack = amount;
                        // Укладка в слот через позиционный AddItem игры, при неудаче — обычный AddItem;
                        // не вышло — предмет возвращается игроку
                        if (AddItemAtSlot(blockInv, item, x, y) || blockInv.AddItem(item))
                        {
                            placed = true;
                            dirty = true;
                        }
                        else
                        {
                            // If placement fails, the item goes back to the player's inventory and
                            // the scan goes on to the next free slot, where it is removed and
                            // tried again.
                            playerInv.AddItem(item);
                        }
                    }
                }

                // The "no space" message appears only when nothing moved at all; a partial top-up
                // that leaves a remainder with the player stays silent.
                if (!placed && !dirty && announce)
                {
                    // When another slot can still be unlocked, the message names its price;
                    // otherwise it simply reports that the block is full.
                    long? cost = NextUnlockCost(block);
                    Message(cost.HasValue
                        ? Loc.Fmt($"В блоке «{BlockName(block)}» нет открытых свободных слотов — откройте следующий за {cost.Value} EMC.",
                            $"No unlocked free slots in the \"{BlockName(block)}\" block — unlock the next one for {cost.Value} EMC.")
                        : Loc.Fmt("В блоке «" + BlockName(block) + "» нет свободного места.",
                            "No free space in the \"" + BlockName(block) + "\" block."));
                }
            }

            if (dirty)
                SyncCellToData();
            return dirty;
        }

        /// <summary>Вернуть предмет блока в инвентарь игрока.</summary>
        private static void ReturnToPlayer(CellBlock block, ItemDrop.ItemData item)
        {
            Inventory player = Player.m_localPlayer?.GetInventory();
            if (player == null)
                return;
            // Uses the game's own move, which may leave the item in the block when the player's
            // inventory is full.
            player.MoveItemToThis(GetInventory(block), item);
        }

        /// <summary>Все предметы блока — обратно в инвентарь игрока.</summary>
        private static void BounceAllItems(CellBlock block)
        {
            Inventory player = Player.m_localPlayer?.GetInventory();
            if (player == null)
                return;
            Inventory blockInv = GetInventory(block);

            // Iterates over a copy because each move removes the item from the block during the
            // loop.
            foreach (ItemDrop.ItemData item in blockInv.GetAllItems().ToList())
                player.MoveItemToThis(blockInv, item);
        }

        private static void NotifyRestorePending()
        {
            // Throttled so repeated deposit attempts during a pending restore show at most one
            // message every 5 seconds.
            if (Time.time < _nextPendingNotice)
                return;
            _nextPendingNotice = Time.time + 5f;
            Message(Loc.Tr("Ячейка: восстановление содержимого не завершено — вложение временно недоступно.",
                "Cell: content restore is not finished — depositing is temporarily unavailable."));
        }

        /// <summary>Неподходящее блоку или лежащее в закрытом слоте — обратно в инвентарь с сообщением.</summary>
        private static void EnforceBlockRules(CellBlock block)
        {
            Inventory player = Player.m_localPlayer?.GetInventory();
            if (player == null)
                return;
            Inventory blockInv = GetInventory(block);

            // Iterates over a copy because returning items changes the block during the loop.
            foreach (ItemDrop.ItemData item in blockInv.GetAllItems().ToList())
            {
                // Предмет в закрытом слоте возвращается в инвентарь, даже если под правило блока подходит
                bool unlocked = IsSlotUnlocked(block, item.m_gridPos.x, item.m_gridPos.y);
                // An item stays only if it both fits the block and lies in an unlocked slot.
                if (Fits(block, item) && unlocked)
                    continue;

                // The name is taken before the move so it can still be used in the message
                // afterwards.
                string name = TransmutationService.PrefabName(item);
                player.MoveItemToThis(blockInv, item);
                // If the player's inventory had no room, the item stays in the block and no
                // message is shown; it is checked again on the next change.
                bool returned = !blockInv.ContainsItem(item);
                if (returned)
                    Message(unlocked
                        ? Loc.Fmt($"{name}: предмет не подходит блоку «{BlockName(block)}» — возвращён",
                            $"{name}: item does not belong to the \"{BlockName(block)}\" block — returned")
                        : Loc.Fmt($"{name}: слот закрыт — предмет возвращён в инвентарь",
                            $"{name}: the slot is locked — the item was returned to your inventory"));
            }
        }

        private static void OnBlockInventoryChanged(CellBlock block)
        {
            // Bulk operations set _syncPaused, and every change callback fired during them is
            // ignored here.
            if (_syncPaused)
                return;

            // Содержимое ещё не восстановлено — любое добавление возвращается игроку:
            // синхронизация сейчас затёрла бы сохранённое содержимое
            if (_restorePending)
            {
                // The bounce itself fires this callback again; _enforcing makes that nested call
                // return without bouncing or notifying a second time.
                if (!_enforcing && Player.m_localPlayer != null)
                {
                    _enforcing = true;
                    try
                    {
                        BounceAllItems(block);
                    }
                    finally
                    {
                        _enforcing = false;
                    }
                    NotifyRestorePending();
                }
                return;
            }

            // Enforcement runs with sync paused so each removal does not write a snapshot; the
            // single sync below records the final state.
            if (!_enforcing && Player.m_localPlayer != null)
            {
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
            // The next repair is scheduled 30 seconds from now, and any extraction in progress is
            // dropped so a fresh candidate is picked.
            _nextRepair = Time.time + RepairInterval;
            _extractTarget = null;
            _extractRemaining = 0f;
        }

        /// <summary>Каждый кадр: проверить смену игрока, довести отложенное восстановление и крутить таймеры ремонта и извлечения.</summary>
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Nothing runs while there is no local player or the player is dead, including restore
            // and timers.
            if (player == null || player.IsDead())
                return;

            // Новый игрок (вход в мир) — восстановить содержимое из сохранения
            if (!ReferenceEquals(_owner, player))
            {
                // A new owner is accepted only once player data is available, so this check
                // repeats every frame until then.
                if (Plugin.Instance?.Data?.IsAvailable != true)
                    return;

                _owner = player;
                Plugin.Instance?.Log.LogInfo("Ячейка: перезаход — восстановление содержимого из файла.");

                // The warning limiters are reset so missing prefabs and a missing ObjectDB are
                // reported again for the new player.
                _missingPrefabWarned.Clear();
                _restoreDbWarned = false;

                // Clearing is done with sync paused; otherwise the now-empty blocks would
                // overwrite the saved snapshot before the restore reads it.
                _syncPaused = true;
                try
                {
                    ClearAllBlocks();
                }
                finally
                {
                    _syncPaused = false;
                }

                // On failure the saved CellContents stays intact, because SyncCellToData refuses
                // to write while _restorePending is set; a retry is scheduled 5 seconds later.
                if (!ApplyPending(Plugin.Instance?.Data?.CellContents))
                {
                    _restorePending = true;
                    _nextRestoreAttempt = Time.time + 5f;
                    Plugin.Instance?.Log.LogWarning("Ячейка: восстановление отложено — данные сохранены.");
                    return;
                }

                _restorePending = false;

                // Лимит слотов в блоке мог уменьшиться — излишек вернуть в инвентарь ДО первой синхронизации
                EnforceAllBlocks();
                // The snapshot is written only after enforcement, so items returned to the player
                // are no longer recorded in the cell.
                SyncCellToData();
                ResetTimers();
            }
            else if (_restorePending && Time.time >= _nextRestoreAttempt)
            {
                _nextRestoreAttempt = Time.time + 5f;
                _enforcing = true;
                try
                {
                    foreach (CellBlock block in Enum.GetValues(typeof(CellBlock)))
                        BounceAllItems(block);
                }
                finally
                {
                    _enforcing = false;
                }

                // The restore is retried only when every block is empty; if the player's inventory
                // was too full to take stray items back, the retry waits another 5 seconds.
                if (AllBlocksEmpty())
                {
                    // The flag is cleared before ApplyPending because its own SyncCellToData would
                    // otherwise do nothing; it is set again if the attempt fails.
                    _restorePending = false;
                    if (ApplyPending(Plugin.Instance?.Data?.CellContents))
                    {
                        EnforceAllBlocks();
                    }
                    else
                    {
                        _restorePending = true;
                    }
                }
            }

            // Repair and extraction stay stopped until the restore has finished.
            if (_restorePending)
                return;

            Plugin plugin = Plugin.Instance;
            if (plugin?.Data == null || !plugin.Data.IsAvailable)
                return;

            float now = Time.time;

            // At most one repair cycle per frame; the next one is scheduled from now, so idle time
            // while awake is not caught up.
            if (now >= _nextRepair)
            {
                _nextRepair = now + RepairInterval;
                RepairGear(plugin);
            }

            // Extraction advances by this frame's duration on every tick, whether or not the panel
            // is open.
            TickConvert(plugin, Time.deltaTime);
        }

        // === ИЗВЛЕЧЕНИЕ EMC ===
        //
        // Предметы блока «Извлечение EMC» по одному переводятся в EMC; время на единицу зависит от её веса.

        private static float ExtractionSeconds(ItemDrop.ItemData item)
        {
            // A missing item or missing shared data counts as weight 0; ExtractTime.ForUnit turns
            // the weight into seconds using the configured per-weight rate and minimum.
            float weight = item?.m_shared?.m_weight ?? 0f;
            return ExtractTime.ForUnit(weight, CellStockConfig.ExtractSecondsPerWeight,
                CellStockConfig.ExtractMinSeconds);
        }

        /// <summary>Случайный предмет блока — или null.</summary>
        private static ItemDrop.ItemData PickExtractCandidate()
        {
            List<ItemDrop.ItemData> items = ConvertInventory.GetAllItems();
            // Random.Range with int arguments excludes the upper bound, so every index from 0 to
            // Count-1 can be drawn.
            return items.Count == 0 ? null : items[UnityEngine.Random.Range(0, items.Count)];
        }

        /// <summary>
        /// Отсчёт времени текущего предмета; по истечении — извлечь одну единицу и начислить EMC.
        /// </summary>
        private static void TickConvert(Plugin plugin, float dt)
        {
            // Предмет мог исчезнуть сторонним путём (например, забран игроком) — кандидат сменится
            if (_extractTarget != null && !ConvertInventory.ContainsItem(_extractTarget))
                _extractTarget = null;

            if (_extractTarget == null)
            {
                // A new candidate is drawn at random from all stacks, and its countdown is fixed
                // from the weight of one unit at the moment it is chosen.
                _extractTarget = PickExtractCandidate();
                if (_extractTarget == null)
                    return;
                _extractRemaining = ExtractionSeconds(_extractTarget);
            }

            _extractRemaining -= dt;
            // Any overshoot below zero is discarded; the next unit starts a full countdown of its
            // own.
            if (_extractRemaining <= 0f)
            {
                ItemDrop.ItemData slot = _extractTarget;
                // The target is cleared before extraction, so the next tick draws again at random,
                // even when this stack still has units left.
                _extractTarget = null;
                if (TryExtractOne(plugin, slot, out long gain))
                {
                    plugin.AddEmc(gain);
                    // The item's display name is localized at message time and shown with the EMC
                    // gained.
                    Message($"{Localize(slot.m_shared.m_name)} → +{gain} EMC");
                }
            }
        }

        /// <summary>
        /// Одна единица предмета → EMC по цене продажи. Предмет без торгуемой стоимости или квестовый
        /// возвращается игроку, и тогда результат — false.
        /// </summary>
        private static bool TryExtractOne(Plugin plugin, ItemDrop.ItemData slot, out long gain)
        {
            gain = 0;
            string prefab = TransmutationService.PrefabName(slot);

            // Считать только по достоверной стоимости; при её отсутствии — вернуть в инвентарь
            if (!plugin.Registry.TryGetValue(prefab, out long value) || !PricingPolicy.IsTradable(value) ||
                slot.m_shared.m_questItem)
            {
                ReturnToPlayer(CellBlock.Convert, slot);
                return false;
            }

            // ItemPricing.SellValue prices the item from the registry with the plugin's sell
            // multiplier.
            gain = ItemPricing.SellValue(slot, plugin.Registry, plugin.SellPriceMultiplier);
            if (gain <= 0)
            {
                // Нулевая цена — вложение не тратится впустую
                gain = 0;
                ReturnToPlayer(CellBlock.Convert, slot);
                return false;
            }
            // Only one unit is removed per successful extraction.
            ConvertInventory.RemoveItem(slot, 1);
            return true;
        }

        /// <summary>Пусты ли все три блока.</summary>
        private static bool AllBlocksEmpty()
        {
            // Stops at the first block holding any item.
            foreach (CellBlock b in Enum.GetValues(typeof(CellBlock)))
                if (GetInventory(b).GetAllItems().Count > 0) return false;
            return true;
        }

        private static void ClearAllBlocks()
        {
            // Callers pause sync around this, because each removal fires the block's change
            // callback.
            foreach (CellBlock b in Enum.GetValues(typeof(CellBlock)))
            {
                Inventory inv = GetInventory(b);
                foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList())
                    inv.RemoveItem(item, item.m_stack);
            }
        }

        private static void EnforceAllBlocks()
        {
            // Runs the per-block return of unfit or locked-slot items for Feed, Repair and Convert
            // in turn.
            foreach (CellBlock b in Enum.GetValues(typeof(CellBlock)))
                EnforceBlockRules(b);
        }

        /// <summary>Чинит случайный повреждённый предмет блока на 1% прочности за EMC.</summary>
        private static void RepairGear(Plugin plugin)
        {
            // Only repairable, damaged and priced items become candidates, so full or unpriced
            // gear never uses up a cycle.
            var candidates = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in RepairInventory.GetAllItems())
            {
                if (!IsRepairable(item))
                    continue;
                if (item.m_durability >= item.GetMaxDurability() - DamagedEpsilon)
                    continue; // целый — чинить нечего; не занимает тик
                if (ItemPricing.FullValue(item, plugin.Registry) <= 0)
                    continue; // предмет без цены — не занимает тик
                candidates.Add(item);
            }

            if (candidates.Count == 0)
                return;

            ItemDrop.ItemData target = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            float max = target.GetMaxDurability();
            // The restored amount is capped at the missing durability: with max 100 and durability
            // 99.5, 0.5 is restored rather than 1.
            float restored = Mathf.Min(max * RepairFraction, max - target.m_durability);
            // The cost comes from RepairCost.FromRestoredValue, using the intact item's full
            // value, the points restored and the maximum.
            long cost = RepairCost.FromRestoredValue(ItemPricing.FullValue(target, plugin.Registry), restored, max);

            // When the spend fails, durability is left untouched, and the next attempt comes after
            // another full interval.
            if (!plugin.TrySpendEmc(cost, out _))
            {
                Message(Loc.Fmt($"Ремонт: не хватает EMC — нужно {cost} (баланс {plugin.EmcBalance})",
                    $"Repair: not enough EMC — {cost} needed (balance {plugin.EmcBalance})"));
                return; // EMC не списан — прочность не меняется
            }

            // Durability is changed on the field directly, which fires no inventory callback, so
            // the snapshot is synced explicitly.
            target.m_durability = Mathf.Min(max, target.m_durability + max * RepairFraction);
            SyncCellToData();

            // Shown with at most one decimal in invariant culture: 0.5 becomes "0.5" and 2 becomes
            // "2".
            string restoredText = restored.ToString("0.#", CultureInfo.InvariantCulture);
            string itemName = Localize(target.m_shared.m_name);
            Message(Loc.Fmt($"Ремонт: {itemName} +{restoredText} прочности (−{cost} EMC)",
                $"Repair: {itemName} +{restoredText} durability (−{cost} EMC)"));
        }

        private static void RefreshInventoryUi(Inventory inventory)
        {
            try
            {
                _inventoryChanged ??= AccessTools.Method(typeof(Inventory), "Changed");
                _inventoryChanged?.Invoke(inventory, new object[] { false, false });
            }
            catch (Exception ex)
            {
                Plugin.Instance?.Log.LogWarning("Не удалось обновить UI после ремонта: " + ex.Message);
            }
        }

        // === СОН ===

        /// <summary>
        /// Время сна засчитывается в таймеры ремонта и извлечения: пропущенные циклы ремонта выполняются
        /// разом в пределах баланса EMC, извлечение идёт по накопленному времени.
        /// </summary>
        internal static void AdvanceSleep(double seconds)
        {
            Player player = Player.m_localPlayer;
            Plugin plugin = Plugin.Instance;
            if (player == null || player.IsDead())
                return;
            if (plugin?.Data == null || !plugin.Data.IsAvailable)
                return;
            // Sleep is skipped before the restore has finished or before the current player has
            // been adopted by Tick.
            if (_restorePending || !ReferenceEquals(_owner, player))
                return; // блоки ещё не восстановлены — извлечение по ним не начислило бы EMC
            if (seconds < 1.0)
                return;

            // The credited span is capped at 86400 seconds, one day, however long the reported
            // sleep.
            float span = (float)Math.Min(seconds, 86400.0);
            float now = Time.time;

            // Ремонт — все пропущенные за сон циклы
            _nextRepair -= span;
            int cycles = 0;
            while (_nextRepair <= now && cycles < SleepCycleCap)
            {
                cycles++;
                _nextRepair += RepairInterval;
            }

            // If the cycle cap stopped the loop early, the deadline is placed one interval after
            // now instead of staying in the past.
            if (_nextRepair <= now)
                _nextRepair = now + RepairInterval;

            // Returns early when no repair cycles are due and the Convert block is empty.
            if (cycles <= 0 && ConvertInventory.GetAllItems().Count == 0)
                return; // ни ремонта, ни извлечения

            // Extraction runs before repair, with sync paused for both, and one snapshot is
            // written after them.
            _syncPaused = true;
            try
            {
                SleepConvert(plugin, span);
                if (cycles > 0)
                    SleepRepair(plugin, cycles);
            }
            finally
            {
                _syncPaused = false;
            }

            SyncCellToData();
        }

        private static void SleepConvert(Plugin plugin, float seconds)
        {
            float remaining = seconds;
            long gain = 0;
            int taken = 0;
            // Items whose extraction failed are kept out of later draws in this sleep, since a
            // returned item can stay in the block when the player's inventory is full.
            var skipped = new HashSet<ItemDrop.ItemData>();
            // Caps the number of loop passes at SleepExtractCycleCap as a bound on work per sleep.
            int safety = 0;
            while (remaining > 0f && safety++ < SleepExtractCycleCap)
            {
                // Предмет мог исчезнуть сторонним путём — кандидат сменится
                if (_extractTarget != null && !ConvertInventory.ContainsItem(_extractTarget))
                    _extractTarget = null;

                if (_extractTarget == null)
                {
                    var candidates = ConvertInventory.GetAllItems().ToList();
                    candidates.RemoveAll(s => skipped.Contains(s));
                    if (candidates.Count == 0)
                        break;
                    _extractTarget = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                    _extractRemaining = ExtractionSeconds(_extractTarget);
                }

                // When the remaining sleep time is shorter than the current countdown, the
                // countdown is reduced and kept, so awake ticking continues from there.
                if (remaining < _extractRemaining)
                {
                    _extractRemaining -= remaining;
                    break;
                }

                // The unit's full time is charged against the sleep budget: with 10 seconds left
                // and a 4-second unit, 6 seconds remain for the next draw.
                remaining -= _extractRemaining;
                ItemDrop.ItemData slot = _extractTarget;
                _extractTarget = null;
                if (TryExtractOne(plugin, slot, out long got))
                {
                    gain += got;
                    taken++;
                }
                else
                {
                    skipped.Add(slot); // невозможный предмет (нет в реестре / не оценён)
                }
            }

            // With nothing extracted, no EMC is added and no message is shown.
            if (taken <= 0)
                return;

            // EMC is credited in one call for the total of all units extracted during the sleep.
            plugin.AddEmc(gain);
            Message(Loc.Fmt($"Сон: извлечено {taken} предметов → +{gain} EMC",
                $"Sleep: extracted {taken} items → +{gain} EMC"));
        }

        private static void SleepRepair(Plugin plugin, int cycles)
        {
            // The balance is read once; the repair costs are summed against it and then charged in
            // a single TrySpendEmc at the end.
            long balance = plugin.EmcBalance;
            long spent = 0;
            int steps = 0;
            bool brokeOff = false;

            // Исходная прочность каждого отремонтированного предмета запоминается: если списание EMC
            // не пройдёт — точный откат
            var changed = new Dictionary<ItemDrop.ItemData, float>();
            for (int i = 0; i < cycles; i++)
            {
                var candidates = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData item in RepairInventory.GetAllItems())
                {
                    // Candidates use the same filter as RepairGear and are rebuilt each cycle, so
                    // an item that becomes full drops out.
                    if (!IsRepairable(item) || item.m_durability >= item.GetMaxDurability() - DamagedEpsilon)
                        continue;
                    if (ItemPricing.FullValue(item, plugin.Registry) <= 0)
                        continue; // предмет без цены — не занимает цикл
                    candidates.Add(item);
                }
                if (candidates.Count == 0)
                    break;

                ItemDrop.ItemData target = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                float max = target.GetMaxDurability();
                float restored = Mathf.Min(max * RepairFraction, max - target.m_durability);
                long cost = RepairCost.FromRestoredValue(
                    ItemPricing.FullValue(target, plugin.Registry), restored, max);
                // Stops before the summed cost would exceed the balance read at the start;
                // brokeOff marks that EMC ran out.
                if (spent + cost > balance)
                {
                    brokeOff = true;
                    break;
                }

                if (!changed.ContainsKey(target))
                    changed[target] = target.m_durability;
                spent += cost;
                // The new durability is applied at once so the next cycle's candidate list sees
                // it, and it is reverted if the final spend fails.
                target.m_durability = Mathf.Min(max, target.m_durability + max * RepairFraction);
                steps++;
            }

            // When no cycle ran, a message is shown only if the stop was caused by a lack of EMC.
            if (steps <= 0)
            {
                if (brokeOff)
                    Message(Loc.Tr("Сон: ремонт не шёл — не хватает EMC", "Sleep: no repair — not enough EMC"));
                return;
            }

            // Списание не прошло — откат прочности
            if (!plugin.TrySpendEmc(spent, out _))
            {
                foreach (var kv in changed)
                    kv.Key.m_durability = kv.Value;
                return;
            }

            // The count is of distinct items repaired, not of cycles; one item repaired five times
            // counts once.
            Message(Loc.Fmt($"Сон: ремонт {changed.Count} предметов, −{spent} EMC",
                $"Sleep: repaired {changed.Count} items, −{spent} EMC")
                + (brokeOff ? Loc.Tr(" (EMC не хватило на всю ночь)", " (EMC ran out during the night)") : ""));
        }

        internal static string Localize(string token)
        {
            try
            {
                // Falls back to the raw token when the localization instance is missing or throws.
                return Localization.instance != null ? Localization.instance.Localize(token) : token;
            }
            catch
            {
                return token;
            }
        }

        // === ВОССТАНОВЛЕНИЕ СОДЕРЖИМОГО ===

        /// <summary>
        /// Восстановить содержимое из сохранения: каждая запись — в свой блок и слот. Не готова ObjectDB или не
        /// найден префаб — восстановление откладывается, данные остаются в сохранении. То, что не помещается в
        /// открытые слоты, выбрасывается перед игроком. Возвращает true, если восстановление выполнено.
        /// </summary>
        private static bool ApplyPending(List<CellItem> pending)
        {
            // A null or empty saved list counts as a completed restore.
            if (pending == null || pending.Count == 0)
                return true;

            Player player = Player.m_localPlayer;
            // With no local player there is nowhere to eject overflow, so the restore is deferred.
            if (player == null)
                return false;
            ObjectDB db = ObjectDB.instance;
            if (db == null) // база объектов ещё не готова — отложить
            {
                if (!_restoreDbWarned)
                {
                    _restoreDbWarned = true;
                    Plugin.Instance?.Log.LogWarning("Ячейка: ObjectDB ещё не готова — восстановление отложено.");
                }
                return false;
            }

            // Префаб (и обязательный ItemDrop) проверяется ДО любой записи: неизвестный префаб откладывает всё
            var resolved = new List<(CellItem item, GameObject prefab)>();
            foreach (CellItem ci in pending)
            {
                if (ci == null || string.IsNullOrEmpty(ci.Prefab) || ci.Stack <= 0)
                    continue;
                GameObject prefab = db.GetItemPrefab(ci.Prefab);
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                {
                    // HashSet.Add returns false for a name already present, so each missing prefab
                    // is logged only once.
                    if (_missingPrefabWarned.Add(ci.Prefab))
                        Plugin.Instance?.Log.LogWarning(
                            $"Ячейка: префаб '{ci.Prefab}' не найден или без ItemDrop — восстановление отложено, данные сохранены.");
                    return false;
                }
                resolved.Add((ci, prefab));
            }

            int ejected = 0;
            // Sync is paused while clones are added, so the callbacks do not write half-restored
            // snapshots.
            _syncPaused = true;
            try
            {
                foreach ((CellItem item, GameObject prefab) in resolved)
                {
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData?.m_shared;
                    // The saved stack is split by the prefab's maximum stack size, which is at
                    // least 1.
                    int maxStack = shared != null ? Math.Max(1, shared.m_maxStackSize) : 1;

                    // ItemGrant.AddAll is given the saved count, the maximum stack and AddClone as
                    // the per-batch adder, and its return is taken as the number of units placed.
                    int added = ItemGrant.AddAll(item.Stack, maxStack, amount => AddClone(prefab, item, amount));
                    int remaining = item.Stack - added;

                    // Whatever could not be placed is dropped in front of the player and counted
                    // for the summary message.
                    if (remaining > 0)
                    {
                        EjectBeforePlayer(player, prefab, item, remaining, maxStack);
                        ejected += remaining;
                        Plugin.Instance?.Log.LogInfo($"Ячейка: закрытый слот — {item.Prefab} x{remaining} выброшен перед игроком.");
                    }
                }
            }
            finally
            {
                _syncPaused = false;
            }

            // The new snapshot leaves out ejected items, so they are not restored again on the
            // next login.
            SyncCellToData();
            ResetTimers();
            if (ejected > 0)
                Message(Loc.Fmt($"Ячейка: {ejected} предм. из закрытых слотов выброшено перед вами — откройте слоты кнопкой «+»",
                    $"Cell: {ejected} item(s) from locked slots were dropped in front of you — unlock slots with the \"+\" button"));
            Plugin.Instance?.Log.LogInfo("Ячейка: содержимое восстановлено по блокам.");
            return true;
        }

        /// <summary>
        /// Положить клон записи в блок по плану восстановления: в искомый слот или в первый свободный открытый.
        /// Отказ — false.
        /// </summary>
        private static bool AddClone(GameObject prefab, CellItem source, int stack)
        {
            // CellSlots.PlanRestore uses the unlocked counts and the saved grid position to choose
            // eject, the exact slot, or any free slot, together with the block and the in-block
            // coordinates.
            CellSlots.RestoreAction how = CellSlots.PlanRestore(UnlockedCounts(), source,
                out int block, out int x, out int y);
            if (how == CellSlots.RestoreAction.Eject)
                return false;

            ItemDrop.ItemData clone = CloneItem(prefab, source, stack);
            if (clone == null)
                return false;

            Inventory target = GetInventory((CellBlock)block);
            if (how == CellSlots.RestoreAction.Slot)
            {
                // Только в искомый пустой слот
                if (target.GetItemAt(x, y) == null && AddItemAtSlot(target, clone, x, y))
                    return true;
                // When the saved slot is taken or the placement fails, a free slot is used only if
                // no positional AddItem exists; otherwise the batch is reported as not placed and
                // is ejected.
                return AddItemAtMethod == null && AddItemAtPosMethod == null && AddFirstFree(target, clone);
            }
            return AddFirstFree(target, clone);
        }

        /// <summary>Клон префаба с состоянием из записи.</summary>
        private static ItemDrop.ItemData CloneItem(GameObject prefab, CellItem source, int stack)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
                return null;

            // Starts from the prefab's item data and overwrites it with the saved state below.
            ItemDrop.ItemData clone = drop.m_itemData.Clone();
            clone.m_dropPrefab = prefab;
            clone.m_stack = stack;
            // Quality is at least 1 and variant at least 0, whatever the saved values were.
            clone.m_quality = Math.Max(1, source.Quality);
            clone.m_variant = Math.Max(0, source.Variant);
            float max = clone.GetMaxDurability();
            // A negative saved durability means full; other values are clamped to the range 0 to
            // max, so 150 with a max of 100 becomes 100.
            clone.m_durability = source.Durability < 0f ? max : Mathf.Clamp(source.Durability, 0f, max);
            clone.m_worldLevel = source.WorldLevel;
            clone.m_crafterID = source.CrafterId;
            clone.m_crafterName = source.CrafterName ?? "";
            clone.m_pickedUp = source.PickedUp;
            clone.m_cheated = source.Cheated;
            // Restored items are never marked equipped, because they sit in the cell rather than
            // on the player.
            clone.m_equipped = false;
            // Собственная копия словаря — без общей ссылки с записью
            clone.m_customData = source.CustomData != null
                ? new Dictionary<string, string>(source.CustomData)
                : new Dictionary<string, string>();
            // DurabilityTuning.Migrate runs on the fully built clone; SyncCellToData calls
            // DurabilityTuning.Stamp before saving.
            DurabilityTuning.Migrate(clone);
            return clone;
        }

        /// <summary>Выбросить перед игроком стеками не больше максимального размера.</summary>
        private static void EjectBeforePlayer(Player player, GameObject prefab, CellItem source, int amount, int maxStack)
        {
            // Dropped in batches of at most maxStack; a batch whose clone or drop fails reports
            // false to ItemGrant.AddAll.
            ItemGrant.AddAll(amount, maxStack, batch =>
            {
                ItemDrop.ItemData item = CloneItem(prefab, source, batch);
                if (item == null)
                    return false;

                // Spawns one unit ahead of and one unit above the player, facing the player's
                // direction.
                ItemDrop dropped = ItemDrop.DropItem(item, batch,
                    player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
                if (dropped == null)
                    return false;
                dropped.OnPlayerDrop();

                Rigidbody body = dropped.GetComponent<Rigidbody>();
                if (body != null)
                {
                    // Items weighing 300 or more are pushed at 0.5 instead of 5 along
                    // forward-and-up, plus random jitter of up to 0.6 in any direction.
                    float speed = item.GetWeight() >= 300f ? 0.5f : 5f;
                    body.linearVelocity = (player.transform.forward + Vector3.up) * speed + UnityEngine.Random.insideUnitSphere * 0.6f;
                }
                return true;
            });
        }

        /// <summary>Первый свободный открытый слот блока.</summary>
        private static bool AddFirstFree(Inventory inv, ItemDrop.ItemData item)
        {
            // Only inventories of this cell are handled; any other inventory gives false.
            CellBlock? block = BlockOf(inv);
            if (block == null)
                return false;
            // Scans row by row for the first slot that is both unlocked and empty.
            for (int y = 0; y < CellLayout.BlockRows; y++)
            {
                for (int x = 0; x < CellLayout.BlockColumns; x++)
                {
                    if (IsSlotUnlocked(block.Value, x, y) && inv.GetItemAt(x, y) == null &&
                        AddItemAtSlot(inv, item, x, y))
                        return true;
                }
            }

            // Without any positional AddItem the game's own AddItem fills the slots.
            return AddItemAtMethod == null && AddItemAtPosMethod == null && inv.AddItem(item);
        }

        /// <summary>Позиционная укладка через игровой AddItem. True только при подтверждённом факте укладки.</summary>
        private static bool AddItemAtSlot(Inventory inv, ItemDrop.ItemData item, int x, int y)
        {
            bool ok;
            // The five-argument overload is preferred, called with the item's own stack count, the
            // coordinates and true as its last argument.
            if (AddItemAtMethod != null)
            {
                try
                {
                    object result = AddItemAtMethod.Invoke(inv,
                        new object[] { item, item.m_stack, x, y, true });
                    // Only a returned boolean true counts as placed; any other result or an
                    // exception counts as failure.
                    ok = (result is bool && (bool)result);
                }
                catch (Exception ex)
                {
                    Plugin.Instance?.Log.LogWarning($"Ячейка: не удалось положить предмет в слот {x},{y}: {ex.Message}");
                    ok = false;
                }
            }
            else if (AddItemAtPosMethod != null)
            {
                try
                {
                    object result = AddItemAtPosMethod.Invoke(inv,
                        new object[] { item, new Vector2i(x, y) });
                    ok = (result is bool && (bool)result);
                }
                catch (Exception ex)
                {
                    Plugin.Instance?.Log.LogWarning($"Ячейка: не удалось положить предмет в слот {x},{y}: {ex.Message}");
                    ok = false;
                }
            }
            else
            {
                // With neither overload present this returns false, and the callers rely on the
                // game's own AddItem instead.
                if (!_addItemAtMissingLogged)
                {
                    _addItemAtMissingLogged = true;
                    Plugin.Instance?.Log.LogWarning("Ячейка: позиционная укладка Inventory.AddItem не найдена — слоты заполняются автоматически.");
                }
                return false;
            }
            return ok;
        }

        private static void SyncCellToData()
        {
            // Пока восстановление не завершено, сохранённый снимок не трогается
            if (_syncPaused || _restorePending)
                return;
            // Without plugin data there is nowhere to write, so nothing is saved.
            Plugin plugin = Plugin.Instance;
            if (plugin?.Data == null) return;

            var contents = new List<CellItem>();
            foreach (CellBlock block in Enum.GetValues(typeof(CellBlock)))
            {
                // gridPos — внутри блока; в сохранение пишется сквозная колонка (начало блока + x)
                int startCol = CellLayout.StartColumn((int)block);
                // Saved GridX is the block's starting column plus the in-block x; for an item at
                // x=1 it is StartColumn(block)+1, which PlanRestore maps back to a block and slot
                // on restore.
                foreach (ItemDrop.ItemData item in GetInventory(block).GetAllItems())
                {
                    // The durability stamp is applied before the item's fields are copied into the
                    // record.
                    DurabilityTuning.Stamp(item);
                    // Each record takes its own copy of the custom data, and the world level is
                    // clamped to 0–255 to fit a byte, so 300 is saved as 255.
                    contents.Add(new CellItem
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
                        GridX = startCol + item.m_gridPos.x,
                        GridY = item.m_gridPos.y,
                        CustomData = item.m_customData != null
                            ? new Dictionary<string, string>(item.m_customData)
                            : new Dictionary<string, string>()
                    });
                }
            }

            // The whole saved list is replaced on every sync, never patched.
            plugin.Data.CellContents = contents;
            // Logs only when the number of stacks changes, so repeated syncs with the same count
            // stay quiet.
            if (contents.Count != _lastSyncedStacks)
            {
                _lastSyncedStacks = contents.Count;
                Plugin.Instance?.Log.LogInfo($"Ячейка: содержимое синхронизировано ({contents.Count} стеков).");
            }
        }

        // === ПОИСК СОДЕРЖИМОГО ПО КЛЮЧУ СТОКА ===

        private static bool MatchesStock(ItemDrop.ItemData item, string name, int quality, bool worldLevelBased)
        {
            // Delegates matching to StockCount.Matches with the item's name, quality, stack and
            // world level plus the current world level.
            return item?.m_shared != null && StockCount.Matches(
                new StockStack(item.m_shared.m_name, item.m_quality, item.m_stack, item.m_worldLevel),
                name, quality, worldLevelBased, Game.m_worldLevel);
        }

        /// <summary>Сколько единиц подходит под ключ (имя, качество, фильтр по уровню мира).</summary>
        internal static int CountStock(string name, int quality, bool worldLevelBased)
        {
            // Sums the stack sizes of matching items across all three blocks.
            int count = 0;
            foreach (CellBlock block in Enum.GetValues(typeof(CellBlock)))
            foreach (ItemDrop.ItemData item in GetInventory(block).GetAllItems())
            {
                if (MatchesStock(item, name, quality, worldLevelBased))
                    count += item.m_stack;
            }
            return count;
        }

        /// <summary>Снять из блоков до <paramref name="amount"/> единиц под ключ; возвращает фактическое число.</summary>
        internal static int RemoveStock(string name, int amount, int quality, bool worldLevelBased)
        {
            // Removes from blocks in Feed, Repair, Convert order and from stacks in inventory
            // order, stopping once the requested amount is met.
            int removed = 0;
            foreach (CellBlock block in Enum.GetValues(typeof(CellBlock)))
            {
                Inventory inv = GetInventory(block);
                foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList())
                {
                    if (removed >= amount)
                        break;
                    if (!MatchesStock(item, name, quality, worldLevelBased))
                        continue;

                    // Example: with an amount of 10 and matching stacks of 6 and 7, the first
                    // loses 6 and the second loses 4.
                    int take = Math.Min(item.m_stack, amount - removed);
                    // Units count as removed only when the inventory reports the removal
                    // succeeded, so the result can be below the amount requested.
                    if (inv.RemoveItem(item, take))
                        removed += take;
                }

                if (removed >= amount)
                    break;
            }

            return removed;
        }

        /// <summary>Первый предмет под ключ.</summary>
        internal static ItemDrop.ItemData FindStockItem(string name, int quality, bool worldLevelBased)
        {
            // Returns the first match in block order, or null when no block holds one.
            foreach (CellBlock block in Enum.GetValues(typeof(CellBlock)))
            foreach (ItemDrop.ItemData item in GetInventory(block).GetAllItems())
            {
                if (MatchesStock(item, name, quality, worldLevelBased))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Добавить в список предметы блоков с заданным игровым именем и уровнем мира не ниже текущего.
        /// </summary>
        internal static void AppendStockItems(string name, List<ItemDrop.ItemData> target)
        {
            foreach (CellBlock block in Enum.GetValues(typeof(CellBlock)))
            foreach (ItemDrop.ItemData item in GetInventory(block).GetAllItems())
            {
                // The name must match exactly, and the item's world level must be at or above the
                // game's current one.
                if (item?.m_shared != null && item.m_shared.m_name == name
                    && item.m_worldLevel >= Game.m_worldLevel)
                    target.Add(item);
            }
        }

        internal static CellBlock? BlockOfItem(ItemDrop.ItemData item)
        {
            // A null item belongs to no block.
            if (item == null)
                return null;
            foreach (CellBlock block in Enum.GetValues(typeof(CellBlock)))
            {
                if (GetInventory(block).ContainsItem(item))
                    return block;
            }

            return null;
        }

        internal static bool Contains(ItemDrop.ItemData item) => BlockOfItem(item).HasValue;

        /// <summary>Немедленно записать содержимое ячейки в данные игрока.</summary>
        internal static void SyncNow()
        {
            // Forces the snapshot write, but it still does nothing while sync is paused or a
            // restore is pending.
            SyncCellToData();
        }

        private static void Message(string text)
        {
            // A missing or throwing HUD is ignored, so the text is still written to the log.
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
