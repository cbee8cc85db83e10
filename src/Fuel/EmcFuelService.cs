/*
 * Helpers for paying for device fuel with EMC instead of inventory items. The fireplace patch
 * calls them in a set order: it checks the inventory with PlayerHasFuel, resolves the registry key
 * with FuelPrefabName, pays with TryPayForFuel, adds one unit through the device's own RPC, and
 * then reports the charge with Message. TryPayForFuel checks the config flag, data availability, a
 * positive registry price and the balance before it spends anything.
 */
namespace EquivalentExchange.Fuel;

/// <summary>
/// Общая логика: оплата топлива за EMC по цене из реестра.
/// </summary>
public static class EmcFuelService
{
    public static bool TryPayForFuel(string fuelPrefabName, out long cost)
    {
        // Cost stays 0 on the early exits. When the balance is too low or the spend fails, it
        // holds the unit price.
        cost = 0L;
        if (!EmcFuelConfig.Enabled)
            return false;

        var plugin = Plugin.Instance;
        if (plugin?.Data == null || !plugin.Data.IsAvailable)
            return false;

        if (string.IsNullOrEmpty(fuelPrefabName))
            return false;

        // A missing registry entry, or a price of zero or less, means the fuel cannot be bought
        // with EMC.
        if (!plugin.Registry.TryGetValue(fuelPrefabName, out var unitCost) || unitCost <= 0L)
            return false;

        cost = unitCost;
        if (plugin.EmcBalance < cost)
            return false;

        // The balance check above is only an early exit. Whether the purchase succeeds depends on
        // TrySpendEmc's own result.
        return plugin.TrySpendEmc(cost, out _);
    }

    /// <summary>Реестровая цена одной единицы (для подсказок на устройстве).</summary>
    public static long GetFuelEmcPrice(string fuelPrefabName)
    {
        var plugin = Plugin.Instance;
        if (plugin?.Registry == null || string.IsNullOrEmpty(fuelPrefabName))
            return 0L;

        // Unknown names return 0, and the hover hint treats 0 as "no price" and shows nothing.
        return plugin.Registry.TryGetValue(fuelPrefabName, out var cost) ? cost : 0L;
    }

    public static bool PlayerHasFuel(Humanoid user, ItemDrop fuelItem)
    {
        if (user == null || fuelItem?.m_itemData?.m_shared is not { } shared)
            return false;

        // The inventory is matched by the shared item name, not by the prefab name used for the
        // registry.
        return user.GetInventory().HaveItem(shared.m_name, true);
    }

    public static string FuelPrefabName(ItemDrop fuelItem)
    {
        if (fuelItem == null)
            return null;

        // The drop prefab's name is preferred. The component's GameObject name is used only when
        // there is no drop prefab.
        return fuelItem.m_itemData?.m_dropPrefab != null
            ? fuelItem.m_itemData.m_dropPrefab.name
            : fuelItem.gameObject.name;
    }

    /// <summary>Добавляет одну единицу топлива через штатный RPC устройства.</summary>
    public static void InvokeVanillaAddFuel(ZNetView nview)
    {
        if (nview == null || !nview.IsValid())
            return;

        // The RPC is sent by name with no arguments. A missing or invalid view means nothing is
        // added.
        nview.InvokeRPC("RPC_AddFuel");
    }

    public static void Message(string text)
    {
        // Errors from the HUD are swallowed, so the text is still written to the log below.
        try
        {
            var player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.Center, text);
        }
        catch
        {
        }

        Plugin.Instance?.Log.LogInfo(text);
    }
}
