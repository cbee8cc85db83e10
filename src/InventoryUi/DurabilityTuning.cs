using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace EquivalentExchange.InventoryUi
{
    /// <summary>
    /// Прочность снаряжения × 100: максимальная прочность каждого предмета со Shared.m_useDurability
    /// (оружие, инструменты, щиты, броня, факелы) умножается на фактор. Износ ваниллы за удар/блок/урон
    /// абсолютный (фиксированные очки прочности), поэтому при прочности ×100 снаряжение изнашивается в
    /// 100 раз медленнее — без какого-либо переопределения самого износа.
    ///
    /// Сейвы: предмет несёт множитель, в масштабе которого записана его прочность, в своём customData
    /// (EEV_DurFactor); загрузка пересчитывает текущую прочность на отношение факторов и перезаписывает маркер.
    /// </summary>
    public static class DurabilityTuning
    {
        private const string FactorKey = "EEV_DurFactor";

        private static ConfigEntry<float> _maxMultiplier;
        private static float _factor = 100f;
        /// <summary>
        /// The baseline is captured once per SharedData reference and never refreshed. Repeated
        /// Apply calls therefore don't compound. For example, a max of 200 at factor 100 becomes
        /// 20000; switching to 50 gives 10000, not 1000000.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Baseline> _base =
            new Dictionary<ItemDrop.ItemData.SharedData, Baseline>();
        private static readonly List<ItemDrop.ItemData.SharedData> _targets =
            new List<ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Prefabs that share one SharedData are added to the targets only once.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.SharedData> _scanSeen =
            new HashSet<ItemDrop.ItemData.SharedData>();
        private static ObjectDB _scannedDb;
        private static int _scannedCount;

        private struct Baseline
        {
            public float Max;
            public float PerLevel;
        }

        public static float Factor => _factor;

        public static void Bind(ConfigFile config)
        {
            // Старые настройки износа сняты; остатки в cfg не должны вводить в заблуждение.
            config.Remove(new ConfigDefinition("Durability", "UseDrainPercent"));
            config.Remove(new ConfigDefinition("Durability", "PassiveDrainPercent"));
            config.Remove(new ConfigDefinition("Durability", "ArmorDamagePercent"));

            _maxMultiplier = config.Bind(
                "Durability",
                "MaxMultiplier",
                100f,
                "Множитель максимальной прочности всего снаряжения (оружие, инструменты, щиты, броня, факелы). " +
                "100 — прочность в 100 раз больше ванильной; износ за удар/блок/урон остаётся ванильным " +
                "абсолютным, поэтому снаряжение изнашивается в 100 раз медленнее. 1 — ваниль. Текущая прочность " +
                "предметов в сейвах масштабируется вместе с максимумом (маркер EEV_DurFactor).");

            Refresh();
        }

        public static void Refresh()
        {
            // Clamped to 1..1000. An unbound entry uses 100.
            _factor = _maxMultiplier != null ? Mathf.Clamp(_maxMultiplier.Value, 1f, 1000f) : 100f;
            // Shared max values reach the new factor before migration clamps each item against
            // GetMaxDurability.
            Apply();

            // Живая смена множителя: тот же пересчёт текущей прочности, что и на загрузке.
            if (Plugin.Instance?.Data?.IsAvailable != true)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                MigrateInventory(player.GetInventory());
            }

            MigrateInventory(EmcCell.FeedInventory);
            MigrateInventory(EmcCell.RepairInventory);
            MigrateInventory(EmcCell.ConvertInventory);
            // Loaded chests and items lying in the world too, or their next save stamps the new
            // factor on durability at the old scale.
            foreach (Container container in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                MigrateInventory(container.GetInventory());
            }

            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                Migrate(drop.m_itemData);
            }

            EmcCell.SyncNow();
        }

        /// <summary>
        /// Идемпотентное выставление прочности: общие SharedData каждого префаба всегда выставляются
        /// из запомненной ванильной базы × фактор. Скан пересобирает множество целей, когда ObjectDB
        /// заменён или число предметов в нём изменилось.
        /// </summary>
        public static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                return;
            }

            // Rescans when ObjectDB is replaced or its item count changes. The same test is used
            // in CheckNewItems.
            if (!ReferenceEquals(db, _scannedDb) || db.m_items.Count != _scannedCount)
            {
                Scan(db);
            }

            for (int i = 0; i < _targets.Count; i++)
            {
                ItemDrop.ItemData.SharedData shared = _targets[i];
                if (shared == null)
                {
                    continue;
                }

                // Scan stores a baseline before adding a target, so this lookup always succeeds.
                Baseline baseline = _base[shared];
                shared.m_maxDurability = baseline.Max * _factor;
                // Per-level growth is scaled too, so upgraded items keep the same ratio.
                shared.m_durabilityPerLevel = baseline.PerLevel * _factor;
            }
        }

        /// <summary>
        /// Дешёвая проверка: применяет множитель заново, только если ObjectDB заменён или число
        /// предметов в нём изменилось.
        /// </summary>
        public static void CheckNewItems()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                return;
            }

            if (ReferenceEquals(db, _scannedDb) && db.m_items.Count == _scannedCount)
            {
                return;
            }

            Apply();
        }

        private static void Scan(ObjectDB db)
        {
            _targets.Clear();
            _scanSeen.Clear();
            foreach (GameObject go in db.m_items)
            {
                ItemDrop.ItemData.SharedData shared = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                // Uses the same filter as Scalable, so scaled prefabs and migrated items match.
                if (shared != null && shared.m_useDurability && shared.m_maxDurability > 0f && _scanSeen.Add(shared))
                {
                    // An existing baseline is kept. Reading it again would take an already
                    // multiplied value as vanilla.
                    if (!_base.TryGetValue(shared, out Baseline baseline))
                    {
                        baseline = new Baseline { Max = shared.m_maxDurability, PerLevel = shared.m_durabilityPerLevel };
                        _base[shared] = baseline;
                    }

                    _targets.Add(shared);
                }
            }

            _scannedDb = db;
            _scannedCount = db.m_items.Count;
        }

        // --- загрузка / сохранение ---

        public static void OnPlayerLoadPostfix(Player __instance)
        {
            // Loading rescales into the current factor, and saving only stamps the marker.
            MigrateInventory(__instance.GetInventory());
        }

        public static void OnPlayerSavePrefix(Player __instance)
        {
            StampInventory(__instance.GetInventory());
        }

        public static void OnContainerLoadPostfix(Container __instance)
        {
            MigrateInventory(__instance.GetInventory());
        }

        public static void OnContainerSavePrefix(Container __instance)
        {
            StampInventory(__instance.GetInventory());
        }

        public static void OnItemDataLoadPostfix(ItemDrop.ItemData itemData)
        {
            Migrate(itemData);
        }

        public static void OnItemDataSavePrefix(ItemDrop.ItemData itemData)
        {
            Stamp(itemData);
        }

        public static void MigrateInventory(Inventory inventory)
        {
            if (inventory == null)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                Migrate(item);
            }
        }

        public static void StampInventory(Inventory inventory)
        {
            if (inventory == null)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                Stamp(item);
            }
        }

        public static void Migrate(ItemDrop.ItemData item)
        {
            if (!Scalable(item))
            {
                return;
            }

            // A missing, unparseable or non-positive marker reads as 1, meaning vanilla scale.
            float applied = ReadApplied(item);
            // The tolerance skips rescaling for float noise between equal factors.
            if (Mathf.Abs(applied - _factor) >= 0.001f)
            {
                // m_durability сейва записан в масштабе, в котором работал предмет (старый множитель);
                // переход множителя М1 -> М2 умножает его на М2/М1.
                float ratio = _factor / applied;
                // Example: durability 50 saved at factor 1, loaded at 100, gives 5000. The result
                // is clamped to 0..max.
                item.m_durability = Mathf.Clamp(item.m_durability * ratio, 0f, item.GetMaxDurability());
            }

            // The marker is written even without rescaling, so the next load compares against the
            // current factor.
            WriteApplied(item);
        }

        public static void Stamp(ItemDrop.ItemData item)
        {
            if (!Scalable(item))
            {
                return;
            }

            // No rescaling here. Durability in memory is already in the current factor's scale.
            WriteApplied(item);
        }

        private static bool Scalable(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_useDurability && item.m_shared.m_maxDurability > 0f;
        }

        private static float ReadApplied(ItemDrop.ItemData item)
        {
            if (item.m_customData != null
                && item.m_customData.TryGetValue(FactorKey, out string text)
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                && parsed > 0f)
            {
                return parsed;
            }

            return 1f;
        }

        private static void WriteApplied(ItemDrop.ItemData item)
        {
            item.m_customData ??= new Dictionary<string, string>();
            // "R" with invariant culture parses back to the same float, with no locale decimal
            // comma.
            item.m_customData[FactorKey] = _factor.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
