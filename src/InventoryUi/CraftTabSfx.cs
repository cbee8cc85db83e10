/*
 * Mutes the group-switch sound when the player changes the craft or upgrade tab. Apply adds a
 * prefix to InventoryGui.SetActiveGroup(int, bool). It also adds a prefix and a finalizer to each
 * tab handler. Each patch is independent: a method that is not found only logs a warning and is
 * skipped. While a tab handler runs, the shared flag is set, so any SetActiveGroup call made
 * inside it has playSound forced to false, while calls from elsewhere keep their sound.
 */
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace EquivalentExchange.InventoryUi
{
    /// <summary>
    /// Переключение вкладок крафтинга (изготовление и улучшение) без звука. Обработчики вкладок
    /// выставляют подавление, а префикс SetActiveGroup на это время выключает звук.
    /// </summary>
    internal static class CraftTabSfx
    {
        // Выставляется в префиксе обработчика вкладки, сбрасывается в финализаторе.
        private static bool _suppressGroupSound;

        internal static void Apply(Harmony harmony, ManualLogSource log)
        {
            MethodInfo setGroup = AccessTools.Method(
                typeof(InventoryGui), "SetActiveGroup", new[] { typeof(int), typeof(bool) });
            // If this patch is missing, the tab patches are still installed, but the flag they set
            // then has no effect.
            if (setGroup != null)
            {
                harmony.Patch(setGroup, prefix:
                    new HarmonyMethod(AccessTools.Method(typeof(CraftTabSfx), nameof(GroupPrefix))));
            }
            else
            {
                log.LogWarning("Harmony: InventoryGui.SetActiveGroup(int, bool) не найден — двойной щелчок вкладок крафта остаётся.");
            }

            foreach (string tab in new[] { "OnTabCraftPressed", "OnTabUpgradePressed" })
            {
                MethodInfo handler = AccessTools.Method(typeof(InventoryGui), tab);
                if (handler == null)
                {
                    log.LogWarning("Harmony: InventoryGui." + tab + " не найден — двойной щелчок вкладок крафта остаётся.");
                    continue;
                }

                // A finalizer rather than a postfix clears the flag even when the handler throws;
                // otherwise the flag would stay set and mute every later group switch.
                harmony.Patch(
                    handler,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(CraftTabSfx), nameof(TabPrefix))),
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(CraftTabSfx), nameof(TabFinalizer))));
            }
        }

        private static void TabPrefix()
        {
            _suppressGroupSound = true;
        }

        private static void TabFinalizer()
        {
            _suppressGroupSound = false;
        }

        /// <summary>
        /// Harmony binds this parameter to the original argument by its name, playSound; ref lets
        /// the prefix change the value the original method receives.
        /// </summary>
        private static void GroupPrefix(ref bool playSound)
        {
            if (_suppressGroupSound)
            {
                playSound = false;
            }
        }
    }
}
