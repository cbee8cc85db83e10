using System.Collections.Generic;

namespace EquivalentExchange.Commands
{
    internal static class CommandTexts
    {
        private static readonly List<(Terminal.ConsoleCommand Command, string Ru, string En)> Commands =
            new List<(Terminal.ConsoleCommand, string, string)>();

        // RU/EN pair: the description resolves immediately (console help is built
        // at registration time) and both texts are kept so ApplyLanguage can
        // re-resolve them later.
        public static Terminal.ConsoleCommand Register(string name, string ruDescription,
            string enDescription, Terminal.ConsoleEvent run, bool isCheat = false)
        {
            // The description is fixed in the language active when the command is registered.
            var command = new Terminal.ConsoleCommand(name,
                Core.Loc.Tr(ruDescription, enDescription), run, isCheat);
            Commands.Add((command, ruDescription, enDescription));
            return command;
        }

        // Re-resolves every description through Loc.
        public static void ApplyLanguage()
        {
            // This must run after Loc changes language, or the help text stays in the old
            // language.
            foreach ((Terminal.ConsoleCommand command, string ru, string en) in Commands)
                command.Description = Core.Loc.Tr(ru, en);
        }
    }
}
