/*
 * Registers ee_value, which reads EMC prices from the plugin's EmcRegistry. With no argument it
 * lists the entry count and every name/value pair; with an argument it looks up that single name.
 */
using System;
using System.Text;
using EquivalentExchange.Core;
using EquivalentExchange.Economy;

namespace EquivalentExchange.Commands
{
    internal static class ValueCommand
    {
        public static void Register()
        {
            CommandTexts.Register("ee_value",
                "ee_value [предмет] — стоимость предмета в EMC (без аргумента — весь реестр)",
                "ee_value [item] — item's EMC value (without an argument — the whole registry)",
                (Terminal.ConsoleEventArgs args) =>
                {
                    EmcRegistry registry = Plugin.Instance.Registry;
                    // Args[0] holds the command itself, so a length below 2 means no item was
                    // given. Any words after Args[1] are ignored.
                    if (args.Args.Length < 2)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine(Loc.Fmt($"Реестр EMC ({registry.Count} предметов):", $"EMC registry ({registry.Count} items):"));
                        foreach (System.Collections.Generic.KeyValuePair<string, long> kv in registry.GetAll())
                        {
                            sb.AppendLine($"  {kv.Key} = {kv.Value} EMC");
                        }
                        Reply.Send(args.Context, sb.ToString().TrimEnd());
                        return;
                    }

                    string name = args.Args[1];
                    long value;
                    // The typed text is passed to TryGetValue unchanged. On a miss, the reply
                    // points the user to the CustomValues config setting.
                    if (registry.TryGetValue(name, out value))
                        Reply.Send(args.Context, $"{name} = {value} EMC");
                    else
                        Reply.Send(args.Context, Loc.Tr(
                            $"Предмет '{name}' не зарегистрирован. Добавьте его через CustomValues в конфиге.",
                            $"Item '{name}' is not registered. Add it via CustomValues in the config."));
                }, false);
        }
    }
}
