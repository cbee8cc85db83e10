using System;
using BepInEx.Configuration;

namespace EquivalentExchange
{
    /// <summary>
    /// Кэш значений конфига. Любое изменение или перезагрузка конфига помечает
    /// кэш грязным, а Tick перечитывает его один раз.
    /// </summary>
    internal static class ConfigCache
    {
        /// <summary>
        /// Replaced on every Init call, so Tick runs the refresh from the latest caller.
        /// </summary>
        private static Action _refresh;
        private static bool _hooked;
        private static bool _dirty;

        /// <summary>
        /// Подписывается на конфиг: SettingChanged и ConfigReloaded помечают кэш грязным.
        /// </summary>
        public static void Init(ConfigFile file, Action refresh)
        {
            _refresh = refresh;
            // The hook flag stops repeated Init calls from subscribing twice. A null file leaves
            // the flag unset, so a later call can still hook.
            if (_hooked || file == null) return;
            _hooked = true;
            file.SettingChanged += OnSettingChanged;
            file.ConfigReloaded += OnConfigReloaded;
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            _dirty = true;
        }

        private static void OnConfigReloaded(object sender, EventArgs e)
        {
            _dirty = true;
        }

        /// <summary>Если конфиг менялся — перечитать кэш.</summary>
        public static void Tick()
        {
            if (!_dirty) return;
            // Cleared before refreshing. A throwing refresh is not retried every tick, and a
            // change made during the refresh marks the cache dirty again for the next Tick.
            _dirty = false;
            try
            {
                _refresh?.Invoke();
                Plugin.Instance?.Log.LogInfo("Конфиг перечитан — кэш обновлён.");
            }
            catch (Exception ex)
            {
                Plugin.Instance?.Log.LogWarning("Конфиг: перечитывание не удалось — " + ex.Message);
            }
        }
    }
}
