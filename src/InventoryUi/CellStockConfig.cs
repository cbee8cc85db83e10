/*
 * Keeps the settings for merging transmutation cells into the inventory, for the staged slot
 * unlock costs and for EMC extraction timing. Bind registers four BepInEx entries under "Cell" and
 * then calls Refresh, which copies their values into plain fields that the public properties
 * return. Until Bind runs, or when an entry is null, the field initializers and Refresh's
 * fallbacks supply the same defaults as the bound entries. Calling Refresh again re-reads the
 * entries into the cached values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using EquivalentExchange.Core;

namespace EquivalentExchange.InventoryUi
{
    /// <summary>
    /// Конфиг мержа ячеек в инвентарь, стоимости ступенчатого открытия слотов каждого блока и времени извлечения EMC.
    /// </summary>
    public static class CellStockConfig
    {
        private static ConfigEntry<bool> _asInventory;
        private static ConfigEntry<string> _slotUnlockCosts;
        private static ConfigEntry<float> _extractSecondsPerWeight;
        private static ConfigEntry<float> _extractMinSeconds;
        /// <summary>
        /// Cached values start at the bound defaults, so the properties give usable results even if
        /// they are read before Bind.
        /// </summary>
        private static bool _asInventoryValue = true;
        /// <summary>
        /// A copy of DefaultCosts, so this field never shares its array with CellSlots.
        /// </summary>
        private static long[] _slotUnlockCostsValue = (long[])CellSlots.DefaultCosts.Clone();
        private static float _extractSecondsPerWeightValue = 10f;
        private static float _extractMinSecondsValue = 2f;

        public static bool AsInventory => _asInventoryValue;

        public static IReadOnlyList<long> SlotUnlockCosts => _slotUnlockCostsValue;

        public static float ExtractSecondsPerWeight => _extractSecondsPerWeightValue;

        public static float ExtractMinSeconds => _extractMinSecondsValue;

        public static void Bind(ConfigFile config)
        {
            _asInventory = config.Bind(
                "Cell",
                "AsInventory",
                true,
                "Ячейки трансмутации считаются частью инвентаря: их содержимое участвует в крафте, " +
                "улучшении, постройке, загрузке руды в печи и заправке печей/костров топливом (расход — " +
                "сначала инвентарь, потом блоки). " +
                "Автоподбор по-прежнему только в инвентарь; ПКМ по предмету блока переносит его в инвентарь и экипирует.");

            _slotUnlockCosts = config.Bind(
                "Cell",
                "SlotUnlockCosts",
                "100;200;400",
                "Цены постепенного открытия слотов каждого блока (кормление, ремонт, извлечение EMC), EMC " +
                "через ';': 2-й слот; 3-й; 4-й. Первый слот открыт всегда; клик по «+» в сетке открывает " +
                "следующий слот и списывает EMC. Открытые слоты хранятся в данных персонажа.");

            _extractSecondsPerWeight = config.Bind(
                "Cell",
                "ExtractSecondsPerWeight",
                10f,
                "Время извлечения EMC: секунд на единицу веса ОДНОГО предмета (не всего стека). Древесина " +
                "(вес 2) — 20 с, тяжёлая руда (вес 10) — 100 с. Кандидат выбирается случайно, после " +
                "извлечения — следующий.");

            _extractMinSeconds = config.Bind(
                "Cell",
                "ExtractMinSeconds",
                2f,
                "Минимальное время извлечения одного предмета, секунд — для самых лёгких (монеты, перья и т.п.).");

            // Runs after all four Bind calls, so the cached fields reflect the values loaded from
            // the config file rather than the initializers.
            Refresh();
        }

        public static void Refresh()
        {
            // A missing entry counts as enabled, the same as the bound default.
            _asInventoryValue = _asInventory == null || _asInventory.Value;
            // When TryParseCosts returns false, a fresh copy of the default table is used, so a
            // bad cost string never leaves the cached costs empty.
            _slotUnlockCostsValue = CellSlots.TryParseCosts(
                _slotUnlockCosts != null ? _slotUnlockCosts.Value : null, out long[] costs)
                ? costs
                : (long[])CellSlots.DefaultCosts.Clone();
            // Negative values are raised to 0; for example, -5 becomes 0, so the time per unit of
            // weight is never negative.
            _extractSecondsPerWeightValue = _extractSecondsPerWeight != null
                ? Math.Max(0f, _extractSecondsPerWeight.Value)
                : 10f;
            // A floor of 0.1 s; for example, a configured 0 becomes 0.1, so even the lightest item
            // takes some time to extract.
            _extractMinSecondsValue = _extractMinSeconds != null
                ? Math.Max(0.1f, _extractMinSeconds.Value)
                : 2f;
        }
    }
}
