/*
 * Holds soul-orb settings in static fields. Bind registers the entries in the Souls section of a
 * BepInEx config file and then calls Refresh, which reads them into cached fields with range
 * limits. The public properties return only those cached values, so they show the field
 * initializers before Bind, and a changed entry takes effect only after Refresh runs again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EquivalentExchange.Core;

namespace EquivalentExchange.Drops
{
    /// <summary>
    /// Config for soul orbs: drop chance, lifetime, limits, pickup and magnet radii,
    /// price bonus per star, global multiplier and manual prices per mob prefab.
    /// </summary>
    public static class SoulOrbConfig
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _baseChancePercent;
        private static ConfigEntry<float> _lifetimeSeconds;
        private static ConfigEntry<int> _maxOrbsEntry;
        private static ConfigEntry<float> _pickupRadiusEntry;
        private static ConfigEntry<float> _magnetRadiusEntry;
        private static ConfigEntry<bool> _includeTamed;
        private static ConfigEntry<bool> _messages;
        private static ConfigEntry<float> _starBonusPercentEntry;
        private static ConfigEntry<float> _multiplierEntry;
        private static ConfigEntry<string> _mobValues;
        /// <summary>
        /// These two have no initializer and read false until Refresh runs.
        /// </summary>
        private static bool _includeTamedValue;
        private static bool _messagesValue;

        // Cached defaults.
        private static bool _enabledValue = true;
        /// <summary>
        /// Initial values match the config defaults, so callers get sane numbers before Bind.
        /// </summary>
        private static float _baseChance = 1f;
        private static float _lifetime = 120f;
        private static int _maxOrbs = 40;
        private static float _pickupRadius = 1.5f;
        private static float _magnetRadius = 4f;
        private static float _starBonusPercent = 100f;
        private static float _multiplier = 1f;
        /// <summary>
        /// Prefab names match case-insensitively; Refresh replaces the whole dictionary instead of
        /// editing it.
        /// </summary>
        private static Dictionary<string, long> _overrides = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // Cached values read from the config.
        public static bool Enabled { get { return _enabledValue; } }
        public static float BaseChance { get { return _baseChance; } }
        public static float LifetimeSeconds { get { return _lifetime; } }
        public static int MaxOrbs { get { return _maxOrbs; } }
        public static float PickupRadius { get { return _pickupRadius; } }
        public static float MagnetRadius { get { return _magnetRadius; } }
        public static bool IncludeTamed { get { return _includeTamedValue; } }
        public static bool Messages { get { return _messagesValue; } }
        public static float StarBonusPercent { get { return _starBonusPercent; } }
        public static float Multiplier { get { return _multiplier; } }
        /// <summary>
        /// Exposes the live dictionary through a read-only interface.
        /// </summary>
        public static IReadOnlyDictionary<string, long> Overrides { get { return _overrides; } }

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Souls", "Enabled", true,
                "Из мобов на месте смерти выпадает орб-душа; подбор начисляет EMC в баланс. Цена орба не зависит от того, сколько мобов уже убито.");
            _baseChancePercent = config.Bind("Souls", "BaseChancePercent", 100f,
                "Шанс выпадения орба, процент. 100 — орб с каждого убийства; 50 — орбы с каждого второго.");
            _lifetimeSeconds = config.Bind("Souls", "LifetimeSeconds", 120f,
                "Время жизни орба, секунд. Последние ~10 секунд орб затухает. Несобранное пропадает — фарм «убил и ушёл» не копит EMC.");
            _maxOrbsEntry = config.Bind("Souls", "MaxOrbs", 40,
                "Максимум орбов в мире. На лимите самый старый орб исчезает, освобождая место новому.");
            _pickupRadiusEntry = config.Bind("Souls", "PickupRadius", 1.5f,
                "Запасной радиус подбора, метров: орб собирается, когда прямая через голову и ноги игрока проходит не дальше этого расстояния от орба (высота не важна). Работает, только если MagnetRadius меньше него.");
            _magnetRadiusEntry = config.Bind("Souls", "MagnetRadius", 4f,
                "Радиус магнита, метров: орб сам летит к игроку, пока тот в этом радиусе; игрок вышел — орб отлипает и остаётся лежать. Больше PickupRadius, чтобы не топтаться над каждым орбом.");
            _includeTamed = config.Bind("Souls", "IncludeTamed", false,
                "Платить за прирученных мобов (убой своих кабанов ради EMC).");
            _messages = config.Bind("Souls", "Messages", false,
                "Сообщение в HUD при подборе орба (баланс и так виден в плашке над способностью).");
            _starBonusPercentEntry = config.Bind("Souls", "StarBonusPercent", 100f,
                "Прибавка цены орба за каждую звезду моба, процент (100 = 1★ вдвое дороже).");
            _multiplierEntry = config.Bind("Souls", "Multiplier", 1f,
                "Общий множитель цены всех орбов (0.5 — весь доход с мобов вдвое меньше).");
            _mobValues = config.Bind("Souls", "MobValues", string.Empty,
                "Ручные EMC-цены орбов по префабам мобов, формат Имя=EMC через ';' (например: Troll=40;Morgen=120;Wolf=0). Ноль — моб исключён из дохода. Важнее таблицы мода; неизвестные имена логируются при убийстве.");

            // Fills the cache right after binding so properties reflect the file at once.
            Refresh();
        }

        // Caches the current config values.
        public static void Refresh()
        {
            // Each line falls back to its default when its entry was never bound.
            _enabledValue = _enabled != null ? _enabled.Value : true;
            // Percent becomes a fraction clamped to 0..1: 50 gives 0.5, 150 gives 1 and -10 gives
            // 0.
            _baseChance = Fraction(_baseChancePercent, 100f);
            // Lifetime has a floor of 5 s and no ceiling; 2 becomes 5.
            _lifetime = _lifetimeSeconds != null ? Math.Max(5f, _lifetimeSeconds.Value) : 120f;
            // Orb limit is clamped to 1..200.
            _maxOrbs = _maxOrbsEntry != null ? Math.Max(1, Math.Min(200, _maxOrbsEntry.Value)) : 40;
            // Pickup radius is clamped to 0.3..6 m.
            _pickupRadius = Clamp(_pickupRadiusEntry, 1.5f, 0.3f, 6f);
            // Magnet radius is clamped between the pickup radius and 30 m, so with pickup 2 a
            // magnet of 1 becomes 2.
            _magnetRadius = _pickupRadiusEntry != null ? Clamp(_magnetRadiusEntry, 4f, _pickupRadius, 30f) : 4f;
            _includeTamedValue = _includeTamed != null && _includeTamed.Value;
            _messagesValue = _messages != null && _messages.Value;
            // Negative bonus and multiplier become 0.
            _starBonusPercent = _starBonusPercentEntry != null ? Math.Max(0f, _starBonusPercentEntry.Value) : 100f;
            _multiplier = _multiplierEntry != null ? Math.Max(0f, _multiplierEntry.Value) : 1f;
            // An unbound entry parses as an empty string.
            _overrides = MobValueMath.ParseOverrides(_mobValues != null ? _mobValues.Value : string.Empty);
        }

        private static float Fraction(ConfigEntry<float> entry, float defaultPercent)
        {
            // Clamps percent/100 to 0..1 and uses the default percent when the entry is null.
            float percent = entry != null ? entry.Value : defaultPercent;
            return Math.Min(1f, Math.Max(0f, percent / 100f));
        }

        private static float Clamp(ConfigEntry<float> entry, float fallback, float min, float max)
        {
            // A null entry yields the fallback, which is then clamped like any other value.
            float value = entry != null ? entry.Value : fallback;
            return Math.Min(max, Math.Max(min, value));
        }
    }
}
