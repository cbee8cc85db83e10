using System.Collections.Generic;

namespace EquivalentExchange.InventoryUi;

/// <summary>Каждые 60 секунд скармливает Feed Cell один предмет за 1 EMC.</summary>
public static class EmcPassiveCycle
{
    /// <summary>
    /// A single fixed period drives every feeding; the countdown restarts from this value on each
    /// reset.
    /// </summary>
    private const float FeedCycleDuration = 60f;
    /// <summary>Стоимость одного кормления.</summary>
    private const int FeedCost = 1;

    private static Player _owner;
    private static float _feedRemaining;

    public static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;

        Plugin plugin = Plugin.Instance;
        if (plugin?.Data == null) return;

        // A new local player (after respawn or a character switch) restarts the countdown, so a
        // timer left by the previous character is never carried over.
        if (!ReferenceEquals(_owner, player))
        {
            // The owner is adopted only once the character data has loaded, so the first cycle
            // never runs against an unloaded balance.
            if (!plugin.Data.IsAvailable) return;
            _owner = player;
            _feedRemaining = FeedCycleDuration;
            plugin.Log.LogInfo($"Пассивный цикл кормления: {_feedRemaining:0.#}с.");
        }

        TickFeed(player, plugin);
    }

    /// <summary>Скармливает случайный предмет из cell каждые 60с, списывая 1 EMC.</summary>
    private static void TickFeed(Player player, Plugin plugin)
    {
        // With nothing feedable in the cell, the timer is held at the full period, so feeding
        // starts a whole cycle after food is added rather than at once.
        if (!EmcCell.HasFeedItems())
        {
            _feedRemaining = FeedCycleDuration;
            return;
        }

        _feedRemaining -= UnityEngine.Time.deltaTime;
        if (_feedRemaining > 0f) return;

        // The timer is reset before the feed attempt, so a failed attempt (low balance, nothing
        // edible) waits a full cycle instead of retrying every frame.
        _feedRemaining = FeedCycleDuration;
        if (plugin.Data.IsAvailable) TryFeed(player, plugin);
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
        // The charge is taken only after an edible item is picked, so an empty candidate list
        // never costs EMC.
        if (!plugin.TrySpendEmc(FeedCost, out _)) return;

        // If consuming fails after the charge, the same amount is credited back, leaving the
        // balance unchanged.
        if (!player.ConsumeItem(EmcCell.FeedInventory, pick, silent: false))
        {
            // Предмет не удалось потребить — возвращаем EMC.
            plugin.AddEmc(FeedCost);
            return;
        }

        string item = Localize(pick.m_shared.m_name);
        Message(EquivalentExchange.Core.Loc.Fmt(
            $"Кормление: {item} за {FeedCost} EMC",
            $"Feeding: {item} for {FeedCost} EMC"));
    }

    private static string Localize(string token)
    {
        try { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
        catch { return token; }
    }

    private static void Message(string text)
    {
        try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text); }
        catch { }
        Plugin.Instance?.Log.LogInfo(text);
    }
}
