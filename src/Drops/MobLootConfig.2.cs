using System;
using BepInEx.Configuration;
namespace EquivalentExchange.Drops
{
public static class MobLootConfig
{
private static ConfigEntry<bool> _enabled;
private static ConfigEntry<float> _baseChancePercent;
private static ConfigEntry<float> _chancePerStarPercent;
private static ConfigEntry<float> _minDurabilityPercent;
private static ConfigEntry<float> _maxDurabilityPercent;
private static ConfigEntry<bool> _bossGuaranteed;
private static ConfigEntry<bool> _groundParticles;
public static bool Enabled => _enabled != null && _enabled.Value;
public static float BaseChance => Fraction(_baseChancePercent, 1f);
public static float ChancePerStar => Fraction(_chancePerStarPercent, 1f);
/// <summary>
/// Percent settings become fractions clamped to 0..1, e.g. 150 gives 1.
/// </summary>
public static float MinDurabilityFraction => Fraction(_minDurabilityPercent, 20f);
public static float MaxDurabilityFraction => Fraction(_maxDurabilityPercent, 75f);
public static bool BossGuaranteed => _bossGuaranteed != null && _bossGuaranteed.Value;
/// <summary>
/// Unlike the other flags, this one reads true before Bind has run.
/// </summary>
public static bool GroundParticles => _groundParticles == null || _groundParticles.Value;
private static float Fraction(ConfigEntry<float> entry, float defaultPercent)
{
float percent = ((entry != null) ? entry.Value : defaultPercent);
return Math.Min(1f, Math.Max(0f, percent / 100f));
}
public static void Bind(ConfigFile config)
{
_enabled = config.Bind("Drops", "Enabled", defaultValue: true, "Из диких мобов выпадает случайный крафтовый предмет их биома с остаточной прочностью.");
_baseChancePercent = config.Bind("Drops", "BaseChancePercent", 1f, "Шанс выпадения для обычного моба (без звёзд), процент.");
_chancePerStarPercent = config.Bind("Drops", "ChancePerStarPercent", 1f, "Прирост шанса выпадения за каждую звезду моба, процент.");
_minDurabilityPercent = config.Bind("Drops", "MinDurabilityPercent", 20f, "Минимальная остаточная прочность выпавшего предмета, процент.");
_maxDurabilityPercent = config.Bind("Drops", "MaxDurabilityPercent", 75f, "Максимальная остаточная прочность выпавшего предмета, процент.");
_bossGuaranteed = config.Bind("Drops", "BossGuaranteed", defaultValue: true, "Боссы всегда роняют предмет своего биома (шанс не применяется).");
_groundParticles = config.Bind("Drops", "GroundParticles", defaultValue: true, "Полупрозрачный медленно вращающийся вертикальный световой столб в неоновом цвете родного биома предмета над любым лежащим в мире предметом с прочностью (выброшенным, выпавшим из моба, загруженным из сейва) — как в Epic Loot. Цвет привязан к биому-тиру предмета, а не к месту падения; предмет вне пулов дропа получает цвет биома, где лежит. Цвета биомов сильно различаются. Столб процедурный, без ассетов; штатные золотые искры Valheim не трогаются. false — без столбов.");
}
}
}
