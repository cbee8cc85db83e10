/*
 * Registers console commands whose description is chosen from a Russian and English pair through
 * Loc.Tr. Each command is kept together with both texts, so ApplyLanguage can rewrite every
 * description after a language switch without registering the command again. The ee_config command
 * reloads the config, refreshes the plugin's cached settings and replies with a localized
 * confirmation.
 */
using System.Collections.Generic;
using EquivalentExchange.Core;

namespace EquivalentExchange.Commands
{
    /// Console-command descriptions in both languages, reapplied when the language changes.
    internal static class CommandTexts
    {
        /// <summary>
        /// Only commands created through Register are listed here, so only those get their
        /// descriptions updated by ApplyLanguage.
        /// </summary>
        private static readonly List<(Terminal.ConsoleCommand command, string ru, string en)> Commands
            = new List<(Terminal.ConsoleCommand, string, string)>();

        public static Terminal.ConsoleCommand Register(
            string name, string ruDescription, string enDescription,
            Terminal.ConsoleEvent run, bool isCheat = false)
        {
            var command = new Terminal.ConsoleCommand(
                name, Loc.Tr(ruDescription, enDescription), run,
                isCheat: isCheat, onlyServer: false, isNetwork: false);
            Commands.Add((command, ruDescription, enDescription));
            return command;
        }

        public static void ApplyLanguage()
        {
            foreach (var (command, ru, en) in Commands)
                command.Description = Loc.Tr(ru, en);
        }
    }

    internal static class ConfigReloadCommand
    {
        public static void Register()
        {
            CommandTexts.Register(
                "ee_config",
                "ee_config — перечитать конфиг и обновить кэш",
                "ee_config — reload the config and refresh the cache",
                args =>
                {
                    // The config is reloaded before the cache refresh, and the reply is sent only
                    // if both calls return without throwing.
                    Plugin.Instance.Config.Reload();
                    Plugin.Instance.RefreshConfigCache();
                    Reply.Send(args.Context, Loc.Tr(
                        "Конфиг перечитан.",
                        "Config reloaded."));
                });
        }
    }
}
