
/*
 * Registers the ee_add console command, which credits the typed amount of EMC to the plugin
 * balance after checking that a world is loaded and the amount is valid. The reply reports the
 * grant and the new balance in Russian or English.
 */
namespace EquivalentExchange.Commands
{
    internal static class AddEmcCommand
    {
        public static void Register()
        {
            CommandTexts.Register("ee_add",
                "ee_add <количество> — начислить EMC (dev-команда, требует devcommands + confirmcheats)",
                "ee_add <amount> — grant EMC (dev command, requires devcommands + confirmcheats)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // Without loaded data there is no balance to credit, so the command stops
                    // here.
                    if (!Plugin.Instance.Data.IsAvailable)
                    {
                        Reply.Send(args.Context, Core.Loc.Tr("Нужно зайти в мир.", "You need to enter a world first."));
                        return;
                    }

                    long amount = 0;
                    // The argument at index 1 must parse as a long above zero, so "ee_add 0",
                    // "ee_add -5" and a missing argument all get the usage text.
                    if (!args.TryParameterLong(1, out amount) || amount <= 0)
                    {
                        Reply.Send(args.Context, Core.Loc.Tr("Использование: ee_add <количество> (целое число больше 0)", "Usage: ee_add <amount> (a positive integer)"));
                        return;
                    }

                    Plugin.Instance.AddEmc(amount);
                    // EmcBalance is read after AddEmc, so the reply shows the balance after the
                    // grant.
                    Reply.Send(args.Context,
                        Core.Loc.Fmt($"Начислено {amount} EMC. Баланс: {Plugin.Instance.EmcBalance}",
                            $"Granted {amount} EMC. Balance: {Plugin.Instance.EmcBalance}"));
                },
                true);
        }
    }
}
