/*
 * Registers ee_inv, which sends the inventory and EMC overview text built by TransmutationService
 * to the console.
 */
using EquivalentExchange.Economy;

namespace EquivalentExchange.Commands
{
    internal static class InventoryCommand
    {
        public static void Register()
        {
            CommandTexts.Register("ee_inv", "ee_inv — обзор инвентаря: предметы и их потенциал в EMC", "ee_inv — inventory overview: items and their EMC potential",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // There is no world guard here, unlike ee_balance.
                    Reply.Send(args.Context, TransmutationService.BuildInventoryOverview());
                });
        }
    }
}
