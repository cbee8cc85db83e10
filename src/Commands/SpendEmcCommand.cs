/*
 * Registers the ee_spend console command, which takes a positive whole number of EMC off the
 * player's balance through Plugin.TrySpendEmc. The handler refuses to run until world data is
 * available, then checks the amount. It replies with the remaining balance on success, or with the
 * current EmcBalance when the spend is refused, and every reply is given in Russian and English.
 */
using EquivalentExchange.Core;

namespace EquivalentExchange.Commands
{
    internal static class SpendEmcCommand
    {
        public static void Register()
        {
            CommandTexts.Register("ee_spend",
                "ee_spend <количество> — списать EMC с баланса",
                "ee_spend <amount> — spend EMC from the balance",
                (Terminal.ConsoleEventArgs args) =>
                {
                    if (!Plugin.Instance.Data.IsAvailable)
                    {
                        Reply.Send(args.Context, Loc.Tr(
                            "Нужно зайти в мир.",
                            "You need to enter a world first."));
                        return;
                    }
                    long amount = 0;
                    // Parameter 1 is the first word after the command name. Text that does not
                    // parse as a long, and any value of 0 or below, stops here with the usage
                    // text, so for example "ee_spend -5" or "ee_spend abc" never reaches
                    // TrySpendEmc.
                    if (!args.TryParameterLong(1, out amount) || amount <= 0)
                    {
                        Reply.Send(args.Context, Loc.Tr(
                            "Использование: ee_spend <количество> (целое число больше 0)",
                            "Usage: ee_spend <amount> (a positive integer)"));
                        return;
                    }
                    long remaining;
                    if (Plugin.Instance.TrySpendEmc(amount, out remaining))
                        Reply.Send(args.Context, Loc.Fmt(
                            $"Списано {amount} EMC. Остаток: {remaining}", $"Spent {amount} EMC. Remaining: {remaining}"));
                    else
                        Reply.Send(args.Context, Loc.Fmt(
                            $"Недостаточно EMC: нужно {amount}, есть {Plugin.Instance.EmcBalance}.",
                            $"Not enough EMC: {amount} needed, you have {Plugin.Instance.EmcBalance}."));
                }, false);
        }
    }
}
