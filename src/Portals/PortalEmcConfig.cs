/*
 * Binds the paid-portal settings in the Portals section and copies them into static fields, which
 * the cost calculation reads as doubles and a long. Bind must run once before use.
 * Plugin.RefreshConfigCache calls Refresh again to pick up edits, and every read in between
 * returns the cached copy.
 */
using BepInEx.Configuration;

namespace EquivalentExchange.Portals
{
    /// <summary>
    /// Настройки платных порталов (группа «Portals»): входные величины Core.PortalCost.Calculate.
    /// </summary>
    public static class PortalEmcConfig
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _baseCost;
        private static ConfigEntry<float> _costPerMeter;
        private static ConfigEntry<float> _weightFactor;
        private static ConfigEntry<long> _minimumCost;

        // Cached copies; a changed setting takes effect only after Refresh.
        private static bool _enabledValue;
        /// <summary>
        /// Floats are widened to double when cached, so the cost math downstream works in double.
        /// </summary>
        private static double _baseCostValue;
        private static double _costPerMeterValue;
        private static double _weightFactorValue;
        private static long _minimumCostValue;

        public static bool Enabled => _enabledValue;
        public static double BaseCost => _baseCostValue;
        public static double CostPerMeter => _costPerMeterValue;
        public static double WeightFactor => _weightFactorValue;
        public static long MinimumCost => _minimumCostValue;

        public static void Bind(ConfigFile config)
        {
            // By the formula in this description, with the defaults a 200 m trip carrying 50
            // weight costs (10 + 200 × 0.5) × (1 + 50 × 0.01) = 110 × 1.5 = 165 EMC, above the 10
            // EMC minimum.
            _enabled = config.Bind("Portals", "Enabled", true,
                "Телепорт через портал стоит EMC: (BaseCost + расстояние × CostPerMeter) × (1 + переносимый вес × WeightFactor), не меньше MinimumCost.");
            _baseCost = config.Bind("Portals", "BaseCost", 10f, "Базовая плата за телепорт, EMC.");
            _costPerMeter = config.Bind("Portals", "CostPerMeter", 0.5f, "Плата за метр расстояния между порталами, EMC.");
            _weightFactor = config.Bind("Portals", "WeightFactor", 0.01f, "Надбавка за единицу переносимого веса (0.01 — +1 % за единицу).");
            _minimumCost = config.Bind("Portals", "MinimumCost", 10L, "Минимальная плата за телепорт, EMC.");
            Refresh();
        }

        public static void Refresh()
        {
            // Before Bind, paid portals are off and every input is 0.
            _enabledValue = _enabled != null && _enabled.Value;
            _baseCostValue = _baseCost != null ? _baseCost.Value : 0f;
            _costPerMeterValue = _costPerMeter != null ? _costPerMeter.Value : 0f;
            _weightFactorValue = _weightFactor != null ? _weightFactor.Value : 0f;
            _minimumCostValue = _minimumCost != null ? _minimumCost.Value : 0L;
        }
    }
}
