using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EquivalentExchange.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EquivalentExchange.Economy;

/// <summary>
/// Данные EMC персонажа: баланс и содержимое Cell, хранимые в <c>Player.m_customData</c>.
/// Запись выполняется после каждого изменения и перед сохранением.
///
/// Если снимка в персонаже нет, данные переносятся из старого файла
/// BepInEx/plugins/EquivalentExchange/data/&lt;имя&gt;.dat, а без него — баланс
/// из конфигурации, который там обнуляется, чтобы не учесть его дважды.
/// </summary>
public sealed class PlayerEmcData
{
    // Ключи в Player.m_customData.
    private const string KeyBalance = "EEV_Balance";
    /// <summary>
    /// The summary key is still written alongside the item list, so older readers can still load
    /// the cell.
    /// </summary>
    private const string KeyCell = "EEV_Cell";
    private const string KeyCellItems = "EEV_CellItems";
    // Устаревший ключ: удаляется при загрузке.
    private const string KeyCellTimer = "EEV_CellTimer";

    private readonly ConfigEntry<long> _legacyBalance;
    private readonly ManualLogSource _log;
    private Player _trackedPlayer;
    private bool _loaded;
    private long _balance;
    private List<CellItem> _cellContents = new List<CellItem>();

    public PlayerEmcData(ConfigEntry<long> legacyBalance, ManualLogSource log)
    {
        _legacyBalance = legacyBalance;
        _log = log;
    }

    /// <summary>Снимок игрока доступен: баланс инициализирован.</summary>
    public bool IsAvailable => EnsureLoaded();

    /// <summary>Балансное EMC игрока; <c>0</c>, пока снимок недоступен.</summary>
    public long Balance => EnsureLoaded() ? _balance : 0L;

    /// <summary>Содержимое Feed Cell; присвоение сразу записывается в данные персонажа.</summary>
    public List<CellItem> CellContents
    {
        get
        {
            // Before load, a fresh empty list is returned, so changes made to it are lost.
            if (!EnsureLoaded()) return new List<CellItem>();
            return _cellContents;
        }
        set
        {
            if (!EnsureLoaded()) return;
            // Null is stored as an empty list, so readers never see null.
            _cellContents = value ?? new List<CellItem>();
            Flush();
        }
    }

    /// <summary>Смена локального игрока: данные будут загружены заново для нового персонажа.</summary>
    public void TrackPlayer(Player player)
    {
        if (ReferenceEquals(_trackedPlayer, player)) return;
        _trackedPlayer = player;
        // Marked unloaded; the next access reloads from the new character's customData.
        _loaded = false;
        _balance = 0L;
    }

    public void AddEmc(long amount)
    {
        if (amount <= 0L || !EnsureLoaded()) return;
        _balance += amount;
        Flush();
    }

    public bool TrySpendEmc(long amount, out long remaining)
    {
        remaining = 0L;
        if (!EnsureLoaded()) return false;

        // Zero and negative amounts are refused, so spending can never increase the balance.
        if (amount <= 0L || _balance < amount) return false;

        _balance -= amount;
        remaining = _balance;
        Flush();
        return true;
    }

    /// <summary>Явная запись данных в customData перед сохранением.</summary>
    public void WriteSnapshot()
    {
        // Nothing is written before the load, so an unread zero balance can't overwrite the saved
        // one.
        if (!_loaded) return;
        Flush();
        _log.LogInfo($"Снимок записан (m_customData): balance={_balance}, " +
                           $"cell стеков={_cellContents.Count}");
    }

    private void Flush()
    {
        if (!_loaded) return;
        // Always writes to the current local player, not to the tracked one.
        Dictionary<string, string> customData = Player.m_localPlayer?.m_customData;
        if (customData == null) return;
        customData[KeyBalance] = _balance.ToString(CultureInfo.InvariantCulture);
        customData[KeyCell] = BuildLegacyCellSummary(_cellContents);
        customData[KeyCellItems] = CellItemCodec.Encode(_cellContents);
    }

    /// <summary>Однострочная запись «префаб:количество;…», совместимая со старым парсером.</summary>
    private static string BuildLegacyCellSummary(List<CellItem> items)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (CellItem item in items)
        {
            if (item == null || string.IsNullOrEmpty(item.Prefab) || item.Stack <= 0) continue;
            counts.TryGetValue(item.Prefab, out int current);
            counts[item.Prefab] = current + item.Stack;
        }
        // Duplicate prefabs are merged case-insensitively in the summary; empty and non-positive
        // stacks are dropped.
        var parts = counts.Select(pair => $"{pair.Key}:{pair.Value}");
        return string.Join(";", parts);
    }

    private bool EnsureLoaded()
    {
        if (_loaded) return true;
        Dictionary<string, string> customData = Player.m_localPlayer?.m_customData;
        if (customData == null) return false; // Локального игрока нет (меню) — снимка нет.

        _balance = 0L;
        _cellContents.Clear();

        bool migrate = false;
        // A balance that fails to parse counts as no snapshot and falls to migration, which
        // replaces it with the file or config value.
        if (customData.TryGetValue(KeyBalance, out string bal)
            && long.TryParse(bal, NumberStyles.Integer, CultureInfo.InvariantCulture, out _balance))
        {
            // Основной снимок игрока найден.
            if (customData.TryGetValue(KeyCellItems, out string items))
            {
                _cellContents = CellItemCodec.Decode(items);
                // An empty decoded item list falls back to the one-line summary, so cells saved
                // only in the old format still load.
                if (_cellContents.Count == 0 && customData.TryGetValue(KeyCell, out string legacyCell))
                    ParseCellLine(legacyCell); // Старая однострочная запись cell.
            }
            else if (customData.TryGetValue(KeyCell, out string cell)) ParseCellLine(cell);
            customData.Remove(KeyCellTimer);
        }
        else
        {
            LoadLegacyFile();
            migrate = true;
        }

        // Set before Flush, since Flush does nothing until loaded; otherwise the migrated data
        // would never be written.
        _loaded = true;
        if (migrate) Flush();
        _log.LogInfo($"Данные персонажа загружены: balance={_balance}, " +
                           $"cell стеков={_cellContents.Count}");
        return true;
    }

    /// <summary>Миграция: читает старый файл данных персонажа, а без него переносит баланс
    /// из конфигурации и обнуляет его там.</summary>
    private void LoadLegacyFile()
    {
        string legacyPath = LegacyFilePath();
        if (legacyPath != null && File.Exists(legacyPath))
        {
            try
            {
                ParseFile(legacyPath);
                _log.LogInfo($"Миграция: данные перенесены из старого файла {legacyPath}.");
            }
            catch (Exception e)
            {
                _log.LogWarning($"Не удалось прочитать старый .dat ({legacyPath}): {e.Message}");
            }

            // Once a legacy file exists, the config balance is left untouched even if reading
            // fails, so it can't be counted twice.
            return;
        }

        // Negative config values are clamped to zero.
        long inherited = Math.Max(0L, _legacyBalance?.Value ?? 0L);
        if (inherited > 0L)
            _log.LogInfo($"Миграция: баланс {inherited} EMC из конфига перенесён в персонажа.");
        _balance = inherited;
        // The config is zeroed after the balance is moved, so a later migration never grants it
        // again.
        if (_legacyBalance != null) _legacyBalance.Value = 0L;
    }

    private void ParseFile(string path)
    {
        foreach (string raw in File.ReadAllLines(path))
        {
            int eq = raw.IndexOf('=');
            // Lines without "=" or with an empty key are ignored.
            if (eq <= 0) continue;

            string key = raw.Substring(0, eq).Trim();
            string value = raw.Substring(eq + 1).Trim();
            if (key.Equals("balance", StringComparison.OrdinalIgnoreCase) && long.TryParse(value, out long bal))
                _balance = bal;
            else if (key.Equals("cell", StringComparison.OrdinalIgnoreCase))
                ParseCellLine(value);
        }
    }

    /// <summary>Разбор однострочной записи cell, совместимой со старым форматом: «префаб:количество».</summary>
    private void ParseCellLine(string value)
    {
        _cellContents = CellItemCodec.Decode(value);
    }

    /// <summary>Путь к старому снимку данных (<c>data/&lt;имя персонажа&gt;.dat</c>);
    /// <c>null</c>, если имя пусто или состоит только из недопустимых для имени файла символов.</summary>
    private static string LegacyFilePath()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return null;

        string raw = player.GetPlayerName();
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Invalid filename characters are removed by splitting on them; a name made only of such
        // characters gives no path.
        string safe = string.Join("", raw.Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(safe)) return null;

        return Path.Combine(Paths.PluginPath, "EquivalentExchange", "data", safe + ".dat");
    }
}
