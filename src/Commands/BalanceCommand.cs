
/*
 * Registers ee_balance, which prints the current EMC balance once world data is available and
 * otherwise asks the player to enter a world.
 */
namespace EquivalentExchange.Commands
{
    internal static class BalanceCommand
    {
        public static void Register()
        {
            CommandTexts.Register("ee_balance", "ee_balance — показать текущий баланс EMC", "ee_balance — show the current EMC balance",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // This is the same world-loaded guard that ee_add uses.
                    if (!Plugin.Instance.Data.IsAvailable)
                    {
                        Reply.Send(args.Context, Core.Loc.Tr("Нужно зайти в мир.", "You need to enter a world first."));
                        return;
                    }

                    Reply.Send(args.Context,
                        Core.Loc.Fmt($"Баланс EMC: {Plugin.Instance.EmcBalance}", $"EMC balance: {Plugin.Instance.EmcBalance}"));
                });
        }
    }
}
