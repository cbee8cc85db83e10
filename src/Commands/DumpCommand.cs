/*
 * Both the ee_dump command, set up by Register, and RequestAutoDump call Write. Write overwrites
 * both CSV files in full and returns their two paths for the chat reply or the log line.
 * _autoDumped limits the automatic dump to one run per process, while the command may run any
 * number of times.
 */
using System.IO;
using System.Text;
using BepInEx;
using EquivalentExchange.Core;
using EquivalentExchange.Economy;

namespace EquivalentExchange.Commands
{
    /// <summary>
    /// Справочная выгрузка в папку конфига (CSV, разделитель ';'): реестр EMC с источником каждой
    /// цены и таблица мобов с ценой трофея.
    /// </summary>
    internal static class DumpCommand
    {
        /// <summary>
        /// Static, so it stays set across worlds until the process ends; the command path never
        /// reads or sets it.
        /// </summary>
        private static bool _autoDumped;

        public static void Register()
        {
            CommandTexts.Register("ee_dump",
                "ee_dump — выгрузить реестр EMC и таблицу мобов в CSV (папка конфига)",
                "ee_dump — export the EMC registry and the mob table to CSV (config folder)",
                args => Reply.Send(args.Context, Loc.Tr("Выгружено: ", "Exported: ") + Write()));
        }

        /// <summary>После расчёта цен мира: выгрузка один раз за сессию.</summary>
        public static void RequestAutoDump()
        {
            if (_autoDumped) return;
            // Set before Write, so a Write that throws is not tried again on a later request.
            _autoDumped = true;
            Plugin.Instance?.Log.LogInfo("Выгрузка: " + Write());
        }

        private static string Write()
        {
            string registryPath = Path.Combine(Paths.ConfigPath, "EquivalentExchange_registry.csv");
            var sb = new StringBuilder().AppendLine(CsvText.Row("prefab", "emc", "source"));
            foreach (var (prefab, emc, source) in Plugin.Instance.Registry.GetAllDetailed())
                sb.AppendLine(CsvText.Row(prefab, emc.ToString(), source));
            File.WriteAllText(registryPath, sb.ToString());

            string mobsPath = Path.Combine(Paths.ConfigPath, "EquivalentExchange_mobs.csv");
            sb.Clear().AppendLine(CsvText.Row("mob", "emc", "trophy_emc"));
            foreach (var kv in MobEmcPrices.Table)
                sb.AppendLine(CsvText.Row(kv.Key, kv.Value.ToString(), MobEmcPrices.TrophyEmcOf(kv.Key)?.ToString()));
            File.WriteAllText(mobsPath, sb.ToString());
            return registryPath + ", " + mobsPath;
        }
    }
}
