/*
 * Exposes the mob-drop and beam settings as cached values. Bind creates the BepInEx entries in the
 * "Drops" section and calls Refresh, which copies each entry into a static field and turns
 * percentages into fractions clamped to 0..1. The getters only read those fields, so edits to the
 * entries reach the rest of the code only when Refresh runs again. Before Bind, the getters return
 * the field initialisers; these equal the no-entry results of Refresh.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace EquivalentExchange.Drops
{
    // Конфиг дропа лута биомов из диких мобов.
    public static class MobLootConfig
    {
        /// <summary>
        /// These stay null until Bind, and Refresh tests each one for null.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _baseChancePercent;
        private static ConfigEntry<float> _chancePerStarPercent;
        private static ConfigEntry<float> _minDurabilityPercent;
        private static ConfigEntry<float> _maxDurabilityPercent;
        private static ConfigEntry<bool> _bossGuaranteed;
        private static ConfigEntry<bool> _groundParticles;
        private static ConfigEntry<float> _beamOpacityPercent;
        private static ConfigEntry<bool> _requireKnownRecipe;

        /// <summary>
        /// Cached results of Refresh; each initial value matches what Refresh yields when no
        /// entries are bound, so Enabled and BossGuaranteed start false.
        /// </summary>
        private static bool _enabledValue;
        private static float _baseChance = 0.01f;
        private static float _chancePerStar = 0.01f;
        private static float _minDurability = 0.20f;
        private static float _maxDurability = 0.75f;
        private static bool _bossGuaranteedValue;
        private static bool _groundParticlesValue = true;
        private static float _beamOpacity = 0.10f;
        private static bool _requireKnownRecipeValue = true;

        public static bool Enabled { get { return _enabledValue; } }
        public static float BaseChance { get { return _baseChance; } }
        public static float ChancePerStar { get { return _chancePerStar; } }
        public static float MinDurabilityFraction { get { return _minDurability; } }
        public static float MaxDurabilityFraction { get { return _maxDurability; } }
        public static bool BossGuaranteed { get { return _bossGuaranteedValue; } }
        public static bool GroundParticles { get { return _groundParticlesValue; } }
        public static float BeamOpacity { get { return _beamOpacity; } }
        public static bool RequireKnownRecipe { get { return _requireKnownRecipeValue; } }

        /// <summary>
        /// Bind returns an entry carrying the value already saved in the config file, so the user's
        /// settings take precedence over these defaults.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Drops", "Enabled", true,
                "Из диких мобов выпадает случайный крафтовый предмет их биома с остаточной прочностью.");
            _baseChancePercent = config.Bind("Drops", "BaseChancePercent", 1f,
                "Шанс выпадения для обычного моба (без звёзд), процент.");
            _chancePerStarPercent = config.Bind("Drops", "ChancePerStarPercent", 1f,
                "Прирост шанса выпадения за каждую звезду моба, процент.");
            _minDurabilityPercent = config.Bind("Drops", "MinDurabilityPercent", 20f,
                "Минимальная остаточная прочность выпавшего предмета, процент.");
            _maxDurabilityPercent = config.Bind("Drops", "MaxDurabilityPercent", 75f,
                "Максимальная остаточная прочность выпавшего предмета, процент.");
            _bossGuaranteed = config.Bind("Drops", "BossGuaranteed", true,
                "Боссы всегда роняют предмет своего биома (шанс не применяется).");
            _groundParticles = config.Bind("Drops", "GroundParticles", true,
                "Полупрозрачный медленно вращающийся вертикальный световой столб в неоновом цвете родного биома предмета над любым лежащим в мире предметом с прочностью или тринкетом (выброшенным, выпавшим из моба, загруженным из сейва) — как в Epic Loot. Цвет привязан к биому-тиру предмета, а не к месту падения; предмет вне пулов дропа получает цвет биома, где лежит. Цвета биомов сильно различаются. Столб процедурный, без ассетов; штатные золотые искры Valheim не трогаются. false — без столбов.");
            _beamOpacityPercent = config.Bind("Drops", "BeamOpacityPercent", 10f,
                "Прозрачность световых столбов над предметами, % (0 — невидимы, 100 — максимально ярко). Меньше — тусклее. Применяется при старте игры.");
            _requireKnownRecipe = config.Bind("Drops", "RequireKnownRecipe", true,
                "Лут только из открытых рецептов: предмет выпадает, если его рецепт открыт хотя бы одним игроком в мире (лут общий — забирает первый подобравший). false — предмет выпадает без проверки рецептов, как орбы-души.");
            // Without this call, the getters would keep the initialiser values until something
            // else calls Refresh.
            Refresh();
        }

        // Безопасно до привязки конфига: без записей берутся значения по умолчанию.
        public static void Refresh()
        {
            // Missing boolean entries fall back differently: Enabled and BossGuaranteed become
            // false, while GroundParticles and RequireKnownRecipe become true.
            _enabledValue = _enabled != null && _enabled.Value;
            _baseChance = Fraction(_baseChancePercent, 1f);
            _chancePerStar = Fraction(_chancePerStarPercent, 1f);
            _minDurability = Fraction(_minDurabilityPercent, 20f);
            _maxDurability = Fraction(_maxDurabilityPercent, 75f);
            _bossGuaranteedValue = _bossGuaranteed != null && _bossGuaranteed.Value;
            _groundParticlesValue = _groundParticles == null || _groundParticles.Value;
            // LootBeam reads this fraction only once, when it builds its shared texture.
            _beamOpacity = Fraction(_beamOpacityPercent, 10f);
            _requireKnownRecipeValue = _requireKnownRecipe == null || _requireKnownRecipe.Value;
        }

        private static float Fraction(ConfigEntry<float> entry, float defaultPercent)
        {
            float percent = entry != null ? entry.Value : defaultPercent;
            // Divides by 100 and clamps, so 20 gives 0.20, 150 gives 1 and −5 gives 0; with no
            // entry the given default is used, so 75 gives 0.75.
            return Math.Min(1f, Math.Max(0f, percent / 100f));
        }
    }
}
