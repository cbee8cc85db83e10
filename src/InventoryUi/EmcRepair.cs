using EquivalentExchange.Core;

namespace EquivalentExchange.InventoryUi;

/// <summary>
/// Ремонт строений за EMC: ванильная панель ремонта отключена, списание при ремонте строения.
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

    /// <summary>Prefix <c>Player.RepairStructure</c>.</summary>
    public static bool StructureRepairPrefix(Player __instance)
    {
        // Cleared first, so a call that lets vanilla run without a price never inherits a charge
        // from an earlier call.
        _pendingPieceCost = 0;
        _pendingPiecePrefab = null;
        _pendingPieceDisplay = null;

        var plugin = Plugin.Instance;
        if (plugin?.Data == null || !plugin.Data.IsAvailable)
            return true;

        // With the cheat or a no-build-cost world, repair stays free.
        if (__instance.NoCostCheat()
            || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)))
        {
            return true;
        }

        var piece = __instance.GetHoveringPiece();
        if (piece == null)
            return true;

        var wnt = piece.GetComponent<WearNTear>();
        if (wnt == null)
            return true;

        var maxHealth = wnt.m_health;
        var current = maxHealth;
        var nview = piece.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid() && nview.GetZDO() != null)
            current = nview.GetZDO().GetFloat(ZDOVars.s_health, maxHealth);

        var missing = maxHealth - current;
        // Pieces within 0.01 of full health are treated as undamaged, and vanilla runs without a
        // charge.
        if (missing <= PieceDamagedEpsilon)
            return true;

        var cost = EstimateCost(piece, maxHealth, missing);
        // Only the balance is checked here. Returning false cancels the repair, and the actual
        // spend happens in the postfix after a successful repair.
        if (plugin.EmcBalance < cost)
        {
            Message(Loc.Fmt(
                $"Недостаточно EMC для ремонта строения (нужно {cost})",
                $"Not enough EMC to repair the structure ({cost} needed)"));
            return false;
        }

        _pendingPieceCost = cost;
        _pendingPiecePrefab = piece.name;
        _pendingPieceDisplay = Localize(piece.m_name);
        _pendingPieceMax = maxHealth;
        _pendingPieceCurrent = current;

        return true;
    }

    /// <summary>Finalizer <c>Player.RepairStructure</c> (на случай исключения между prefix и postfix).</summary>
    public static void StructureRepairFinalizer()
    {
        _pendingPieceCost = 0;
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

    internal static long EstimateCost(Piece piece, float maxHealth, float missingHealth)
    {
        // Pieces with a known build price are charged from that price and the share of health
        // missing. Others use a flat rate per health point.
        var buildCost = EmcInventoryUi.GetPieceCost(piece);
        if (buildCost.HasValue)
            return RepairCost.FromBuildCost(buildCost.Value, missingHealth, maxHealth);

        var plugin = Plugin.Instance;
        // Fallback rate of 0.02 per health point when there is no plugin instance.
        var perHealth = plugin != null ? plugin.PieceRepairEmcPerHealth : 0.02f;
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
