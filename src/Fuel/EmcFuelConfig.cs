/*
 * Binds the "Fuel/Enabled" setting, which defaults to true, and copies its value into a plain
 * field so that reading Enabled never touches the config entry. Refresh has to run after Bind, and
 * again whenever the entry may have changed.
 */
using BepInEx.Configuration;

namespace EquivalentExchange.Fuel;

/// <summary>
/// Настройки платного топлива (группа «Fuel»).
/// </summary>
public static class EmcFuelConfig
{
    private static ConfigEntry<bool> _enabled;

    private static bool _enabledValue;

    /// <summary>Приём топлива за EMC включён (цена — реестровая за единицу топлива).</summary>
    public static bool Enabled => _enabledValue;

    public static void Bind(ConfigFile config)
    {
        _enabled = config.Bind(
            "Fuel",
            "Enabled",
            true,
            "Если в инвентаре нет топлива, устройства (плавильня, домна, угольная печь, прялка, костёр, очаг, факел) принимают EMC по реестровой цене одной единицы топлива. " +
            "Подсказка на устройстве предупреждает, что следующий вклад потратит EMC.");

        Refresh();
    }
    
    public static void Refresh()
    {
        // Before Bind runs, _enabled is null, so Enabled reads false.
        _enabledValue = _enabled != null && _enabled.Value;
    }
}
