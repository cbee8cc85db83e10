using EquivalentExchange.InventoryUi;
using UnityEngine;

namespace EquivalentExchange.Fuel;

/// <summary>
/// Костры, очаги и факелы: при отсутствии топлива в инвентаре — запас из ячейки, иначе списание EMC за штуку.
/// </summary>
public static class FireplaceFuelPatch
{
    /// <summary>
    /// Prefix для <c>Fireplace.Interact</c>: EMC за штуку топлива при отсутствии в инвентаре.
    /// </summary>
    public static bool OnInteractPrefix(Fireplace __instance, Humanoid user, bool hold, bool alt)
    {
        // Устройство без дозаправки или с бесконечным топливом — ванильная логика.
        if (!__instance.m_canRefill || __instance.m_infiniteFuel)
            return true;

        // These prefixes return true to let vanilla Interact run, and false to skip it after
        // refuelling here.
        var fuelItem = __instance.m_fuelItem;
        if (fuelItem?.m_itemData?.m_shared == null)
            return true;

        // Read from the object's shared data. An invalid view reads as 0, meaning not burning and
        // not full.
        var fuel = GetFuel(__instance);

        // Обычное нажатие на горящее устройство гасит его — не платим и не расходуем ячейку.
        if (__instance.m_canTurnOff && !hold && !alt && fuel > 0f)
            return true;

        // Топливо есть в инвентаре игрока — ванильная дозаправка.
        if (EmcFuelService.PlayerHasFuel(user, fuelItem))
            return true;

        // Полный бак — вызов без дозаправки, не трогаем ячейку.
        if (Mathf.CeilToInt(fuel) >= __instance.m_maxFuel)
            return true;

        // 1. Топливо из ячейки.
        if (TakeFuelFromCell(__instance, fuelItem, user))
            return false;

        // Cell stock is used even when paid fuel is off. Only the currency step depends on the
        // setting.
        if (!EmcFuelConfig.Enabled)
            return true;

        // 2. Оплата EMC по реестровой цене за единицу.
        var prefab = EmcFuelService.FuelPrefabName(fuelItem);
        // If payment fails, vanilla Interact runs unchanged.
        if (!EmcFuelService.TryPayForFuel(prefab, out var cost))
            return true;

        // Exactly one unit is added per paid interaction.
        EmcFuelService.InvokeVanillaAddFuel(__instance.GetComponent<ZNetView>());
        EmcFuelService.Message(Core.Loc.Fmt(
            $"Заправка оплачена: −{cost} EMC ({prefab})",
            $"Fuel paid: −{cost} EMC ({prefab})"));

        return false;
    }

    /// <summary>Подсказка: топлива нет в инвентаре и ячейке, но хватит EMC по реестровой цене.</summary>
    public static void OnGetHoverTextPostfix(Fireplace __instance, ref string __result)
    {
        // The hint is only for the currency step, so it needs paid fuel to be enabled.
        if (!EmcFuelConfig.Enabled)
            return;

        if (!__instance.m_canRefill || __instance.m_infiniteFuel)
            return;

        var fuelItem = __instance.m_fuelItem;
        if (fuelItem?.m_itemData?.m_shared == null)
            return;

        var player = Player.m_localPlayer;
        if (player == null)
            return;

        // Топливо у игрока уже есть — ванильная подсказка корректна, ЕМС-плашка не нужна.
        if (EmcFuelService.PlayerHasFuel(player, fuelItem))
            return;

        // Топливо есть в ячейке — следующая дозаправка запасом, без списания EMC; заполненное устройство тоже не трогаем.
        if (HasFuelInCell(fuelItem))
            return;

        // Rounding up treats a nearly full device as full: 9.2 of 10 counts as 10, so no hint is
        // shown.
        if (Mathf.CeilToInt(GetFuel(__instance)) >= __instance.m_maxFuel)
            return;

        var prefab = EmcFuelService.FuelPrefabName(fuelItem);
        var cost = EmcFuelService.GetFuelEmcPrice(prefab);
        if (cost <= 0L)
            return;

        var balance = Plugin.Instance?.EmcBalance ?? 0L;
        var hint = balance >= cost
            ? Core.Loc.Fmt(
                $"\n<color=#FFD700>Нет топлива — следующий вклад: {cost} EMC</color>",
                $"\n<color=#FFD700>No fuel — next addition: {cost} EMC</color>")
            : Core.Loc.Fmt(
                $"\n<color=#FF6A6A>Нет топлива — нужно {cost} EMC (баланс {balance})</color>",
                $"\n<color=#FF6A6A>No fuel — need {cost} EMC (balance {balance})</color>");

        // Appended after the vanilla hover text.
        __result += hint;
    }

    /// <summary>
    /// Postfix: разрешает использование предметов, если бак не полон, а топливо есть в ячейке.
    /// </summary>
    public static void CanUseItemsPostfix(Fireplace __instance, ref bool __result)
    {
        // Only turns a false result into true. A device that already accepts items is left alone.
        if (__result || !CellStockConfig.AsInventory || __instance.m_infiniteFuel)
            return;

        var shared = __instance.m_fuelItem?.m_itemData?.m_shared;
        if (shared == null)
            return;

        if (Mathf.CeilToInt(GetFuel(__instance)) >= __instance.m_maxFuel)
            return;

        // Lets items be used on the device when the cell can supply its fuel.
        if (EmcCell.CountStock(shared.m_name, -1, true) > 0)
            __result = true;
    }

    /// <summary>Берёт одну единицу топлива из ячейки и добавляет её в устройство.</summary>
    private static bool TakeFuelFromCell(Fireplace fireplace, ItemDrop fuelItem, Humanoid user)
    {
        if (!CellStockConfig.AsInventory)
            return false;

        // The cell stock is keyed by the shared item name.
        var name = fuelItem.m_itemData.m_shared.m_name;
        if (EmcCell.CountStock(name, -1, true) <= 0)
            return false;

        // Ванильное сообщение о добавлении топлива
        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fireadding", new string[]
        {
            name
        }));
        // One unit is removed per interaction, matching the single RPC below.
        EmcCell.RemoveStock(name, 1, -1, true);
        EmcFuelService.InvokeVanillaAddFuel(fireplace.GetComponent<ZNetView>());
        return true;
    }

    private static bool HasFuelInCell(ItemDrop fuelItem)
    {
        if (!CellStockConfig.AsInventory)
            return false;

        var shared = fuelItem.m_itemData?.m_shared;
        if (shared == null)
            return false;

        return EmcCell.CountStock(shared.m_name, -1, true) > 0;
    }

    private static float GetFuel(Fireplace fireplace)
    {
        var nview = fireplace.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
            return 0f;

        return nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    }
}
