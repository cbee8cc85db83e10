using EquivalentExchange.Core;

namespace EquivalentExchange.InventoryUi;

/// <summary>
/// Ремонт за EMC. Игровой ремонт изделий в инвентаре отключён, его кнопка и панель скрыты.
/// Строение под прицелом чинится за EMC префиксом Player.Repair; списание выполняется
/// постфиксом Player.PieceRepair, когда игра подтвердила ремонт.
/// </summary>
public static class EmcRepair
{
    /// <summary>Ниже этой разницы прочности считаем цель неповреждённой.</summary>
    private const float PieceDamagedEpsilon = 0.01f;

    /// <summary>
    /// State handed from the prefix to the postfix of one RepairStructure call. The cost is zeroed
    /// whenever it is used or abandoned.
    /// </summary>
    private static long _pendingPieceCost;
    private static string _pendingPiecePrefab;
    private static string _pendingPieceDisplay;
    private static float _pendingPieceMax;
    private static float _pendingPieceCurrent;

    /// <summary>Prefix <c>InventoryGui.UpdateRepair</c>: ванильная логика ремонта не выполняется.</summary>
    public static bool BlockVanillaRepair()
    {
        // Returning false from a Harmony prefix skips the original UpdateRepair.
        return false;
    }

    /// <summary>Postfix <c>InventoryGui.UpdateRepair</c>: скрыть кнопку и панели ремонта.</summary>
    public static void OnUpdateRepairPostfix(InventoryGui __instance)
    {
        if (__instance.m_repairButton != null)
            __instance.m_repairButton.gameObject.SetActive(false);
        if (__instance.m_repairPanel != null)
            __instance.m_repairPanel.gameObject.SetActive(false);
        if (__instance.m_repairPanelSelection != null)
            __instance.m_repairPanelSelection.gameObject.SetActive(false);
    }

    /// <summary>Префикс Player.Repair: строение под прицелом чинится за EMC.
    /// При нехватке баланса ремонт отменяется; иначе стоимость и сведения запоминаются
    /// для постфикса.</summary>
    public static bool StructureRepairPrefix(Player __instance)
    {
        // Pending state is cleared first, so every early return below leaves the postfix with
        // nothing to charge.
        _pendingPieceCost = 0L;
        _pendingPiecePrefab = null;
        _pendingPieceDisplay = null;

        Plugin plugin = Plugin.Instance;
        if (plugin?.Data == null || !plugin.Data.IsAvailable)
            return true;
        // With the no-cost cheat or the no-build-cost world key active, repair follows the game's
        // own rules and is free.
        if (__instance.NoCostCheat()
            || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)))
            return true;

        Piece piece = __instance.GetHoveringPiece();
        if (piece == null) return true;

        WearNTear wnt = piece.GetComponent<WearNTear>();
        if (wnt == null) return true;

        float max = wnt.m_health;
        float current = max;
        ZNetView nview = piece.GetComponent<ZNetView>();
        // Current health comes from the networked ZDO; without a valid view the piece is taken as
        // undamaged, and nothing is charged.
        if (nview != null && nview.IsValid() && nview.GetZDO() != null)
            current = nview.GetZDO().GetFloat(ZDOVars.s_health, max);

        float missing = max - current;
        // Missing health within 0.01 counts as undamaged, so rounding residue never triggers a
        // charge.
        if (missing <= PieceDamagedEpsilon) return true;

        long cost = EstimateCost(piece, max, missing);
        if (plugin.EmcBalance < cost)
        {
            Message(Loc.Fmt(
                $"Недостаточно EMC для ремонта строения (нужно {cost})",
                $"Not enough EMC to repair the structure ({cost} needed)"));
            // Blocking the original Player.Repair means the game never repairs a piece the player
            // can't pay for.
            return false;
        }

        // The cost is only checked here; it is deducted in the PieceRepair postfix once the game
        // reports success, so a refused repair costs nothing.
        _pendingPieceCost = cost;
        _pendingPiecePrefab = piece.name;
        _pendingPieceDisplay = Localize(piece.m_name);
        _pendingPieceMax = max;
        _pendingPieceCurrent = current;
        return true;
    }

    /// <summary>Финализатор Player.Repair: сбрасывает состояние префикса.</summary>
    public static void StructureRepairFinalizer()
    {
        // The finaliser clears pending state even if Player.Repair throws, so an unused cost can't
        // be charged on a later PieceRepair.
        _pendingPieceCost = 0L;
        _pendingPiecePrefab = null;
        _pendingPieceDisplay = null;
    }

    /// <summary>Postfix <c>Player.RepairStructure</c>: списание после успешного ремонта.</summary>
    public static void PieceRepairPostfix(bool __result)
    {
        // Copied and cleared before any return, so each pending cost is charged at most once.
        var cost = _pendingPieceCost;
        var prefab = _pendingPiecePrefab;
        var display = _pendingPieceDisplay;
        var max = _pendingPieceMax;
        var current = _pendingPieceCurrent;

        _pendingPieceCost = 0;
        _pendingPiecePrefab = null;
        _pendingPieceDisplay = null;

        // A failed repair costs nothing.
        if (!__result || cost <= 0L)
            return;

        var plugin = Plugin.Instance;
        if (plugin == null || !plugin.TrySpendEmc(cost, out _))
            return;

        Message(Loc.Fmt(
            $"Ремонт {display}: −{cost} EMC",
            $"Repaired {display}: −{cost} EMC"));
        Plugin.Instance?.Log.LogInfo(
            $"Ремонт строения {prefab}: прочность {current:0}/{max:0} HP → −{cost} EMC");
    }

    /// <summary>Стоимость ремонта строения: доля от EMC-стоимости строительства,
    /// а без прайса — линейная от числа восстанавливаемых единиц здоровья.</summary>
    internal static long EstimateCost(Piece piece, float maxHealth, float missingHealth)
    {
        long? buildCost = EmcInventoryUi.GetPieceCost(piece);
        // A priced piece is charged in proportion to its build cost; the per-health rate is used
        // only when no build price is known.
        if (buildCost.HasValue) return RepairCost.FromBuildCost(buildCost.Value, missingHealth, maxHealth);

        Plugin plugin = Plugin.Instance;
        // Without a plugin instance the rate falls back to 0.02 EMC per health point.
        float perHealth = plugin != null ? plugin.PieceRepairEmcPerHealth : 0.02f;
        return RepairCost.PerHealth(missingHealth, perHealth);
    }

    private static string Localize(string token)
    {
        try
        {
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
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);
        }
        catch
        {
            // ignore
        }

        Plugin.Instance?.Log.LogInfo(text);
    }
}
