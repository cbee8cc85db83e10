/*
 * Registers ee_sell, which turns inventory items into EMC through TransmutationService.TrySell.
 * The optional third argument is either a positive count or "all"; when it is missing, the All
 * sentinel is passed. Unlike ee_buy, no config switch gates selling. The reply shows the count
 * sold, the EMC gained and the balance, or else the reason TrySell gives.
 */
using EquivalentExchange.Economy;

namespace EquivalentExchange.Commands
{
    internal static class SellCommand
    {
        public static void Register()
        {
            CommandTexts.Register("ee_sell", "ee_sell <предмет> [количество|all] — предметы из инвентаря в EMC (по умолчанию все)", "ee_sell <item> [amount|all] — turn inventory items into EMC (default: all)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    if (args.Args.Length < 2)
                    {
                        Reply.Send(args.Context, Core.Loc.Tr("Использование: ee_sell <предмет> [количество|all]", "Usage: ee_sell <item> [amount|all]"));
                        return;
                    }

                    string prefab = args.Args[1];
                    int amount = TransmutationService.All; // -1 = sell everything the player owns
                    // An explicit "all" short-circuits before TryParse, so amount keeps All.
                    // "ee_sell Wood 5" sells 5, while "ee_sell Wood 0" or "ee_sell Wood x"
                    // (TryParse leaves 0) is rejected.
                    if (args.Args.Length >= 3 && !string.Equals(args.Args[2], "all", System.StringComparison.OrdinalIgnoreCase)
                        && (!int.TryParse(args.Args[2], out amount) || amount <= 0))
                    {
                        Reply.Send(args.Context, Core.Loc.Tr("Количество: целое число больше 0 или 'all'.", "Amount: a positive integer or 'all'."));
                        return;
                    }

                    int sold;
                    long gained;
                    string reason;
                    // TrySell reports the units actually sold and the EMC gained. With All these
                    // come from the inventory rather than from the request.
                    if (TransmutationService.TrySell(prefab, amount, out sold, out gained, out reason))
                    {
                        Reply.Send(args.Context,
                            Core.Loc.Fmt($"Трансмутация: {sold} x {prefab} -> {gained} EMC. Баланс: {Plugin.Instance.EmcBalance} EMC.",
                                $"Transmutation: {sold} x {prefab} -> {gained} EMC. Balance: {Plugin.Instance.EmcBalance} EMC."));
                    }
                    else
                    {
                        // The failure reason from TrySell is shown unchanged.
                        Reply.Send(args.Context, reason);
                    }
                });
        }
    }
}
