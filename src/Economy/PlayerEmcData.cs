/*
 * Keeps the local character's EMC balance, cell item list and per-block cell slot counts in a
 * cache backed by string keys in Player.m_localPlayer.m_customData. Every public member first goes
 * through EnsureLoaded, which reads those keys once and then answers from the cache. Each change
 * updates the cache, and Flush then writes all four keys back. TrackPlayer must be called when the
 * player object changes, because only it clears the loaded flag. A character without a parsable
 * balance key gets a one-time import from an old per-name .dat file or the shared config value,
 * written back at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.Economy
{
    /// <summary>
    /// Бюджет EMC — данными текущего персонажа:
    /// живут в Player.m_customData, поэтому у каждого персонажа свои.
    /// Сетевой синхронизации нет — каждый игрок считает у себя.
    ///
    /// Однократная миграция: данные из старого файла
    /// BepInEx/plugins/EquivalentExchange/data/&lt;имя&gt;.dat или старый баланс
    /// из конфига переносятся в персонажа без сохранённого баланса.
    /// </summary>
    public sealed class PlayerEmcData
    {
        /// <summary>
        /// Every value under these keys is a string; the balance is written and parsed with the
        /// invariant culture, so the round trip does not depend on the system locale.
        /// </summary>
        private const string KeyBalance = "EEV_Balance";
        private const string KeyCell = "EEV_Cell"; // человекочитаемый итог; читается, только если CellItems пуст
        private const string KeyCellItems = "EEV_CellItems";
        private const string KeyCellSlots = "EEV_CellSlots"; // слоты ячеек на блок
        private const string KeyKillHeat = "EEV_KillHeat"; // устаревший ключ, удаляется при загрузке
        private const string KeyCellTimer = "EEV_CellTimer"; // устаревший ключ, удаляется при загрузке

        /// <summary>
        /// May be null; LoadLegacyFile checks it before reading or zeroing the value.
        /// </summary>
        private readonly ConfigEntry<long> _legacyBalance;
        private readonly ManualLogSource _log;

        /// <summary>
        /// Compared by reference only; loading and flushing always use Player.m_localPlayer, not
        /// this field.
        /// </summary>
        private Player _trackedPlayer;
        private bool _loaded;
        private long _balance;
        /// <summary>
        /// The CellContents getter hands out this same list, so edits made to it reach m_customData
        /// only at the next Flush, triggered by another change or by WriteSnapshot.
        /// </summary>
        private List<CellItem> _cellContents = new List<CellItem>();
        /// <summary>
        /// One count per block; the array length bounds the block index accepted by
        /// GetCellSlotCount and SetCellSlotCount.
        /// </summary>
        private int[] _cellSlots = CellSlots.DefaultCounts();

        public PlayerEmcData(ConfigEntry<long> legacyBalance, ManualLogSource log)
        {
            _legacyBalance = legacyBalance;
            _log = log;
        }

        /// <summary>Данные доступны только с уже созданным игроком.</summary>
        public bool IsAvailable => EnsureLoaded();

        /// <summary>
        /// Reading the balance can trigger the first load and with it a migration write.
        /// </summary>
        public long Balance => EnsureLoaded() ? _balance : 0;

        /// <summary>
        /// Receives the signed change, not the new total: +amount from AddEmc and -amount from
        /// TrySpendEmc, raised after the data is flushed.
        /// </summary>
        public event Action<long> BalanceChanged;

        /// <summary>
        /// Ячейка игрока. Без персонажа геттер возвращает пустой список;
        /// присвоение сразу записывается в данные персонажа.
        /// </summary>
        public List<CellItem> CellContents
        {
            get => EnsureLoaded() ? _cellContents : new List<CellItem>();
            set
            {
                if (!EnsureLoaded()) return;
                // Assigning null stores an empty list instead.
                _cellContents = value ?? new List<CellItem>();
                Flush();
            }
        }

        /// <summary>Открытые слоты ячейки блока (1, если данные недоступны).</summary>
        public int GetCellSlotCount(int block)
        {
            // Example: block -1, a block past the end of the array, or no character yet all give
            // 1.
            return EnsureLoaded() && block >= 0 && block < _cellSlots.Length ? _cellSlots[block] : 1;
        }

        public void SetCellSlotCount(int block, int count)
        {
            if (!EnsureLoaded() || block < 0 || block >= _cellSlots.Length) return;
            // If the clamped value equals the stored one, nothing is written.
            int clamped = CellSlots.Clamp(count);
            if (_cellSlots[block] == clamped) return;
            _cellSlots[block] = clamped;
            Flush();
        }

        /// <summary>Обнаруживает смену персонажа.</summary>
        public void TrackPlayer(Player player)
        {
            if (ReferenceEquals(_trackedPlayer, player)) return;
            _trackedPlayer = player;
            // Cell contents are not cleared here; EnsureLoaded clears them on the next read.
            _loaded = false; // релогин или новый персонаж — перечитать и обнулить кэш
            _balance = 0;
            _cellSlots = CellSlots.DefaultCounts();
        }

        public void AddEmc(long amount)
        {
            // Zero or negative amounts are ignored and raise no event.
            if (amount <= 0 || !EnsureLoaded()) return;
            _balance += amount;
            Flush();
            BalanceChanged?.Invoke(amount);
        }

        /// <summary>False — если EMC не хватило (баланс не меняется).</summary>
        public bool TrySpendEmc(long amount, out long remaining)
        {
            // On failure remaining stays 0 rather than showing the balance: with balance 50,
            // spending 80 returns false, remaining 0, balance still 50.
            remaining = 0;
            if (!EnsureLoaded()) return false;
            if (amount <= 0 || _balance < amount) return false;
            _balance -= amount;
            remaining = _balance;
            Flush();
            BalanceChanged?.Invoke(-amount);
            return true;
        }

        /// <summary>Записывает кэш в m_customData и сообщает итог в лог.</summary>
        public void WriteSnapshot()
        {
            // Checks the flag instead of calling EnsureLoaded, so a snapshot never causes the
            // first load.
            if (!_loaded) return; // нет игрока — писать некуда
            Flush();
            _log.LogInfo($"Снимок записан (m_customData): balance={_balance}, " +
                         $"cell стеков={_cellContents.Count}");
        }

        /// <summary>Записывает кэш обратно в Player.m_customData.</summary>
        private void Flush()
        {
            if (!_loaded) return;
            Dictionary<string, string> custom = Player.m_localPlayer?.m_customData;
            // With no local player the change stays only in the cache until a later Flush
            // succeeds.
            if (custom == null) return;
            custom[KeyBalance] = _balance.ToString(CultureInfo.InvariantCulture);
            custom[KeyCell] = BuildLegacyCellSummary(_cellContents); // человекочитаемый итог
            custom[KeyCellItems] = CellItemCodec.Encode(_cellContents); // источник истины
            custom[KeyCellSlots] = CellSlots.EncodeCounts(_cellSlots);
        }

        /// <summary>
        /// Totals stacks per prefab ignoring case and keeps the first spelling seen: Wood 10, wood
        /// 5 and Stone 3 give the entries "Wood:15" and "Stone:3" joined by ';'.
        /// </summary>
        private static string BuildLegacyCellSummary(List<CellItem> items)
        {
            var totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (CellItem item in items)
            {
                // Null items, empty prefab names and stacks of zero or less are left out of the
                // summary.
                if (item == null || string.IsNullOrEmpty(item.Prefab) || item.Stack <= 0) continue;
                totals.TryGetValue(item.Prefab, out int existing);
                totals[item.Prefab] = existing + item.Stack;
            }
            return string.Join(";", totals.Select(pair => $"{pair.Key}:{pair.Value}"));
        }

        /// <returns>Есть ли персонаж и загружены ли данные.</returns>
        private bool EnsureLoaded()
        {
            // After one successful load, later calls return at once until TrackPlayer clears the
            // flag.
            if (_loaded) return true;
            Dictionary<string, string> custom = Player.m_localPlayer?.m_customData;
            if (custom == null) return false; // ещё не в мире / главное меню

            // Reset before reading so nothing from a previous character carries over.
            _balance = 0;
            _cellContents.Clear();
            bool migrate = false;

            // If the key exists but does not parse, TryParse sets _balance to 0 and the else
            // branch runs, so the character is treated as new and may receive migrated data.
            if (custom.TryGetValue(KeyBalance, out string balanceValue) &&
                long.TryParse(balanceValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out _balance))
            {
                // Источник истины — CellItems; Cell читается, только если CellItems пуст или отсутствует.
                if (custom.TryGetValue(KeyCellItems, out string itemsValue))
                {
                    _cellContents = CellItemCodec.Decode(itemsValue);
                    // An empty decode of the item text falls back to the summary text under
                    // KeyCell.
                    if (_cellContents.Count == 0 && custom.TryGetValue(KeyCell, out string itemsLegacy))
                        ParseCellLine(itemsLegacy);
                }
                else if (custom.TryGetValue(KeyCell, out string cellLine))
                {
                    ParseCellLine(cellLine);
                }
            }
            else
            {
                LoadLegacyFile(); // новый персонаж — возможно разовая миграция
                // Forces a write, which stores the balance key so this branch is not taken again
                // for this character.
                migrate = true;
            }

            // A missing key leaves slotsValue null; it is passed to ParseCounts as is and compares
            // as an empty string below.
            custom.TryGetValue(KeyCellSlots, out string slotsValue);
            _cellSlots = CellSlots.ParseCounts(slotsValue);
            // Any stored text that differs from the re-encoded counts is rewritten in that encoded
            // form.
            if (CellSlots.EncodeCounts(_cellSlots) != (slotsValue ?? string.Empty))
                migrate = true;

            // Устаревшие ключи — чтобы не путать при ручном осмотре данных.
            custom.Remove(KeyCellTimer);
            // Both old keys are removed on every load, whether or not anything else is written.
            custom.Remove(KeyKillHeat);
            // Must come before Flush, which returns early while the flag is false.
            _loaded = true;

            if (migrate) Flush();

            _log.LogInfo($"Данные персонажа загружены: balance={_balance}, " +
                         $"cell стеков={_cellContents.Count}, " +
                         $"слоты={CellSlots.EncodeCounts(_cellSlots)}");
            return true;
        }

        private void LoadLegacyFile()
        {
            string path = LegacyFilePath();
            // When the file exists, the config value is neither read nor zeroed, even if parsing
            // throws.
            if (path != null && File.Exists(path))
            {
                try
                {
                    ParseFile(path);
                    _log.LogInfo($"Миграция: данные перенесены из старого файла {path}.");
                }
                catch (Exception ex)
                {
                    // Values parsed before the exception stay in the cache and are written by the
                    // caller's Flush.
                    _log.LogWarning($"Не удалось прочитать старый .dat ({path}): {ex.Message}");
                }
                return;
            }

            // Старый баланс лежал общим числом конфига (кто первый — тот и забрал).
            long legacy = Math.Max(0, _legacyBalance?.Value ?? 0);
            if (legacy > 0)
                _log.LogInfo($"Миграция: баланс {legacy} EMC из конфига перенесён в персонажа.");
            _balance = legacy;
            // Zeroing does not depend on legacy > 0, so a negative config value is reset to 0 as
            // well.
            if (_legacyBalance != null) _legacyBalance.Value = 0;
        }

        private void ParseFile(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                // Lines with no '=' or starting with it are skipped; " balance = 500" yields key
                // "balance" and value "500" after trimming.
                int eq = raw.IndexOf('=');
                if (eq <= 0) continue;
                string key = raw.Substring(0, eq).Trim();
                string value = raw.Substring(eq + 1).Trim();
                // Keys match ignoring case; a later matching line overwrites an earlier one, and a
                // balance that fails to parse keeps the earlier value.
                if (key.Equals("balance", StringComparison.OrdinalIgnoreCase)
                    && long.TryParse(value, out long balance))
                {
                    _balance = balance;
                }
                else if (key.Equals("cell", StringComparison.OrdinalIgnoreCase))
                {
                    // Each cell line replaces the whole list rather than adding to it.
                    ParseCellLine(value);
                }
            }
        }

        private void ParseCellLine(string value)
        {
            _cellContents = CellItemCodec.Decode(value);
        }

        private static string LegacyFilePath()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return null;
            string name = player.GetPlayerName();
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Splitting on invalid file-name characters and joining the pieces removes them, so
            // "A/B" becomes "AB"; a name made only of such characters gives null.
            string safe = string.Join("", name.Split(Path.GetInvalidFileNameChars()));
            if (string.IsNullOrWhiteSpace(safe)) return null;
            return Path.Combine(Paths.PluginPath, "EquivalentExchange", "data", safe + ".dat");
        }
    }
}
