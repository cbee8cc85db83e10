/*
 * Shows a "−N EMC" cost label beside the health bar of the piece under the crosshair while the
 * repair tool is selected. OnUpdateCrosshairPostfix runs a chain of checks: data availability, a
 * hovered piece, a repair piece selected, no free-build cheat or global key, a WearNTear
 * component, damage above the threshold, and repair access. It hides the label as soon as any
 * check fails. Otherwise it prices the repair with EmcRepair.EstimateCost, the same function the
 * charge path uses, and colours the label by balance. The label is created lazily once and
 * positioned again each frame, and any exception simply hides it.
 */
using TMPro;
using UnityEngine;

namespace EquivalentExchange.InventoryUi;

/// <summary>
/// Подсказка стоимости EMC-ремонта строения: метка рядом с полоской здоровья строения
/// под прицелом. Цвет метки показывает, хватает ли баланса.
/// </summary>
public static class EmcRepairHud
{
    /// <summary>
    /// The gold colour means the balance covers the cost. UnaffordableColor below marks a
    /// shortfall.
    /// </summary>
    private static readonly Color AffordableColor = new(1f, 0.85f, 0.2f);
    private static readonly Color UnaffordableColor = new(1f, 0.4f, 0.35f);

    /// <summary>
    /// This is the same threshold EmcRepair uses to treat a piece as undamaged.
    /// </summary>
    private const float DamagedEpsilon = 0.01f;

    private static TextMeshProUGUI _label;
    private static RectTransform _anchorRoot;

    private static Piece _checkedPiece;
    private static bool _canRepair;
    /// <summary>
    /// Starting far below any real frame count forces the first CanRepair call to compute.
    /// </summary>
    private static int _checkedFrame = -1000;

    public static void OnUpdateCrosshairPostfix(Hud __instance, Player player)
    {
        try
        {
            var plugin = Plugin.Instance;
            if (__instance == null || player == null || plugin?.Data == null || !plugin.Data.IsAvailable)
            {
                Hide();
                return;
            }

            var hovering = player.GetHoveringPiece();
            if (hovering == null)
            {
                Hide();
                return;
            }

            // Подсказка только при выбранном в инструменте ремонте.
            var buildTool = player.GetBuildTool();
            var buildPiece = buildTool != null ? buildTool.GetSelectedPiece() : null;
            if (buildPiece == null || !buildPiece.m_repairPiece)
            {
                Hide();
                return;
            }

            // With the no-cost cheat or the NoBuildCost key, EmcRepair charges nothing, so no
            // price is shown.
            if (player.NoCostCheat()
                || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)))
            {
                Hide();
                return;
            }

            var wnt = hovering.GetComponent<WearNTear>();
            if (wnt == null)
            {
                Hide();
                return;
            }

            var maxHealth = wnt.m_health;
            var current = maxHealth;
            var nview = hovering.GetComponent<ZNetView>();
            // Current health comes from the ZDO and defaults to the maximum when no value is
            // stored.
            if (nview != null && nview.IsValid() && nview.GetZDO() != null)
                current = nview.GetZDO().GetFloat(ZDOVars.s_health, maxHealth);

            var missing = maxHealth - current;
            if (missing <= DamagedEpsilon)
            {
                Hide();
                return;
            }

            if (!CanRepair(player, hovering))
            {
                Hide();
                return;
            }

            var cost = EmcRepair.EstimateCost(hovering, maxHealth, missing);

            var label = EnsureLabel(__instance);
            // Without a health root or a RectTransform parent, no label can be built, so there is
            // nothing to show or hide.
            if (label == null)
                return;

            // The label is positioned again every frame so that it follows the health root's
            // current position and size.
            PositionLabel();

            var text = $"−{cost} EMC";
            // The text is assigned only when the string actually differs.
            if (label.text != text)
                label.text = text;

            // Цвет показывает, хватает ли баланса на ремонт.
            label.color = plugin.EmcBalance >= cost ? AffordableColor : UnaffordableColor;

            if (!label.gameObject.activeSelf)
                label.gameObject.SetActive(true);
        }
        catch
        {
            Hide();
        }
    }

    /// <summary>Результат проверки доступа для одного строения кэшируется на 15 кадров.</summary>
    private static bool CanRepair(Player player, Piece piece)
    {
        // A different piece always triggers a new check. For example, a check made at frame 100 is
        // reused through frame 115 and recomputed at frame 116, because 116 − 100 = 16 > 15.
        if (!ReferenceEquals(_checkedPiece, piece) || UnityEngine.Time.frameCount - _checkedFrame > 15)
        {
            _checkedPiece = piece;
            _checkedFrame = UnityEngine.Time.frameCount;
            _canRepair = ComputeCanRepair(player, piece);
        }

        return _canRepair;
    }

    /// <summary>
    /// Повтор проверки доступа ванильного <c>Player.RepairStructure</c>: станция рядом и доступ к участку.
    /// </summary>
    private static bool ComputeCanRepair(Player player, Piece piece)
    {
        // A required crafting station out of range blocks repair unless the NoWorkbench global key
        // is set.
        if (piece.m_craftingStation != null
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position) == null)
        {
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                return false;
        }

        // The last check is ward access at the piece's position.
        return PrivateArea.CheckAccess(piece.transform.position, 0f, false, false);
    }

    private static TextMeshProUGUI EnsureLabel(Hud hud)
    {
        if (_label != null)
            return _label;

        var healthRoot = hud.m_pieceHealthRoot;
        if (healthRoot == null)
            return null;

        // The label becomes a sibling of the health root, so it shares the same parent space for
        // anchoring.
        if (healthRoot.parent is not RectTransform parentRect)
            return null;

        var go = new GameObject("EEV_RepairCost", typeof(RectTransform))
        {
            layer = healthRoot.gameObject.layer
        };
        // The label is created inactive and shown only after the first valid cost has been
        // written.
        go.SetActive(false);

        go.transform.SetParent(parentRect, worldPositionStays: false);

        var rect = (RectTransform)go.transform;
        rect.anchorMin = healthRoot.anchorMin;
        rect.anchorMax = healthRoot.anchorMax;
        // A left pivot makes the text grow rightward from the point set in PositionLabel.
        rect.pivot = new Vector2(0f, 0.5f);
        rect.sizeDelta = new Vector2(140f, 22f);

        var text = go.AddComponent<TextMeshProUGUI>();
        if (hud.m_hoverName != null)
            text.font = hud.m_hoverName.font;
        text.fontSize = 16f;
        text.alignment = TextAlignmentOptions.Left;
        // Overflow mode keeps longer numbers from being clipped to the 140-pixel box.
        text.overflowMode = TextOverflowModes.Overflow;
        // Turning off raycasting keeps the label from catching UI pointer events.
        text.raycastTarget = false;
        text.fontStyle = FontStyles.Bold;
        text.color = AffordableColor;

        _anchorRoot = healthRoot;
        _label = text;
        PositionLabel();

        return text;
    }

    /// <summary>
    /// Ставит надпись правее <c>healthRoot</c> (полоски прочности), на той же высоте.
    /// </summary>
    private static void PositionLabel()
    {
        if (_label == null || _anchorRoot == null)
            return;

        var rect = _label.rectTransform;

        // Half the smaller side of the health root is added as an offset. For example, a 40×40
        // root puts the label 20 + 10 = 30 pixels to the right of the root's anchored position.
        var radiusLeading = Mathf.Min(_anchorRoot.rect.width, _anchorRoot.rect.height) * 0.5f;

        // Both rects share the same parent and anchors, so their anchored positions are in the
        // same space.
        rect.anchoredPosition = _anchorRoot.anchoredPosition + new Vector2(radiusLeading + 10f, 0f);
        rect.rotation = Quaternion.identity;
    }

    private static void Hide()
    {
        if (_label != null && _label.gameObject.activeSelf)
            _label.gameObject.SetActive(false);
    }
}
