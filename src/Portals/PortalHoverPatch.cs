/*
 * Written as a Harmony postfix (__instance, ref __result) for TeleportWorld's hover text. It adds
 * the teleport price only when paid portals are on, a local player exists and the portal is
 * linked. The line is gold when the balance covers the price and red with the balance shown when
 * it does not.
 */
using EquivalentExchange.Core;

namespace EquivalentExchange.Portals
{
    /// <summary>Подсказка портала: цена телепорта в EMC и хватает ли на неё баланса.</summary>
    public static class PortalHoverPatch
    {
        public static void OnGetHoverTextPostfix(TeleportWorld __instance, ref string __result)
        {
            if (!PortalEmcConfig.Enabled) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            // An unlinked portal has no trip to price.
            if (!PortalDistance.TryGetDestination(__instance, out var destination)) return;

            var distance = PortalDistance.Between(__instance.transform.position, destination);
            var cost = PortalCostCalculator.Calculate(distance, PortalCostCalculator.GetCarriedWeight(player));
            // A cost of 0 or less adds nothing, so a free trip leaves the game's hover text
            // unchanged.
            if (cost <= 0L) return;

            // With no plugin the balance counts as 0, so any positive cost shows in red.
            var balance = Plugin.Instance?.EmcBalance ?? 0L;
            __result += balance >= cost
                ? Loc.Tr(
                    $"\n<color=#FFD700>Телепорт: {cost} EMC</color>",
                    $"\n<color=#FFD700>Teleport: {cost} EMC</color>")
                : Loc.Tr(
                    $"\n<color=#FF6A6A>Телепорт: нужно {cost} EMC (баланс {balance})</color>",
                    $"\n<color=#FF6A6A>Teleport: need {cost} EMC (balance {balance})</color>");
        }
    }
}
