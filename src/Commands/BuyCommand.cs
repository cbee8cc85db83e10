/*
 * Registers ee_buy, which turns EMC into items through TransmutationService.TryBuy. Input is
 * checked in this order: the AllowDirectBuy config switch, then the item argument, then an
 * optional positive amount that defaults to 1. On success the reply shows the item count, the EMC
 * spent and the new balance. On failure it shows the reason text returned by TryBuy.
 */
using EquivalentExchange.Economy;

namespace EquivalentExchange.Commands
{
    internal static class BuyCommand
    {
        public static void Register()
        {
            CommandTexts.Register("ee_buy", "ee_buy <предмет> [количество] — создать предметы за EMC (по умолчанию 1)", "ee_buy <item> [amount] — create items for EMC (default 1)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // The config switch is checked before any argument, so while buying is
                    // disabled even a valid command gets only the disabled message.
                    if (!Plugin.Instance.AllowDirectBuy)
                    {
                        Reply.Send(args.Context, Core.Loc.Tr("Прямая покупка отключена: EMC тратится только на крафт, постройку, ремонт и порталы. Включить: Economy.AllowDirectBuy=true в конфиге.", "Direct purchase is disabled: EMC is spent only on crafting, building, repair and portals. Enable it with Economy.AllowDirectBuy=true in the config."));
                        return;
                    }
                    if (args.Args.Length < 2)
                    {
                        Reply.Send(args.Context, Core.Loc.Tr("Использование: ee_buy <предмет> [количество]", "Usage: ee_buy <item> [amount]"));
                        return;
                    }

                    string prefab = args.Args[1];
                    int amount = 1;
                    // The amount stays 1 when no third argument is given. "ee_buy Wood 5" buys 5,
                    // while "ee_buy Wood abc" (TryParse leaves 0) and "ee_buy Wood 0" are both
                    // rejected.
                    if (args.Args.Length >= 3 && (!int.TryParse(args.Args[2], out amount) || amount <= 0))
                    {
                        Reply.Send(args.Context, Core.Loc.Tr("Количество: целое число больше 0.", "Amount: a positive integer."));
                        return;
                    }

                    int bought;
                    long spent;
                    string reason;
                    // TryBuy reports the count it created, the EMC it spent and, on failure, a
                    // message; the prefab name is passed unchecked.
                    if (TransmutationService.TryBuy(prefab, amount, out bought, out spent, out reason))
                    {
                        Reply.Send(args.Context,
                            Core.Loc.Fmt($"Создано {bought} x {prefab}. Потрачено {spent} EMC. Баланс: {Plugin.Instance.EmcBalance} EMC.",
                                $"Created {bought} x {prefab}. Spent {spent} EMC. Balance: {Plugin.Instance.EmcBalance} EMC."));
                    }
                    else
                    {
                        // The failure reason from TryBuy is passed straight to the player.
                        Reply.Send(args.Context, reason);
                    }
                });
        }
    }
}
