using TMPro;

namespace EquivalentExchange.InventoryUi;

/// <summary>
/// Подсказка стоимости EMC-ремонта строения: метка рядом с полоской здоровья строения
/// под прицелом. Цвет метки показывает, хватает ли баланса.
/// </summary>
public static class EmcRepairHud
{
    /// <summary>
    /// The same threshold as in EmcRepair, so the hint appears exactly when a repair would be
    /// charged.
    /// </summary>
    private const float DamagedEpsilon = 0.01f;
    private static readonly UnityEngine.Color AffordableColor = new UnityEngine.Color(1f, 0.85f, 0.2f);
    private static readonly UnityEngine.Color UnaffordableColor = new UnityEngine.Color(1f, 0.4f, 0.35f);

    private static TextMeshProUGUI _label;
    private static UnityEngine.RectTransform _anchorRoot;
    private static Piece _checkedPiece;
    /// <summary>
    /// Starting far in the past guarantees that the first CanRepair call computes the check instead
    /// of using the cache.
    /// </summary>
    private static int _checkedFrame = -1000;
    private static bool _canRepair;

    /// <summary>Постфикс Hud.UpdateCrosshair: показывает метку, когда выбран ремонтный
    /// инструмент и строение под прицелом повреждено; иначе скрывает её.</summary>
    public static void OnUpdateCrosshairPostfix(Hud __instance, Player player)
    {
        try
        {
            Plugin plugin = Plugin.Instance;
            if (__instance == null || player == null || plugin?.Data == null || !plugin.Data.IsAvailable)
            {
                Hide();
                return;
            }

            Piece piece = player.GetHoveringPiece();
            if (piece == null) { Hide(); return; }

            PieceTable tool = player.GetBuildTool();
            Piece selected = tool != null ? tool.GetSelectedPiece() : null;
            // The hint shows only while the selected build piece is a repair tool.
            if (selected == null || !selected.m_repairPiece) { Hide(); return; }
            if (player.NoCostCheat()
                || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)))
            { Hide(); return; }

            WearNTear wnt = piece.GetComponent<WearNTear>();
            if (wnt == null) { Hide(); return; }

            float max = wnt.m_health;
            float current = max;
            ZNetView nview = piece.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && nview.GetZDO() != null)
                current = nview.GetZDO().GetFloat(ZDOVars.s_health, max);

            float missing = max - current;
            if (missing <= DamagedEpsilon) { Hide(); return; }
            // Pieces the player can't repair here (no station in range, or a protected area) get
            // no hint.
            if (!CanRepair(player, piece)) { Hide(); return; }

            // The same estimate EmcRepair charges, so the displayed cost matches what repairing
            // will deduct.
            long cost = EmcRepair.EstimateCost(piece, max, missing);

            TextMeshProUGUI label = EnsureLabel(__instance);
            // Without a health-bar anchor no label can be made, so the hint is skipped silently.
            if (label == null) return;
            PositionLabel();

            string text = $"−{cost} EMC";
            // The text is set only when it changes, avoiding a TextMeshPro re-layout every frame.
            if (label.text != text) label.text = text;
            label.color = plugin.EmcBalance >= cost ? AffordableColor : UnaffordableColor;

            if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
        }
        catch
        {
            Hide();
        }
    }

    /// <summary>Результат проверки доступа для одного строения кэшируется на 15 кадров.</summary>
    private static bool CanRepair(Player player, Piece piece)
    {
        // The check is redone when the hovered piece changes or after more than 15 frames, so a
        // station or ward change shows up within about 15 frames.
        if (!ReferenceEquals(_checkedPiece, piece) || UnityEngine.Time.frameCount - _checkedFrame > 15)
        {
            _checkedPiece = piece;
            _checkedFrame = UnityEngine.Time.frameCount;
            _canRepair = ComputeCanRepair(player, piece);
        }

        return _canRepair;
    }

    private static bool ComputeCanRepair(Player player, Piece piece)
    {
        // A missing crafting station blocks repair, unless the no-workbench world key is set.
        if (piece.m_craftingStation != null
            && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name,
                player.transform.position)
            && (ZoneSystem.instance == null
                || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)))
            return false;

        // The area check runs silently (the last argument is false), so hovering shows no ward
        // message.
        return PrivateArea.CheckAccess(piece.transform.position, 0f, false, false);
    }

    /// <summary>Скрывает метку.</summary>
    private static void Hide()
    {
        if (_label != null && _label.gameObject.activeSelf) _label.gameObject.SetActive(false);
    }

    /// <summary>Ленивое создание метки стоимости рядом с корнем полоски здоровья строения.
    /// Шрифт берётся у подписи наведения.</summary>
    private static TextMeshProUGUI EnsureLabel(Hud hud)
    {
        if (_label != null) return _label;

        UnityEngine.RectTransform anchor = hud.m_pieceHealthRoot;
        if (anchor == null) return null;
        UnityEngine.RectTransform parent = anchor.parent as UnityEngine.RectTransform;
        if (parent == null) return null;

        var go = new UnityEngine.GameObject("EEV_RepairCost",
            typeof(UnityEngine.RectTransform));
        go.layer = anchor.gameObject.layer;
        // Parented to the health root's parent with the same anchors, so the label shares its
        // coordinate space and anchoredPosition can be offset directly.
        go.transform.SetParent(parent, false);

        var rt = (UnityEngine.RectTransform)go.transform;
        rt.anchorMin = anchor.anchorMin;
        rt.anchorMax = anchor.anchorMax;
        // A left-middle pivot makes the text grow rightwards, away from the health bar.
        rt.pivot = new UnityEngine.Vector2(0f, 0.5f);
        rt.sizeDelta = new UnityEngine.Vector2(140f, 22f);

        var label = go.AddComponent<TextMeshProUGUI>();
        if (hud.m_hoverName != null) label.font = hud.m_hoverName.font;
        label.fontSize = 16f;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.overflowMode = TextOverflowModes.Overflow;
        // raycastTarget is off, so the label never intercepts pointer input meant for the HUD.
        label.raycastTarget = false;
        label.fontStyle = FontStyles.Bold;
        label.color = AffordableColor;

        _anchorRoot = anchor;
        _label = label;
        PositionLabel();
        return label;
    }

    /// <summary>Ставит метку правее корня полоски здоровья: на половину его меньшей
    /// стороны плюс отступ.</summary>
    private static void PositionLabel()
    {
        if (_label == null || _anchorRoot == null) return;

        UnityEngine.RectTransform rt = _label.rectTransform;
        // Example: a 40×40 root gives a shift of 20 + 10 = 30 units to the right.
        float shift = UnityEngine.Mathf.Min(_anchorRoot.rect.width, _anchorRoot.rect.height);
        rt.anchoredPosition = _anchorRoot.anchoredPosition
            + new UnityEngine.Vector2(shift * 0.5f + 10f, 0f);
        // Rotation is reset so the label stays upright even if the health root is rotated.
        rt.rotation = UnityEngine.Quaternion.identity;
    }
}
