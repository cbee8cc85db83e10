/*
 * Awake binds the Economy settings and caches them. It then builds the EMC registry (defaults,
 * then CustomValues) and the per-character data, binds the other config sections, registers the
 * chat commands and applies the Harmony patches last. This order means Registry and Data already
 * exist when the commands and patches, which reach them through Instance, are set up. Update
 * drives the per-frame ticks and treats a large jump in world time as sleep. RefreshConfigCache
 * re-reads every cached setting, so an edited config takes effect without a restart.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EquivalentExchange.Commands;
using EquivalentExchange.Core;
using EquivalentExchange.Drops;
using EquivalentExchange.Economy;
using EquivalentExchange.Fuel;
using EquivalentExchange.InventoryUi;
using EquivalentExchange.Portals;
using EquivalentExchange.World;
using HarmonyLib;

namespace EquivalentExchange
{
    /// <summary>
    /// Точка входа мода: конфиг, реестр EMC, данные персонажа, команды и Harmony-патчи.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "EquivalentExchange";
        public const string PluginName = "EquivalentExchange";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Set first thing in Awake and null before that; static code such as DumpCommand and
        /// PortalHoverPatch reaches the registry and balance through it.
        /// </summary>
        public static Plugin Instance { get; private set; }

        public ManualLogSource Log => Logger;
        public EmcRegistry Registry { get; private set; }
        public PlayerEmcData Data { get; private set; }

        /// <summary>
        /// These entries are read only by RefreshSettings and ApplyCustomValues; the rest of the
        /// code reads the public properties, so an edited value shows only after a refresh.
        /// </summary>
        private ConfigEntry<bool> _allowDirectBuy;
        private ConfigEntry<float> _sellPriceMultiplier;
        private ConfigEntry<float> _buyPriceMultiplier;
        private ConfigEntry<int> _coinEmcValue;
        private ConfigEntry<string> _customValues;
        private ConfigEntry<float> _pieceRepairEmcPerHealth;
        /// <summary>
        /// Bound here only to be handed to PlayerEmcData; no property mirrors it.
        /// </summary>
        private ConfigEntry<long> _legacyBalance;

        /// <summary>Имена, зарегистрированные из CustomValues при последнем применении.</summary>
        private readonly HashSet<string> _customNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Last language seen; Update compares it each frame so that Loc.Refresh runs once per
        /// change instead of every frame.
        /// </summary>
        private string _language;
        /// <summary>
        /// -1 means no previous sample, so the first frame in a world can never count as a sleep
        /// jump.
        /// </summary>
        private double _lastGameTime = -1;

        public bool AllowDirectBuy { get; private set; }
        public double SellPriceMultiplier { get; private set; }
        public double BuyPriceMultiplier { get; private set; }
        public int CoinEmcValue { get; private set; }
        public float PieceRepairEmcPerHealth { get; private set; }

        /// <summary>
        /// Reads 0 while Data is null, which is only before Awake has built it.
        /// </summary>
        public long EmcBalance => Data?.Balance ?? 0;

        /// <summary>
        /// Does nothing while Data is null.
        /// </summary>
        public void AddEmc(long amount) => Data?.AddEmc(amount);

        public bool TrySpendEmc(long amount, out long remaining)
        {
            // With no Data the result is false and remaining stays 0.
            remaining = 0;
            return Data != null && Data.TrySpendEmc(amount, out remaining);
        }

        /// <summary>
        /// Case-insensitive because _customNames uses OrdinalIgnoreCase; true only for names
        /// registered from CustomValues at the last apply.
        /// </summary>
        public bool HasCustomValue(string prefabName) => _customNames.Contains(prefabName);

        private void Awake()
        {
            // Set before any other step, so code run from the later steps can already reach the
            // plugin.
            Instance = this;

            _allowDirectBuy = Config.Bind("Economy", "AllowDirectBuy", false,
                "Разрешить прямую покупку предметов за EMC (ee_buy).");
            _sellPriceMultiplier = Config.Bind("Economy", "SellPriceMultiplier", 0.8f,
                "Множитель цены продажи (0..1).");
            _buyPriceMultiplier = Config.Bind("Economy", "BuyPriceMultiplier", 1.25f,
                "Множитель цены покупки (не меньше 1).");
            _coinEmcValue = Config.Bind("Economy", "CoinEmcValue", 10,
                "Курс: сколько EMC стоит 1 монета (ценности и товары торговцев).");
            _customValues = Config.Bind("Economy", "CustomValues", "",
                "Свои цены EMC: Name=EMC;Name=EMC.");
            _pieceRepairEmcPerHealth = Config.Bind("Economy", "PieceRepairEmcPerHealth", 0.02f,
                "EMC за единицу прочности при ремонте постройки без цены.");
            _legacyBalance = Config.Bind("Economy", "Balance", 0L,
                "Старый общий баланс EMC: переносится в первого персонажа без своих данных.");
            // Copies the just-bound values into the public properties before anything reads them.
            RefreshSettings();

            // Loc gets a function rather than a value, because Localization.instance may not exist
            // yet; ?. makes the function give null until it does.
            Loc.Init(() => Localization.instance?.GetSelectedLanguage());
            _language = Loc.Language;

            Registry = new EmcRegistry();
            Registry.RegisterDefaults();
            ApplyCustomValues();

            // The old shared Balance entry goes to PlayerEmcData, which per the setting's
            // description moves it to the first character with no data of its own.
            Data = new PlayerEmcData(_legacyBalance, Log);

            MobLootConfig.Bind(Config);
            SoulOrbConfig.Bind(Config);
            EmcFuelConfig.Bind(Config);
            PortalEmcConfig.Bind(Config);
            CellStockConfig.Bind(Config);
            HudFloaterConfig.Bind(Config);
            DurabilityTuning.Bind(Config);

            // Hands RefreshConfigCache to ConfigCache only after every section is bound.
            // PortalEmcConfig.Refresh run before its Bind, for example, would cache paid portals
            // as off with every cost at 0.
            ConfigCache.Init(Config, RefreshConfigCache);

            BalanceCommand.Register();
            AddEmcCommand.Register();
            SpendEmcCommand.Register();
            SellCommand.Register();
            BuyCommand.Register();
            InventoryCommand.Register();
            ValueCommand.Register();
            MissingCommand.Register();
            TrinketsCommand.Register();
            ConfigReloadCommand.Register();
            DumpCommand.Register();

            // Patches go in last, once settings, registry, data and commands are in place.
            Patches.Apply(new Harmony(PluginGuid), Log);

            Loc.LanguageChanged += CommandTexts.ApplyLanguage;
            Loc.LanguageChanged += EmcInventoryUi.OnLanguageChanged;
            // Balance changes reach the inventory UI only through this event.
            Data.BalanceChanged += EmcInventoryUi.OnBalanceChanged;
        }

        private void Update()
        {
            ConfigCache.Tick();
            // Player.m_localPlayer is null while no character is loaded; TrackPlayer gets it as it
            // is.
            Data.TrackPlayer(Player.m_localPlayer);

            // A null language, which occurs while Localization is missing, is skipped and leaves
            // _language unchanged.
            string language = Localization.instance?.GetSelectedLanguage();
            if (language != null && language != _language)
            {
                _language = language;
                Loc.Refresh();
            }

            EmcInventoryUi.Tick();
            EmcPassiveCycle.Tick();
            SoulOrbNet.Tick();
            DungeonPins.Tick();

            // Сон: игровое время прыгает вперёд сразу на пропущенные часы.
            // Outside a world the last time is forgotten: only a jump inside one world is sleep.
            if (ZNet.instance == null)
            {
                _lastGameTime = -1;
                return;
            }
            double now = ZNet.instance.GetTimeSeconds();
            // skipped is the game time gone by beyond this frame's own step. With a last time of
            // 1000 s, now at 1600 s and a 0.02 s frame, skipped is 599.98, which is above 60 and
            // counts as sleep. A normal frame gives about 0.
            double skipped = now - _lastGameTime - UnityEngine.Time.deltaTime;
            // The >= 0 test skips the first frame in a world, whose jump from -1 would otherwise
            // look like a very long sleep.
            if (_lastGameTime >= 0 && skipped > SleepSkipThreshold)
            {
                // Cells and the passive cycle both receive the same skipped seconds in this one
                // frame.
                EmcCell.AdvanceSleep(skipped);
                EmcPassiveCycle.AdvanceSleep(skipped);
            }
            _lastGameTime = now;
        }

        /// <summary>Прыжок игрового времени больше этого (секунд) считается сном.</summary>
        private const double SleepSkipThreshold = 60;

        /// <summary>Перечитывает настройки плагина и всех разделов конфига.</summary>
        public void RefreshConfigCache()
        {
            // Runs the same steps as Awake in the same order: settings, then custom prices, then
            // each section's Refresh.
            RefreshSettings();
            ApplyCustomValues();
            MobLootConfig.Refresh();
            SoulOrbConfig.Refresh();
            EmcFuelConfig.Refresh();
            PortalEmcConfig.Refresh();
            CellStockConfig.Refresh();
            HudFloaterConfig.Refresh();
            DurabilityTuning.Refresh();
        }

        private void RefreshSettings()
        {
            // Values are copied as configured; this method does no clamping.
            AllowDirectBuy = _allowDirectBuy.Value;
            SellPriceMultiplier = _sellPriceMultiplier.Value;
            BuyPriceMultiplier = _buyPriceMultiplier.Value;
            CoinEmcValue = _coinEmcValue.Value;
            PieceRepairEmcPerHealth = _pieceRepairEmcPerHealth.Value;
        }

        /// <summary>
        /// Применяет CustomValues: новые имена регистрируются, выпавшие из строки снимаются.
        /// </summary>
        private void ApplyCustomValues()
        {
            // Plan gets the names from the last apply, so it can tell which ones have left the
            // string; its Warnings hold the entries that did not parse.
            CustomValuesPlan plan = CustomValues.Plan(_customValues.Value, _customNames);
            foreach (string warning in plan.Warnings)
                Log.LogWarning($"CustomValues: запись '{warning}' пропущена (ожидается Name=EMC).");
            // Removals run first; _customNames is then cleared and rebuilt, so afterwards it holds
            // exactly the names in plan.Registers.
            foreach (string name in plan.Removes)
                Registry.Unregister(name);
            _customNames.Clear();
            foreach (var (prefab, value, _) in plan.Registers)
            {
                Registry.Register(prefab, value, "custom");
                _customNames.Add(prefab);
            }
            // The quality price cache is cleared only when a custom price was added or removed; an
            // apply that changes nothing keeps it.
            if (plan.Registers.Count > 0 || plan.Removes.Count > 0)
                QualityPricing.InvalidateCache();
        }
    }
}
