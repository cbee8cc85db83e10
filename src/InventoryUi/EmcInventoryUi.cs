/*
 * Lets the player pay EMC instead of materials for building and crafting through Harmony
 * callbacks, and draws the EMC interface: craft button, build price, HUD balance with floating
 * deltas, slot prices, a stat box and cell tabs under the inventory. Building reads flags that
 * UpdatePlacementPrefix sets for each placement step. Crafting is prepaid: the EMC button marks
 * the request and presses the vanilla button, OnCraftPressedPostfix charges, ingredient removal is
 * skipped during DoCrafting, and DoCraftingPostfix or RefundPrepaidCraft settle the charge. Tick
 * drives per-frame and quarter-second updates; OnInventoryGuiAwake clears the craft, stat box, tab
 * and hint state when the GUI is rebuilt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using EquivalentExchange.Core;
using EquivalentExchange.Economy;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace EquivalentExchange.InventoryUi
{
    /// <summary>
    /// Экранная часть экономики: постройка и крафт за EMC вместо ресурсов (кнопка «за EMC»
    /// рядом с ванильной), ценники на слотах, баланс в HUD, стат-бокс EMC в инвентаре и
    /// вкладки ячеек под инвентарём персонажа.
    /// </summary>
    public static class EmcInventoryUi
    {
        // ===== Постройка за EMC =====
        private static bool _emcBuildActive;
        /// <summary>
        /// The Player instance whose build mode is tracked. When a different instance reaches
        /// UpdatePlacementPrefix, the mode and tool memory are reset for it.
        /// </summary>
        private static Player _modeOwner;
        /// <summary>
        /// Whether the build tool was held on the previous placement step. This lets a fresh draw
        /// of the tool be told apart from holding it.
        /// </summary>
        private static bool _hadBuildTool;
        /// <summary>
        /// True means building spends vanilla materials. It starts true and returns to true
        /// whenever the build tool is drawn again, so EMC building has to be chosen with Ctrl each
        /// time.
        /// </summary>
        private static bool _resourceBuildMode = true;

        // ===== Крафт за EMC =====
        private static Recipe _paidRecipe;
        /// <summary>
        /// Together with _paidRecipe, this is the upgrade item and multiplier of the outstanding
        /// prepaid craft. GuardPrepaidCraft and DoCraftingPrefix recheck ingredients against
        /// exactly these values, and ForgetPaidCraft clears them.
        /// </summary>
        private static ItemDrop.ItemData _paidUpgrade;
        private static int _paidMultiplier = 1;
        /// <summary>
        /// Cache of the Player.HaveRequirements overload found by ResolveHaveRequirements. The next
        /// flags say how to build its argument list, and _haveRequirementsMode holds the enum value
        /// passed when the overload takes a mode enum instead of a bool.
        /// </summary>
        private static MethodInfo _haveRequirements;
        private static object _haveRequirementsMode;
        private static bool _haveRequirementsEnumMode;
        private static bool _haveRequirementsHasAmount;
        /// <summary>
        /// Set after the first lookup even when nothing was found. It is never cleared here, so the
        /// reflection scan runs at most once per session.
        /// </summary>
        private static bool _haveRequirementsResolved;
        private static ItemDrop.ItemData _upgradeBlockNotified;      // повтор сообщения для того же предмета молчит

        // Кнопка «за EMC» рядом с ванильной кнопкой крафта.
        private static Button _emcCraftButton;
        /// <summary>
        /// The EMC label, the vanilla label and both buttons' rects are cached when the clone is
        /// made. OnInventoryGuiAwake nulls them when the GUI is rebuilt.
        /// </summary>
        private static TMP_Text _emcCraftLabel;
        private static TMP_Text _vanillaCraftLabel;
        private static RectTransform _vanillaCraftRt;
        private static RectTransform _emcCraftRt;
        /// <summary>
        /// The vanilla button's size, position, width and pivot x, recorded once by
        /// CaptureCraftGeometry before any split. LayoutCraftButtons derives both halves from them
        /// and restores them when unsplitting.
        /// </summary>
        private static Vector2 _craftOrigSize;
        private static Vector2 _craftOrigPos;
        private static float _craftOrigWidth;
        private static float _craftOrigPivotX;
        /// <summary>
        /// The vanilla width the last split produced. If something else resizes the button,
        /// LayoutCraftButtons sees the mismatch and applies the split again.
        /// </summary>
        private static float _craftSplitVanillaWidth;
        private static bool _craftGeomCaptured;
        private static bool _craftSplitApplied;
        /// <summary>
        /// When the button's parent has a LayoutGroup, that group places both buttons and the
        /// manual split is skipped.
        /// </summary>
        private static bool _craftUnderLayoutGroup;
        /// <summary>
        /// Gap in canvas units between the two halves, and the vanilla share of the width left
        /// after the gap.
        /// </summary>
        private const float CraftButtonGap = 6f;
        private const float CraftVanillaShare = 0.4f;
        /// <summary>
        /// Label font size before any fitting; -1 means it has not been captured yet.
        /// </summary>
        private static float _emcLabelBaseFont = -1f;
        /// <summary>
        /// Text, width and font size of the last fit. ApplyCraftLabelFont uses them to skip
        /// measuring when nothing changed.
        /// </summary>
        private static string _fittedText;
        private static float _fittedWidth;
        private static float _fittedSize;
        /// <summary>
        /// The vanilla caption with any price removed. It is restored when the EMC button hides,
        /// because while the button shows, the vanilla label holds only a count.
        /// </summary>
        private static string _vanillaCraftCaption = string.Empty;
        /// <summary>
        /// Set only between the EMC button click and OnCraftPressedPostfix. It marks that vanilla
        /// press as an EMC craft that must be charged.
        /// </summary>
        private static bool _emcCraftRequested;
        /// <summary>
        /// True only while DoCrafting runs. ConsumeResourcesPrefix and RemoveItemPrefix use it to
        /// know that a removal belongs to the craft.
        /// </summary>
        private static bool _emcCraftActive;
        /// <summary>
        /// EMC charged at press time and not yet settled; zero means there is no prepaid craft.
        /// </summary>
        private static long _prepaidCraftCost;
        /// <summary>
        /// Set when a material removal was skipped for the prepaid craft. It means the charge paid
        /// for the craft and must not be refunded.
        /// </summary>
        private static bool _prepaidCraftConsumed;
        /// <summary>
        /// Time.time when the running craft was first seen stopped; -1 means it is running or there
        /// is nothing to watch.
        /// </summary>
        private static float _craftStoppedAt = -1f;
        /// <summary>
        /// Whether the item being upgraded came from a cell and was pulled into the player
        /// inventory for DoCrafting. DoCraftingPostfix reads it before the finalizer clears it.
        /// </summary>
        private static bool _upgradeFromCell;
        /// <summary>
        /// Next Time.time at which Tick does its throttled work. UpdateHudBalance runs before Tick
        /// advances it, so both see the same quarter-second window.
        /// </summary>
        private static float _nextTextRefresh;

        // ===== Баланс EMC в HUD =====
        private const float BalanceHeight = 22f;
        /// <summary>
        /// Layout of the balance pill in canvas units: gap above the ability cell, horizontal
        /// padding, frame thickness, icon size and gap between icon and text.
        /// </summary>
        private const float BalanceGap = 6f;
        private const float BalancePadX = 9f;
        private const float BalanceFrame = 2f;
        private const float BalanceIconSize = 14f;
        private const float BalanceIconGap = 5f;
        private static readonly Color BalanceGold = new Color(1f, 0.85f, 0.4f);
        /// <summary>
        /// The Hud the balance was built for. A different instance makes UpdateHudBalance drop
        /// every cached balance object and build again.
        /// </summary>
        private static Hud _balanceHud;
        /// <summary>
        /// The ability cell the pill sits above, and the nearest active ancestor the pill is
        /// parented to.
        /// </summary>
        private static RectTransform _balanceAnchor;
        private static Transform _balanceParent;
        /// <summary>
        /// Set once the cell search ran for the current Hud, even if it failed. A missing cell is
        /// therefore searched for and warned about only once per Hud.
        /// </summary>
        private static bool _balanceAnchorResolved;
        private static GameObject _balanceRoot;
        private static RectTransform _balanceRt;
        private static TMP_Text _balanceText;
        private static bool _balanceHasIcon;
        /// <summary>
        /// Last balance text written, used to skip identical writes. It is emptied to force a
        /// rewrite when the pill becomes visible again.
        /// </summary>
        private static string _balanceShown = string.Empty;
        /// <summary>
        /// Corner buffer reused by Measure, so no array is allocated each frame.
        /// </summary>
        private static readonly Vector3[] _balanceCorners = new Vector3[4];

        /// <summary>
        /// Floating delta numbers: base height above the pill, inset from its edges, rise distance,
        /// scale pop time, fraction of life before fading, window in which a same-sign delta merges
        /// into a live number, and minimum gap between columns.
        /// </summary>
        private const float FloaterBaseGap = 4f;
        private const float FloaterEdgeInset = 12f;
        private const float FloaterRise = 14f;
        private const float FloaterPopTime = 0.16f;
        private const float FloaterFadeStart = 0.55f;
        private const float FloaterMergeWindow = 0.45f;
        private const float FloaterColumnGap = 6f;
        /// <summary>
        /// At most eight random x positions are tried per spawn and at most four numbers are alive
        /// at once. A delta that cannot spawn stays in _floaterQueue.
        /// </summary>
        private const int FloaterSpawnAttempts = 8;
        private const int FloaterMaxCount = 4;
        private const float FloaterFontSize = 15f;
        private static readonly Color FloaterGainColor = new Color(0.55f, 1f, 0.6f);
        private static readonly Color FloaterSpendColor = new Color(1f, 0.42f, 0.42f);
        /// <summary>
        /// Live floating numbers, in spawn order.
        /// </summary>
        private static readonly List<HudFloater> _hudFloaters = new List<HudFloater>();
        /// <summary>
        /// Deltas waiting to be shown. EnqueueHudFloater sums a new delta into the last entry when
        /// both have the same sign.
        /// </summary>
        private static readonly List<long> _floaterQueue = new List<long>();

        // ===== Ценники на слотах и стат-бокс =====
        private static TMP_FontAsset _emcFont;
        /// <summary>
        /// Makes the label-creation log line print only once.
        /// </summary>
        private static bool _emcLabelDiagLogged;
        /// <summary>
        /// Capsule sprite generated once and shared by slot price labels and the HUD balance.
        /// </summary>
        private static Sprite _pillSprite;
        /// <summary>
        /// Price label per inventory slot object, with its root, text and background pill.
        /// GetEmcLabel creates entries lazily and OnInventoryGuiAwake clears them.
        /// </summary>
        private static readonly Dictionary<GameObject, (GameObject Root, TMP_Text Label, RectTransform Pill)> _emcLabels =
            new Dictionary<GameObject, (GameObject Root, TMP_Text Label, RectTransform Pill)>();
        // Стат-бокс EMC в панели игрока — между «Броня» и «Вес».
        private static bool _built;
        /// <summary>
        /// Whether the EMC sprite was put on the stat box icon. It stays false until the sprite
        /// exists, so each inventory show retries.
        /// </summary>
        private static bool _iconApplied;
        private static GameObject _statBox;
        private static TMP_Text _statText;
        private static Image _statIconImage;
        /// <summary>
        /// The vanilla armor icon, whose color the EMC icon copies.
        /// </summary>
        private static Image _vanillaIconImage;
        private static RectTransform _playerPanel;
        /// <summary>
        /// Requests that the stat box be centered between Armor and Weight by world position on the
        /// next throttled tick.
        /// </summary>
        private static bool _repositionPending;

        // ===== Вкладки ячеек =====
        private const float TabHeight = 24f;
        /// <summary>
        /// Tab layout in canvas units: gap between panels, padding above the grid, how high the
        /// open panel sits above the slot top, how far the frame overhangs, and open and close
        /// times in seconds.
        /// </summary>
        private const float TabGap = 8f;
        private const float PanelPad = 14f;
        private const float PanelTopPad = 20f;
        private const float HandleTopMargin = 2f;
        private const float HandleBottomMargin = 12f;
        private const float OpenLift = 4f;
        private const float FrameOverhang = 10f;
        private const float OpenDuration = 0.25f;
        private const float CloseDuration = 0.2f;
        /// <summary>
        /// Vertical space kept between the tab strip and a vanilla container panel.
        /// </summary>
        private const float ContainerGap = 12f;
        /// <summary>
        /// One tab per cell block, indexed by the block's enum value.
        /// </summary>
        private static readonly CellTab[] _cellTabs = new CellTab[CellLayout.BlockCount];
        /// <summary>
        /// Index of the open tab, or -1 when all are closed; it also serves as the active CellBlock
        /// value.
        /// </summary>
        private static int _activeCellTab = -1;
        private static bool _cellTabsBuilt;
        /// <summary>
        /// Button cloned for every slot cover: the stack-all button, or the craft button if that is
        /// missing.
        /// </summary>
        private static Button _coverTemplate;
        private static Sprite _padlockSprite;
        /// <summary>
        /// Corner buffer reused by KeepContainerBelowTabs.
        /// </summary>
        private static readonly Vector3[] _worldCorners = new Vector3[4];
        private static readonly Color PlusCoverColor = new Color(0.16f, 0.13f, 0.08f, 0.94f);
        private static readonly Color LockCoverColor = new Color(0.1f, 0.1f, 0.11f, 0.9f);
        private static readonly Color LockIconColor = new Color(0.62f, 0.6f, 0.56f);
        private static readonly Color CoverGold = new Color(1f, 0.85f, 0.4f);
        private static readonly Color CoverRed = new Color(1f, 0.42f, 0.42f);
        private static readonly Color FeedColor = new Color(0.7f, 0.95f, 0.6f);
        private static readonly Color RepairColor = new Color(1f, 0.72f, 0.42f);
        private static readonly Color ConvertColor = new Color(1f, 0.85f, 0.4f);

        // ===== Подсказка пустого списка улучшений =====
        private const float UpgradeHintPad = 14f;
        private const float UpgradeHintFontSize = 15f;
        private static readonly Color UpgradeHintColor = new Color(0.87f, 0.83f, 0.73f, 0.95f);
        private static GameObject _upgradeHintRoot;
        private static TMP_Text _upgradeHintLabel;
        private static RectTransform _upgradeHintArea;
        /// <summary>
        /// Set once the list area search ran; only ResetUpgradeHint clears it when the GUI is
        /// rebuilt.
        /// </summary>
        private static bool _upgradeHintResolved;

        // ===== Рефлексия по закрытым полям игры =====
        private static readonly FieldInfo AvailableRecipesField = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly PropertyInfo PairInterfaceElementProperty = AccessTools.Property(AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair"), "InterfaceElement");
        private static readonly FieldInfo CraftRecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly FieldInfo CraftUpgradeItemField = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly FieldInfo CraftTimerField = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
        private static readonly FieldInfo MultiCraftingField = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
        private static readonly FieldInfo SelectedRecipeField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly PropertyInfo PairRecipeProperty = AccessTools.Property(AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair"), "Recipe");
        private static readonly PropertyInfo PairItemDataProperty = AccessTools.Property(AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair"), "ItemData");
        private static readonly FieldInfo TouchMultiCraftingField = AccessTools.Field(typeof(InventoryGui), "m_touchMultiCrafting");
        /// <summary>
        /// TMP_Text's private m_marginWidth, the text area width inside the margins, used to fit
        /// the EMC label.
        /// </summary>
        private static readonly FieldInfo TextMarginWidthField = AccessTools.Field(typeof(TMP_Text), "m_marginWidth");
        private static readonly FieldInfo ElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly PropertyInfo ElementPositionProperty = AccessTools.Property(typeof(InventoryElement), "Position");
        private static readonly MethodInfo CloseContainerMethod = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo CurrentContainerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        /// <summary>
        /// GetKeyDown is true only in the frame the key goes down, so holding Ctrl toggles once.
        /// Any exception from the input system counts as not pressed.
        /// </summary>
        private static bool CtrlPressed()
        {
            try { return Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl); }
            catch { return false; }
        }

        /// <summary>Префикс Player.ConsumeResources: постройка за EMC вместо ресурсов.</summary>
        public static bool ConsumeResourcesPrefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            if (__instance.NoCostCheat()) return true;      // креатив
            // During DoCrafting of a prepaid craft the vanilla consumption is skipped. Marking
            // _prepaidCraftConsumed tells DoCraftingPostfix and RefundPrepaidCraft that the charge
            // was used and must not be returned.
            if (_emcCraftActive)
            {
                // Крафт за EMC: цена уже списана в момент нажатия кнопки (OnCraftPressedPostfix)
                // — ингредиенты не списываются.
                if (_prepaidCraftCost <= 0L) return true;
                _prepaidCraftConsumed = true;
                return false;
            }
            if (!_emcBuildActive) return true;              // вне шага постройки — без вмешательства
            if (_resourceBuildMode) return true;            // режим «за ресурсы» — ванильный расход

            // Without a registry or available data, the vanilla material cost applies.
            var plugin = Plugin.Instance;
            if (plugin?.Registry == null || plugin.Data == null || !plugin.Data.IsAvailable) return true;

            // Cost of the given requirements at the player's current station; null means some
            // needed ingredient has no registry price.
            var cost = ComputeCost(requirements, qualityLevel, multiplier, __instance.GetCurrentCraftingStation(),
                                   plugin.Registry);
            // A missing price, zero cost or short balance falls back to spending materials, so
            // this prefix never blocks a build by itself.
            if (cost is null || cost.Value <= 0L || plugin.EmcBalance < cost.Value) return true;

            // The balance was checked on the line above, so the spend result is discarded.
            plugin.TrySpendEmc(cost.Value, out _);
            ShowMessage(Loc.Fmt($"Постройка за {cost.Value} EMC — ресурсы сохранены",
                                $"Built for {cost.Value} EMC — resources preserved"));
            return false;
        }

        /// <summary>Префикс Player.HaveRequirements(Piece, RequirementMode): в режиме EMC постройка
        /// доступна, если баланса хватает на цену постройки.</summary>
        public static bool HaveRequirementsPrefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Only the CanBuild check of the local player is replaced; other modes and other
            // players run the vanilla logic.
            if (mode != Player.RequirementMode.CanBuild) return true;
            if (__instance != Player.m_localPlayer) return true;
            if (__instance.NoCostCheat()) return true;                      // креатив
            if (_resourceBuildMode) return true;

            var plugin = Plugin.Instance;
            if (plugin?.Registry == null || plugin.Data == null || !plugin.Data.IsAvailable) return true;
            if (piece == null || piece.m_resources == null) return true;
            // Only the materials are replaced by the price: a piece whose crafting station is not in
            // range is left to the game's check, which refuses it unless the world has NoWorkbench.
            if (piece.m_craftingStation != null
                && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) == null
                && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)))
                return true;
            // A world free-build key already makes the piece free, so the vanilla check decides.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                return true;                                                // free-build ключ

            // Quality 0 and multiplier 1 price a single build. ComputeCost also filters
            // requirements by whether the current station is an upgrader.
            var cost = ComputeCost(piece.m_resources, 0, 1, __instance.GetCurrentCraftingStation(), plugin.Registry);
            if (cost is null) return false;                                 // рецепт не ценится — не построить
            // A zero cost is always buildable; otherwise the balance decides instead of the materials.
            __result = cost.Value <= 0L || plugin.EmcBalance >= cost.Value;
            // Returning false keeps __result as set above and skips the vanilla material check.
            return false;
        }

        /// <summary>Префикс Player.UpdatePlacement: отмечает шаг постройки и переключает режим по Ctrl.</summary>
        public static void UpdatePlacementPrefix(Player __instance, bool takeInput)
        {
            // Pairs with PopStock in UpdatePlacementFinalizer, which Harmony runs even when
            // UpdatePlacement throws, so each step's push is always matched.
            EmcCellStock.PushStock();
            // The build flag holds only for this step; ConsumeResourcesPrefix acts only while it
            // is set, and the finalizer clears it.
            _emcBuildActive = takeInput;
            if (__instance == null || __instance != Player.m_localPlayer) return;

            // A new Player instance starts again in resource mode with no tool remembered.
            if (!ReferenceEquals(__instance, _modeOwner))
            {
                _modeOwner = __instance;
                _resourceBuildMode = true;
                _hadBuildTool = false;
            }

            var buildTool = __instance.GetBuildTool();
            if (buildTool != null && !_hadBuildTool)
                _resourceBuildMode = true;              // взят инструмент строителя — сброс в «ресурсы»
            _hadBuildTool = buildTool != null;

            // The toggle needs input focus, the build tool in hand and the frame Ctrl went down.
            if (!takeInput || buildTool == null || !CtrlPressed()) return;
            _resourceBuildMode = !_resourceBuildMode;
            ShowMessage(_resourceBuildMode
                        ? Loc.Tr("Режим постройки: ресурсы (Ctrl — обратно за EMC)", "Build mode: resources (Ctrl — back to EMC)")
                        : Loc.Tr("Режим постройки: EMC (Ctrl — за ресурсы)", "Build mode: EMC (Ctrl — resources)"));
        }

        /// <summary>Финализатор Player.UpdatePlacement.</summary>
        public static void UpdatePlacementFinalizer()
        {
            // Harmony finalizers run after the method even if it threw, so the build flag cannot
            // leak into later ConsumeResources calls from outside placement.
            _emcBuildActive = false;
            EmcCellStock.PopStock();
        }

        // ================================================================
        // 1. Ценник на постройке.
        // ================================================================
        /// <summary>
        /// Appends the EMC price to the build selection text. The price is tinted red when the
        /// balance cannot cover it.
        /// </summary>
        public static void SetupPieceInfoPostfix(Hud __instance, Piece piece)
        {
            if (piece == null) return;

            var label = __instance.m_buildSelection;
            if (label == null) return;

            var player = Player.m_localPlayer;
            if (player == null) return;
            // Creative mode and a free-build key make the price irrelevant, so the text is left
            // untouched.
            if (player.NoCostCheat()
                || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())))
                return;                                         // бесплатно (креатив) — ценник не нужен
            if (_resourceBuildMode) return;                     // ресурсная постройка, без ценника

            var plugin = Plugin.Instance;
            if (plugin?.Registry == null || plugin.Data == null || !plugin.Data.IsAvailable) return;
            if (piece.m_resources == null) return;

            // Uses the same pricing as HaveRequirementsPrefix, so the shown price matches what the
            // build check compares with the balance.
            var cost = ComputeCost(piece.m_resources, 0, 1, player.GetCurrentCraftingStation(), plugin.Registry);
            string extra;
            // An unpriced piece gets a red note, zero cost adds nothing, and otherwise the price
            // is plain when affordable and red when not. Example: cost 120 with balance 100
            // appends a red (120 EMC).
            if (cost is null)
                extra = $" <color=#FF6A6A>({Loc.Tr("нет цены EMC", "no EMC price")})</color>";
            else if (cost.Value <= 0L)
                return;
            else if (plugin.EmcBalance >= cost.Value)
                extra = $" ({cost.Value} EMC)";
            else
                extra = $" <color=#FF6A6A>({cost.Value} EMC)</color>";

            // As a postfix this runs after the game has filled the selection text, so the price
            // goes at its end.
            var appended = label.text + extra;
            if (label.text != appended) label.text = appended;
        }

        /// <summary>
        /// Price of a piece for other callers, or null when pricing is unavailable, there is no
        /// local player, a price is missing or the piece is free. Unlike the build checks, it
        /// ignores build mode, free-build keys and creative mode.
        /// </summary>
        internal static long? GetPieceCost(Piece piece)
        {
            var plugin = Plugin.Instance;
            if (plugin?.Registry == null || plugin.Data == null || !plugin.Data.IsAvailable) return null;
            var player = Player.m_localPlayer;
            if (player == null || piece.m_resources == null) return null;
            var cost = ComputeCost(piece.m_resources, 0, 1, player.GetCurrentCraftingStation(), plugin.Registry);
            if (cost is null || cost.Value <= 0L) return null;
            return cost;
        }

        // ================================================================
        // 2. Крафт за EMC.
        // ================================================================
        /// <summary>
        /// Remembers what was prepaid so the periodic guard and DoCraftingPrefix can recheck the
        /// same recipe, upgrade item and multiplier.
        /// </summary>
        private static void RememberPaidCraft(Recipe recipe, ItemDrop.ItemData upgrade, int multiplier)
        {
            _paidRecipe = recipe;
            _paidUpgrade = upgrade;
            // The multiplier is clamped to at least 1, so rechecks never ask for zero of an
            // ingredient.
            _paidMultiplier = Mathf.Max(1, multiplier);
        }

        /// <summary>
        /// Called from RefundPrepaidCraft and when a consumed charge settles in DoCraftingPostfix.
        /// </summary>
        private static void ForgetPaidCraft()
        {
            _paidRecipe = null;
            _paidUpgrade = null;
            _paidMultiplier = 1;
        }

        /// <summary>
        /// Multiplier of a craft that already started. m_multiCraftAmount counts only while the
        /// GUI's m_multiCrafting flag is set; otherwise it is 1. Unlike GetCraftMultiplier, it does
        /// not read held input.
        /// </summary>
        private static int GetStartedCraftMultiplier(InventoryGui gui)
        {
            if (!((MultiCraftingField?.GetValue(gui) as bool?) ?? false)) return 1;
            return Mathf.Max(1, gui.m_multiCraftAmount);
        }

        /// <summary>
        /// Checks ingredients for the quality the craft produces: upgrading a quality 2 item checks
        /// level 3 needs, a new item checks level 1. Creative mode always passes. New items try the
        /// game's own check first; upgrades, or a missing or failing game method, fall back to
        /// CountIngredients.
        /// </summary>
        private static bool HaveCraftResources(Player player, Recipe recipe, ItemDrop.ItemData upgrade, int multiplier)
        {
            if (player == null || recipe?.m_resources == null) return false;
            if (player.NoCostCheat()) return true;
            int amount = Mathf.Max(1, multiplier);
            int qualityLevel = upgrade != null ? upgrade.m_quality + 1 : 1;
            if (upgrade == null && TryVanillaRequirementCheck(player, recipe, qualityLevel, amount, out var vanillaResult))
                return vanillaResult;
            return CountIngredients(player, recipe, qualityLevel, amount);
        }

        /// <summary>Проверка наличия ингредиентов ванильным Player.HaveRequirements, найденным рефлексией.</summary>
        private static bool TryVanillaRequirementCheck(Player player, Recipe recipe, int qualityLevel, int multiplier, out bool result)
        {
            // Returns true when the game method was called, with its answer in result; false tells
            // the caller to count ingredients itself.
            result = false;
            ResolveHaveRequirements();
            if (_haveRequirements == null) return false;
            try
            {
                // The argument list matches the overload ResolveHaveRequirements chose: (recipe,
                // mode, amount), (recipe, false, quality, amount) or (recipe, false, quality).
                object[] args;
                if (_haveRequirementsEnumMode)
                    args = new object[] { recipe, _haveRequirementsMode, multiplier };
                else if (_haveRequirementsHasAmount)
                    args = new object[] { recipe, false, qualityLevel, multiplier };
                else
                    args = new object[] { recipe, false, qualityLevel };
                var ret = _haveRequirements.Invoke(player, args);
                // A return that is not a bool counts as not having the ingredients.
                result = ret is bool ok && ok;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Instance?.Log.LogWarning("Крафт за EMC: HaveRequirements бросил исключение (" + ex.Message + ") — считаем по инвентарю.");
                // The method is dropped after its first exception. Because
                // _haveRequirementsResolved stays true, it is never looked up again and later
                // checks always count ingredients directly.
                _haveRequirements = null;
                return false;
            }
        }

        /// <summary>
        /// Scans Player's instance methods once for a bool HaveRequirements whose first parameter
        /// is a Recipe. A (Recipe, bool, int) or (Recipe, bool, int, int) overload is taken on
        /// first match; a three-parameter (Recipe, enum, int) overload is used with the enum value
        /// whose name contains CanCraft, or the first value. Order follows reflection order.
        /// </summary>
        private static void ResolveHaveRequirements()
        {
            if (_haveRequirementsResolved) return;
            _haveRequirementsResolved = true;
            foreach (var method in typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != "HaveRequirements" || method.ReturnType != typeof(bool)) continue;
                var parameters = method.GetParameters();
                if (parameters.Length < 3 || parameters.Length > 4 || parameters[0].ParameterType != typeof(Recipe)) continue;

                if (parameters[1].ParameterType == typeof(bool) && parameters[2].ParameterType == typeof(int))
                {
                    if (parameters.Length == 3)
                    {
                        _haveRequirementsHasAmount = false;
                    }
                    else
                    {
                        // A fourth parameter that is not int disqualifies this overload and the
                        // scan goes on.
                        if (parameters[3].ParameterType != typeof(int)) continue;
                        _haveRequirementsHasAmount = true;
                    }
                    _haveRequirementsEnumMode = false;
                    _haveRequirements = method;
                    Plugin.Instance?.Log.LogInfo("Крафт за EMC: проверка ресурсов через Player.HaveRequirements(Recipe, bool discover, ...).");
                    return;
                }

                if (parameters.Length == 3 && parameters[1].ParameterType.IsEnum && parameters[2].ParameterType == typeof(int))
                {
                    var enumType = parameters[1].ParameterType;
                    var names = Enum.GetNames(enumType);
                    // If no enum name mentions CanCraft in any case, the first declared value is
                    // used.
                    var modeName = Array.Find(names, n => n.IndexOf("CanCraft", StringComparison.OrdinalIgnoreCase) >= 0) ?? names[0];
                    _haveRequirementsMode = Enum.Parse(enumType, modeName);
                    _haveRequirementsEnumMode = true;
                    _haveRequirementsHasAmount = false;
                    _haveRequirements = method;
                    Plugin.Instance?.Log.LogInfo(string.Format("Крафт за EMC: проверка ресурсов через Player.HaveRequirements({0}={1}).", enumType.Name, _haveRequirementsMode));
                    return;
                }
            }
            Plugin.Instance?.Log.LogWarning("Крафт за EMC: Player.HaveRequirements не найден — наличие ингредиентов считается по инвентарю.");
        }

        /// <summary>
        /// Counts each required item in the player inventory. For normal recipes, requirements are
        /// filtered as in ComputeCost: at an upgrader only upgrader resources, at another station
        /// only normal ones, and with no station upgrader resources are skipped. Needs are
        /// multiplied in long, so 3 per item for 10 crafts asks for 30.
        /// </summary>
        private static bool CountIngredients(Player player, Recipe recipe, int qualityLevel, int multiplier)
        {
            var inventory = player.GetInventory();
            if (inventory == null) return false;
            var station = player.GetCurrentCraftingStation();
            bool upgrader = station != null && station.m_upgrader;
            var stock = new List<CraftStock>();
            foreach (var requirement in recipe.m_resources)
            {
                if (requirement?.m_resItem == null) continue;
                // Single-ingredient recipes keep every entry, because any one of them may be the
                // one used.
                if (!recipe.m_requireOnlyOneIngredient)
                {
                    if (station != null && upgrader != requirement.m_upgraderResource) continue;
                    if (station == null && requirement.m_upgraderResource) continue;
                }
                int amount = requirement.GetAmount(qualityLevel);
                if (amount <= 0) continue;
                string name = requirement.m_resItem.m_itemData?.m_shared?.m_name;
                // An item with no shared name counts as zero owned.
                int have = string.IsNullOrEmpty(name) ? 0 : inventory.CountItems(name, -1, true);
                stock.Add(new CraftStock((long)amount * multiplier, have));
            }
            // Single-ingredient recipes pass when any entry is covered; all others need every
            // entry covered.
            return recipe.m_requireOnlyOneIngredient ? CraftResourceGate.HasAny(stock) : CraftResourceGate.HasAll(stock);
        }

        /// <summary>Возврат предоплаты, если крафт остановился или ингредиенты пропали.</summary>
        private static void GuardPrepaidCraft()
        {
            if (_prepaidCraftCost <= 0L) return;
            var gui = InventoryGui.instance;
            if (gui == null)
            {
                RefundPrepaidCraft();
                return;
            }
            // A stopped craft gets half a second of grace: the first tick records the time and a
            // later one at least 0.5 s on refunds. Example: stop seen at 10.0, tick at 10.25
            // waits, tick at 10.5 refunds.
            if (!IsCraftRunning(gui))
            {
                if (_craftStoppedAt < 0f)
                {
                    _craftStoppedAt = Time.time;
                    return;
                }
                if (Time.time - _craftStoppedAt >= 0.5f) RefundPrepaidCraft();
                return;
            }
            // The craft is running again, so the stop timer restarts.
            _craftStoppedAt = -1f;
            var player = Player.m_localPlayer;
            if (player == null || _paidRecipe == null) return;
            // The finally keeps PushStock and PopStock paired even if the check throws.
            EmcCellStock.PushStock();
            bool have;
            try { have = HaveCraftResources(player, _paidRecipe, _paidUpgrade, _paidMultiplier); }
            finally { EmcCellStock.PopStock(); }
            // Ingredients gone mid-craft means the craft is refunded and stopped, since
            // DoCraftingPrefix would refuse it anyway.
            if (have) return;
            RefundPrepaidCraft();
            AbortCraft(gui, Loc.Tr("Крафт за EMC отменён: ингредиентов больше нет в инвентаре", "EMC craft cancelled: ingredients are no longer in the inventory"));
        }

        /// <summary>
        /// An upgrade is blocked when the item has shared data and UpgradeGate.IsDamaged judges its
        /// durability against its maximum as damaged. A null item is never blocked.
        /// </summary>
        private static bool IsUpgradeBlocked(ItemDrop.ItemData upgrade)
        {
            return upgrade?.m_shared != null
                   && UpgradeGate.IsDamaged(upgrade.m_shared.m_useDurability, upgrade.m_durability,
                                            upgrade.GetMaxDurability());
        }

        private static string UpgradeBlockedMessage()
        {
            return Loc.Tr("Улучшать можно только полностью отремонтированные предметы — почините предмет в блоке «Ремонт»",
                          "Only fully repaired items can be upgraded — repair the item in the Repair block");
        }

        /// <summary>
        /// Shows the blocked message once per damaged item: the same item stays silent, a different
        /// item warns anew, and null clears the memory so the same item can warn again later.
        /// </summary>
        private static void NotifyUpgradeBlocked(ItemDrop.ItemData damagedUpgrade)
        {
            if (damagedUpgrade == null)
            {
                _upgradeBlockNotified = null;
                return;
            }
            if (_upgradeBlockNotified == damagedUpgrade) return;
            _upgradeBlockNotified = damagedUpgrade;
            ShowMessage(UpgradeBlockedMessage());
        }

        /// <summary>
        /// Stops a press on a damaged upgrade before the game starts crafting. The PushStock here
        /// is paired with PopStock in OnCraftPressedFinalizer, including presses this prefix
        /// cancels or frees.
        /// </summary>
        public static bool OnCraftPressedUpgradeGatePrefix(InventoryGui __instance)
        {
            EmcCellStock.PushStock();
            if (IsFreeCraft()) return true;
            // Damaged upgrade items are blocked only when crafting has a cost. In creative mode or
            // with the NoCraftCost key, the vanilla press proceeds.
            // The press takes the selected recipe's upgrade item: m_craftUpgradeItem is set only
            // inside OnCraftPressed, after this prefix.
            GetSelectedRecipe(__instance, out var upgrade);
            // The selection's item is used because m_craftUpgradeItem is set only inside
            // OnCraftPressed, after this prefix.
            if (!IsUpgradeBlocked(upgrade)) return true;
            ShowMessage(UpgradeBlockedMessage());
            return false;
        }

        /// <summary>Постфикс AddRecipeToList: повреждённый предмет убирается из списка улучшений.</summary>
        public static void AddRecipeToListPostfix(InventoryGui __instance, ItemDrop.ItemData item)
        {
            // Damaged items are hidden from the upgrade list only when crafting has a cost.
            if (item == null || IsFreeCraft() || !IsUpgradeBlocked(item)) return;
            var recipes = AvailableRecipesField?.GetValue(__instance) as IList;
            if (recipes == null || PairItemDataProperty == null) return;
            // The search runs from the end of the list and handles only the first match: its
            // interface element is destroyed and its entry removed.
            for (int i = recipes.Count - 1; i >= 0; i--)
            {
                var pair = recipes[i];
                if (PairItemDataProperty.GetValue(pair) as ItemDrop.ItemData != item) continue;
                var element = PairInterfaceElementProperty?.GetValue(pair) as GameObject;
                if (element != null) Object.Destroy(element);
                recipes.RemoveAt(i);
                return;
            }
        }

        // --- Кнопка крафта за EMC справа от ванильной ---
        /// <summary>
        /// Clones the vanilla craft button once so the EMC button inherits its look. The clone's
        /// copied click handlers and tooltip are removed, so it only starts the EMC flow.
        /// </summary>
        private static void EnsureEmcCraftButton(InventoryGui gui)
        {
            if (_emcCraftButton != null) return;
            Button vanilla = gui.m_craftButton;
            if (vanilla == null) return;
            try
            {
                Transform parent = vanilla.transform.parent;
                // Cloning keeps the vanilla button's sprite, font and size. The clone goes right
                // after the original in sibling order, so a layout group places it next to it.
                GameObject go = Object.Instantiate(vanilla.gameObject, parent);
                go.name = "EEV_CraftEmcButton";
                go.transform.SetSiblingIndex(vanilla.transform.GetSiblingIndex() + 1);
                Button button = go.GetComponent<Button>();
                if (button == null)
                {
                    Object.Destroy(go);
                    return;
                }
                // The tooltip component is found by type name and removed, so the vanilla craft
                // tooltip does not show on the EMC button.
                Component tooltip = go.GetComponent("UITooltip");
                if (tooltip != null) Object.Destroy(tooltip);
                // Clears the click calls copied by Instantiate before adding the EMC handler, so a
                // click only starts the EMC flow.
                StripButtonCalls(go);
                button.onClick.AddListener(OnEmcCraftButtonClicked);
                Navigation nav = button.navigation;
                nav.mode = Navigation.Mode.Automatic;
                button.navigation = nav;
                _emcCraftButton = button;
                _emcCraftLabel = go.GetComponentInChildren<TMP_Text>(true);
                _vanillaCraftLabel = vanilla.GetComponentInChildren<TMP_Text>(true);
                _vanillaCraftRt = vanilla.GetComponent<RectTransform>();
                _emcCraftRt = go.GetComponent<RectTransform>();
                _craftUnderLayoutGroup = parent != null && parent.GetComponent<LayoutGroup>() != null;
                // Geometry, caption and font caches restart so they are captured from the new
                // buttons.
                _craftGeomCaptured = false;
                _craftSplitApplied = false;
                _vanillaCraftCaption = string.Empty;
                _emcLabelBaseFont = -1f;
                _fittedText = null;
                // Hidden until RefreshEmcCraftButton decides to show it.
                go.SetActive(false);
                Plugin.Instance?.Log.LogInfo(_craftUnderLayoutGroup
                    ? "EmcInventoryUi: кнопка «за EMC» встала в layout-группу ванильной кнопки."
                    : "EmcInventoryUi: кнопка «за EMC» создана справа от ванильной.");
            }
            catch (System.Exception ex)
            {
                Plugin.Instance?.Log.LogWarning("EmcInventoryUi: не удалось создать кнопку крафта за EMC: " + ex.Message);
            }
        }

        /// <summary>
        /// Records the vanilla layout once the button has a real width. A width of 1 or less means
        /// layout has not run yet, so capture waits for a later refresh.
        /// </summary>
        private static void CaptureCraftGeometry()
        {
            if (_craftGeomCaptured || _vanillaCraftRt == null) return;
            float width = _vanillaCraftRt.rect.width;
            if (width <= 1f) return;
            _craftOrigSize = _vanillaCraftRt.sizeDelta;
            _craftOrigPos = _vanillaCraftRt.anchoredPosition;
            _craftOrigWidth = width;
            _craftOrigPivotX = _vanillaCraftRt.pivot.x;
            _craftGeomCaptured = true;
        }

        /// <summary>Делит место ванильной кнопки на «за ресурсы» (~40%) и «за EMC».</summary>
        private static void LayoutCraftButtons(bool split)
        {
            // Does nothing before geometry is captured or when a layout group places the buttons.
            if (!_craftGeomCaptured || _craftUnderLayoutGroup) return;
            // Skips when the split state is unchanged and, if split, the vanilla width still
            // equals the split width. A drift of half a unit or more means something resized the
            // button and the split is reapplied.
            if (_craftSplitApplied == split
                && (!split || Mathf.Abs(_vanillaCraftRt.rect.width - _craftSplitVanillaWidth) < 0.5f))
                return;
            _craftSplitApplied = split;
            if (!split)
            {
                _vanillaCraftRt.sizeDelta = _craftOrigSize;
                _vanillaCraftRt.anchoredPosition = _craftOrigPos;
                return;
            }
            float origWidth = _craftOrigWidth;
            float pivotX = _craftOrigPivotX;
            // Example: width 200, pivot 0.5 gives vanilla (200 − 6) × 0.4 = 77.6 and EMC 200 − 6 −
            // 77.6 = 116.4. The vanilla center moves left by 61.2, keeping its left edge; the EMC
            // center moves right by 77.6 + 6 + 58.2 − 100 = 41.8, putting its right edge on the
            // original one. Widths never go below 40 and 60.
            float vanillaWidth = Mathf.Max(40f, (origWidth - CraftButtonGap) * CraftVanillaShare);
            float emcWidth = Mathf.Max(60f, origWidth - CraftButtonGap - vanillaWidth);
            _craftSplitVanillaWidth = vanillaWidth;
            // sizeDelta is reduced by the removed width rather than set outright, so the button's
            // anchors keep their meaning.
            _vanillaCraftRt.sizeDelta = _craftOrigSize - new Vector2(origWidth - vanillaWidth, 0f);
            _vanillaCraftRt.anchoredPosition = _craftOrigPos - new Vector2((origWidth - vanillaWidth) * pivotX, 0f);
            _emcCraftRt.sizeDelta = _craftOrigSize - new Vector2(origWidth - emcWidth, 0f);
            _emcCraftRt.anchoredPosition = _craftOrigPos + new Vector2(vanillaWidth + CraftButtonGap + pivotX * emcWidth - pivotX * origWidth, 0f);
        }

        /// <summary>
        /// Runs after the game updates the recipe view, so the button and the upgrade hint follow a
        /// selection change at once instead of waiting for the throttled tick.
        /// </summary>
        public static void UpdateRecipePostfix(InventoryGui __instance)
        {
            RefreshEmcCraftButton(__instance);
            UpdateUpgradeHint(__instance);
        }

        /// <summary>
        /// Called from UpdateRecipePostfix and from Tick every quarter second.
        /// </summary>
        private static void RefreshEmcCraftButton(InventoryGui gui)
        {
            if (gui == null) return;
            var vanilla = gui.m_craftButton;
            if (vanilla == null) return;
            EnsureEmcCraftButton(gui);
            if (_emcCraftButton == null) return;
            CaptureCraftGeometry();

            if (_vanillaCraftLabel == null) _vanillaCraftLabel = vanilla.GetComponentInChildren<TMP_Text>(true);
            string vanillaText = _vanillaCraftLabel != null ? _vanillaCraftLabel.text ?? string.Empty : string.Empty;
            // The caption is learned only from text CraftButtonLabel.IsOwn does not recognise as
            // written here; StripPrice removes any price from it.
            if (!CraftButtonLabel.IsOwn(vanillaText)) _vanillaCraftCaption = CraftButtonLabel.StripPrice(vanillaText);

            var recipe = GetSelectedRecipe(gui, out var upgrade);
            int multiplier = GetCraftMultiplier(gui, upgrade);
            // Shown only while the vanilla button is visible, a recipe is selected or the button
            // has a caption, no craft is running and crafting is not free.
            bool show = vanilla.gameObject.activeInHierarchy
                        && (recipe != null || !string.IsNullOrWhiteSpace(vanillaText))
                        && !IsCraftRunning(gui)
                        && !IsFreeCraft();
            if (_emcCraftButton.gameObject.activeSelf != show) _emcCraftButton.gameObject.SetActive(show);
            LayoutCraftButtons(show);
            if (!show)
            {
                // On hide the vanilla caption comes back, because while shown the vanilla label
                // holds only a count.
                if (_vanillaCraftLabel != null && !string.IsNullOrEmpty(_vanillaCraftCaption) && _vanillaCraftLabel.text != _vanillaCraftCaption)
                    _vanillaCraftLabel.text = _vanillaCraftCaption;
                _upgradeBlockNotified = null;
                return;
            }

            // Affordability uses the same cost as the label; a null cost means not payable.
            var cost = GetLabelCost(gui);
            bool affordable = cost.HasValue && Plugin.Instance.EmcBalance >= cost.Value;
            bool blocked = IsUpgradeBlocked(upgrade);
            // A damaged upgrade also disables the vanilla button, so neither path can start it.
            if (blocked && vanilla.interactable) vanilla.interactable = false;
            NotifyUpgradeBlocked(blocked ? upgrade : null);
            bool payable = affordable && !blocked;
            // The EMC button follows vanilla interactability and also needs enough balance and an
            // undamaged item.
            _emcCraftButton.interactable = vanilla.interactable & payable;

            // The vanilla label shows only the count, while the EMC label shows count and price
            // styled by whether it can be paid.
            string countText = CraftButtonLabel.Count(multiplier);
            if (_vanillaCraftLabel != null && _vanillaCraftLabel.text != countText) _vanillaCraftLabel.text = countText;
            string emcText = CraftButtonLabel.CountWithPrice(multiplier, cost, payable);
            if (_emcCraftLabel != null && _emcCraftLabel.text != emcText) _emcCraftLabel.text = emcText;
            ApplyCraftLabelFont();
        }

        /// <summary>
        /// A non-negative m_craftTimer counts as a craft in progress; AbortCraft stops one by
        /// setting it to -1.
        /// </summary>
        private static bool IsCraftRunning(InventoryGui gui)
        {
            return CraftTimerField?.GetValue(gui) is float timer && timer >= 0f;
        }

        /// <summary>
        /// No local player counts as free, which hides the EMC craft interface; creative mode and
        /// the world's NoCraftCost key also make crafting free.
        /// </summary>
        private static bool IsFreeCraft()
        {
            var player = Player.m_localPlayer;
            if (player == null) return true;
            if (player.NoCostCheat()) return true;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        }

        /// <summary>
        /// Reads the selected recipe pair by reflection. upgrade is the existing item to improve,
        /// or null for a new craft.
        /// </summary>
        private static Recipe GetSelectedRecipe(InventoryGui gui, out ItemDrop.ItemData upgrade)
        {
            upgrade = null;
            var pair = SelectedRecipeField?.GetValue(gui);
            if (pair == null) return null;
            upgrade = PairItemDataProperty?.GetValue(pair) as ItemDrop.ItemData;
            return PairRecipeProperty?.GetValue(pair) as Recipe;
        }

        /// <summary>
        /// Validates an EMC craft, then starts it through the vanilla button so the game runs its
        /// usual press logic. No EMC is spent here; OnCraftPressedPostfix charges it, seeing
        /// _emcCraftRequested because onClick.Invoke runs synchronously.
        /// </summary>
        private static void OnEmcCraftButtonClicked()
        {
            var gui = InventoryGui.instance;
            if (gui == null || IsCraftRunning(gui)) return;
            var vanilla = gui.m_craftButton;
            if (vanilla == null || !vanilla.interactable || !vanilla.gameObject.activeInHierarchy) return;
            var plugin = Plugin.Instance;
            if (plugin?.Data == null || !plugin.Data.IsAvailable) return;

            var player = Player.m_localPlayer;
            // The finally keeps PushStock and PopStock paired even if a check throws.
            EmcCellStock.PushStock();
            long? cost;
            bool haveIngredients;
            try
            {
                cost = GetLabelCost(gui);
                var recipe = GetSelectedRecipe(gui, out var upgrade);
                haveIngredients = recipe != null && HaveCraftResources(player, recipe, upgrade, GetCraftMultiplier(gui, upgrade));
            }
            finally
            {
                EmcCellStock.PopStock();
            }

            if (!cost.HasValue)
            {
                ShowMessage(Loc.Tr("Рецепт не оценён в EMC — крафтите за ресурсы", "The recipe has no EMC price — craft with resources"));
                return;
            }
            // Ingredients must still be owned even though EMC pays, because DoCraftingPrefix and
            // GuardPrepaidCraft recheck them and abort without them.
            if (!haveIngredients)
            {
                ShowMessage(Loc.Tr("Крафт за EMC недоступен: не хватает ингредиентов", "EMC craft unavailable: missing ingredients"));
                return;
            }
            if (plugin.EmcBalance < cost.Value)
            {
                ShowMessage(Loc.Fmt($"Недостаточно EMC: нужно {cost.Value}, есть {plugin.EmcBalance}",
                                    $"Not enough EMC: {cost.Value} needed, you have {plugin.EmcBalance}"));
                return;
            }

            // The flag must be set before Invoke, because the vanilla press and its postfix run
            // inside that call.
            _emcCraftRequested = true;
            try
            {
                vanilla.onClick.Invoke();
            }
            catch (Exception ex)
            {
                // If the press throws, the flag is cleared so a later vanilla press is not
                // charged.
                _emcCraftRequested = false;
                Plugin.Instance?.Log.LogWarning("Крафт за EMC: ошибка запуска — " + ex.Message);
            }
        }

        /// <summary>Постфикс OnCraftPressed: для крафта «за EMC» цена списывается сразу при запуске.</summary>
        public static void OnCraftPressedPostfix(InventoryGui __instance)
        {
            // The flag is read and cleared first, so every press consumes it. Any earlier
            // unsettled prepayment is refunded before a new one is taken, keeping at most one
            // charge outstanding.
            bool requested = _emcCraftRequested;
            _emcCraftRequested = false;
            RefundPrepaidCraft();
            if (!requested) return;
            // If the vanilla press did not start a craft, nothing is charged.
            if (!IsCraftRunning(__instance)) return;

            var plugin = Plugin.Instance;
            if (plugin?.Data == null || !plugin.Data.IsAvailable) return;
            var player = Player.m_localPlayer;
            if (player == null) return;

            // Reads what the game actually started, not the current selection, so the charge
            // matches the running craft.
            var recipe = CraftRecipeField?.GetValue(__instance) as Recipe;
            if (recipe == null)
            {
                AbortCraft(__instance, Loc.Tr("Крафт за EMC: рецепт не выбран", "EMC craft: no recipe selected"));
                return;
            }
            var upgrade = CraftUpgradeItemField?.GetValue(__instance) as ItemDrop.ItemData;
            int multiplier = GetStartedCraftMultiplier(__instance);
            if (!HaveCraftResources(player, recipe, upgrade, multiplier))
            {
                AbortCraft(__instance, Loc.Tr("Крафт за EMC отменён: не хватает ингредиентов", "EMC craft cancelled: missing ingredients"));
                return;
            }
            var cost = ComputeCraftCost(player, recipe, upgrade, multiplier);
            if (cost is null || cost.Value <= 0L)
            {
                AbortCraft(__instance, Loc.Tr("Крафт за EMC отменён: рецепт не оценён", "EMC craft cancelled: the recipe is not priced"));
                return;
            }
            // If TrySpendEmc refuses, the craft that just started is stopped.
            if (!plugin.TrySpendEmc(cost.Value, out _))
            {
                AbortCraft(__instance, Loc.Fmt($"Крафт за EMC отменён: нужно {cost.Value} EMC",
                                               $"EMC craft cancelled: {cost.Value} EMC required"));
                return;
            }
            // From here the charge is outstanding until DoCraftingPostfix settles it or a refund
            // path returns it.
            _prepaidCraftCost = cost.Value;
            _prepaidCraftConsumed = false;
            _craftStoppedAt = -1f;
            RememberPaidCraft(recipe, upgrade, multiplier);
            ShowMessage(Loc.Fmt($"Крафт за {cost.Value} EMC — списано сразу",
                                $"Craft for {cost.Value} EMC — charged upfront"));
        }

        /// <summary>
        /// Clears the request and closes the PushStock from OnCraftPressedUpgradeGatePrefix, even
        /// when the press threw or was cancelled.
        /// </summary>
        public static void OnCraftPressedFinalizer()
        {
            _emcCraftRequested = false;
            EmcCellStock.PopStock();
        }

        /// <summary>
        /// Stops a started craft by setting the timer to -1 and clearing multi-crafting, then shows
        /// the reason.
        /// </summary>
        private static void AbortCraft(InventoryGui gui, string reason)
        {
            try
            {
                CraftTimerField?.SetValue(gui, -1f);
                MultiCraftingField?.SetValue(gui, false);
            }
            catch { /* отмена анимации и без них не ломает логику */ }
            ShowMessage(reason);
        }

        /// <summary>
        /// Cancelling a craft returns any prepayment not yet used.
        /// </summary>
        public static void OnCraftCancelPressedPrefix()
        {
            RefundPrepaidCraft();
        }

        /// <summary>
        /// Runs when the craft timer finishes. It sets _emcCraftActive and opens a stock bracket
        /// that DoCraftingFinalizer closes. The damage check comes first, then a cell upgrade item
        /// is pulled into the player inventory, and only then are prepaid ingredients rechecked.
        /// Any failure refunds and returns false, skipping the craft.
        /// </summary>
        public static bool DoCraftingPrefix(InventoryGui __instance)
        {
            _emcCraftActive = true;
            EmcCellStock.PushStock();
            var upgradeItem = CraftUpgradeItemField?.GetValue(__instance) as ItemDrop.ItemData;
            _upgradeFromCell = EmcCell.Contains(upgradeItem);
            if (!IsFreeCraft() && IsUpgradeBlocked(upgradeItem))
            {
                RefundPrepaidCraft();
                AbortCraft(__instance, Loc.Tr("Улучшение отменено: предмет повреждён — сначала полностью почините его",
                                              "Upgrade cancelled: the item is damaged — repair it fully first"));
                return false;
            }
            // If the cell item cannot be moved into the inventory, the upgrade is cancelled before
            // anything is consumed.
            if (_upgradeFromCell && !EmcCellStock.PullItemToInventory(upgradeItem))
            {
                RefundPrepaidCraft();
                AbortCraft(__instance, Loc.Tr("Улучшение отменено: в инвентаре нет места — освободите слот и попробуйте снова",
                                              "Upgrade cancelled: no room in the inventory — free a slot and try again"));
                return false;
            }
            // Unpaid crafts continue with vanilla costs.
            if (_prepaidCraftCost <= 0L) return true;

            var player = Player.m_localPlayer;
            if (player == null || _paidRecipe == null || !HaveCraftResources(player, _paidRecipe, _paidUpgrade, _paidMultiplier))
            {
                RefundPrepaidCraft();
                AbortCraft(__instance, Loc.Tr("Крафт за EMC отменён: ингредиентов больше нет в инвентаре",
                                              "EMC craft cancelled: ingredients are no longer in the inventory"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs after DoCrafting even on exceptions, so later RemoveItem and ConsumeResources calls
        /// are not treated as part of a prepaid craft.
        /// </summary>
        public static void DoCraftingFinalizer()
        {
            _emcCraftActive = false;
            _upgradeFromCell = false;
            EmcCellStock.PopStock();     // grid craft source ends with DoCrafting
        }

        /// <summary>
        /// Harmony runs this postfix before DoCraftingFinalizer, so _upgradeFromCell is still set
        /// here.
        /// </summary>
        public static void DoCraftingPostfix()
        {
            if (_upgradeFromCell)
            {
                _upgradeFromCell = false;
                EmcCell.SyncNow();
            }
            if (_prepaidCraftCost <= 0L) return;
            // A consumed charge is final, because the craft took EMC instead of materials. If no
            // removal was intercepted, the charge was not used and is refunded.
            if (_prepaidCraftConsumed)
            {
                _prepaidCraftCost = 0L;
                _prepaidCraftConsumed = false;
                ForgetPaidCraft();
                return;
            }
            RefundPrepaidCraft();
        }

        /// <summary>
        /// The one place a prepayment is settled. It always clears the remembered craft and stop
        /// timer; with a charge outstanding it zeroes it first, so a second call does nothing. EMC
        /// comes back only if no removal was skipped: 50 charged and never consumed returns 50 with
        /// a message, 50 consumed returns nothing.
        /// </summary>
        private static void RefundPrepaidCraft()
        {
            _craftStoppedAt = -1f;
            ForgetPaidCraft();
            if (_prepaidCraftCost <= 0L) return;
            long refund = _prepaidCraftCost;
            _prepaidCraftCost = 0L;
            if (_prepaidCraftConsumed)
            {
                _prepaidCraftConsumed = false;
                return;
            }
            Plugin.Instance?.AddEmc(refund);
            ShowMessage(Loc.Fmt($"Крафт отменён — возвращено {refund} EMC",
                                $"Craft cancelled — {refund} EMC refunded"));
        }

        /// <summary>Префикс Inventory.RemoveItem: при оплаченном крафте ингредиенты не списываются,
        /// иначе недостача добирается из ячеек.</summary>
        public static bool RemoveItemPrefix(Inventory __instance, ref int amount, string name, int itemQuality, bool worldLevelBased)
        {
            // Outside a prepaid craft the vanilla removal runs, but TakeShortfallFromCells may
            // first change amount, which is passed by ref and so changes what the vanilla method
            // removes.
            if (!_emcCraftActive || _prepaidCraftCost <= 0L)
            {
                EmcCellStock.TakeShortfallFromCells(__instance, ref amount, name, itemQuality, worldLevelBased);
                return true;
            }
            var player = Player.m_localPlayer;
            // Only the player's own inventory is spared; removals from other inventories go ahead.
            if (player == null || __instance != player.GetInventory()) return true;
            _prepaidCraftConsumed = true;
            return false;
        }

        /// <summary>Подгонка шрифта подписи «за EMC» под ширину кнопки.</summary>
        private static void ApplyCraftLabelFont()
        {
            if (_emcCraftLabel == null) return;
            // The base size is the auto-size maximum when auto-sizing is on, otherwise the current
            // size, captured once.
            if (_emcLabelBaseFont <= 0f)
            {
                float baseSize = _emcCraftLabel.enableAutoSizing ? _emcCraftLabel.fontSizeMax : _emcCraftLabel.fontSize;
                if (baseSize <= 0f) return;
                _emcLabelBaseFont = baseSize;
            }
            // Auto-size and wrapping are turned off so the size set below is the only scaling.
            if (_emcCraftLabel.enableAutoSizing) _emcCraftLabel.enableAutoSizing = false;
            if (_emcCraftLabel.textWrappingMode != TextWrappingModes.NoWrap) _emcCraftLabel.textWrappingMode = TextWrappingModes.NoWrap;

            float size = _emcLabelBaseFont;
            float width = GetCraftLabelWidth();
            string text = _emcCraftLabel.text ?? string.Empty;
            // Skips work when text, width and applied size all match the last fit.
            if (text == _fittedText && Mathf.Abs(width - _fittedWidth) < 0.5f && Mathf.Abs(_emcCraftLabel.fontSize - _fittedSize) < 0.01f)
                return;
            // Back to the base size before measuring, since GetPreferredValues measures at the
            // current font size.
            if (Mathf.Abs(_emcCraftLabel.fontSize - _emcLabelBaseFont) > 0.01f) _emcCraftLabel.fontSize = _emcLabelBaseFont;
            if (width > 0f)
            {
                float room = width * 0.95f;
                var preferred = _emcCraftLabel.GetPreferredValues(text);
                // Shrinks in proportion to fit 95% of the width, never below 4. Example: width
                // 100, base 20, preferred 125 gives room 95 and size 20 × 95 / 125 = 15.2.
                if (preferred.x > room) size = Mathf.Max(4f, _emcLabelBaseFont * room / preferred.x);
            }
            _fittedText = text;
            _fittedWidth = width;
            _fittedSize = size;
            if (Mathf.Abs(_emcCraftLabel.fontSize - size) > 0.01f) _emcCraftLabel.fontSize = size;
        }

        /// <summary>
        /// Prefers the margin width; when that is zero or unavailable the rect width is used, and
        /// the result is never negative.
        /// </summary>
        private static float GetCraftLabelWidth()
        {
            float width = TextMarginWidthField?.GetValue(_emcCraftLabel) is float margin && margin > 0f ? margin : 0f;
            if (width <= 0f && _emcCraftLabel != null) width = _emcCraftLabel.rectTransform.rect.width;
            return width > 0f ? width : 0f;
        }

        /// <summary>
        /// Price for the current selection and held multiplier, or null when pricing is
        /// unavailable, crafting is free or no recipe with resources is selected.
        /// </summary>
        private static long? GetLabelCost(InventoryGui gui)
        {
            var plugin = Plugin.Instance;
            if (plugin?.Registry == null || plugin.Data == null || !plugin.Data.IsAvailable) return null;
            var player = Player.m_localPlayer;
            if (player == null || IsFreeCraft()) return null;
            var recipe = GetSelectedRecipe(gui, out var upgrade);
            if (recipe?.m_resources == null) return null;
            return ComputeCraftCost(player, recipe, upgrade, GetCraftMultiplier(gui, upgrade));
        }

        /// <summary>Цена крафта в EMC; рецепт с одним ингредиентом — по цене выбранного ингредиента.</summary>
        private static long? ComputeCraftCost(Player player, Recipe recipe, ItemDrop.ItemData upgrade, int multiplier)
        {
            var plugin = Plugin.Instance;
            if (plugin?.Registry == null || recipe?.m_resources == null) return null;
            // The quality the craft produces: item quality plus one for an upgrade, 1 for a new
            // item.
            int qualityLevel = upgrade != null ? upgrade.m_quality + 1 : 1;
            if (recipe.m_requireOnlyOneIngredient)
            {
                // For single-ingredient recipes, the game's GetFirstRequiredItem picks the owned
                // ingredient that would be used; its amount times that ingredient's price is the
                // cost. Example: amount 4 at price 25 costs 100.
                var first = player.GetFirstRequiredItem(player.GetInventory(), recipe, qualityLevel, out int amount, out int extraAmount, multiplier);
                if (first != null)
                {
                    string prefab = TransmutationService.PrefabName(first);
                    // An unpriced or non-tradable ingredient makes the whole recipe unpriced.
                    if (!plugin.Registry.TryGetValue(prefab, out long price) || !PricingPolicy.IsTradable(price)) return null;
                    return amount * price;
                }
                // With no owned ingredient found, the first requirement with a positive amount
                // sets the price, multiplied by the multiplier in long.
                foreach (var requirement in recipe.m_resources)
                {
                    if (requirement?.m_resItem == null) continue;
                    int requiredAmount = requirement.GetAmount(qualityLevel);
                    if (requiredAmount <= 0) continue;
                    string prefab = RecipePricing.PrefabNameOf(requirement.m_resItem);
                    if (!plugin.Registry.TryGetValue(prefab, out long price) || !PricingPolicy.IsTradable(price)) return null;
                    return (long)requiredAmount * multiplier * price;
                }
                return null;
            }
            // Multi-ingredient recipes use ComputeCost; zero or missing prices make the recipe
            // unpriced for crafting.
            var cost = ComputeCost(recipe.m_resources, qualityLevel, multiplier, player.GetCurrentCraftingStation(), plugin.Registry);
            if (cost is null || cost.Value <= 0L) return null;
            return cost;
        }

        /// <summary>
        /// Upgrades always craft one. Otherwise the multi-craft amount applies only while AltPlace
        /// or JoyLStick is held or touch multi-crafting is on.
        /// </summary>
        private static int GetCraftMultiplier(InventoryGui gui, ItemDrop.ItemData upgrade)
        {
            if (upgrade != null) return 1;
            bool touchMulti = (TouchMultiCraftingField?.GetValue(gui) as bool?) ?? false;
            if (!(ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyLStick") || touchMulti)) return 1;
            return Mathf.Max(1, gui.m_multiCraftAmount);
        }

        // ================================================================
        // 3. Жизненный цикл инвентаря.
        // ================================================================
        public static void OnInventoryGuiShow(InventoryGui __instance)
        {
            // Icon, tabs and text may have failed earlier, so every show retries them and asks for
            // the stat box to be re-centered.
            ApplyEmcIcon();
            EnsureCellTabs(__instance);
            UpdateStatText();
            _repositionPending = true;
        }

        public static void OnInventoryGuiHide(InventoryGui __instance)
        {
            // Closing the inventory snaps the cell panels shut, hides the hint, clears the craft
            // flags and refunds any unused prepayment.
            CloseCellPanels(true);
            HideUpgradeHint();
            _emcCraftActive = false;
            _emcCraftRequested = false;
            RefundPrepaidCraft();
        }

        /// <summary>
        /// Cells, tab animation and the HUD balance update every frame; the rest runs at most once
        /// every 0.25 s of Time.time.
        /// </summary>
        public static void Tick()
        {
            EmcCell.Tick();
            TickCellTabs();
            UpdateHudBalance();
            if (Time.time < _nextTextRefresh) return;
            _nextTextRefresh = Time.time + 0.25f;
            GuardPrepaidCraft();
            ApplyPendingPosition();
            UpdateStatText();
            SyncEmcIconColor();
            RefreshEmcCraftButton(InventoryGui.instance);
            UpdateUpgradeHint(InventoryGui.instance);
        }

        /// <summary>
        /// Builds the priced requirement list for CraftCost.Compute. At an upgrader station only
        /// upgrader resources count, at any other station only normal ones, and with no station
        /// upgrader resources are skipped. A missing registry entry is passed as a null price
        /// rather than dropped.
        /// </summary>
        internal static long? ComputeCost(Piece.Requirement[] requirements, int qualityLevel, int multiplier, CraftingStation station, EmcRegistry registry)
        {
            bool upgrader = station != null && station.m_upgrader;
            var list = new List<CraftRequirement>();
            foreach (var requirement in requirements)
            {
                if (requirement?.m_resItem == null) continue;
                if (station != null && upgrader != requirement.m_upgraderResource) continue;
                if (station == null && requirement.m_upgraderResource) continue;
                int amount = requirement.GetAmount(qualityLevel);
                if (amount <= 0) continue;
                long? price = registry.TryGetValue(RecipePricing.PrefabNameOf(requirement.m_resItem), out long value)
                    ? value
                    : (long?)null;
                list.Add(new CraftRequirement(price, amount));
            }
            return CraftCost.Compute(list, multiplier);
        }

        /// <summary>
        /// Shows the text at the top left and also logs it; a missing or failing message HUD skips
        /// only the on-screen part.
        /// </summary>
        private static void ShowMessage(string text)
        {
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
            }
            catch
            {
            }
            Plugin.Instance?.Log.LogInfo(text);
        }

        /// <summary>
        /// Patches SetActiveGroup by hand after looking it up by signature, logging a warning if it
        /// is absent so the rest still loads.
        /// </summary>
        internal static void ApplyGroupRedirect(Harmony harmony, ManualLogSource log)
        {
            var target = AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(UIGroupHandler), typeof(bool) });
            if (target == null)
            {
                log.LogWarning("Harmony: InventoryGui.SetActiveGroup(UIGroupHandler, bool) не найден — двойной щелчок ячеек остаётся.");
                return;
            }
            harmony.Patch(target, new HarmonyMethod(AccessTools.Method(typeof(EmcInventoryUi), "SetActiveGroupGroupPrefix")));
        }

        /// <summary>
        /// With no container open, a request to activate any other UI group is redirected to the
        /// player grid's group. Only the argument changes; the original still runs.
        /// </summary>
        private static void SetActiveGroupGroupPrefix(InventoryGui __instance, Container ___m_currentContainer, ref UIGroupHandler group)
        {
            if (___m_currentContainer != null) return;
            var playerGroup = __instance.m_playerGrid != null ? __instance.m_playerGrid.m_uiGroup : null;
            if (playerGroup == null || playerGroup == group) return;
            group = playerGroup;
        }

        // ================================================================
        // 4. Баланс EMC над ячейкой активной способности.
        // ================================================================
        private static void UpdateHudBalance()
        {
            // A new Hud instance invalidates every balance object, since they belonged to the old
            // one.
            var hud = Hud.instance;
            if (!ReferenceEquals(hud, _balanceHud))
            {
                _balanceHud = hud;
                _balanceRoot = null;
                _balanceRt = null;
                _balanceText = null;
                _balanceAnchor = null;
                _balanceParent = null;
                _balanceAnchorResolved = false;
                _balanceShown = string.Empty;
                ResetHudFloaters();
            }
            if (hud == null) return;
            // The search and build run once per Hud; on failure the warning is logged once and the
            // balance stays off for that Hud.
            if (!_balanceAnchorResolved)
            {
                _balanceAnchorResolved = true;
                _balanceAnchor = ResolveGuardianPowerCell(hud);
                if (_balanceAnchor == null)
                {
                    Plugin.Instance?.Log.LogWarning("EMC в HUD: ячейка активной способности не найдена — подпись отключена.");
                    return;
                }
                BuildHudBalance(_balanceAnchor);
            }
            // BuildHudBalance may have found no parent, leaving these null.
            if (_balanceRt == null || _balanceAnchor == null || _balanceParent == null) return;

            TickHudFloaters();
            var player = Player.m_localPlayer;
            // Hidden while there is no local player or the player is dead; becoming visible clears
            // the cached text so the number is rewritten.
            bool visible = player != null && !player.IsDead();
            if (_balanceRoot.activeSelf != visible)
            {
                _balanceRoot.SetActive(visible);
                _balanceShown = string.Empty;
            }
            if (!visible) return;
            // Positioned every frame so the pill follows the ability cell.
            PositionAboveAbility();
            // The number updates only in throttled ticks and only when it changed, then the width
            // refits to it.
            if (Time.time < _nextTextRefresh) return;
            string text = Plugin.Instance.EmcBalance.ToString(CultureInfo.InvariantCulture);
            if (text == _balanceShown) return;
            _balanceShown = text;
            _balanceText.text = text;
            FitHudBalanceWidth();
        }

        /// <summary>
        /// Tries known Hud fields in order, accepting a GameObject or a component, then falls back
        /// to the first child rect whose name contains guardian or forsaken in any case.
        /// </summary>
        private static RectTransform ResolveGuardianPowerCell(Hud hud)
        {
            foreach (var fieldName in new[] { "m_gpRoot", "m_gpIcon", "m_forsakenPower", "m_forsakenPowerIcon" })
            {
                var field = typeof(Hud).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null) continue;
                var rect = AsRect(field.GetValue(hud));
                if (rect != null) return rect;
            }
            foreach (var rt in hud.GetComponentsInChildren<RectTransform>(true))
            {
                if (rt == null) continue;
                string name = rt.name;
                if (name.IndexOf("guardian", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("forsaken", StringComparison.OrdinalIgnoreCase) >= 0)
                    return rt;
            }
            return null;
        }

        private static RectTransform AsRect(object value)
        {
            if (value is GameObject go) return go.GetComponent<RectTransform>();
            if (value is Component component) return component.transform as RectTransform;
            return null;
        }

        private static void BuildHudBalance(RectTransform anchor)
        {
            // Climbs to the nearest active ancestor of the cell, so the pill is not hidden along
            // with an inactive parent.
            var parent = anchor.parent;
            while (parent != null && !parent.gameObject.activeInHierarchy) parent = parent.parent;
            if (parent == null)
            {
                Plugin.Instance?.Log.LogWarning("EMC в HUD: нет живого контейнера над ячейкой способности — подпись отключена.");
                _balanceAnchor = null;
                return;
            }
            _balanceParent = parent;

            var root = new GameObject("EEV_HudEmcBalance", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            root.SetActive(false);
            _balanceRoot = root;
            _balanceRt = root.GetComponent<RectTransform>();
            _balanceRt.sizeDelta = new Vector2(60f, BalanceHeight);

            // Layers back to front: a gold pill as frame, a black pill inset by BalanceFrame on
            // every side, an optional icon, then the text.
            Stretch(AddImage(root.transform, "frame", GetPillSprite(), new Color(BalanceGold.r, BalanceGold.g, BalanceGold.b, 0.95f)).rectTransform);
            var background = AddImage(root.transform, "bkg", GetPillSprite(), new Color(0f, 0f, 0f, 0.82f));
            background.rectTransform.anchorMin = Vector2.zero;
            background.rectTransform.anchorMax = Vector2.one;
            background.rectTransform.offsetMin = new Vector2(BalanceFrame, BalanceFrame);
            background.rectTransform.offsetMax = new Vector2(-BalanceFrame, -BalanceFrame);

            var icon = EmcPassiveIcon.GetCellIcon();
            // Whether the icon exists decides where the text starts, see TextLeft.
            _balanceHasIcon = icon != null;
            if (_balanceHasIcon)
            {
                var iconRt = AddImage(root.transform, "icon", icon, BalanceGold).rectTransform;
                iconRt.anchorMin = new Vector2(0f, 0.5f);
                iconRt.anchorMax = new Vector2(0f, 0.5f);
                iconRt.pivot = new Vector2(0f, 0.5f);
                iconRt.sizeDelta = new Vector2(BalanceIconSize, BalanceIconSize);
                iconRt.anchoredPosition = new Vector2(BalancePadX, 0f);
            }

            var textGo = new GameObject("txt", typeof(RectTransform));
            textGo.transform.SetParent(root.transform, false);
            _balanceText = textGo.AddComponent<TextMeshProUGUI>();
            _balanceText.font = ResolveEmcFont(null);
            _balanceText.fontSize = 13f;
            _balanceText.color = BalanceGold;
            _balanceText.alignment = TextAlignmentOptions.Left;
            _balanceText.textWrappingMode = TextWrappingModes.NoWrap;
            _balanceText.raycastTarget = false;
            var textRt = textGo.GetComponent<RectTransform>();
            textRt.anchorMin = new Vector2(0f, 0.5f);
            textRt.anchorMax = new Vector2(0f, 0.5f);
            textRt.pivot = new Vector2(0f, 0.5f);
            textRt.anchoredPosition = new Vector2(TextLeft(), 0f);
        }

        private static Image AddImage(Transform parent, string name, Sprite sprite, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Text start: 9 without the icon, 9 + 14 + 5 = 28 with it.
        /// </summary>
        private static float TextLeft()
        {
            return BalancePadX + (_balanceHasIcon ? BalanceIconSize + BalanceIconGap : 0f);
        }

        /// <summary>
        /// Pill width is text start plus text width plus right padding, at least 40. Example with
        /// icon and text 30 wide: 28 + 30 + 9 = 67.
        /// </summary>
        private static void FitHudBalanceWidth()
        {
            if (_balanceRt == null || _balanceText == null) return;
            var preferred = _balanceText.GetPreferredValues();
            float width = TextLeft() + preferred.x + BalancePadX;
            _balanceRt.sizeDelta = new Vector2(Mathf.Max(40f, width), BalanceHeight);
        }

        /// <summary>
        /// Takes the bounds of the cell and all its descendants in the parent's space, then centers
        /// the pill over them with its bottom BalanceGap above the highest corner. localPosition
        /// sets the pill's center because a new RectTransform has a centered pivot.
        /// </summary>
        private static void PositionAboveAbility()
        {
            float top = float.NegativeInfinity;
            float minX = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            Measure(_balanceAnchor, ref top, ref minX, ref maxX);
            foreach (var child in _balanceAnchor.GetComponentsInChildren<RectTransform>(true))
            {
                if (child != _balanceAnchor) Measure(child, ref top, ref minX, ref maxX);
            }
            // If nothing was measured, the pill stays where it was.
            if (float.IsInfinity(top) || float.IsInfinity(minX)) return;
            _balanceRt.localPosition = new Vector3((minX + maxX) * 0.5f, top + BalanceGap + _balanceRt.rect.height * 0.5f, 0f);
        }

        /// <summary>
        /// Each corner goes through world space into the parent's local space, so rects under
        /// different transforms can be compared.
        /// </summary>
        private static void Measure(RectTransform rt, ref float top, ref float minX, ref float maxX)
        {
            rt.GetLocalCorners(_balanceCorners);
            for (int i = 0; i < 4; i++)
            {
                var corner = _balanceParent.InverseTransformPoint(rt.TransformPoint(_balanceCorners[i]));
                if (corner.y > top) top = corner.y;
                if (corner.x < minX) minX = corner.x;
                if (corner.x > maxX) maxX = corner.x;
            }
        }

        /// <summary>
        /// Entry point for balance changes; zero deltas are ignored, as is everything while
        /// floating numbers are off.
        /// </summary>
        internal static void OnBalanceChanged(long delta)
        {
            if (delta == 0L || !HudFloaterConfig.FloatNumbers) return;
            EnqueueHudFloater(delta);
        }

        /// <summary>
        /// Only the last queued delta can absorb a new one, and only with the same sign: +5 then +3
        /// queue as +8, while +5, −2, +3 stay three entries.
        /// </summary>
        private static void EnqueueHudFloater(long delta)
        {
            int last = _floaterQueue.Count - 1;
            if (last >= 0 && (_floaterQueue[last] > 0L) == (delta > 0L))
            {
                _floaterQueue[last] += delta;
                return;
            }
            _floaterQueue.Add(delta);
        }

        private static void TickHudFloaters()
        {
            // Turning the option off discards everything shown or queued.
            if (!HudFloaterConfig.FloatNumbers)
            {
                if (_hudFloaters.Count > 0 || _floaterQueue.Count > 0) ResetHudFloaters();
                return;
            }
            if (_balanceRoot == null) return;

            // Spawns queued deltas in order until one cannot be placed; the rest wait, so their
            // order is kept.
            while (_floaterQueue.Count > 0 && TrySpawnHudFloater(_floaterQueue[0]))
                _floaterQueue.RemoveAt(0);

            // Unscaled time keeps the numbers moving while game time is paused or slowed.
            float deltaTime = Time.unscaledDeltaTime;
            float lifetime = HudFloaterConfig.FloatSeconds;
            for (int i = _hudFloaters.Count - 1; i >= 0; i--)
            {
                var floater = _hudFloaters[i];
                if (floater.Root == null)
                {
                    RemoveHudFloaterAt(i);
                    continue;
                }
                floater.Age += deltaTime;
                if (floater.Age >= lifetime)
                {
                    RemoveHudFloaterAt(i);
                    continue;
                }
                // The rise eases out cubically toward 14 units and Y follows it with frame-rate
                // independent smoothing. Example at progress 0.5: rise = 14 × (1 − 0.125) = 12.25.
                float progress = floater.Age / lifetime;
                float rise = FloaterRise * (1f - Mathf.Pow(1f - progress, 3f));
                float targetY = FloaterBaseGap + rise;
                floater.Y = Mathf.Lerp(floater.Y, targetY, 1f - Mathf.Exp(-12f * deltaTime));
                floater.Rt.anchoredPosition = new Vector2(floater.X, floater.Y);

                // In the first 0.16 s the scale grows from 0.55 to 1 with an overshooting ease. A
                // merge sets Pop to 1, which adds up to 0.25 scale and decays to zero in 0.4 s.
                float pop = Mathf.Clamp01(floater.Age / FloaterPopTime);
                float scale = pop < 1f ? Mathf.LerpUnclamped(0.55f, 1f, EaseOutBack(pop)) : 1f;
                if (floater.Pop > 0f)
                {
                    floater.Pop = Mathf.Max(0f, floater.Pop - deltaTime * 2.5f);
                    scale += floater.Pop * 0.25f;
                }
                floater.Rt.localScale = new Vector3(scale, scale, 1f);

                // Full opacity until 55% of the lifetime, then a linear fade over the remaining
                // 45%. Example at progress 0.775: alpha 0.5.
                float alpha = progress < FloaterFadeStart ? 1f : 1f - (progress - FloaterFadeStart) / 0.45f;
                var color = floater.Value > 0L ? FloaterGainColor : FloaterSpendColor;
                color.a = alpha;
                floater.Label.color = color;
                // Each number owns its material copy, so changing its outline alpha affects only
                // that number.
                if (floater.Outline != null)
                    floater.Outline.SetColor("_OutlineColor", new Color(0f, 0f, 0f, 0.9f * alpha));
            }
        }

        private static void ResetHudFloaters()
        {
            for (int i = _hudFloaters.Count - 1; i >= 0; i--) RemoveHudFloaterAt(i);
            _floaterQueue.Clear();
        }

        /// <summary>
        /// A same-sign number younger than FloaterMergeWindow absorbs the delta, restarts its life
        /// and pops. Otherwise a new number is made; false means four are alive or no free column
        /// was found, and the delta stays queued.
        /// </summary>
        private static bool TrySpawnHudFloater(long delta)
        {
            for (int i = _hudFloaters.Count - 1; i >= 0; i--)
            {
                var existing = _hudFloaters[i];
                if (existing.Root == null)
                {
                    RemoveHudFloaterAt(i);
                    continue;
                }
                if (existing.Age > FloaterMergeWindow || (existing.Value > 0L) != (delta > 0L)) continue;
                existing.Value += delta;
                existing.Age = 0f;
                existing.Pop = 1f;
                existing.HalfWidth = EstimateHalfWidth(existing.Value);
                UpdateHudFloaterText(existing);
                return true;
            }
            if (_hudFloaters.Count >= FloaterMaxCount) return false;

            // Spawn x spans the pill's half width minus the edge inset, clamped at 0, so a narrow
            // pill spawns numbers at its center.
            float halfSpan = _balanceRt != null ? Mathf.Max(0f, _balanceRt.rect.width * 0.5f - FloaterEdgeInset) : 0f;
            float halfText = EstimateHalfWidth(delta);
            if (!FindFreeColumn(halfSpan, halfText, out float x)) return false;

            var go = new GameObject("EEV_EmcFloater", typeof(RectTransform));
            // Built inactive and switched on only after its text is set.
            go.SetActive(false);
            go.transform.SetParent(_balanceRoot.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(160f, BalanceHeight);
            rt.anchoredPosition = new Vector2(x, FloaterBaseGap);

            var label = go.AddComponent<TextMeshProUGUI>();
            label.font = ResolveEmcFont(null);
            label.fontSize = FloaterFontSize;
            label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            label.color = delta > 0L ? FloaterGainColor : FloaterSpendColor;

            // A copy of the font material with outline on gives this number a dark outline without
            // changing the shared material; RemoveHudFloaterAt destroys the copy.
            Material outline = null;
            if (label.fontSharedMaterial != null)
            {
                outline = new Material(label.fontSharedMaterial);
                outline.EnableKeyword("OUTLINE_ON");
                outline.SetFloat("_OutlineWidth", 0.22f);
                outline.SetColor("_OutlineColor", new Color(0f, 0f, 0f, 0.9f));
                label.fontMaterial = outline;
            }

            var floater = new HudFloater
            {
                Root = go,
                Rt = rt,
                Label = label,
                Outline = outline,
                Value = delta,
                X = x,
                HalfWidth = halfText,
                Y = FloaterBaseGap
            };
            UpdateHudFloaterText(floater);
            go.SetActive(true);
            _hudFloaters.Add(floater);
            return true;
        }

        /// <summary>
        /// Random sampling: up to eight tries for an x whose text span stays clear of every live
        /// number.
        /// </summary>
        private static bool FindFreeColumn(float halfWidth, float halfText, out float x)
        {
            for (int attempt = 0; attempt < FloaterSpawnAttempts; attempt++)
            {
                float candidate = UnityEngine.Random.Range(-halfWidth, halfWidth);
                if (ColumnFree(candidate, halfText))
                {
                    x = candidate;
                    return true;
                }
            }
            x = 0f;
            return false;
        }

        /// <summary>
        /// Two numbers clash when their centers are closer than the sum of their half widths plus
        /// 6.
        /// </summary>
        private static bool ColumnFree(float x, float halfText)
        {
            foreach (var floater in _hudFloaters)
            {
                if (floater.Root != null && Mathf.Abs(x - floater.X) < halfText + floater.HalfWidth + FloaterColumnGap)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Rough half width from character count, the sign plus the digits, at 0.62 of the font
        /// size each. Example: 250 gives 4 × 15 × 0.62 × 0.5 = 18.6.
        /// </summary>
        private static float EstimateHalfWidth(long value)
        {
            return (1 + Math.Abs(value).ToString(CultureInfo.InvariantCulture).Length) * FloaterFontSize * 0.62f * 0.5f;
        }

        /// <summary>
        /// Gains get a plus sign and spends a minus sign character; the sign of Value also picks
        /// the color in TickHudFloaters.
        /// </summary>
        private static void UpdateHudFloaterText(HudFloater floater)
        {
            string text = (floater.Value > 0L ? "+" : "−") + Math.Abs(floater.Value).ToString(CultureInfo.InvariantCulture);
            if (floater.Label.text != text) floater.Label.text = text;
        }

        private static void RemoveHudFloaterAt(int index)
        {
            var floater = _hudFloaters[index];
            _hudFloaters.RemoveAt(index);
            if (floater.Outline != null) Object.Destroy(floater.Outline);
            if (floater.Root != null) Object.Destroy(floater.Root);
        }

        /// <summary>
        /// Ease-out-back with overshoot 1.70158: it maps 0 to 0 and 1 to 1, rising above 1 before
        /// settling.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            float shifted = t - 1f;
            return 1f + 2.70158f * shifted * shifted * shifted + 1.70158f * shifted * shifted;
        }

        // ================================================================
        // 5. Ценник EMC на слотах инвентаря (пока открыта вкладка ячейки).
        // ================================================================
        public static void UpdateGuiPostfix(InventoryGrid __instance, Player player)
        {
            // Runs after each grid refresh. Prices show only while a cell tab is open, and only on
            // the player inventory or a cell block grid.
            var elements = ElementsField?.GetValue(__instance) as List<InventoryElement>;
            if (elements == null) return;
            var registry = Plugin.Instance?.Registry;
            var playerInventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            var inventory = __instance.GetInventory();
            bool showPrices = AnyCellPanelOpen && registry != null && inventory != null
                              && (inventory == playerInventory || EmcCell.BlockOf(inventory).HasValue);
            if (!showPrices)
            {
                // Hides only labels under this grid; labels of other grids are left to their own
                // refresh.
                foreach (var entry in _emcLabels)
                {
                    var labelRoot = entry.Value.Root;
                    if (labelRoot != null && labelRoot.activeSelf && labelRoot.transform.IsChildOf(__instance.transform))
                        labelRoot.SetActive(false);
                }
                return;
            }

            foreach (var element in elements)
            {
                var slot = element?.m_button != null ? element.m_button.gameObject : null;
                if (slot == null) continue;
                var label = GetEmcLabel(slot, element);
                // Without a font no label can be made, so the whole pass stops.
                if (label == null) return;
                var cached = _emcLabels[slot];
                var root = cached.Root;

                ItemDrop.ItemData item = null;
                // Only occupied elements have their item looked up, by the element's grid
                // position.
                if (element.m_used && ElementPositionProperty != null)
                {
                    var position = (Vector2i)ElementPositionProperty.GetValue(element);
                    item = inventory.GetItemAt(position.x, position.y);
                }
                // Items without a registry entry show no price.
                if (item == null || !registry.TryGetValue(TransmutationService.PrefabName(item), out long _))
                {
                    if (root.activeSelf) root.SetActive(false);
                    continue;
                }
                if (!root.activeSelf) root.SetActive(true);
                // Shows the sell value at the configured multiplier. The pill widens with the
                // text, 14 + 7.5 per character and at least 26, so four digits give 44.
                string text = ItemPricing.SellValue(item, registry, Plugin.Instance.SellPriceMultiplier).ToString();
                if (label.text != text)
                {
                    label.text = text;
                    float width = Mathf.Max(26f, 14f + text.Length * 7.5f);
                    cached.Pill.sizeDelta = new Vector2(width, 18f);
                }
            }
        }

        // Плашка: белый овал с плавным краем, цвет задаёт Image.
        private static Sprite GetPillSprite()
        {
            // A 48 by 20 capsule mask: each pixel's distance to the segment from x 9 to 38 at y 9
            // to 10 sets alpha, solid within 8, a soft one-pixel edge up to 9, and clear beyond.
            if (_pillSprite != null) return _pillSprite;
            var texture = new Texture2D(48, 20, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 20; y++)
            {
                for (int x = 0; x < 48; x++)
                {
                    int nearestX = Mathf.Clamp(x, 9, 38);
                    int nearestY = Mathf.Clamp(y, 9, 10);
                    int dx = x - nearestX;
                    int dy = y - nearestY;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = distance <= 8f ? 1f : distance < 9f ? 9f - distance : 0f;
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            texture.Apply();
            _pillSprite = Sprite.Create(texture, new Rect(0f, 0f, 48f, 20f), new Vector2(0.5f, 0.5f));
            return _pillSprite;
        }

        private static TMP_Text GetEmcLabel(GameObject slot, InventoryElement el)
        {
            // Returns the cached label unless it was destroyed together with its slot.
            if (_emcLabels.TryGetValue(slot, out var existing) && existing.Label != null) return existing.Label;
            TMP_FontAsset fontAsset = ResolveEmcFont(el);
            if (fontAsset == null) return null;

            GameObject go = new GameObject("emc_value", typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(slot.transform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            RectTransform slotRt = slot.GetComponent<RectTransform>();
            // Uses the slot width once laid out, otherwise 64.
            float width = slotRt != null && slotRt.rect.width > 1f ? slotRt.rect.width : 64f;
            rt.sizeDelta = new Vector2(width, 20f);

            // Плашка встаёт над счётчиком количества слота.
            RectTransform counter = el != null && el.m_amount != null ? el.m_amount.rectTransform : null;
            if (counter != null)
            {
                rt.anchorMin = counter.anchorMin;
                rt.anchorMax = counter.anchorMax;
                rt.pivot = new Vector2(1f, 0.5f);
                // The label's right edge lines up with the counter's right edge, and its center
                // sits half the counter's height plus 6 above the counter's anchored position.
                float pillX = counter.anchoredPosition.x + counter.rect.width * (1f - counter.pivot.x);
                float pillY = counter.anchoredPosition.y + counter.rect.height * 0.5f + 6f;
                rt.anchoredPosition = new Vector2(pillX, pillY);
            }
            else
            {
                rt.anchorMin = new Vector2(0.5f, 1f);
                rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.anchoredPosition = new Vector2(0f, 0f);
            }

            GameObject bkg = new GameObject("bkg", typeof(RectTransform), typeof(Image));
            bkg.transform.SetParent(rt, false);
            Image img = bkg.GetComponent<Image>();
            img.sprite = GetPillSprite();
            img.color = new Color(0f, 0f, 0f, 0.82f);
            img.raycastTarget = false;
            RectTransform brt = bkg.GetComponent<RectTransform>();
            brt.anchorMin = new Vector2(0.5f, 0.5f);
            brt.anchorMax = new Vector2(0.5f, 0.5f);
            brt.pivot = new Vector2(0.5f, 0.5f);
            brt.anchoredPosition = Vector2.zero;
            // Starting pill size; UpdateGuiPostfix widens it to fit the text.
            brt.sizeDelta = new Vector2(26f, 18f);

            GameObject tgo = new GameObject("txt", typeof(RectTransform));
            tgo.transform.SetParent(rt, false);
            TextMeshProUGUI txt = tgo.AddComponent<TextMeshProUGUI>();
            txt.font = fontAsset;
            txt.fontSize = 11f;
            txt.color = new Color(1f, 0.85f, 0.4f);
            txt.alignment = TextAlignmentOptions.Center;
            txt.raycastTarget = false;
            RectTransform trt = tgo.GetComponent<RectTransform>();
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero;
            trt.offsetMax = Vector2.zero;

            // Stays inactive until UpdateGuiPostfix has a price to show.
            go.SetActive(false);
            _emcLabels[slot] = (go, txt, brt);
            if (!_emcLabelDiagLogged)
            {
                _emcLabelDiagLogged = true;
                Plugin.Instance?.Log.LogInfo($"EmcInventoryUi: EMC-подписи готовы (шрифт '{fontAsset.name}', плашка {width:0}×20).");
            }
            return txt;
        }

        /// <summary>
        /// Picks a font once and caches it: the slot counter's font, then any loaded font asset
        /// whose name contains averia, then the container weight text's font, then the TextMeshPro
        /// default.
        /// </summary>
        private static TMP_FontAsset ResolveEmcFont(InventoryElement element)
        {
            if (_emcFont == null)
                _emcFont = element?.m_amount != null ? element.m_amount.font : null;
            if (_emcFont == null)
            {
                foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (font != null && font.name != null && font.name.ToLower().Contains("averia"))
                    {
                        _emcFont = font;
                        break;
                    }
                }
            }
            if (_emcFont == null)
            {
                var gui = InventoryGui.instance;
                _emcFont = gui != null && gui.m_containerWeight != null ? gui.m_containerWeight.font : null;
            }
            if (_emcFont == null) _emcFont = TMP_Settings.defaultFontAsset;
            return _emcFont;
        }

        // ================================================================
        // 6. Стат-бокс с балансом EMC между бронёй и весом.
        // ================================================================
        /// <summary>
        /// Runs on every InventoryGui Awake. When the GUI is rebuilt, every cached reference points
        /// to destroyed objects, so all state is reset before building again.
        /// </summary>
        public static void OnInventoryGuiAwake(InventoryGui __instance)
        {
            try
            {
                // A built and still living stat box means this Awake belongs to the same GUI and
                // nothing is rebuilt.
                if (_built && _statBox != null) return;
                _built = false;
                _emcCraftButton = null;
                _emcCraftLabel = null;
                _vanillaCraftLabel = null;
                _vanillaCraftRt = null;
                _emcCraftRt = null;
                _craftGeomCaptured = false;
                _craftSplitApplied = false;
                _emcLabelBaseFont = -1f;
                _fittedText = null;
                _vanillaCraftCaption = string.Empty;
                _craftSplitVanillaWidth = 0f;
                _emcCraftRequested = false;
                _prepaidCraftCost = 0L;
                _prepaidCraftConsumed = false;
                _craftStoppedAt = -1f;
                _paidRecipe = null;
                _paidUpgrade = null;
                _paidMultiplier = 1;
                _upgradeBlockNotified = null;
                ResetCellTabs();
                ResetUpgradeHint();
                _statIconImage = null;
                _vanillaIconImage = null;
                _statText = null;
                _playerPanel = null;
                _iconApplied = false;
                _emcLabels.Clear();

                var playerPanel = __instance.m_player;
                if (playerPanel == null)
                {
                    Plugin.Instance?.Log.LogWarning("EmcInventoryUi: InventoryGui.m_player не найден.");
                    return;
                }
                // Armor and Weight children are found by name; if either is missing, the names of
                // all children are logged and nothing is built.
                var armor = playerPanel.Find("Armor");
                var weight = playerPanel.Find("Weight");
                if (armor == null || weight == null)
                {
                    var children = new List<string>();
                    foreach (Transform child in playerPanel) children.Add(child.name);
                    Plugin.Instance?.Log.LogWarning("EmcInventoryUi: не найдены Armor/Weight. Дети m_player: " + string.Join(", ", children));
                    return;
                }

                // The box is a copy of the armor stat, placed at Weight's x and halfway between
                // the two in y, and ordered after Weight.
                _statBox = Object.Instantiate(armor.gameObject, playerPanel);
                _statBox.name = "EMCStatBox";
                var armorRt = armor.GetComponent<RectTransform>();
                var weightRt = weight.GetComponent<RectTransform>();
                var boxRt = _statBox.GetComponent<RectTransform>();
                boxRt.anchoredPosition = new Vector2(weightRt.anchoredPosition.x, (armorRt.anchoredPosition.y + weightRt.anchoredPosition.y) / 2f);
                boxRt.SetSiblingIndex(weight.GetSiblingIndex() + 1);
                _playerPanel = playerPanel;
                // ApplyPendingPosition later re-centers the box by world position.
                _repositionPending = true;

                _vanillaIconImage = armor.Find("armor_icon")?.GetComponent<Image>();
                _statIconImage = _statBox.transform.Find("armor_icon")?.GetComponent<Image>();
                ApplyEmcIcon();

                // ac_text is the copied armor value, now used for the balance; an EMC caption is
                // added under the copied icon.
                _statText = _statBox.transform.Find("ac_text")?.GetComponent<TMP_Text>();
                if (_statText != null)
                {
                    _statText.text = "0";
                    var iconTransform = _statBox.transform.Find("armor_icon");
                    if (iconTransform != null)
                    {
                        var captionGo = new GameObject("emc_label", typeof(RectTransform));
                        captionGo.SetActive(false);
                        captionGo.transform.SetParent(iconTransform, false);
                        var caption = captionGo.AddComponent<TextMeshProUGUI>();
                        caption.text = "EMC";
                        caption.font = _statText.font != null ? _statText.font : ResolveEmcFont(null);
                        caption.fontSize = 11f;
                        caption.alignment = TextAlignmentOptions.Center;
                        caption.raycastTarget = false;
                        var captionRt = captionGo.GetComponent<RectTransform>();
                        captionRt.anchorMin = new Vector2(0.5f, 0f);
                        captionRt.anchorMax = new Vector2(0.5f, 0f);
                        captionRt.pivot = new Vector2(0.5f, 0f);
                        captionRt.anchoredPosition = new Vector2(0f, -1f);
                        captionRt.sizeDelta = new Vector2(30f, 12f);
                        captionGo.SetActive(true);
                    }
                }

                _built = true;
                EnsureCellTabs(__instance);
                Plugin.Instance?.Log.LogInfo("EmcInventoryUi: стат-бокс EMC создан.");
            }
            catch (Exception ex)
            {
                Plugin.Instance?.Log.LogError(string.Format("EmcInventoryUi: ошибка построения: {0}", ex));
            }
        }

        /// <summary>
        /// Puts the cell icon on the stat box once; if the icon is not ready, a later show tries
        /// again.
        /// </summary>
        private static void ApplyEmcIcon()
        {
            if (_iconApplied || _statIconImage == null) return;

            Sprite icon = EmcPassiveIcon.GetCellIcon();
            if (icon == null) return;

            _statIconImage.sprite = icon;
            SyncEmcIconColor();
            _iconApplied = true;
        }

        /// <summary>
        /// Copies the vanilla armor icon color, so the EMC icon follows any tint on the armor icon.
        /// </summary>
        private static void SyncEmcIconColor()
        {
            if (_statIconImage == null || _vanillaIconImage == null) return;
            var color = _vanillaIconImage.color;
            if (_statIconImage.color != color) _statIconImage.color = color;
        }

        /// <summary>
        /// Skips the write while the box is hidden; it is refreshed on show and on every throttled
        /// tick.
        /// </summary>
        private static void UpdateStatText()
        {
            if (_statText != null && _statText.gameObject.activeInHierarchy)
                _statText.text = FormatEmc(Plugin.Instance.EmcBalance);
        }

        /// <summary>
        /// Below 10000 the number is shown whole; from there it is cut, not rounded, to one decimal
        /// with k, m, g or b. Example: 12345 gives floor(123.45) / 10 = 12.3k, and 999999 gives
        /// 999.9k.
        /// </summary>
        private static string FormatEmc(long value)
        {
            if (value < 10000L) return value.ToString();
            if (value < 1000000L) return (Math.Floor(value / 100d) / 10d).ToString("0.#") + "k";
            if (value < 1000000000L) return (Math.Floor(value / 100000d) / 10d).ToString("0.#") + "m";
            if (value < 1000000000000L) return (Math.Floor(value / 1e8) / 10d).ToString("0.#") + "g";
            return (Math.Floor(value / 1e11) / 10d).ToString("0.#") + "b";
        }

        /// <summary>
        /// Centers the box between Armor and Weight in world space, keeping its own z; runs once
        /// per request.
        /// </summary>
        private static void ApplyPendingPosition()
        {
            if (!_repositionPending || _playerPanel == null) return;
            _repositionPending = false;
            var armor = _playerPanel.Find("Armor");
            var weight = _playerPanel.Find("Weight");
            var boxRt = _statBox != null ? _statBox.GetComponent<RectTransform>() : null;
            if (armor == null || weight == null || boxRt == null) return;
            var armorRt = armor.GetComponent<RectTransform>();
            var weightRt = weight.GetComponent<RectTransform>();
            var middle = (armorRt.position + weightRt.position) * 0.5f;
            boxRt.position = new Vector3(middle.x, middle.y, boxRt.position.z);
        }

        // ================================================================
        // 7. Вкладки ячеек под инвентарём персонажа.
        // ================================================================
        /// <summary>
        /// The part of each cell panel that stays visible below the inventory, which is the tab
        /// handle. It matches 186 − 138 for a 64 px grid spacing.
        /// </summary>
        private static float TabStripHeight => 48f;

        /// <summary>
        /// A tab counts as open whenever the open index is set.
        /// </summary>
        internal static bool AnyCellPanelOpen => _activeCellTab >= 0;

        /// <summary>
        /// The open tab index doubles as the CellBlock value.
        /// </summary>
        internal static EmcCell.CellBlock? ActiveCellBlock =>
            _activeCellTab < 0 ? (EmcCell.CellBlock?)null : (EmcCell.CellBlock)_activeCellTab;

        /// <summary>
        /// Feed and Repair have their own colors; every other block uses the convert color.
        /// </summary>
        private static Color BlockColor(EmcCell.CellBlock block)
        {
            switch (block)
            {
                case EmcCell.CellBlock.Feed:
                    return FeedColor;
                case EmcCell.CellBlock.Repair:
                    return RepairColor;
            }
            return ConvertColor;
        }

        private static void ResetCellTabs()
        {
            for (int i = 0; i < _cellTabs.Length; i++) _cellTabs[i] = null;
            _cellTabsBuilt = false;
            _activeCellTab = -1;
            _coverTemplate = null;
        }

        private static void EnsureCellTabs(InventoryGui gui)
        {
            // Rebuilds when not yet built or when the first tab's button was destroyed with an old
            // GUI.
            if (_cellTabsBuilt && _cellTabs[0] != null && _cellTabs[0].Button != null) return;
            _cellTabsBuilt = false;
            var playerPanel = gui.m_player;
            // The stack-all button is the preferred template and the craft button the fallback;
            // the container grid is the grid that gets cloned.
            var template = gui.m_stackAllButton != null ? gui.m_stackAllButton : gui.m_craftButton;
            var sourceGrid = gui.ContainerGrid;
            if (playerPanel == null || template == null || sourceGrid == null)
            {
                Plugin.Instance?.Log.LogWarning("EmcInventoryUi: не найдены шаблон кнопки/сетки — вкладки ячейки не созданы.");
                return;
            }
            _coverTemplate = template;
            try
            {
                // Grid spacing falls back to 64 when it is not set.
                float space = sourceGrid.m_elementSpace > 1f ? sourceGrid.m_elementSpace : 64f;
                for (int i = 0; i < _cellTabs.Length; i++)
                    _cellTabs[i] = BuildCellTab(gui, playerPanel, template, sourceGrid, (EmcCell.CellBlock)i, space);
                // Counts as built only if the first three tabs exist.
                _cellTabsBuilt = _cellTabs[0] != null && _cellTabs[1] != null && _cellTabs[2] != null;
                if (_cellTabsBuilt)
                    Plugin.Instance?.Log.LogInfo("EmcInventoryUi: вкладки ячейки созданы под инвентарём персонажа.");
            }
            catch (Exception ex)
            {
                Plugin.Instance?.Log.LogWarning(string.Format("EmcInventoryUi: не удалось создать вкладки ячейки: {0}", ex));
            }
        }

        /// <summary>
        /// Sizes for spacing 64: grid 128, panel 156 by 186, hidden slide 186 − 38 − 10 = 138, so
        /// 48 stays visible as the handle. Panels sit at x −164, 0 and +164 for blocks 0, 1 and 2.
        /// </summary>
        private static CellTab BuildCellTab(InventoryGui gui, Transform playerPanel, Button template, InventoryGrid sourceGrid, EmcCell.CellBlock block, float space)
        {
            int index = (int)block;
            Color color = BlockColor(block);
            float gridSize = space * 2f;
            float panelWidth = gridSize + 28f;
            float tabArea = 38f;
            float panelHeight = PanelTopPad + gridSize + tabArea;
            float offsetX = (index - 1) * (panelWidth + TabGap);
            float slideHeight = panelHeight - tabArea - FrameOverhang;
            CellTab tab = new CellTab { Block = block, SlideHeight = slideHeight };

            // Окно-маска: панель выезжает из-под инвентаря вниз.
            GameObject slotGo = new GameObject($"EEV_CellSlot_{block}", typeof(RectTransform), typeof(RectMask2D));
            // The masked slot is the player panel's first child, so it draws behind the inventory,
            // and it clips the panel as it slides.
            slotGo.transform.SetParent(playerPanel, false);
            slotGo.transform.SetSiblingIndex(0);
            RectTransform slotRt = slotGo.GetComponent<RectTransform>();
            slotRt.anchorMin = slotRt.anchorMax = new Vector2(0.5f, 0f);
            slotRt.pivot = new Vector2(0.5f, 1f);
            slotRt.sizeDelta = new Vector2(panelWidth + TabHeight, panelHeight + TabHeight);
            slotRt.anchoredPosition = new Vector2(offsetX, 0f);

            GameObject panel = new GameObject($"EEV_CellPanel_{block}", typeof(RectTransform));
            panel.transform.SetParent(slotGo.transform, false);
            tab.Panel = panel;
            tab.SlideRt = panel.GetComponent<RectTransform>();
            tab.SlideRt.anchorMin = tab.SlideRt.anchorMax = new Vector2(0.5f, 1f);
            tab.SlideRt.pivot = new Vector2(0.5f, 1f);
            tab.SlideRt.sizeDelta = new Vector2(panelWidth, panelHeight);
            // Closed position: the panel is pushed up by slideHeight, leaving only its handle
            // below the inventory's bottom edge.
            tab.SlideRt.anchoredPosition = new Vector2(0f, slideHeight);
            BuildVanillaPanelBackground(panel, gui, gridSize);

            // The grid clones the container grid and copies its callbacks, so the game's own
            // click, release, right-click and drop handling work on cell slots.
            GameObject gridGo = Object.Instantiate(sourceGrid.gameObject, panel.transform);
            gridGo.name = $"EEV_CellGrid_{block}";
            gridGo.SetActive(true);
            tab.Grid = gridGo.GetComponent<InventoryGrid>();
            tab.Grid.m_onSelected = sourceGrid.m_onSelected;
            tab.Grid.m_onReleased = sourceGrid.m_onReleased;
            tab.Grid.m_onRightClick = sourceGrid.m_onRightClick;
            tab.Grid.m_onEnter = sourceGrid.m_onEnter;
            tab.Grid.CanDropDragOntoItem = sourceGrid.CanDropDragOntoItem;
            tab.Grid.OnSetTouchSelection = sourceGrid.OnSetTouchSelection;
            RectTransform gridRt = gridGo.GetComponent<RectTransform>();
            gridRt.anchorMin = gridRt.anchorMax = new Vector2(0.5f, 1f);
            gridRt.pivot = new Vector2(0.5f, 1f);
            gridRt.sizeDelta = new Vector2(gridSize, gridSize);
            gridRt.anchoredPosition = new Vector2(0f, -PanelTopPad);
            tab.Grid.m_tooltipAnchor = gridRt;
            // Scrolling is disabled and the copied slot elements destroyed, so only elements made
            // for the block inventory remain.
            ScrollRect scroll = gridGo.GetComponent<ScrollRect>();
            if (scroll != null) scroll.enabled = false;
            tab.Grid.m_ensureVisible = null;
            tab.Grid.m_scrollbar = null;
            foreach (Transform child in tab.Grid.m_gridRoot) Object.Destroy(child.gameObject);
            tab.Grid.UpdateInventory(EmcCell.GetInventory(block), null, null);

            GameObject buttonGo = Object.Instantiate(template.gameObject, panel.transform);
            buttonGo.name = $"EEV_CellTab_{block}";
            StripButtonCalls(buttonGo);
            buttonGo.SetActive(true);
            tab.Button = buttonGo.GetComponent<Button>();
            tab.ButtonImage = buttonGo.GetComponent<Image>();
            if (tab.ButtonImage != null) tab.ButtonBaseColor = tab.ButtonImage.color;
            // index is a local of this call, so each tab's click toggles only itself.
            tab.Button.onClick.AddListener(() => ToggleCellTab(index));
            Navigation nav = tab.Button.navigation;
            nav.mode = Navigation.Mode.Automatic;
            tab.Button.navigation = nav;
            RectTransform buttonRt = buttonGo.GetComponent<RectTransform>();
            buttonRt.anchorMin = buttonRt.anchorMax = new Vector2(0.5f, 0f);
            buttonRt.pivot = new Vector2(0.5f, 0f);
            buttonRt.sizeDelta = new Vector2(panelWidth - TabHeight, TabHeight);
            buttonRt.anchoredPosition = new Vector2(0f, HandleBottomMargin);
            tab.Label = buttonGo.GetComponentInChildren<TMP_Text>(true);
            if (tab.Label != null)
            {
                tab.Label.text = EmcCell.BlockName(block);
                tab.Label.fontSize = 12f;
                tab.Label.alignment = TextAlignmentOptions.Center;
                tab.Label.textWrappingMode = TextWrappingModes.NoWrap;
                tab.Label.raycastTarget = false;
            }
            SetTooltip(buttonGo, EmcCell.BlockHint(block));

            // Счётчик предметов в блоке — в правом верхнем углу вкладки.
            GameObject badgeGo = new GameObject("badge", typeof(RectTransform));
            badgeGo.SetActive(false);
            badgeGo.transform.SetParent(buttonGo.transform, false);
            tab.Badge = badgeGo.AddComponent<TextMeshProUGUI>();
            tab.Badge.font = ResolveEmcFont(null);
            tab.Badge.fontSize = 10f;
            tab.Badge.fontStyle = FontStyles.Bold;
            tab.Badge.color = color;
            tab.Badge.alignment = TextAlignmentOptions.TopRight;
            tab.Badge.raycastTarget = false;
            RectTransform badgeRt = badgeGo.GetComponent<RectTransform>();
            badgeRt.anchorMin = badgeRt.anchorMax = new Vector2(1f, 1f);
            badgeRt.pivot = new Vector2(1f, 1f);
            badgeRt.sizeDelta = new Vector2(24f, 14f);
            badgeRt.anchoredPosition = new Vector2(-4f, -2f);
            badgeGo.SetActive(true);
            return tab;
        }

        /// <summary>
        /// Copies the container's Bkg, or the player panel's if that is missing, stretched over the
        /// panel, plus the sunken inset 8 units larger than the grid. With no background found, a
        /// plain dark Image is used.
        /// </summary>
        private static void BuildVanillaPanelBackground(GameObject panelGo, InventoryGui gui, float gridSize)
        {
            RectTransform container = gui.m_container;
            Transform bkg = container != null ? container.Find("Bkg") : null;
            if (bkg == null && gui.m_player != null) bkg = gui.m_player.Find("Bkg");
            if (bkg == null)
            {
                Image fallback = panelGo.AddComponent<Image>();
                fallback.color = new Color(0.08f, 0.07f, 0.06f, 0.97f);
                return;
            }
            GameObject bkgGo = Object.Instantiate(bkg.gameObject, panelGo.transform);
            bkgGo.name = "bkg";
            RectTransform bkgRt = bkgGo.GetComponent<RectTransform>();
            bkgRt.anchorMin = Vector2.zero;
            bkgRt.anchorMax = Vector2.one;
            bkgRt.pivot = new Vector2(0.5f, 0.5f);
            bkgRt.sizeDelta = Vector2.zero;
            bkgRt.anchoredPosition = Vector2.zero;
            Transform sunken = container != null ? container.Find("sunken") : null;
            if (sunken != null)
            {
                GameObject sunkenGo = Object.Instantiate(sunken.gameObject, panelGo.transform);
                sunkenGo.name = "sunken";
                RectTransform sunkenRt = sunkenGo.GetComponent<RectTransform>();
                sunkenRt.anchorMin = sunkenRt.anchorMax = new Vector2(0.5f, 1f);
                sunkenRt.pivot = new Vector2(0.5f, 1f);
                sunkenRt.sizeDelta = new Vector2(gridSize + 8f, gridSize + 8f);
                sunkenRt.anchoredPosition = new Vector2(0f, -16f);
            }
        }

        /// <summary>
        /// Clears persistent calls through UnityEventBase's private field, then runtime listeners;
        /// if the reflection step fails, only runtime listeners are removed.
        /// </summary>
        private static void StripButtonCalls(GameObject buttonGo)
        {
            var button = buttonGo.GetComponent<Button>();
            if (button == null) return;
            try
            {
                var calls = AccessTools.Field(typeof(UnityEventBase), "m_PersistentCalls")?.GetValue(button.onClick);
                calls?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(calls, null);
            }
            catch { }
            button.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Writes the text into the tooltip's private m_text field when the object has a tooltip.
        /// </summary>
        private static void SetTooltip(GameObject go, string text)
        {
            var tooltip = go.GetComponent("UITooltip");
            if (tooltip == null) return;
            AccessTools.Field(tooltip.GetType(), "m_text")?.SetValue(tooltip, text);
        }

        /// <summary>
        /// Clicking the open tab closes it. Clicking another closes the current one, opens the new
        /// one and closes any open container; OnShowContainerPostfix does the reverse when a
        /// container opens.
        /// </summary>
        private static void ToggleCellTab(int index)
        {
            if (!_cellTabsBuilt) return;
            if (_activeCellTab == index)
            {
                _cellTabs[index].TargetOpen = false;
                _activeCellTab = -1;
                return;
            }
            if (_activeCellTab >= 0) _cellTabs[_activeCellTab].TargetOpen = false;
            _activeCellTab = index;
            var gui = InventoryGui.instance;
            if (gui != null && CurrentContainerField?.GetValue(gui) != null)
                CloseContainerMethod?.Invoke(gui, null);
            var tab = _cellTabs[index];
            tab.TargetOpen = true;
            tab.Grid.ResetView();
        }

        /// <summary>
        /// Immediate closing also snaps each panel to its hidden position without animation.
        /// </summary>
        private static void CloseCellPanels(bool immediate)
        {
            _activeCellTab = -1;
            foreach (var tab in _cellTabs)
            {
                if (tab == null) continue;
                tab.TargetOpen = false;
                if (!immediate) continue;
                tab.Anim = 0f;
                if (tab.SlideRt != null) tab.SlideRt.anchoredPosition = new Vector2(0f, tab.SlideHeight);
            }
        }

        /// <summary>
        /// Moves each panel toward its target with smoothstep easing, opening in 0.25 s and closing
        /// in 0.2 s of unscaled time. Example: Anim 0.5 eases to 0.5, halfway between slideHeight
        /// and OpenLift.
        /// </summary>
        private static void TickCellTabs()
        {
            if (!_cellTabsBuilt) return;
            var gui = InventoryGui.instance;
            if (gui == null) return;
            KeepContainerBelowTabs(gui);
            var dragItem = DragItemField?.GetValue(gui) as ItemDrop.ItemData;
            foreach (var tab in _cellTabs)
            {
                if (tab == null || tab.Panel == null) continue;
                float target = tab.TargetOpen ? 1f : 0f;
                if (!Mathf.Approximately(tab.Anim, target))
                {
                    tab.Anim = Mathf.MoveTowards(tab.Anim, target, Time.unscaledDeltaTime / (tab.TargetOpen ? OpenDuration : CloseDuration));
                    float eased = tab.Anim * tab.Anim * (3f - 2f * tab.Anim);
                    tab.SlideRt.anchoredPosition = new Vector2(0f, Mathf.Lerp(tab.SlideHeight, OpenLift, eased));
                }
                // Grids and covers refresh only while a panel is open or still animating; the
                // dragged item is passed along to the grid.
                if (tab.TargetOpen || tab.Anim > 0f)
                {
                    tab.Grid.UpdateInventory(EmcCell.GetInventory(tab.Block), null, dragItem);
                    RefreshSlotCovers(tab);
                }
                // The badge shows the item count, empty at zero, and is written only when the
                // count changes.
                int count = EmcCell.GetInventory(tab.Block).GetAllItems().Count;
                if (count != tab.LastCount)
                {
                    tab.LastCount = count;
                    if (tab.Badge != null) tab.Badge.text = count > 0 ? count.ToString() : string.Empty;
                }
                // Label and button tint change only when the active state flips; the active button
                // is 15% brighter than its base color.
                bool active = _activeCellTab == (int)tab.Block;
                if (active == tab.LastActive) continue;
                tab.LastActive = active;
                if (tab.Label != null)
                    tab.Label.color = active ? Color.white : new Color(0.78f, 0.75f, 0.7f);
                if (tab.ButtonImage != null)
                    tab.ButtonImage.color = active ? tab.ButtonBaseColor * 1.15f : tab.ButtonBaseColor;
            }
        }

        /// <summary>Крышки слотов: 0 — открыт, 1 — следующий к покупке («+» с ценой), 2 — закрыт.</summary>
        private static void RefreshSlotCovers(CellTab tab)
        {
            if (tab == null || tab.Grid == null || _coverTemplate == null) return;
            var elements = ElementsField?.GetValue(tab.Grid) as List<InventoryElement>;
            if (elements == null) return;
            if (ElementPositionProperty == null) return;

            // Slots below unlocked are open, slot unlocked is next to buy, higher ones are locked.
            // Example: 3 unlocked means slots 0 to 2 open, slot 3 shows + with its price, 4 and up
            // show a padlock.
            int unlocked = EmcCell.UnlockedCount(tab.Block);
            long? nextCost = CellSlots.NextCost(unlocked, CellStockConfig.SlotUnlockCosts);
            bool affordable = nextCost.HasValue && (Plugin.Instance?.EmcBalance ?? 0L) >= nextCost.Value;
            foreach (var element in elements)
            {
                var slot = element?.m_button != null ? element.m_button.gameObject : null;
                if (slot == null) continue;
                var position = (Vector2i)ElementPositionProperty.GetValue(element);
                int slotIndex = CellSlots.IndexOf(position.x, position.y);
                if (slotIndex < 0 || slotIndex >= tab.Covers.Length) continue;

                var cover = tab.Covers[slotIndex];
                // A cover is rebuilt when missing, destroyed, or attached to a different slot
                // object after the grid made new elements.
                if (cover == null || cover.Root == null || cover.Parent != slot)
                {
                    if (cover != null && cover.Root != null) Object.Destroy(cover.Root);
                    cover = BuildSlotCover(tab, slot, slotIndex);
                    tab.Covers[slotIndex] = cover;
                }

                int mode = slotIndex < unlocked ? 0 : slotIndex == unlocked ? 1 : 2;
                // Visibility and background color change only when the mode changes.
                if (cover.Mode != mode)
                {
                    cover.Mode = mode;
                    cover.Root.SetActive(mode != 0);
                    cover.Plus.gameObject.SetActive(mode == 1);
                    cover.Cost.gameObject.SetActive(mode == 1);
                    cover.Lock.gameObject.SetActive(mode == 2);
                    if (cover.Bg != null) cover.Bg.color = mode == 1 ? PlusCoverColor : LockCoverColor;
                }
                if (mode == 0) continue;

                // Tooltips are written only when the text changes; OnLanguageChanged clears the
                // cache to force a rewrite.
                string tooltip = mode == 1 && nextCost.HasValue
                    ? Loc.Fmt($"Открыть слот за {nextCost.Value} EMC", $"Unlock this slot for {nextCost.Value} EMC")
                    : Loc.Tr("Слот закрыт — сначала откройте предыдущий слот.", "Locked — unlock the previous slot first.");
                if (cover.Tooltip != tooltip)
                {
                    cover.Tooltip = tooltip;
                    SetTooltip(cover.Root, tooltip);
                }
                if (mode != 1) continue;

                string costText = nextCost.HasValue ? $"{nextCost.Value} EMC" : string.Empty;
                if (cover.CostText != costText)
                {
                    cover.CostText = costText;
                    cover.Cost.text = costText;
                }
                // Gold when the balance covers the next slot, red otherwise.
                if (cover.Affordable != affordable)
                {
                    cover.Affordable = affordable;
                    var color = affordable ? CoverGold : CoverRed;
                    cover.Plus.color = color;
                    cover.Cost.color = color;
                }
            }
        }

        /// <summary>
        /// Clones the template button, strips its calls and children, and stretches it over the
        /// slot with a 2-unit inset. The +, price and padlock children are built hidden and shown
        /// by RefreshSlotCovers per mode.
        /// </summary>
        private static SlotCover BuildSlotCover(CellTab tab, GameObject slot, int index)
        {
            var root = Object.Instantiate(_coverTemplate.gameObject, slot.transform);
            root.name = "EEV_SlotCover";
            StripButtonCalls(root);
            foreach (Transform child in root.transform)
            {
                // Deactivated first because Destroy takes effect only at the end of the frame.
                child.gameObject.SetActive(false);
                Object.Destroy(child.gameObject);
            }
            var rootRt = root.GetComponent<RectTransform>();
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.pivot = new Vector2(0.5f, 0.5f);
            rootRt.offsetMin = new Vector2(2f, 2f);
            rootRt.offsetMax = new Vector2(-2f, -2f);
            rootRt.localScale = Vector3.one;

            // Affordable starts true to match the gold color given to + and price at creation.
            var cover = new SlotCover { Parent = slot, Root = root, Affordable = true };
            cover.Bg = root.GetComponent<Image>();
            cover.Button = root.GetComponent<Button>();
            if (cover.Button != null)
            {
                cover.Button.transition = Selectable.Transition.None;
                cover.Button.onClick.AddListener(() => OnSlotCoverClicked(tab.Block, index));
            }

            var plusGo = new GameObject("plus", typeof(RectTransform));
            plusGo.SetActive(false);
            plusGo.transform.SetParent(root.transform, false);
            cover.Plus = plusGo.AddComponent<TextMeshProUGUI>();
            cover.Plus.font = ResolveEmcFont(null);
            cover.Plus.fontSize = 26f;
            cover.Plus.fontStyle = FontStyles.Bold;
            cover.Plus.alignment = TextAlignmentOptions.Center;
            cover.Plus.textWrappingMode = TextWrappingModes.NoWrap;
            cover.Plus.raycastTarget = false;
            cover.Plus.color = CoverGold;
            cover.Plus.text = "+";
            var plusRt = (RectTransform)plusGo.transform;
            plusRt.anchorMin = plusRt.anchorMax = new Vector2(0.5f, 0.5f);
            plusRt.sizeDelta = new Vector2(44f, 30f);
            plusRt.anchoredPosition = new Vector2(0f, 7f);

            var costGo = new GameObject("cost", typeof(RectTransform));
            costGo.SetActive(false);
            costGo.transform.SetParent(root.transform, false);
            cover.Cost = costGo.AddComponent<TextMeshProUGUI>();
            cover.Cost.font = ResolveEmcFont(null);
            cover.Cost.fontSize = 10f;
            cover.Cost.alignment = TextAlignmentOptions.Center;
            cover.Cost.textWrappingMode = TextWrappingModes.NoWrap;
            cover.Cost.raycastTarget = false;
            cover.Cost.color = CoverGold;
            var costRt = (RectTransform)costGo.transform;
            costRt.anchorMin = costRt.anchorMax = new Vector2(0.5f, 0.5f);
            costRt.sizeDelta = new Vector2(60f, 14f);
            costRt.anchoredPosition = new Vector2(0f, -16f);

            var lockGo = new GameObject("lock", typeof(RectTransform), typeof(Image));
            lockGo.SetActive(false);
            lockGo.transform.SetParent(root.transform, false);
            cover.Lock = lockGo.GetComponent<Image>();
            cover.Lock.sprite = GetPadlockSprite();
            cover.Lock.color = LockIconColor;
            cover.Lock.raycastTarget = false;
            var lockRt = (RectTransform)lockGo.transform;
            lockRt.anchorMin = lockRt.anchorMax = new Vector2(0.5f, 0.5f);
            lockRt.sizeDelta = new Vector2(26f, 26f);
            lockRt.anchoredPosition = Vector2.zero;

            root.SetActive(true);
            return cover;
        }

        /// <summary>
        /// Only the next slot can be bought: clicks on open slots do nothing and clicks on later
        /// slots explain the order. TryUnlockNextSlot handles the payment.
        /// </summary>
        private static void OnSlotCoverClicked(EmcCell.CellBlock block, int index)
        {
            int unlocked = EmcCell.UnlockedCount(block);
            if (index < unlocked) return;
            if (index > unlocked)
            {
                ShowMessage(Loc.Tr("Слот закрыт — сначала откройте предыдущий слот кнопкой «+».",
                                   "This slot is locked — unlock the previous slot with the \"+\" button first."));
                return;
            }
            EmcCell.TryUnlockNextSlot(block, out _);
        }

        /// <summary>
        /// A 64 by 64 padlock mask: a rounded body, the upper half of a ring as the shackle, and a
        /// keyhole cut out of both.
        /// </summary>
        private static Sprite GetPadlockSprite()
        {
            if (_padlockSprite != null) return _padlockSprite;
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // корпус — скруглённый прямоугольник
                    float bodyX = Mathf.Clamp(x, 19f, 45f);
                    float bodyY = Mathf.Clamp(y, 13f, 29f);
                    float bodyDx = x - bodyX;
                    float bodyDy = y - bodyY;
                    float bodyDistance = Mathf.Sqrt(bodyDx * bodyDx + bodyDy * bodyDy);
                    float body = bodyDistance <= 4f ? 1f : bodyDistance < 5f ? 5f - bodyDistance : 0f;

                    // дужка — верхняя половина кольца
                    float shackleDx = x - 31.5f;
                    float shackleDy = y - 34f;
                    float shackleDistance = Mathf.Sqrt(shackleDx * shackleDx + shackleDy * shackleDy);
                    float shackle = shackleDy >= 0f && shackleDistance <= 15f && shackleDistance >= 10f ? 1f : 0f;

                    // замочная скважина
                    float keyDx = x - 31.5f;
                    float keyDy = y - 23f;
                    // Keyhole: a circle of radius 4 at (31.5, 23) plus a bar 4 wide down to y 14.
                    bool keyhole = keyDx * keyDx + keyDy * keyDy <= 16f || (Mathf.Abs(keyDx) <= 2f && y >= 14 && y <= 23);

                    float alpha = keyhole ? 0f : Mathf.Max(body, shackle);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            texture.Apply();
            _padlockSprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            return _padlockSprite;
        }

        /// <summary>Ванильная панель контейнера сдвигается ниже полосы вкладок.</summary>
        private static void KeepContainerBelowTabs(InventoryGui gui)
        {
            var container = gui.m_container;
            var playerPanel = gui.m_player;
            if (container == null || playerPanel == null || !container.gameObject.activeSelf) return;
            playerPanel.GetWorldCorners(_worldCorners);
            float playerBottom = _worldCorners[0].y;
            var background = container.Find("Bkg") as RectTransform;
            (background != null ? background : container).GetWorldCorners(_worldCorners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so [0].y is
            // the player panel bottom and [1].y is the container top. The strip and gap are in
            // canvas units, scaled to world units. Example at scale 1: bottom 300, top 280
            // gives a shift of 300 − 48 − 12 − 280 = −40.
            float shift = playerBottom - (TabStripHeight + ContainerGap) * playerPanel.lossyScale.y - _worldCorners[1].y;
            // Only a downward shift larger than half a unit is applied; a container already low
            // enough stays put.
            if (shift < -0.5f) container.position += new Vector3(0f, shift, 0f);
        }

        /// <summary>
        /// Hides the container panel when it is active while no container is open.
        /// </summary>
        private static void HideStaleContainerPanel(InventoryGui gui)
        {
            var container = gui != null ? gui.m_container : null;
            if (container == null || !container.gameObject.activeSelf) return;
            if (CurrentContainerField?.GetValue(gui) != null) return;
            container.gameObject.SetActive(false);
        }

        /// <summary>
        /// Opening a real container closes the cell panels at once; a null container hides the
        /// panel if none is current.
        /// </summary>
        public static void OnShowContainerPostfix(InventoryGui __instance, Container container)
        {
            if (container != null)
            {
                CloseCellPanels(true);
                return;
            }
            HideStaleContainerPanel(__instance);
        }

        /// <summary>
        /// The player's total weight includes everything stored in the cells.
        /// </summary>
        public static void GetTotalWeightPostfix(Inventory __instance, ref float __result)
        {
            var player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory()) return;
            __result += EmcCell.TotalWeight;
        }

        /// <summary>
        /// Relabels tabs and tooltips, clears cover caches so RefreshSlotCovers rewrites cost and
        /// tooltip text, and renames each block inventory through its private m_name.
        /// </summary>
        public static void OnLanguageChanged()
        {
            var nameField = AccessTools.Field(typeof(Inventory), "m_name");
            foreach (var tab in _cellTabs)
            {
                if (tab == null) continue;
                if (tab.Label != null) tab.Label.text = EmcCell.BlockName(tab.Block);
                if (tab.Button != null) SetTooltip(tab.Button.gameObject, EmcCell.BlockHint(tab.Block));
                foreach (var cover in tab.Covers)
                {
                    if (cover == null) continue;
                    cover.Tooltip = null;
                    cover.CostText = null;
                }
                try
                {
                    nameField?.SetValue(EmcCell.GetInventory(tab.Block), EmcCell.BlockName(tab.Block));
                }
                catch (Exception ex)
                {
                    Plugin.Instance?.Log.LogWarning("Смена языка: не удалось переименовать блок: " + ex.Message);
                }
            }
        }

        /// <summary>Префикс InventoryGui.OnSelectedItem: перенос между инвентарём и ячейками,
        /// закрытые слоты и проверка допустимости предметов.</summary>
        public static bool OnSelectedItemPrefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod, ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory, int ___m_dragAmount)
        {
            var inventory = grid != null ? grid.GetInventory() : null;
            if (inventory == null) return true;
            var block = EmcCell.BlockOf(inventory);
            var player = Player.m_localPlayer;

            // A move-click on an item in a cell sends it to the player inventory. From the player
            // inventory with a tab open, it goes to the open block if it fits, else to Convert if
            // convertible, else a rejection is shown. The vanilla handler is skipped either way.
            if (mod == InventoryGrid.Modifier.Move && item != null)
            {
                if (player == null) return true;
                if (block.HasValue)
                {
                    // Unequips the clicked item and any dragged item before moving.
                    UnequipForMove(player, item, ___m_dragItem);
                    player.GetInventory().MoveItemToThis(inventory, item);
                    return false;
                }
                if (!AnyCellPanelOpen || inventory != player.GetInventory()) return true;
                UnequipForMove(player, item, ___m_dragItem);
                var activeBlock = ActiveCellBlock;
                if (activeBlock.HasValue && EmcCell.Fits(activeBlock.Value, item))
                    EmcCell.MoveItemFromPlayer(player.GetInventory(), activeBlock.Value, item, true);
                else if (EmcCell.IsConvertible(item))
                    EmcCell.MoveItemFromPlayer(player.GetInventory(), EmcCell.CellBlock.Convert, item, true);
                else
                    ShowMessage(EmcCell.DescribeRejection(EmcCell.CellBlock.Convert, item));
                return false;
            }

            // Dropping into a locked cell slot is refused; the message names the price only when
            // that slot is the next to unlock.
            if (___m_dragItem != null && block.HasValue && !EmcCell.IsSlotUnlocked(block.Value, pos.x, pos.y))
            {
                int slotIndex = CellSlots.IndexOf(pos.x, pos.y);
                var unlockCost = EmcCell.NextUnlockCost(block.Value);
                ShowMessage(slotIndex == EmcCell.UnlockedCount(block.Value) && unlockCost.HasValue
                    ? Loc.Fmt($"Слот закрыт — откройте его кнопкой «+» за {unlockCost.Value} EMC",
                              $"The slot is locked — unlock it with the \"+\" button for {unlockCost.Value} EMC")
                    : Loc.Tr("Слот закрыт — сначала откройте предыдущий слот.", "The slot is locked — unlock the previous slot first."));
                return false;
            }
            // An item the target block does not accept is refused with that block's reason.
            if (___m_dragItem != null && block.HasValue && !EmcCell.Fits(block.Value, ___m_dragItem))
            {
                ShowMessage(EmcCell.DescribeRejection(block.Value, ___m_dragItem));
                return false;
            }
            return GuardSwapFromBlock(inventory, pos, item, ___m_dragItem, ___m_dragInventory, ___m_dragAmount);
        }

        /// <summary>Обмен с ячейкой, в которую вытесняемый предмет не подходит: вытесняемый
        /// предмет уходит в инвентарь игрока (или на землю).</summary>
        private static bool GuardSwapFromBlock(Inventory targetInv, Vector2i pos, ItemDrop.ItemData item, ItemDrop.ItemData dragItem, Inventory dragInventory, int dragAmount)
        {
            // Handles a drop that would swap the target item back into the cell the drag came
            // from, when that cell does not accept it. Quest items, drags not from a cell,
            // non-swaps and acceptable items all go to vanilla.
            if (dragItem == null || item == null || item == dragItem) return true;
            if (item.m_shared == null || dragItem.m_shared == null) return true;
            if (item.m_shared.m_questItem || dragItem.m_shared.m_questItem) return true;
            var sourceBlock = EmcCell.BlockOf(dragInventory);
            if (!sourceBlock.HasValue) return true;
            if (!CellSwapRule.WouldSwap(item.m_shared.m_name, item.m_quality, item.m_shared.m_maxStackSize,
                                        dragItem.m_shared.m_name, dragItem.m_quality, dragItem.m_shared.m_maxQuality,
                                        dragItem.m_stack, dragAmount)
                || EmcCell.Fits(sourceBlock.Value, item))
                return true;

            var player = Player.m_localPlayer;
            var playerInventory = player?.GetInventory();
            if (player == null || playerInventory == null) return true;
            // The displaced item is unequipped and taken out first, so the dragged item can land
            // in its slot.
            player.RemoveEquipAction(item);
            player.UnequipItem(item, false);
            targetInv.RemoveItem(item);
            // If the move fails, vanilla is skipped and the displaced item still goes to the
            // player; if it succeeds, the item goes to the player and vanilla runs.
            if (!targetInv.MoveItemToThis(dragInventory, dragItem, dragAmount, pos.x, pos.y))
            {
                DisplaceItem(player, playerInventory, item);
                return false;
            }
            DisplaceItem(player, playerInventory, item);
            return true;
        }

        /// <summary>
        /// Adds the item to the player inventory. If it is still present, or the room measured
        /// beforehand in other stacks covered the whole stack, it fit. Otherwise it is dropped with
        /// a message: a stack of 20 with 25 room counts as merged, with 12 room and no free slot it
        /// is dropped.
        /// </summary>
        private static void DisplaceItem(Player player, Inventory playerInv, ItemDrop.ItemData item)
        {
            int stack = item.m_stack;
            long room = PartialStackCapacity(playerInv, item);
            playerInv.AddItem(item);
            if (playerInv.ContainsItem(item)) return;
            if (room >= stack) return;
            DropToWorld(player, item);
            ShowMessage(Loc.Fmt("{0} не поместился в инвентарь — выброшен на землю.",
                                "{0} did not fit in your inventory — dropped on the ground.",
                                EmcCell.Localize(item.m_shared.m_name)));
        }

        /// <summary>
        /// Free space in other stacks with the same name, quality and world level, skipping the
        /// item itself. Example: stacks of 40 and 45 with maximum 50 give 10 + 5 = 15.
        /// </summary>
        private static long PartialStackCapacity(Inventory inv, ItemDrop.ItemData item)
        {
            long capacity = 0L;
            foreach (var other in inv.GetAllItems())
            {
                if (other == null || other == item || other.m_shared == null) continue;
                if (other.m_shared.m_name != item.m_shared.m_name) continue;
                if (other.m_quality != item.m_quality || other.m_worldLevel != item.m_worldLevel) continue;
                capacity += Math.Max(0, other.m_shared.m_maxStackSize - other.m_stack);
            }
            return capacity;
        }

        /// <summary>
        /// Spawns the stack one unit ahead of and above the player and pushes it forward and up;
        /// items weighing 300 or more get a tenth of the force.
        /// </summary>
        private static void DropToWorld(Player player, ItemDrop.ItemData item)
        {
            float force = item.GetWeight(-1) >= 300f ? 0.5f : 5f;
            var transform = player.transform;
            var drop = ItemDrop.DropItem(item, item.m_stack, transform.position + transform.forward + transform.up, transform.rotation);
            drop.OnPlayerDrop();
            var body = drop.GetComponent<Rigidbody>();
            if (body != null) body.linearVelocity = (transform.forward + Vector3.up) * force;
        }

        /// <summary>Префикс UpdateContainer: при перетаскивании из ячейки без открытого сундука
        /// ванильная панель контейнера скрывается.</summary>
        public static bool UpdateContainerPrefix(InventoryGui __instance, Container ___m_currentContainer, Inventory ___m_dragInventory)
        {
            // When a drag started in a cell and no container is open, the vanilla container update
            // is skipped and its panel hidden.
            if (___m_currentContainer != null) return true;
            if (___m_dragInventory == null || !EmcCell.BlockOf(___m_dragInventory).HasValue) return true;
            __instance.m_container.gameObject.SetActive(false);
            return false;
        }

        /// <summary>
        /// Removes pending equip actions from both items, then unequips them, the dragged item
        /// first.
        /// </summary>
        private static void UnequipForMove(Player player, ItemDrop.ItemData item, ItemDrop.ItemData dragItem)
        {
            if (item != null) player.RemoveEquipAction(item);
            if (dragItem != null)
            {
                player.RemoveEquipAction(dragItem);
                player.UnequipItem(dragItem, false);
            }
            if (item != null) player.UnequipItem(item, false);
        }

        // ================================================================
        // 8. Подсказка «Нечего улучшить» на пустом списке улучшений.
        // ================================================================
        private static void UpdateUpgradeHint(InventoryGui gui)
        {
            if (gui == null)
            {
                HideUpgradeHint();
                return;
            }
            // The list area is looked up once per GUI.
            if (!_upgradeHintResolved)
            {
                _upgradeHintResolved = true;
                ResolveUpgradeHint(gui);
            }
            if (_upgradeHintRoot == null) return;

            var recipes = AvailableRecipesField?.GetValue(gui) as IList;
            // Shown only when crafting has a cost, the inventory is visible, the crafting group is
            // active, the upgrade tab is selected and the upgrade list is empty.
            bool show = !IsFreeCraft() && InventoryGui.IsVisible() && IsCraftPanelOpen(gui) && gui.InUpradeTab()
                        && recipes != null && recipes.Count == 0;
            if (show)
            {
                string message = UpgradeHintMessage();
                if (_upgradeHintLabel.text != message) _upgradeHintLabel.text = message;
            }
            if (_upgradeHintRoot.activeSelf != show) _upgradeHintRoot.SetActive(show);
        }

        private static string UpgradeHintMessage()
        {
            return Loc.Tr("<b>Нечего улучшить</b>\n\nУлучшать можно только полностью отремонтированные предметы — почините их в блоке «Ремонт» под инвентарём.",
                          "<b>Nothing to upgrade</b>\n\nOnly fully repaired items can be upgraded — repair them in the Repair block under the inventory.");
        }

        /// <summary>
        /// True when the active group index is valid and that group's transform is the crafting
        /// panel.
        /// </summary>
        private static bool IsCraftPanelOpen(InventoryGui gui)
        {
            int group = gui.ActiveGroup;
            return group >= 0 && group < gui.m_uiGroups.Length && gui.m_crafting == gui.m_uiGroups[group].transform;
        }

        /// <summary>
        /// The hint covers the parent of the recipe list root.
        /// </summary>
        private static void ResolveUpgradeHint(InventoryGui gui)
        {
            var listRoot = gui.m_recipeListRoot;
            _upgradeHintArea = listRoot != null ? listRoot.parent as RectTransform : null;
            if (_upgradeHintArea == null)
            {
                Plugin.Instance?.Log.LogWarning("EmcInventoryUi: список улучшений не найден — подсказка о ремонте отключена.");
                return;
            }
            BuildUpgradeHint(_upgradeHintArea);
        }

        /// <summary>
        /// Stretched over the area with 14 units of padding, ignored by layout so the list's layout
        /// does not place it, and last in order so it draws over the list.
        /// </summary>
        private static void BuildUpgradeHint(RectTransform area)
        {
            var go = new GameObject("EEV_UpgradeHint", typeof(RectTransform));
            go.SetActive(false);
            go.layer = area.gameObject.layer;
            go.transform.SetParent(area, false);
            go.transform.SetAsLastSibling();
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(UpgradeHintPad, UpgradeHintPad);
            rt.offsetMax = new Vector2(-UpgradeHintPad, -UpgradeHintPad);
            go.AddComponent<LayoutElement>().ignoreLayout = true;

            var label = go.AddComponent<TextMeshProUGUI>();
            label.font = ResolveEmcFont(null);
            label.fontSize = UpgradeHintFontSize;
            label.color = UpgradeHintColor;
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Overflow;
            label.raycastTarget = false;
            label.text = UpgradeHintMessage();

            _upgradeHintRoot = go;
            _upgradeHintLabel = label;
            Plugin.Instance?.Log.LogInfo("EmcInventoryUi: подсказка пустого списка улучшений создана.");
        }

        private static void HideUpgradeHint()
        {
            if (_upgradeHintRoot != null && _upgradeHintRoot.activeSelf) _upgradeHintRoot.SetActive(false);
        }

        /// <summary>
        /// Called when the GUI is rebuilt, so the hint is looked up and built again.
        /// </summary>
        private static void ResetUpgradeHint()
        {
            _upgradeHintRoot = null;
            _upgradeHintLabel = null;
            _upgradeHintArea = null;
            _upgradeHintResolved = false;
        }

        /// <summary>
        /// One floating number: its objects, summed value, age in seconds, column x and half width,
        /// smoothed y and remaining pop.
        /// </summary>
        private sealed class HudFloater
        {
            public GameObject Root;
            public RectTransform Rt;
            public TMP_Text Label;
            public Material Outline;
            public long Value;
            public float Age;
            public float X;
            public float HalfWidth;
            public float Y;
            public float Pop;
        }

        /// <summary>
        /// One cell tab: its UI parts, slide animation from Anim 0 closed to 1 open with TargetOpen
        /// as the goal, cached active state, button base color and item count, and one cover per
        /// slot.
        /// </summary>
        private sealed class CellTab
        {
            public EmcCell.CellBlock Block;
            public Button Button;
            public Image ButtonImage;
            public TMP_Text Label;
            public TMP_Text Badge;
            public GameObject Panel;
            public RectTransform SlideRt;
            public float SlideHeight;
            public InventoryGrid Grid;
            public float Anim;
            public bool TargetOpen;
            public bool LastActive;
            public Color ButtonBaseColor = Color.white;
            /// <summary>
            /// -1 forces the first badge write.
            /// </summary>
            public int LastCount = -1;
            public readonly SlotCover[] Covers = new SlotCover[CellSlots.SlotsPerBlock];
        }

        /// <summary>
        /// Cover state for one slot. Parent detects a rebuilt slot, the cached strings and
        /// Affordable skip repeated writes, and Mode -1 forces the first update.
        /// </summary>
        private sealed class SlotCover
        {
            public GameObject Parent;
            public GameObject Root;
            public Button Button;
            public Image Bg;
            public TMP_Text Plus;
            public TMP_Text Cost;
            public Image Lock;
            public string CostText;
            public string Tooltip;
            public bool Affordable;
            public int Mode = -1;
        }
    }
}
