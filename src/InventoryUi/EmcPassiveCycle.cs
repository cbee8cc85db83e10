/*
 * Feeds the local player from the EMC cell's feed inventory, charging FeedCost EMC per meal. Tick
 * subtracts Time.deltaTime, so it is meant to run every frame. When the 60-second timer runs out,
 * it picks a random item that IsFeedable and CanEat accept, spends the EMC first, and refunds it
 * if ConsumeItem fails. The timer and its owning Player are shared static state. A different local
 * player restarts the timer, and AdvanceSleep subtracts slept time from the same timer to replay
 * missed meals, up to SleepCycleCap. Whenever there is nothing to feed, the timer is held at a
 * full cycle.
 */
using System.Collections.Generic;
using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.InventoryUi;

/// <summary>
/// Пассивные эффекты ячейки EMC (без правки статус-эффекта игры). Кормление — раз в
/// <see cref="FeedCycleDuration"/> сек, берётся еда из <see cref="EmcCell.FeedInventory"/>.
/// </summary>
public static class EmcPassiveCycle
{
    private const float FeedCycleDuration = 60f;
    /// <summary>Стоимость одного кормления.</summary>
    private const int FeedCost = 1;

    /// <summary>Максимум пропущенных циклов за один ночной переход (защита от спама сообщений).</summary>
    private const int SleepCycleCap = 1440;

    /// <summary>
    /// The player the timer belongs to, compared by reference. AdvanceSleep does nothing until Tick
    /// has adopted the current player.
    /// </summary>
    private static Player _owner;
    /// <summary>
    /// Seconds left until the next feeding attempt. It only goes negative briefly inside
    /// AdvanceSleep.
    /// </summary>
    private static float _feedRemaining;

    public static void Tick()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead())
            return;

        var plugin = Plugin.Instance;
        if (plugin?.Data == null)
            return;

        if (_owner != player)
        {
            // The player is adopted only once data is available, so the first full wait starts
            // from that moment.
            if (!plugin.Data.IsAvailable)
                return;

            _owner = player;
            _feedRemaining = FeedCycleDuration;
            plugin.Log.LogInfo($"Пассивный цикл кормления: {_feedRemaining:0.#}с.");
        }

        TickFeed(player, plugin);
    }

    private static void TickFeed(Player player, Plugin plugin)
    {
        if (!EmcCell.HasFeedItems())
        {
            // Holding the timer full means that food added later starts a fresh 60-second wait
            // instead of feeding at once.
            _feedRemaining = FeedCycleDuration;
            return;
        }

        _feedRemaining -= Time.deltaTime;
        if (_feedRemaining > 0f)
            return;

        // The timer is re-armed before the availability check and the feeding attempt, so a
        // skipped or failed attempt waits a whole cycle again.
        _feedRemaining = FeedCycleDuration;
        if (!plugin.Data.IsAvailable)
            return;

        TryFeed(player, plugin);
    }

    private static void TryFeed(Player player, Plugin plugin)
    {
        if (plugin.EmcBalance < FeedCost) return;

        var edible = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in EmcCell.FeedInventory.GetAllItems())
        {
            if (!EmcCell.IsFeedable(item)) continue;
            if (!player.CanEat(item, silent: false)) continue;
            edible.Add(item);
        }

        if (edible.Count == 0) return;

        ItemDrop.ItemData pick = edible[UnityEngine.Random.Range(0, edible.Count)];
        // EMC is spent before the item is consumed. If consumption fails, AddEmc returns the same
        // amount, leaving the balance unchanged.
        if (!plugin.TrySpendEmc(FeedCost, out _)) return;

        if (!player.ConsumeItem(EmcCell.FeedInventory, pick, silent: false))
        {
            // Предмет не удалось потребить — возвращаем EMC.
            plugin.AddEmc(FeedCost);
            return;
        }

        string name = Localize(pick.m_shared.m_name);
        Message(Loc.Fmt(
            $"Кормление: {name} за {FeedCost} EMC",
            $"Feeding: {name} for {FeedCost} EMC"));
    }

    /// <summary>
    /// Переносит таймер кормления на прошедшее время сна и проигрывает прерванные циклы offline.
    /// </summary>
    internal static void AdvanceSleep(double seconds)
    {
        var player = Player.m_localPlayer;
        var plugin = Plugin.Instance;
        if (player == null || player.IsDead() || plugin?.Data == null || !plugin.Data.IsAvailable)
            return;

        if (_owner != player)
            return;

        // Stays under one second leave the countdown to Tick.
        if (seconds < 1d)
            return; // короткий вход в кровать, цикл кормления продолжается

        if (!EmcCell.HasFeedItems())
        {
            _feedRemaining = FeedCycleDuration;
            return;
        }

        // Slept time counts for at most 86400 seconds. For example, with 30 s left and 200 s
        // slept, the timer drops to −170. The loop below then adds 60 three times (−110, −50,
        // +10), which gives three cycles and leaves 10 s.
        _feedRemaining -= (float)System.Math.Min(seconds, 86400d);

        var cycles = 0;
        while (_feedRemaining <= 0f && cycles < SleepCycleCap)
        {
            cycles++;
            _feedRemaining += FeedCycleDuration;
        }

        // If the cap stopped the loop while the timer was still at or below zero, the timer
        // restarts at a full cycle.
        if (_feedRemaining <= 0f)
            _feedRemaining = FeedCycleDuration;

        if (cycles <= 0)
            return;

        var fed = 0;
        // Replay stops at the first cycle with no candidate food, too little balance or a failed
        // spend or consume. Only successful meals are counted and charged in the message.
        for (var i = 0; i < cycles; i++)
        {
            var food = PickFood(player, plugin);
            if (food == null || !ConsumeFood(player, plugin, food))
                break;
            fed++;
        }

        if (fed > 0)
        {
            Message(Loc.Fmt(
                $"Сон: съедено {fed} порций еды за {fed} EMC",
                $"Sleep: ate {fed} food for {fed} EMC"));
        }
    }

    private static ItemDrop.ItemData PickFood(Player player, Plugin plugin)
    {
        // This uses the same filter and random pick as TryFeed, but returns the item so the sleep
        // loop can call ConsumeFood.
        if (plugin.EmcBalance < FeedCost)
            return null;

        var candidates = new List<ItemDrop.ItemData>();
        foreach (var item in EmcCell.FeedInventory.GetAllItems())
        {
            if (EmcCell.IsFeedable(item) && player.CanEat(item, false))
                candidates.Add(item);
        }

        if (candidates.Count == 0)
            return null;

        return candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    private static bool ConsumeFood(Player player, Plugin plugin, ItemDrop.ItemData food)
    {
        if (!plugin.TrySpendEmc(FeedCost, out _))
            return false;

        if (!player.ConsumeItem(EmcCell.FeedInventory, food, false))
        {
            plugin.AddEmc(FeedCost);
            return false;
        }

        return true;
    }

    private static string Localize(string token)
    {
        try
        {
            // The raw token is used when localization is missing or throws.
            return Localization.instance != null
                ? Localization.instance.Localize(token)
                : token;
        }
        catch
        {
            return token;
        }
    }

    private static void Message(string text)
    {
        try
        {
            // Errors from the HUD are ignored, and the text is logged either way.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);
        }
        catch
        {
            // ignore
        }

        Plugin.Instance?.Log.LogInfo(text);
    }
}
