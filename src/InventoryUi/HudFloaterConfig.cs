/*
 * Binds two "Hud" settings: whether floating EMC change numbers are shown, and how long each one
 * lives. Both are copied into plain fields, so Refresh must run after Bind and again whenever the
 * entries may have changed.
 */
using BepInEx.Configuration;

namespace EquivalentExchange.InventoryUi;

/// <summary>Всплывающие цифры пополнения/списания EMC у верхнего края ячейки — настройки «Hud».</summary>
public static class HudFloaterConfig
{
    private static ConfigEntry<bool> _floatNumbers;
    private static ConfigEntry<float> _floatSeconds;

    /// <summary>
    /// These defaults match the config defaults and apply until Bind runs.
    /// </summary>
    private static bool _floatNumbersValue = true;
    private static float _floatSecondsValue = 1.8f;

    public static bool FloatNumbers => _floatNumbersValue;

    public static float FloatSeconds => _floatSecondsValue;

    public static void Bind(ConfigFile config)
    {
        _floatNumbers = config.Bind(
            "Hud",
            "FloatNumbers",
            true,
            "Всплывающие цифры пополнения/списания над плашкой баланса EMC: +N зелёным, −N красным, цифра поднимается и угасает. Частые изменения одного знака сливаются в одну растущую цифру.");

        _floatSeconds = config.Bind(
            "Hud",
            "FloatNumberSeconds",
            1.8f,
            "Время жизни всплывающей цифры, секунд (подъём и угасание).");

        Refresh();
    }

    public static void Refresh()
    {
        // An unbound entry leaves the floating numbers on.
        _floatNumbersValue = _floatNumbers == null || _floatNumbers.Value;
        // The lifetime is clamped to 0.5–6 seconds. For example, 10 becomes 6 and 0.1 becomes 0.5.
        _floatSecondsValue = _floatSeconds != null
            ? System.Math.Min(6f, System.Math.Max(0.5f, _floatSeconds.Value))
            : 1.8f;
    }
}
