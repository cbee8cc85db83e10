/*
 * Charges EMC for a local player's portal trip in stages across Harmony hooks that share one
 * static pending record. The portal prefix checks the balance and records the trip without
 * spending anything. The Player.TeleportTo prefix recomputes the cost and spends it only for a
 * distant teleport. The postfix then reports the charge or refunds it. The portal finalizer clears
 * the record and refunds any charge that no postfix settled. So TeleportTo is expected to run
 * inside the portal call, before the finalizer.
 */
using EquivalentExchange.Core;
using HarmonyLib;
using UnityEngine;

namespace EquivalentExchange.Portals
{
    /// <summary>Списывает плату EMC за телепорт <c>TeleportWorld</c>, только когда реально начинается
    /// удалённый телепорт.</summary>
    public static class PortalTeleportPatch
    {
        /// <summary>Ожидающая плата за телепорт локального игрока. Создаётся префиксом портала,
        /// списывается в префиксе <c>Player.TeleportTo</c> с <c>distantTeleport=true</c>, итог подводится
        /// постфиксом. Финализатор портала возвращает EMC, если плата списана, но не подведена.</summary>
        private static PendingTeleport _pending;

        /// <summary>
        /// Returns true in every case where no charge applies, so the portal works as usual. It
        /// returns false, which blocks the portal, only when the balance is already below the cost.
        /// No EMC is spent here.
        /// </summary>
        public static bool OnPortalTeleportPrefix(TeleportWorld __instance, Player player)
        {
            if (!PortalEmcConfig.Enabled) return true;
            if (player == null || player != Player.m_localPlayer) return true;
            if (!PortalDistance.TryGetDestination(__instance, out var destination)) return true;
            var plugin = Plugin.Instance;
            if (plugin?.Data?.IsAvailable != true) return true;

            var distance = PortalDistance.Between(__instance.transform.position, destination);
            var carried = PortalCostCalculator.GetCarriedWeight(player);
            var cost = PortalCostCalculator.Calculate(distance, carried);
            // A zero or negative cost counts as a free trip, and no pending record is created for
            // it.
            if (cost <= 0L) return true;

            if (plugin.EmcBalance < cost)
            {
                Message(Loc.Fmt($"Портал: нужно {cost} EMC — недостаточно (баланс {plugin.EmcBalance})",
                    $"Portal: {cost} EMC required — not enough (balance {plugin.EmcBalance})"));
                return false;
            }

            // Списание откладывается до Player.TeleportTo(distantTeleport=true).
            _pending = new PendingTeleport
            {
                Portal = __instance,
                Player = player,
                Destination = destination,
                Cost = cost
            };
            return true;
        }

        /// <summary>
        /// Skips teleports that are not distant and any player other than the pending one. The cost
        /// is computed again because carried weight may differ from the portal check. Example: if
        /// it has dropped to zero, nothing is charged.
        /// </summary>
        public static bool OnPlayerTeleportToPrefix(Player __instance, bool distantTeleport)
        {
            var pending = _pending;
            if (pending == null || pending.Player != __instance || !distantTeleport) return true;

            var plugin = Plugin.Instance;
            if (plugin?.Data?.IsAvailable != true)
            {
                // Marking the record settled with no charge tells the postfix and the finalizer to
                // leave it alone.
                pending.Settled = true;
                return true;
            }

            var distance = PortalDistance.Between(pending.Portal.transform.position, pending.Destination);
            var carried = PortalCostCalculator.GetCarriedWeight(__instance);
            pending.Cost = PortalCostCalculator.Calculate(distance, carried);
            if (pending.Cost <= 0L)
            {
                pending.Settled = true;
                return true;
            }

            if (plugin.EmcBalance < pending.Cost)
            {
                Message(Loc.Fmt($"Портал: нужно {pending.Cost} EMC — недостаточно (баланс {plugin.EmcBalance})",
                    $"Portal: {pending.Cost} EMC required — not enough (balance {plugin.EmcBalance})"));
                pending.Settled = true;
                // Returning false skips TeleportTo, so no teleport starts without payment.
                return false;
            }

            if (!plugin.TrySpendEmc(pending.Cost, out var balanceAfter))
            {
                Message(Loc.Fmt($"Портал: не удалось списать {pending.Cost} EMC",
                    $"Portal: failed to charge {pending.Cost} EMC"));
                pending.Settled = true;
                return false;
            }

            // Charged but not yet settled: the postfix or the finalizer must now report the charge
            // or refund it.
            pending.Charged = true;
            pending.BalanceAfter = balanceAfter;
            return true;
        }

        public static void OnPlayerTeleportToPostfix(Player __instance, bool __result)
        {
            var pending = _pending;
            // A settled record has already been handled, for example by a prefix that declined or
            // blocked the call.
            if (pending == null || pending.Player != __instance || pending.Settled) return;

            pending.Settled = true;

            if (!pending.Charged)
            {
                return;
            }

            if (__result)
            {
                Message(Loc.Fmt($"Портал: −{pending.Cost} EMC (баланс {pending.BalanceAfter})",
                    $"Portal: −{pending.Cost} EMC (balance {pending.BalanceAfter})"));
            }
            else if (!__instance.IsOwner())
            {
                Message(Loc.Fmt($"Портал: −{pending.Cost} EMC (через RPC, баланс {pending.BalanceAfter})",
                    $"Portal: −{pending.Cost} EMC (via RPC, balance {pending.BalanceAfter})"));
            }
            else
            {
                // Телепорт не начался после списания — возвращаем плату.
                Plugin.Instance?.AddEmc(pending.Cost);
                Message(Loc.Fmt($"Портал: телепорт не начался — возвращено {pending.Cost} EMC",
                    $"Portal: teleport did not start — {pending.Cost} EMC refunded"));
            }
        }

        /// <summary>
        /// Always clears the record, so a later TeleportTo can never match a stale portal trip. A
        /// charge the postfix never settled is refunded here.
        /// </summary>
        public static void OnPortalTeleportFinalizer(TeleportWorld __instance)
        {
            var pending = _pending;
            if (pending == null || pending.Portal != __instance) return;

            _pending = null;

            if (pending.Charged && !pending.Settled)
            {
                Plugin.Instance?.AddEmc(pending.Cost);
                Message(Loc.Fmt($"Портал: телепорт не выполнен — возвращено {pending.Cost} EMC",
                    $"Portal: teleport failed — {pending.Cost} EMC refunded"));
            }
        }

        private static void Message(string text)
        {
            // HUD errors are swallowed so the log line below is still written.
            try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text); }
            catch { }
            Plugin.Instance?.Log.LogInfo(text);
        }

        /// <summary>
        /// Holds one trip's state, from the portal prefix to the finalizer. Charged and Settled
        /// together decide whether a refund is owed.
        /// </summary>
        private sealed class PendingTeleport
        {
            public TeleportWorld Portal;
            public Player Player;
            public Vector3 Destination;
            public long Cost;
            public long BalanceAfter;
            public bool Charged;
            public bool Settled;
        }
    }
}
