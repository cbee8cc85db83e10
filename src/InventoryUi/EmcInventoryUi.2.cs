using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using EquivalentExchange.Core;
using EquivalentExchange.Economy;

namespace EquivalentExchange.InventoryUi
{
    public static class EmcInventoryUi
    {
        private static bool _emcBuildActive;
        private static Recipe _paidRecipe;
        private static ItemDrop.ItemData _paidUpgrade;

        private static MethodInfo _haveRequirements;
        private static object _haveRequirementsMode;
        private static bool _haveRequirementsEnumMode;
        private static bool _haveRequirementsHasAmount;
        private static bool _haveRequirementsResolved;

        // Кнопка «за EMC» рядом с ванильной кнопкой крафта.
        private static Button _emcCraftButton;
        private static TMP_Text _emcCraftLabel;
        private static TMP_Text _vanillaCraftLabel;
        private static RectTransform _vanillaCraftRt;
        private static RectTransform _emcCraftRt;
        private static Vector2 _craftOrigSize;
        private static Vector2 _craftOrigPos;
        private static float _craftOrigWidth;
        private static float _craftOrigPivotX;
        private static float _craftSplitVanillaWidth;
        private static bool _craftGeomCaptured;
        private static bool _craftSplitApplied;
        private static bool _craftUnderLayoutGroup;
        private const float CraftButtonGap = 6f;
        private const float CraftVanillaShare = 0.4f;
        private static string _fittedText;
        private static float _fittedWidth;
        private static float _fittedSize;

        private static bool _emcCraftRequested;
        private static bool _emcCraftActive;
        private static long _prepaidCraftCost;
        private static bool _prepaidCraftConsumed;
        private static float _nextTextRefresh;

        internal static TMP_FontAsset _emcFont;
        private static bool _emcLabelDiagLogged;
        private static Sprite _pillSprite;

        // Стат-бокс EMC в панели игрока — между «Броня» и «Вес».
        private static bool _built;
        private static bool _iconApplied;
        private static GameObject _statBox;
        private static TMP_Text _statText;
        private static Image _statIconImage;
        private static Image _vanillaIconImage;
        private static RectTransform _playerPanel;
        private static bool _repositionPending;

        // Вкладки ячейки под инвентарём персонажа.
        private const float TabHeight = 24f;
        private const float TabGap = 8f;
        private const float PanelPad = 14f;
        private const float PanelTopPad = 20f;
        private const float HandleTopMargin = 2f;
        private const float HandleBottomMargin = 12f;
        private const float OpenLift = 4f;
        private const float FrameOverhang = 10f;
        private const float OpenDuration = 0.25f;
        private const float CloseDuration = 0.2f;
        private const float ContainerGap = 12f;
        private static bool _cellTabsBuilt;

        /// <summary>
        /// Harmony prefix on resource consumption: returning false skips the vanilla removal, and
        /// returning true lets it run. During a prepaid craft nothing is charged here. The craft
        /// was paid in EMC at start, so this only marks the payment as used.
        /// </summary>
        public static bool ConsumeResourcesPrefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            if (__instance.NoCostCheat()) return true;
            if (_emcCraftActive)
            {
                // Крафт уже оплачен EMC: ресурсы не списываются.
                if (_prepaidCraftCost <= 0L) return true;
                // DoCraftingPostfix reads this flag. Without it, the finished craft would be
                // treated as cancelled and the EMC refunded.
                _prepaidCraftConsumed = true;
                return false;
            }
            // _emcBuildActive is only true inside a placement update, so other callers of
            // ConsumeResourcesPrefix are never charged in EMC.
            if (!_emcBuildActive) return true;
            Plugin p = Plugin.Instance;
            if (p?.Registry == null || p.Data == null || !p.Data.IsAvailable) return true;
            long? cost = ComputeCost(requirements, qualityLevel, multiplier, __instance.GetCurrentCraftingStation(), p.Registry);
            // If the piece has no price or the balance is too low, the build falls back to paying
            // with resources instead of failing.
            if (!cost.HasValue || cost.Value <= 0L || p.EmcBalance < cost.Value) return true;
            p.TrySpendEmc(cost.Value, out long _);
            ShowMessage(Loc.Fmt(string.Format("Постройка за {0} EMC — ресурсы сохранены", cost.Value), string.Format("Built for {0} EMC — resources preserved", cost.Value)));
            return false;
        }

        /// <summary>
        /// This brackets Player.UpdatePlacement. The flag follows takeInput, so only a
        /// player-driven placement can be paid in EMC.
        /// </summary>
        public static void UpdatePlacementPrefix(bool takeInput)
        {
            _emcBuildActive = takeInput;
        }

        /// <summary>
        /// A finalizer runs even when the original throws, so the flag cannot stay stuck on and
        /// charge later, unrelated consumption.
        /// </summary>
        public static void UpdatePlacementFinalizer()
        {
            _emcBuildActive = false;
        }

        /// <summary>
        /// Appends the EMC price to the build selection text. The price is tinted red when the
        /// balance cannot cover it.
        /// </summary>
        public static void SetupPieceInfoPostfix(Hud __instance, Piece piece)
        {
            if (piece == null) return;
            TMP_Text selection = __instance.m_buildSelection;
            if (selection == null) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // No price is shown when building is free through the cheat or the piece's free-build
            // global key.
            if (player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return;
            long? cost = GetPieceCost(piece);
            string text;
            if (!cost.HasValue) text = selection.text;
            else if (Plugin.Instance.EmcBalance >= cost.Value) text = $"{selection.text} ({cost.Value} EMC)";
            else text = $"{selection.text} <color=#FF6A6A>({cost.Value} EMC)</color>";
            // The assignment is skipped when the text is unchanged, so TextMeshPro does not
            // rebuild its mesh every call.
            if (selection.text != text) selection.text = text;
        }

        /// <summary>
        /// Price for a single piece at quality 0. A zero or unpriced total is reported as null, so
        /// callers only see positive prices.
        /// </summary>
        internal static long? GetPieceCost(Piece piece)
        {
            Plugin p = Plugin.Instance;
            if (p?.Registry == null || p.Data == null || !p.Data.IsAvailable) return null;
            Player player = Player.m_localPlayer;
            if (player == null || piece.m_resources == null) return null;
            long? cost = ComputeCost(piece.m_resources, 0, 1, player.GetCurrentCraftingStation(), p.Registry);
            return cost.HasValue && cost.Value > 0L ? cost : null;
        }

        /// <summary>
        /// Remembers what was prepaid so the periodic guard and DoCraftingPrefix can recheck the
        /// same recipe, upgrade item and multiplier.
        /// </summary>
        private static void RememberPaidCraft(Recipe recipe, ItemDrop.ItemData upgrade, int multiplier)
        {
            _paidRecipe = recipe;
            _paidUpgrade = upgrade;
            // The multiplier is clamped to at least 1 so a zero or negative amount never makes the
            // ingredient check pass trivially.
            _paidMultiplier = UnityEngine.Mathf.Max(1, multiplier);
        }

        private static void ForgetPaidCraft()
        {
            _paidRecipe = null;
            _paidUpgrade = null;
            _paidMultiplier = 1;
        }

        /// <summary>
        /// This is the multiplier of a craft that has already started, read from vanilla's own
        /// multi-craft flag. GetCraftMultiplier instead reads the live input state before the
        /// start.
        /// </summary>
        private static int GetStartedCraftMultiplier(InventoryGui gui)
        {
            return MultiCraftingField?.GetValue(gui) is bool multi && multi ? Mathf.Max(1, gui.m_multiCraftAmount) : 1;
        }

        /// <summary>
        /// Checks that the player still holds the ingredients. Paying in EMC keeps them, but the
        /// craft still requires having them.
        /// </summary>
        private static bool HaveCraftResources(Player player, Recipe recipe, ItemDrop.ItemData upgrade, int multiplier)
        {
            if (player == null || recipe?.m_resources == null) return false;
            if (player.NoCostCheat()) return true;
            int multi = System.Math.Max(1, multiplier);
            // An upgrade targets the next quality level. For example, an item at quality 2 needs
            // level 3 requirements. A new item needs level 1.
            int level = upgrade != null ? upgrade.m_quality + 1 : 1;
            // Vanilla's own check is used only for new items. Upgrades always go through
            // CountIngredients.
            if (upgrade == null && TryVanillaRequirementCheck(player, recipe, level, multi, out bool vanilla)) return vanilla;
            return CountIngredients(player, recipe, level, multi);
        }

        /// <summary>
        /// Calls Player.HaveRequirements through reflection, in whichever signature
        /// ResolveHaveRequirements found. Returns false when no usable method exists, so the caller
        /// falls back to counting.
        /// </summary>
        private static bool TryVanillaRequirementCheck(Player player, Recipe recipe, int qualityLevel, int multiplier, out bool result)
        {
            result = false;
            ResolveHaveRequirements();
            if (_haveRequirements == null) return false;
            try
            {
                object[] args;
                if (_haveRequirementsEnumMode) args = new object[] { recipe, _haveRequirementsMode, multiplier };
                else if (_haveRequirementsHasAmount) args = new object[] { recipe, false, qualityLevel, multiplier };
                else args = new object[] { recipe, false, qualityLevel };
                result = _haveRequirements.Invoke(player, args) is bool ok && ok;
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Instance?.Log.LogWarning("Крафт за EMC: HaveRequirements бросил исключение (" + ex.Message + ") — считаем по инвентарю.");
                // After one exception the method is dropped for the rest of the session.
                // _haveRequirementsResolved stays true, so it is never looked up again.
                _haveRequirements = null;
                return false;
            }
        }

        /// <summary>
        /// Resolves once per session. It accepts either (Recipe, bool, int[, int]) or (Recipe,
        /// enum, int) and records which argument layout TryVanillaRequirementCheck must build.
        /// </summary>
        private static void ResolveHaveRequirements()
        {
            if (_haveRequirementsResolved) return;
            _haveRequirementsResolved = true;
            foreach (MethodInfo method in typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != "HaveRequirements" || method.ReturnType != typeof(bool)) continue;
                ParameterInfo[] ps = method.GetParameters();
                if (ps.Length < 3 || ps.Length > 4 || ps[0].ParameterType != typeof(Recipe)) continue;
                if (ps[1].ParameterType == typeof(bool) && ps[2].ParameterType == typeof(int))
                {
                    if (ps.Length == 3) _haveRequirementsHasAmount = false;
                    else if (ps[3].ParameterType == typeof(int)) _haveRequirementsHasAmount = true;
                    else continue;
                    _haveRequirementsEnumMode = false;
                    _haveRequirements = method;
                    Plugin.Instance?.Log.LogInfo("Крафт за EMC: проверка ресурсов через Player.HaveRequirements(Recipe, bool discover, ...).");
                    return;
                }
                if (ps.Length == 3 && ps[1].ParameterType.IsEnum && ps[2].ParameterType == typeof(int))
                {
                    System.Type modeType = ps[1].ParameterType;
                    string[] names = System.Enum.GetNames(modeType);
                    // In the enum form, the mode whose name contains "CanCraft" is preferred. If
                    // none matches, the first enum value is used.
                    string mode = System.Array.Find(names, n => n.IndexOf("CanCraft", System.StringComparison.OrdinalIgnoreCase) >= 0) ?? names[0];
                    _haveRequirementsMode = System.Enum.Parse(modeType, mode);
                    _haveRequirementsEnumMode = true;
                    _haveRequirementsHasAmount = false;
                    _haveRequirements = method;
                    Plugin.Instance?.Log.LogInfo(string.Format("Крафт за EMC: проверка ресурсов через Player.HaveRequirements({0}={1}).", modeType.Name, _haveRequirementsMode));
                    return;
                }
            }
            Plugin.Instance?.Log.LogWarning("Крафт за EMC: Player.HaveRequirements не найден — наличие ингредиентов считается по инвентарю.");
        }

        /// <summary>
        /// Fallback count of the inventory against the recipe. Like vanilla, it ignores
        /// requirements meant for the other station type (upgrader versus normal) unless the recipe
        /// accepts any one ingredient.
        /// </summary>
        private static bool CountIngredients(Player player, Recipe recipe, int qualityLevel, int multiplier)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null) return false;
            CraftingStation station = player.GetCurrentCraftingStation();
            bool upgrader = station != null && station.m_upgrader;
            List<CraftStock> stock = new List<CraftStock>();
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req?.m_resItem == null) continue;
                if (!recipe.m_requireOnlyOneIngredient)
                {
                    if (station != null && upgrader != req.m_upgraderResource) continue;
                    if (station == null && req.m_upgraderResource) continue;
                }
                int amount = req.GetAmount(qualityLevel);
                if (amount <= 0) continue;
                string name = req.m_resItem.m_itemData?.m_shared?.m_name;
                // A requirement whose item has no shared name counts as zero held. It can then
                // only be met if another ingredient satisfies an any-one recipe.
                int have = string.IsNullOrEmpty(name) ? 0 : inventory.CountItems(name, -1, true);
                // The amount is widened to long before multiplying, so a large multi-craft count
                // cannot overflow int.
                stock.Add(new CraftStock((long)amount * multiplier, have));
            }
            return recipe.m_requireOnlyOneIngredient ? CraftResourceGate.HasAny(stock) : CraftResourceGate.HasAll(stock);
        }

        /// <summary>
        /// Runs every 0.25 s from Tick. It refunds a prepaid craft whose timer has stopped, or
        /// whose ingredients have left the inventory mid-craft.
        /// </summary>
        private static void GuardPrepaidCraft()
        {
            if (_prepaidCraftCost <= 0L) return;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
            {
                RefundPrepaidCraft();
                return;
            }
            if (!IsCraftRunning(gui))
            {
                // The timer must stay stopped for 0.5 s before a refund. This gives
                // DoCraftingPostfix a chance to settle a craft that just finished normally.
                if (_craftStoppedAt < 0f) _craftStoppedAt = Time.time;
                else if (Time.time - _craftStoppedAt >= 0.5f) RefundPrepaidCraft();
                return;
            }
            _craftStoppedAt = -1f;
            Player player = Player.m_localPlayer;
            if (player == null || _paidRecipe == null) return;
            if (HaveCraftResources(player, _paidRecipe, _paidUpgrade, _paidMultiplier)) return;
            RefundPrepaidCraft();
            AbortCraft(gui, Loc.Tr("Крафт за EMC отменён: ингредиентов больше нет в инвентаре", "EMC craft cancelled: ingredients are no longer in the inventory"));
        }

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
                GameObject go = Object.Instantiate(vanilla.gameObject, parent);
                go.name = "EEV_CraftEmcButton";
                // Placed right after the vanilla button so a layout group, if there is one, puts
                // it beside the vanilla button.
                go.transform.SetSiblingIndex(vanilla.transform.GetSiblingIndex() + 1);
                Button button = go.GetComponent<Button>();
                if (button == null)
                {
                    Object.Destroy(go);
                    return;
                }
                Component tooltip = go.GetComponent("UITooltip");
                if (tooltip != null) Object.Destroy(tooltip);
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
                // Under a layout group the group positions both buttons, and LayoutCraftButtons
                // leaves them alone.
                _craftUnderLayoutGroup = parent != null && parent.GetComponent<LayoutGroup>() != null;
                // Resets all cached geometry and font fitting, because they belong to the button
                // that has just been replaced.
                _craftGeomCaptured = false;
                _craftSplitApplied = false;
                _vanillaCraftAuthor = string.Empty;
                _emcLabelBaseFont = -1f;
                _fittedText = null;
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
        /// Records the vanilla button's original geometry once. A width of 1 or less means layout
        /// has not run yet, so the capture is retried on a later refresh.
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

        /// <summary>
        /// Splits the original button area 40/60 with a 6 px gap. For example, width 200 gives
        /// vanilla max(40, 194×0.4)=77.6 and EMC 116.4. The EMC button's left edge then sits at the
        /// old left edge plus 83.6, whatever the pivot.
        /// </summary>
        private static void LayoutCraftButtons(bool split)
        {
            if (!_craftGeomCaptured || _craftUnderLayoutGroup) return;
            // The split is reapplied when something else has resized the vanilla button away from
            // the width this code set.
            if (_craftSplitApplied == split && (!split || Mathf.Abs(_vanillaCraftRt.rect.width - _craftSplitVanillaWidth) < 0.5f)) return;
            _craftSplitApplied = split;
            if (!split)
            {
                _vanillaCraftRt.sizeDelta = _craftOrigSize;
                _vanillaCraftRt.anchoredPosition = _craftOrigPos;
                return;
            }
            float width = _craftOrigWidth;
            float pivotX = _craftOrigPivotX;
            float vanillaWidth = Mathf.Max(40f, (width - CraftButtonGap) * CraftVanillaShare);
            float emcWidth = Mathf.Max(60f, width - CraftButtonGap - vanillaWidth);
            _craftSplitVanillaWidth = vanillaWidth;
            _vanillaCraftRt.sizeDelta = _craftOrigSize - new Vector2(width - vanillaWidth, 0f);
            // Shifting by the removed width times the pivot keeps the vanilla button's left edge
            // where it was.
            _vanillaCraftRt.anchoredPosition = _craftOrigPos - new Vector2((width - vanillaWidth) * pivotX, 0f);
            _emcCraftRt.sizeDelta = _craftOrigSize - new Vector2(width - emcWidth, 0f);
            _emcCraftRt.anchoredPosition = _craftOrigPos + new Vector2(vanillaWidth + CraftButtonGap + pivotX * emcWidth - pivotX * width, 0f);
        }

        public static void UpdateRecipePostfix(InventoryGui __instance)
        {
            RefreshEmcCraftButton(__instance);
        }

        /// <summary>
        /// Keeps the EMC button's visibility, enabled state, labels and layout in step with the
        /// vanilla button and the selected recipe.
        /// </summary>
        private static void RefreshEmcCraftButton(InventoryGui gui)
        {
            if (gui == null) return;
            Button vanilla = gui.m_craftButton;
            if (vanilla == null) return;
            EnsureEmcCraftButton(gui);
            if (_emcCraftButton == null) return;
            CaptureCraftGeometry();
            if (_vanillaCraftLabel == null) _vanillaCraftLabel = vanilla.GetComponentInChildren<TMP_Text>(true);
            string current = _vanillaCraftLabel != null ? _vanillaCraftLabel.text ?? string.Empty : string.Empty;
            // The vanilla label's own text is kept with any price stripped. It is restored when
            // the EMC button hides, so the split labels never linger.
            if (!CraftButtonLabel.IsOwn(current)) _vanillaCraftAuthor = CraftButtonLabel.StripPrice(current);
            Recipe recipe = GetSelectedRecipe(gui, out ItemDrop.ItemData upgrade);
            int multiplier = GetCraftMultiplier(gui, upgrade);
            // The button is hidden while a craft runs and whenever crafting is free, so a running
            // craft can never be paid twice.
            bool show = vanilla.gameObject.activeInHierarchy && (recipe != null || !string.IsNullOrWhiteSpace(current)) && !IsCraftRunning(gui) && !IsFreeCraft();
            if (_emcCraftButton.gameObject.activeSelf != show) _emcCraftButton.gameObject.SetActive(show);
            LayoutCraftButtons(show);
            if (!show)
            {
                if (_vanillaCraftLabel != null && !string.IsNullOrEmpty(_vanillaCraftAuthor) && _vanillaCraftLabel.text != _vanillaCraftAuthor) _vanillaCraftLabel.text = _vanillaCraftAuthor;
                return;
            }
            long? cost = GetLabelCost(gui);
            bool affordable = cost.HasValue && Plugin.Instance.EmcBalance >= cost.Value;
            // The button is only clickable when vanilla would allow the craft and the balance
            // covers the price.
            _emcCraftButton.interactable = vanilla.interactable && affordable;
            string vanillaText = CraftButtonLabel.Count(multiplier);
            if (_vanillaCraftLabel != null && _vanillaCraftLabel.text != vanillaText) _vanillaCraftLabel.text = vanillaText;
            string emcText = CraftButtonLabel.CountWithPrice(multiplier, cost, affordable);
            if (_emcCraftLabel != null && _emcCraftLabel.text != emcText) _emcCraftLabel.text = emcText;
            ApplyCraftLabelFont();
        }

        /// <summary>
        /// Vanilla uses a negative craft timer to mean idle. AbortCraft stops a craft by writing
        /// -1.
        /// </summary>
        private static bool IsCraftRunning(InventoryGui gui)
        {
            return CraftTimerField?.GetValue(gui) is float timer && timer >= 0f;
        }

        /// <summary>
        /// A missing local player counts as free so no price is shown or charged.
        /// </summary>
        private static bool IsFreeCraft()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return true;
            if (player.NoCostCheat()) return true;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        }

        /// <summary>
        /// Reads the private selected recipe pair through reflection. Both parts are null when the
        /// field or its properties are not found.
        /// </summary>
        private static Recipe GetSelectedRecipe(InventoryGui gui, out ItemDrop.ItemData upgrade)
        {
            upgrade = null;
            object pair = SelectedRecipeField?.GetValue(gui);
            if (pair == null) return null;
            upgrade = PairItemDataProperty?.GetValue(pair) as ItemDrop.ItemData;
            return PairRecipeProperty?.GetValue(pair) as Recipe;
        }

        /// <summary>
        /// Validates everything before starting, then starts the craft through the vanilla button.
        /// The actual charge happens in OnCraftPressedPostfix once vanilla has really started the
        /// timer.
        /// </summary>
        private static void OnEmcCraftButtonClicked()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || IsCraftRunning(gui)) return;
            Button vanilla = gui.m_craftButton;
            if (vanilla == null || !vanilla.interactable || !vanilla.gameObject.activeInHierarchy) return;
            Plugin p = Plugin.Instance;
            if (p?.Data == null || !p.Data.IsAvailable) return;
            long? cost = GetLabelCost(gui);
            if (!cost.HasValue)
            {
                ShowMessage(Loc.Tr("Рецепт не оценён в EMC — крафтуйте за ресурсы", "The recipe has no EMC price — craft with resources"));
                return;
            }
            Player player = Player.m_localPlayer;
            Recipe recipe = GetSelectedRecipe(gui, out ItemDrop.ItemData upgrade);
            // Paying in EMC still requires the ingredients to be present. They are just not
            // consumed.
            if (recipe == null || !HaveCraftResources(player, recipe, upgrade, GetCraftMultiplier(gui, upgrade)))
            {
                ShowMessage(Loc.Tr("Крафт за EMC недоступен: не хватает ингредиентов", "EMC craft unavailable: missing ingredients"));
                return;
            }
            if (p.EmcBalance < cost.Value)
            {
                ShowMessage(Loc.Fmt(string.Format("Недостаточно EMC: нужно {0}, есть {1}", cost.Value, p.EmcBalance), string.Format("Not enough EMC: {0} needed, you have {1}", cost.Value, p.EmcBalance)));
                return;
            }
            // Заявка ставится до вызова ванильного обработчика — её читает OnCraftPressedPostfix.
            _emcCraftRequested = true;
            try
            {
                // Invoking onClick runs vanilla's craft-press handler, whose patched postfix
                // completes the EMC payment.
                vanilla.onClick.Invoke();
            }
            catch (System.Exception ex)
            {
                // The request is cleared if the click throws, so a later vanilla-button press is
                // not charged in EMC.
                _emcCraftRequested = false;
                Plugin.Instance?.Log.LogWarning("Крафт за EMC: ошибка запуска — " + ex.Message);
            }
        }

        /// <summary>
        /// Postfix on the vanilla craft press. The request flag is consumed first, so it applies to
        /// exactly one press.
        /// </summary>
        public static void OnCraftPressedPostfix(InventoryGui __instance)
        {
            bool requested = _emcCraftRequested;
            _emcCraftRequested = false;
            // Any earlier prepaid craft that is still pending is refunded before a new one can
            // start.
            RefundPrepaidCraft();
            if (!requested) return;
            // If vanilla did not start the timer (for example, requirements failed), nothing is
            // charged.
            if (!IsCraftRunning(__instance)) return;
            Plugin p = Plugin.Instance;
            if (p?.Data == null || !p.Data.IsAvailable) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Recipe recipe = CraftRecipeField?.GetValue(__instance) as Recipe;
            if (recipe == null)
            {
                AbortCraft(__instance, Loc.Tr("Крафт за EMC: рецепт не выбран", "EMC craft: no recipe selected"));
                return;
            }
            ItemDrop.ItemData upgrade = CraftUpgradeItemField?.GetValue(__instance) as ItemDrop.ItemData;
            // The multiplier and recipe are read from the started craft, not the current
            // selection, so the charge matches what vanilla will produce.
            int multiplier = GetStartedCraftMultiplier(__instance);
            if (!HaveCraftResources(player, recipe, upgrade, multiplier))
            {
                AbortCraft(__instance, Loc.Tr("Крафт за EMC отменён: не хватает ингредиентов", "EMC craft cancelled: missing ingredients"));
                return;
            }
            long? cost = ComputeCraftCost(player, recipe, upgrade, multiplier);
            if (!cost.HasValue || cost.Value <= 0L)
            {
                AbortCraft(__instance, Loc.Tr("Крафт за EMC отменён: рецепт не оценён", "EMC craft cancelled: the recipe is not priced"));
                return;
            }
            // TrySpendEmc can still fail if the balance changed since the click, so the craft is
            // aborted instead of running unpaid.
            if (!p.TrySpendEmc(cost.Value, out long _))
            {
                AbortCraft(__instance, Loc.Fmt(string.Format("Крафт за EMC отменён: нужно {0} EMC", cost.Value), string.Format("EMC craft cancelled: {0} EMC required", cost.Value)));
                return;
            }
            // From here, a positive _prepaidCraftCost marks an active prepaid craft. It must be
            // cleared exactly once, either on completion or by a refund.
            _prepaidCraftCost = cost.Value;
            _prepaidCraftConsumed = false;
            _craftStoppedAt = -1f;
            RememberPaidCraft(recipe, upgrade, multiplier);
            ShowMessage(Loc.Fmt(string.Format("Крафт за {0} EMC — списано сразу", cost.Value), string.Format("Craft for {0} EMC — charged upfront", cost.Value)));
        }

        /// <summary>
        /// A finalizer, so the flag is cleared even when the vanilla handler throws.
        /// </summary>
        public static void OnCraftPressedFinalizer() => _emcCraftRequested = false;

        /// <summary>
        /// Stops vanilla's timer and multi-craft state. Reflection failures are ignored, so the
        /// message is still shown.
        /// </summary>
        private static void AbortCraft(InventoryGui gui, string reason)
        {
            try
            {
                CraftTimerField?.SetValue(gui, -1f);
                MultiCraftingField?.SetValue(gui, false);
            }
            catch
            {
            }
            ShowMessage(reason);
        }

        /// <summary>
        /// The vanilla cancel button refunds a prepaid craft.
        /// </summary>
        public static void OnCraftCancelPressedPrefix() => RefundPrepaidCraft();

        /// <summary>
        /// Prefix on the craft completion. The flag is raised for every completion so
        /// ConsumeResourcesPrefix and RemoveItemPrefix can recognise it. DoCraftingFinalizer lowers
        /// it again.
        /// </summary>
        public static bool DoCraftingPrefix(InventoryGui __instance)
        {
            _emcCraftActive = true;
            if (_prepaidCraftCost <= 0L) return true;
            Player player = Player.m_localPlayer;
            // The ingredients are rechecked at the moment of completion. Returning false skips
            // vanilla's item creation after the refund.
            if (player == null || _paidRecipe == null || !HaveCraftResources(player, _paidRecipe, _paidUpgrade, _paidMultiplier))
            {
                RefundPrepaidCraft();
                AbortCraft(__instance, Loc.Tr("Крафт за EMC отменён: ингредиентов больше нет в инвентаре", "EMC craft cancelled: ingredients are no longer in the inventory"));
                return false;
            }
            return true;
        }

        public static void DoCraftingFinalizer() => _emcCraftActive = false;

        /// <summary>
        /// After completion, the payment is kept only if vanilla actually tried to consume
        /// ingredients. Otherwise the craft produced nothing through the paid path, and the EMC is
        /// returned.
        /// </summary>
        public static void DoCraftingPostfix()
        {
            if (_prepaidCraftCost <= 0L) return;
            if (_prepaidCraftConsumed)
            {
                _prepaidCraftCost = 0L;
                _prepaidCraftConsumed = false;
                ForgetPaidCraft();
            }
            else RefundPrepaidCraft();
        }

        /// <summary>
        /// Idempotent: the cost is zeroed before paying back, so repeated calls refund at most
        /// once.
        /// </summary>
        private static void RefundPrepaidCraft()
        {
            _craftStoppedAt = -1f;
            ForgetPaidCraft();
            if (_prepaidCraftCost <= 0L) return;
            long amount = _prepaidCraftCost;
            _prepaidCraftCost = 0L;
            // A craft that has already consumed its payment is never refunded. Only the state is
            // cleared.
            if (_prepaidCraftConsumed)
            {
                _prepaidCraftConsumed = false;
                return;
            }
            Plugin.Instance?.AddEmc(amount);
            ShowMessage(Loc.Fmt(string.Format("Крафт отменён — возвращено {0} EMC", amount), string.Format("Craft cancelled — {0} EMC refunded", amount)));
        }

        /// <summary>
        /// During a prepaid completion, item removal from the local player's inventory is skipped.
        /// This keeps the ingredients when consumption goes through Inventory.RemoveItem. Other
        /// inventories are untouched.
        /// </summary>
        public static bool RemoveItemPrefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased)
        {
            if (!_emcCraftActive || _prepaidCraftCost <= 0L) return true;
            Player player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory()) return true;
            _prepaidCraftConsumed = true;
            return false;
        }

        /// <summary>
        /// Shrinks the EMC label font so the price fits on one line. For example, base 20, width
        /// 100 (95 usable) and preferred 120 gives 20×95/120 ≈ 15.8, never below 4.
        /// </summary>
        private static void ApplyCraftLabelFont()
        {
            if (_emcCraftLabel == null) return;
            // The base size is taken once from the template: the auto-size maximum when
            // auto-sizing is on. It is retried while that size is not yet positive.
            if (_emcLabelBaseFont <= 0f)
            {
                float baseSize = _emcCraftLabel.enableAutoSizing ? _emcCraftLabel.fontSizeMax : _emcCraftLabel.fontSize;
                if (baseSize <= 0f) return;
                _emcLabelBaseFont = baseSize;
            }
            if (_emcCraftLabel.enableAutoSizing) _emcCraftLabel.enableAutoSizing = false;
            if (_emcCraftLabel.textWrappingMode != TextWrappingModes.NoWrap) _emcCraftLabel.textWrappingMode = TextWrappingModes.NoWrap;
            float size = _emcLabelBaseFont;
            float width = GetCraftLabelWidth();
            string text = _emcCraftLabel.text ?? string.Empty;
            // Refitting is skipped while the text, width and applied size are unchanged. Measuring
            // text is comparatively costly.
            if (text == _fittedText && Mathf.Abs(width - _fittedWidth) < 0.5f && Mathf.Abs(_emcCraftLabel.fontSize - _fittedSize) < 0.01f) return;
            // The size is reset to the base before measuring, because GetPreferredValues measures
            // at the current font size.
            if (Mathf.Abs(_emcCraftLabel.fontSize - _emcLabelBaseFont) > 0.01f) _emcCraftLabel.fontSize = _emcLabelBaseFont;
            if (width > 0f)
            {
                float available = width * 0.95f;
                Vector2 preferred = _emcCraftLabel.GetPreferredValues(text);
                if (preferred.x > available) size = Mathf.Max(4f, _emcLabelBaseFont * available / preferred.x);
            }
            _fittedText = text;
            _fittedWidth = width;
            _fittedSize = size;
            if (Mathf.Abs(_emcCraftLabel.fontSize - size) > 0.01f) _emcCraftLabel.fontSize = size;
        }

        /// <summary>
        /// Prefers TextMeshPro's private margin width, which excludes margins, and falls back to
        /// the rect width. Returns 0 when neither is known, and the caller then skips shrinking.
        /// </summary>
        private static float GetCraftLabelWidth()
        {
            float width = TextMarginWidthField?.GetValue(_emcCraftLabel) is float margin && margin > 0f ? margin : 0f;
            if (width <= 0f && _emcCraftLabel != null) width = _emcCraftLabel.rectTransform.rect.width;
            return width > 0f ? width : 0f;
        }

        /// <summary>
        /// The price shown on the button. Null when the economy data is unavailable, crafting is
        /// free, or no recipe is selected.
        /// </summary>
        private static long? GetLabelCost(InventoryGui gui)
        {
            Plugin p = Plugin.Instance;
            if (p?.Registry == null || p.Data == null || !p.Data.IsAvailable) return null;
            Player player = Player.m_localPlayer;
            if (player == null || IsFreeCraft()) return null;
            Recipe recipe = GetSelectedRecipe(gui, out ItemDrop.ItemData upgrade);
            if (recipe?.m_resources == null) return null;
            return ComputeCraftCost(player, recipe, upgrade, GetCraftMultiplier(gui, upgrade));
        }

        /// <summary>
        /// Crafting price. A total of zero or less becomes null, and so does any unpriced or
        /// non-tradable ingredient on the any-one path.
        /// </summary>
        private static long? ComputeCraftCost(Player player, Recipe recipe, ItemDrop.ItemData upgrade, int multiplier)
        {
            Plugin p = Plugin.Instance;
            if (p?.Registry == null || recipe?.m_resources == null) return null;
            int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
            if (!recipe.m_requireOnlyOneIngredient)
            {
                long? cost = ComputeCost(recipe.m_resources, quality, multiplier, player.GetCurrentCraftingStation(), p.Registry);
                return cost.HasValue && cost.Value > 0L ? cost : null;
            }
            // «Любой один ингредиент»: цена — по тому, что ванила возьмёт первым.
            ItemDrop.ItemData first = player.GetFirstRequiredItem(player.GetInventory(), recipe, quality, out int amount, out int extraAmount, multiplier);
            if (first != null)
            {
                if (!p.Registry.TryGetValue(TransmutationService.PrefabName(first), out long value) || !PricingPolicy.IsTradable(value)) return null;
                return amount * value;
            }
            // With none of the ingredients in the inventory, the price is taken from the first
            // listed requirement that has a positive amount.
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req?.m_resItem == null) continue;
                int reqAmount = req.GetAmount(quality);
                if (reqAmount <= 0) continue;
                if (!p.Registry.TryGetValue(RecipePricing.PrefabNameOf(req.m_resItem), out long value) || !PricingPolicy.IsTradable(value)) return null;
                return (long)reqAmount * multiplier * value;
            }
            return null;
        }

        /// <summary>
        /// Multi-craft only applies to new items and only while the multi-craft input is held or
        /// the touch toggle is on. Otherwise one item is crafted.
        /// </summary>
        private static int GetCraftMultiplier(InventoryGui gui, ItemDrop.ItemData upgrade)
        {
            if (upgrade != null) return 1;
            bool touch = TouchMultiCraftingField?.GetValue(gui) is bool touchMulti && touchMulti;
            if (!(ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyLStick") || touch)) return 1;
            return Mathf.Max(1, gui.m_multiCraftAmount);
        }

        public static void OnInventoryGuiShow(InventoryGui __instance)
        {
            ApplyEmcIcon();
            EnsureCellTabs(__instance);
            UpdateStatText();
            _repositionPending = true;
        }

        /// <summary>
        /// Closing the inventory closes the cell panels at once and refunds any prepaid craft that
        /// has not finished.
        /// </summary>
        public static void OnInventoryGuiHide(InventoryGui __instance)
        {
            CloseCellPanels(true);
            _emcCraftActive = false;
            _emcCraftRequested = false;
            RefundPrepaidCraft();
        }

        /// <summary>
        /// Cell logic and tab animation run every frame. The heavier UI refresh and the prepaid
        /// guard run at most every 0.25 s.
        /// </summary>
        public static void Tick()
        {
            EmcCell.Tick();
            TickCellTabs();
            if (Time.time < _nextTextRefresh) return;
            _nextTextRefresh = Time.time + 0.25f;
            GuardPrepaidCraft();
            ApplyPendingPosition();
            UpdateStatText();
            SyncEmcIconColor();
            RefreshEmcCraftButton(InventoryGui.instance);
        }

        /// <summary>
        /// Collects requirement amounts and known prices for CraftCost.Compute. An unknown price is
        /// passed as null rather than dropped, so Compute decides what an unpriced ingredient
        /// means.
        /// </summary>
        private static long? ComputeCost(Piece.Requirement[] requirements, int qualityLevel, int multiplier, CraftingStation station, EmcRegistry registry)
        {
            bool upgrader = station != null && station.m_upgrader;
            List<CraftRequirement> list = new List<CraftRequirement>();
            foreach (Piece.Requirement req in requirements)
            {
                if (req?.m_resItem == null) continue;
                if (station != null && upgrader != req.m_upgraderResource) continue;
                if (station == null && req.m_upgraderResource) continue;
                int amount = req.GetAmount(qualityLevel);
                if (amount <= 0) continue;
                long? value = registry.TryGetValue(RecipePricing.PrefabNameOf(req.m_resItem), out long known) ? known : (long?)null;
                list.Add(new CraftRequirement(value, amount));
            }
            return CraftCost.Compute(list, multiplier);
        }

        private static void ShowMessage(string text)
        {
            try
            {
                // MessageHud failures are ignored. The text is still written to the log.
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
            }
            catch
            {
            }
            Plugin.Instance?.Log.LogInfo(text);
        }

        // Цена предмета на слоте — только пока открыта вкладка ячейки.
        public static void UpdateGuiPostfix(InventoryGrid __instance, Player player)
        {
            // Price badges are shown on player and cell grids only while a cell tab is open.
            List<InventoryElement> elements = ElementsField?.GetValue(__instance) as List<InventoryElement>;
            if (elements == null) return;
            EmcRegistry registry = Plugin.Instance?.Registry;
            Inventory playerInventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            Inventory inventory = __instance.GetInventory();
            bool show = AnyCellPanelOpen && registry != null && inventory != null && (inventory == playerInventory || EmcCell.BlockOf(inventory).HasValue);
            if (!show)
            {
                // When the badges are hidden, only labels under this grid are switched off. The
                // dictionary holds labels from every grid.
                foreach (KeyValuePair<GameObject, System.ValueTuple<GameObject, TMP_Text, RectTransform>> entry in _emcLabels)
                {
                    GameObject labelGo = entry.Value.Item1;
                    if (labelGo != null && labelGo.activeSelf && labelGo.transform.IsChildOf(__instance.transform)) labelGo.SetActive(false);
                }
                return;
            }
            foreach (InventoryElement el in elements)
            {
                GameObject slot = el?.m_button != null ? el.m_button.gameObject : null;
                if (slot == null) continue;
                TMP_Text label = GetEmcLabel(slot, el);
                // A null label means no font was found. Since every slot would fail the same way,
                // the rest of the pass is abandoned.
                if (label == null) return;
                System.ValueTuple<GameObject, TMP_Text, RectTransform> cached = _emcLabels[slot];
                GameObject go = cached.Item1;
                ItemDrop.ItemData item = null;
                if (el.m_used && ElementPositionProperty != null)
                {
                    Vector2i pos = (Vector2i)ElementPositionProperty.GetValue(el);
                    item = inventory.GetItemAt(pos.x, pos.y);
                }
                if (item == null || !registry.TryGetValue(TransmutationService.PrefabName(item), out long _))
                {
                    if (go.activeSelf) go.SetActive(false);
                    continue;
                }
                if (!go.activeSelf) go.SetActive(true);
                string text = ItemPricing.SellValue(item, registry, Plugin.Instance.SellPriceMultiplier).ToString();
                if (label.text != text)
                {
                    label.text = text;
                    // The badge width follows the digit count: 14 + 7.5 per character, at least
                    // 26. For example, "123" is 36.5 wide.
                    cached.Item3.sizeDelta = new Vector2(Mathf.Max(26f, 14f + text.Length * 7.5f), 18f);
                }
            }
        }

        // Плашка: белый овал с плавным краем, цвет задаёт Image.
        private static Sprite GetPillSprite()
        {
            if (_pillSprite != null) return _pillSprite;
            Texture2D tex = new Texture2D(48, 20, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 20; y++)
            {
                for (int x = 0; x < 48; x++)
                {
                    int dx = x - Mathf.Clamp(x, 9, 38);
                    int dy = y - Mathf.Clamp(y, 9, 10);
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = dist <= 8f ? 1f : dist < 9f ? 9f - dist : 0f;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();
            _pillSprite = Sprite.Create(tex, new Rect(0f, 0f, 48f, 20f), new Vector2(0.5f, 0.5f));
            return _pillSprite;
        }

        /// <summary>
        /// One label per slot object, created lazily and cached. It is recreated only if the cached
        /// text has been destroyed.
        /// </summary>
        private static TMP_Text GetEmcLabel(GameObject slot, InventoryElement el)
        {
            if (_emcLabels.TryGetValue(slot, out System.ValueTuple<GameObject, TMP_Text, RectTransform> existing) && existing.Item2 != null) return existing.Item2;
            TMP_FontAsset fontAsset = ResolveEmcFont(el);
            if (fontAsset == null) return null;

            GameObject go = new GameObject("emc_value", new System.Type[] { typeof(RectTransform) });
            go.SetActive(false);
            go.transform.SetParent(slot.transform, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            RectTransform slotRt = slot.GetComponent<RectTransform>();
            float slotWidth = slotRt != null && slotRt.rect.width > 1f ? slotRt.rect.width : 64f;
            float width = slotWidth;
            rt.sizeDelta = new Vector2(width, 20f);

            // Плашка встаёт над счётчиком количества слота.
            RectTransform counter = el != null && el.m_amount != null ? el.m_amount.rectTransform : null;
            if (counter != null)
            {
                rt.anchorMin = counter.anchorMin;
                rt.anchorMax = counter.anchorMax;
                rt.pivot = new Vector2(1f, 0.5f);
                // The pill's right edge lines up with the amount counter's right edge, with its
                // centre 6 px above the counter's vertical middle.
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

            GameObject bkg = new GameObject("bkg", new System.Type[] { typeof(RectTransform), typeof(Image) });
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
            // This is the starting size only. UpdateGuiPostfix resizes the background to fit the
            // text.
            brt.sizeDelta = new Vector2(26f, 18f);

            GameObject tgo = new GameObject("txt", new System.Type[] { typeof(RectTransform) });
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

            go.SetActive(false);
            _emcLabels[slot] = new System.ValueTuple<GameObject, TMP_Text, RectTransform>(go, txt, brt);
            if (!_emcLabelDiagLogged)
            {
                _emcLabelDiagLogged = true;
                Plugin.Instance?.Log.LogInfo($"EmcInventoryUi: EMC-подписи готовы (шрифт '{fontAsset.name}', плашка {width:0}×20).");
            }
            return txt;
        }

        /// <summary>
        /// Font fallback chain: the slot's amount font, then any loaded Averia font, then the
        /// container weight font, then the TextMeshPro default. The result is cached for all later
        /// labels.
        /// </summary>
        private static TMP_FontAsset ResolveEmcFont(InventoryElement el)
        {
            if (_emcFont == null)
            {
                _emcFont = el != null && el.m_amount != null ? el.m_amount.font : null;
            }
            if (_emcFont == null)
            {
                foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (f != null && f.name != null && f.name.ToLower().Contains("averia")) { _emcFont = f; break; }
            }
            if (_emcFont == null)
            {
                InventoryGui ig = InventoryGui.instance;
                _emcFont = ig != null && ig.m_containerWeight != null ? ig.m_containerWeight.font : null;
            }
            if (_emcFont == null)
            {
                _emcFont = TMP_Settings.defaultFontAsset;
            }
            return _emcFont;
        }

        /// <summary>
        /// Runs on every InventoryGui Awake. When the GUI is rebuilt, every cached reference points
        /// to destroyed objects, so all state is reset before building again.
        /// </summary>
        public static void OnInventoryGuiAwake(InventoryGui __instance)
        {
            try
            {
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
                _vanillaCraftAuthor = string.Empty;
                _craftSplitVanillaWidth = 0f;
                _emcCraftRequested = false;
                // Any pending prepaid cost is dropped here without a refund.
                _prepaidCraftCost = 0L;
                _prepaidCraftConsumed = false;
                _craftStoppedAt = -1f;
                _paidRecipe = null;
                _paidUpgrade = null;
                _paidMultiplier = 1;
                ResetCellTabs();
                _statIconImage = null;
                _vanillaIconImage = null;
                _statText = null;
                _playerPanel = null;
                _iconApplied = false;
                _emcLabels.Clear();

                RectTransform player = __instance.m_player;
                if (player == null)
                {
                    Plugin.Instance?.Log.LogWarning("EmcInventoryUi: InventoryGui.m_player не найден.");
                    return;
                }
                Transform armorT = player.Find("Armor");
                Transform weightT = player.Find("Weight");
                if (armorT == null || weightT == null)
                {
                    List<string> names = new List<string>();
                    foreach (Transform c in player) names.Add(c.name);
                    Plugin.Instance?.Log.LogWarning("EmcInventoryUi: не найдены Armor/Weight. Дети m_player: " + string.Join(", ", names));
                    return;
                }

                // The EMC box is a clone of the Armor box so it matches the vanilla style. Its
                // exact position is fixed later by ApplyPendingPosition.
                _statBox = Object.Instantiate(armorT.gameObject, player);
                _statBox.name = "EMCStatBox";
                RectTransform armorRt = armorT.GetComponent<RectTransform>();
                RectTransform weightRt = weightT.GetComponent<RectTransform>();
                RectTransform statRt = _statBox.GetComponent<RectTransform>();
                statRt.anchoredPosition = new Vector2(weightRt.anchoredPosition.x, (armorRt.anchoredPosition.y + weightRt.anchoredPosition.y) / 2f);
                statRt.SetSiblingIndex(weightT.GetSiblingIndex() + 1);

                _playerPanel = player;
                _repositionPending = true;

                _vanillaIconImage = armorT.Find("armor_icon")?.GetComponent<Image>();
                _statIconImage = _statBox.transform.Find("armor_icon")?.GetComponent<Image>();
                ApplyEmcIcon();

                _statText = _statBox.transform.Find("ac_text")?.GetComponent<TMP_Text>();
                if (_statText != null)
                {
                    _statText.text = "0";
                    // Подпись «EMC» под иконкой.
                    Transform iconT = _statBox.transform.Find("armor_icon");
                    if (iconT != null)
                    {
                        GameObject lbl = new GameObject("emc_label", new System.Type[] { typeof(RectTransform) });
                        lbl.SetActive(false);
                        lbl.transform.SetParent(iconT, false);
                        TextMeshProUGUI lt = lbl.AddComponent<TextMeshProUGUI>();
                        lt.text = "EMC";
                        lt.font = _statText.font != null ? _statText.font : ResolveEmcFont(null);
                        lt.fontSize = 11f;
                        lt.alignment = TextAlignmentOptions.Center;
                        lt.raycastTarget = false;
                        RectTransform lrt = lbl.GetComponent<RectTransform>();
                        lrt.anchorMin = new Vector2(0.5f, 0f);
                        lrt.anchorMax = new Vector2(0.5f, 0f);
                        lrt.pivot = new Vector2(0.5f, 0f);
                        lrt.anchoredPosition = new Vector2(0f, -1f);
                        lrt.sizeDelta = new Vector2(30f, 12f);
                        lbl.SetActive(true);
                    }
                }

                _built = true;
                EnsureCellTabs(__instance);
                Plugin.Instance?.Log.LogInfo("EmcInventoryUi: стат-бокс EMC создан.");
            }
            catch (System.Exception ex)
            {
                Plugin.Instance?.Log.LogError($"EmcInventoryUi: ошибка построения: {ex}");
            }
        }

        /// <summary>
        /// The icon is applied once, when both the image and the cell icon exist. Callers retry
        /// until it succeeds.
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
        /// Copies the vanilla armor icon's tint every refresh, so the EMC icon follows whatever
        /// recolouring vanilla applies.
        /// </summary>
        private static void SyncEmcIconColor()
        {
            if (_statIconImage == null || _vanillaIconImage == null) return;
            Color vanillaColor = _vanillaIconImage.color;
            if (_statIconImage.color != vanillaColor) _statIconImage.color = vanillaColor;
        }

        private static void UpdateStatText()
        {
            // Only updated while visible, to avoid text rebuilds on a hidden panel.
            if (_statText != null && _statText.gameObject.activeInHierarchy) _statText.text = FormatEmc(Plugin.Instance.EmcBalance);
        }

        /// <summary>
        /// Abbreviates by truncating to one decimal. For example, 12345 becomes 12.3k, 1,250,000
        /// becomes 1.2m, and values under 10000 are shown in full.
        /// </summary>
        private static string FormatEmc(long v)
        {
            if (v < 10000L) return v.ToString();
            if (v < 1000000L) return (System.Math.Floor(v / 100d) / 10d).ToString("0.#") + "k";
            if (v < 1000000000L) return (System.Math.Floor(v / 100000d) / 10d).ToString("0.#") + "m";
            if (v < 1000000000000L) return (System.Math.Floor(v / 1e+08) / 10d).ToString("0.#") + "g";
            return (System.Math.Floor(v / 1e+11) / 10d).ToString("0.#") + "b";
        }

        /// <summary>
        /// Deferred to a later tick so the vanilla layout has settled. The box is then centred in
        /// world space halfway between Armor and Weight.
        /// </summary>
        private static void ApplyPendingPosition()
        {
            if (!_repositionPending || _playerPanel == null) return;
            _repositionPending = false;
            Transform armorT = _playerPanel.Find("Armor");
            Transform weightT = _playerPanel.Find("Weight");
            RectTransform statRt = _statBox != null ? _statBox.GetComponent<RectTransform>() : null;
            if (armorT == null || weightT == null || statRt == null) return;
            RectTransform armorRt = armorT.GetComponent<RectTransform>();
            RectTransform weightRt = weightT.GetComponent<RectTransform>();
            Vector3 mid = (armorRt.position + weightRt.position) * 0.5f;
            statRt.position = new Vector3(mid.x, mid.y, statRt.position.z);
        }

        /// <summary>
        /// The part of each cell panel that stays visible below the inventory, which is the tab
        /// handle. It matches 186 − 138 for a 64 px grid spacing.
        /// </summary>
        private static float TabStripHeight => 48f;

        internal static bool AnyCellPanelOpen => _activeCellTab >= 0;

        /// <summary>
        /// Tab index equals the CellBlock value. -1 means no panel is open.
        /// </summary>
        internal static EmcCell.CellBlock? ActiveCellBlock => _activeCellTab < 0 ? (EmcCell.CellBlock?)null : (EmcCell.CellBlock)_activeCellTab;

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
        }

        /// <summary>
        /// Builds the three tabs once per GUI. They are rebuilt if the first tab's button was
        /// destroyed. The stack-all button is the preferred template.
        /// </summary>
        private static void EnsureCellTabs(InventoryGui gui)
        {
            if (_cellTabsBuilt && _cellTabs[0] != null && _cellTabs[0].Button != null) return;
            _cellTabsBuilt = false;
            RectTransform playerPanel = gui.m_player;
            Button template = gui.m_stackAllButton != null ? gui.m_stackAllButton : gui.m_craftButton;
            InventoryGrid sourceGrid = gui.ContainerGrid;
            if (playerPanel == null || template == null || sourceGrid == null)
            {
                Plugin.Instance?.Log.LogWarning("EmcInventoryUi: не найдены шаблон кнопки/сетки — вкладки ячейки не созданы.");
                return;
            }
            try
            {
                // A 2×2 grid of the container grid's slot spacing. 64 is assumed when the spacing
                // is unknown.
                float space = sourceGrid.m_elementSpace > 1f ? sourceGrid.m_elementSpace : 64f;
                for (int i = 0; i < _cellTabs.Length; i++) _cellTabs[i] = BuildCellTab(gui, playerPanel, template, sourceGrid, (EmcCell.CellBlock)i, space);
                _cellTabsBuilt = _cellTabs[0] != null && _cellTabs[1] != null && _cellTabs[2] != null;
                if (_cellTabsBuilt) Plugin.Instance?.Log.LogInfo("EmcInventoryUi: вкладки ячейки созданы под инвентарём персонажа.");
            }
            catch (System.Exception ex)
            {
                Plugin.Instance?.Log.LogWarning($"EmcInventoryUi: не удалось создать вкладки ячейки: {ex}");
            }
        }

        /// <summary>
        /// Worked sizes for spacing 64: grid 128, panel 156×186, slide distance 138. Tabs sit at x
        /// −164, 0 and 164, so the middle one is centred.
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
            GameObject slotGo = new GameObject($"EEV_CellSlot_{block}", new System.Type[] { typeof(RectTransform), typeof(RectMask2D) });
            slotGo.transform.SetParent(playerPanel, false);
            // First sibling, so the slot draws behind the player panel's contents.
            slotGo.transform.SetSiblingIndex(0);
            RectTransform slotRt = slotGo.GetComponent<RectTransform>();
            slotRt.anchorMin = slotRt.anchorMax = new Vector2(0.5f, 0f);
            slotRt.pivot = new Vector2(0.5f, 1f);
            slotRt.sizeDelta = new Vector2(panelWidth + TabHeight, panelHeight + TabHeight);
            slotRt.anchoredPosition = new Vector2(offsetX, 0f);

            GameObject panel = new GameObject($"EEV_CellPanel_{block}", new System.Type[] { typeof(RectTransform) });
            panel.transform.SetParent(slotGo.transform, false);
            tab.Panel = panel;
            tab.SlideRt = panel.GetComponent<RectTransform>();
            tab.SlideRt.anchorMin = tab.SlideRt.anchorMax = new Vector2(0.5f, 1f);
            tab.SlideRt.pivot = new Vector2(0.5f, 1f);
            tab.SlideRt.sizeDelta = new Vector2(panelWidth, panelHeight);
            // At the slide height the panel is pushed up out of the mask, so only its bottom 48
            // px, holding the tab handle, show below the inventory.
            tab.SlideRt.anchoredPosition = new Vector2(0f, slideHeight);
            BuildVanillaPanelBackground(panel, gui, gridSize);

            GameObject gridGo = Object.Instantiate(sourceGrid.gameObject, panel.transform);
            gridGo.name = $"EEV_CellGrid_{block}";
            gridGo.SetActive(true);
            tab.Grid = gridGo.GetComponent<InventoryGrid>();
            // The clone reuses the vanilla grid's callbacks, so clicks, drags and tooltips go
            // through the normal InventoryGui handlers.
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
            gridRt.anchoredPosition = new Vector2(0f, -20f);
            tab.Grid.m_tooltipAnchor = gridRt;
            ScrollRect scroll = gridGo.GetComponent<ScrollRect>();
            if (scroll != null) scroll.enabled = false;
            tab.Grid.m_ensureVisible = null;
            tab.Grid.m_scrollbar = null;
            // Slot elements cloned from the container grid are removed. UpdateInventory then
            // builds elements for the cell's own inventory.
            foreach (Transform child in tab.Grid.m_gridRoot) Object.Destroy(child.gameObject);
            tab.Grid.UpdateInventory(EmcCell.GetInventory(block), null, null);

            GameObject buttonGo = Object.Instantiate(template.gameObject, panel.transform);
            buttonGo.name = $"EEV_CellTab_{block}";
            StripButtonCalls(buttonGo);
            buttonGo.SetActive(true);
            tab.Button = buttonGo.GetComponent<Button>();
            tab.ButtonImage = buttonGo.GetComponent<Image>();
            if (tab.ButtonImage != null) tab.ButtonBaseColor = tab.ButtonImage.color;
            // A copy of index is captured so each tab toggles its own block.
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
            GameObject badgeGo = new GameObject("badge", new System.Type[] { typeof(RectTransform) });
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
        /// Clears both the serialized persistent calls copied from the template and the runtime
        /// listeners. The persistent calls are not removed by RemoveAllListeners.
        /// </summary>
        private static void StripButtonCalls(GameObject buttonGo)
        {
            Button button = buttonGo.GetComponent<Button>();
            if (button == null) return;
            try
            {
                object calls = AccessTools.Field(typeof(UnityEventBase), "m_PersistentCalls")?.GetValue(button.onClick);
                calls?.GetType().GetMethod("Clear", System.Type.EmptyTypes)?.Invoke(calls, null);
            }
            catch
            {
            }
            button.onClick.RemoveAllListeners();
        }

        private static void SetTooltip(GameObject go, string text)
        {
            Component tooltip = go.GetComponent("UITooltip");
            if (tooltip == null) return;
            AccessTools.Field(tooltip.GetType(), "m_text")?.SetValue(tooltip, text);
        }

        /// <summary>
        /// Only one cell panel is open at a time. Opening one closes any open chest, because both
        /// would share the area below the inventory.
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
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && CurrentContainerField?.GetValue(gui) != null) CloseContainerMethod?.Invoke(gui, null);
            CellTab tab = _cellTabs[index];
            tab.TargetOpen = true;
            tab.Grid.ResetView();
        }

        /// <summary>
        /// With immediate set, panels snap shut instead of animating. This is used when the
        /// inventory hides or a chest opens.
        /// </summary>
        private static void CloseCellPanels(bool immediate)
        {
            _activeCellTab = -1;
            foreach (CellTab tab in _cellTabs)
            {
                if (tab == null) continue;
                tab.TargetOpen = false;
                if (!immediate) continue;
                tab.Anim = 0f;
                if (tab.SlideRt != null) tab.SlideRt.anchoredPosition = new Vector2(0f, tab.SlideHeight);
            }
        }

        private static void TickCellTabs()
        {
            if (!_cellTabsBuilt) return;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            KeepContainerBelowTabs(gui);
            ItemDrop.ItemData dragItem = DragItemField?.GetValue(gui) as ItemDrop.ItemData;
            foreach (CellTab tab in _cellTabs)
            {
                if (tab == null || tab.Panel == null) continue;
                float target = tab.TargetOpen ? 1f : 0f;
                if (!Mathf.Approximately(tab.Anim, target))
                {
                    // Uses unscaled time so the slide still moves while the game is paused.
                    // Opening takes 0.25 s and closing 0.2 s.
                    tab.Anim = Mathf.MoveTowards(tab.Anim, target, Time.unscaledDeltaTime / (tab.TargetOpen ? OpenDuration : CloseDuration));
                    // Smoothstep easing, 3t² − 2t³. For example, t = 0.5 gives 0.5 and t = 0.25
                    // gives about 0.16.
                    float eased = tab.Anim * tab.Anim * (3f - 2f * tab.Anim);
                    tab.SlideRt.anchoredPosition = new Vector2(0f, Mathf.Lerp(tab.SlideHeight, OpenLift, eased));
                }
                // Grids are refreshed only while visible or still animating.
                if (tab.TargetOpen || tab.Anim > 0f)
                {
                    tab.Grid.UpdateInventory(EmcCell.GetInventory(tab.Block), null, dragItem);
                }
                int count = EmcCell.GetInventory(tab.Block).GetAllItems().Count;
                if (count != tab.LastCount)
                {
                    tab.LastCount = count;
                    // An empty block shows no badge rather than "0".
                    if (tab.Badge != null) tab.Badge.text = count > 0 ? count.ToString() : string.Empty;
                }
                bool active = _activeCellTab == (int)tab.Block;
                if (active != tab.LastActive)
                {
                    tab.LastActive = active;
                    if (tab.Label != null) tab.Label.color = active ? Color.white : new Color(0.78f, 0.75f, 0.7f);
                    if (tab.ButtonImage != null) tab.ButtonImage.color = active ? tab.ButtonBaseColor * 1.15f : tab.ButtonBaseColor;
                }
            }
        }

        // Окно сундука не должно налезать на вкладки ячейки.
        private static void KeepContainerBelowTabs(InventoryGui gui)
        {
            RectTransform container = gui.m_container;
            RectTransform player = gui.m_player;
            if (container == null || player == null || !container.gameObject.activeSelf) return;
            player.GetWorldCorners(_worldCorners);
            float playerBottom = _worldCorners[0].y;
            RectTransform bkg = container.Find("Bkg") as RectTransform;
            (bkg != null ? bkg : container).GetWorldCorners(_worldCorners);
            // Pushes the chest window down until its top sits 60 px (48 tab strip plus 12 gap)
            // below the player panel. It is never moved up.
            float shift = playerBottom - TabStripHeight - ContainerGap - _worldCorners[1].y;
            if (shift < -0.5f) container.position += new Vector3(0f, shift, 0f);
        }

        public static void OnShowContainerPostfix(Container container)
        {
            if (container != null) CloseCellPanels(true);
        }

        public static void GetTotalWeightPostfix(Inventory __instance, ref float __result)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory()) return;
            // Items held in the cell count toward the player's carried weight.
            __result += EmcCell.TotalWeight;
        }

        public static void OnLanguageChanged()
        {
            // Block inventories keep their display name in a private field, which is rewritten
            // here for the new language.
            FieldInfo nameField = AccessTools.Field(typeof(Inventory), "m_name");
            foreach (CellTab tab in _cellTabs)
            {
                if (tab == null) continue;
                if (tab.Label != null) tab.Label.text = EmcCell.BlockName(tab.Block);
                if (tab.Button != null) SetTooltip(tab.Button.gameObject, EmcCell.BlockHint(tab.Block));
                try
                {
                    nameField?.SetValue(EmcCell.GetInventory(tab.Block), EmcCell.BlockName(tab.Block));
                }
                catch (System.Exception ex)
                {
                    Plugin.Instance?.Log.LogWarning("Смена языка: не удалось переименовать блок: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Move-clicks are redirected. From a cell block, the item goes back to the player. From
        /// the player, while a panel is open, it goes to the open block, or to Convert when it does
        /// not fit there. Returning false skips the vanilla handling.
        /// </summary>
        public static bool OnSelectedItemPrefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod, ItemDrop.ItemData ___m_dragItem)
        {
            Inventory inventory = grid != null ? grid.GetInventory() : null;
            if (inventory == null) return true;
            EmcCell.CellBlock? block = EmcCell.BlockOf(inventory);
            Player player = Player.m_localPlayer;
            if (mod == InventoryGrid.Modifier.Move && item != null)
            {
                if (player == null) return true;
                if (block.HasValue)
                {
                    UnequipForMove(player, item, ___m_dragItem);
                    player.GetInventory().MoveItemToThis(inventory, item);
                    return false;
                }
                if (!AnyCellPanelOpen || inventory != player.GetInventory()) return true;
                UnequipForMove(player, item, ___m_dragItem);
                EmcCell.CellBlock? active = ActiveCellBlock;
                if (active.HasValue && EmcCell.Fits(active.Value, item)) EmcCell.MoveItemFromPlayer(player.GetInventory(), active.Value, item, true);
                else if (EmcCell.IsConvertible(item)) EmcCell.MoveItemFromPlayer(player.GetInventory(), EmcCell.CellBlock.Convert, item, true);
                else ShowMessage(EmcCell.DescribeRejection(EmcCell.CellBlock.Convert, item));
                return false;
            }
            // A drop onto a block is refused with a message when the dragged item does not belong
            // in that block.
            if (___m_dragItem != null && block.HasValue && !EmcCell.Fits(block.Value, ___m_dragItem))
            {
                ShowMessage(EmcCell.DescribeRejection(block.Value, ___m_dragItem));
                return false;
            }
            return true;
        }

        /// <summary>
        /// When dragging from a cell block with no chest open, the chest panel is hidden and
        /// vanilla's container update is skipped for that frame.
        /// </summary>
        public static bool UpdateContainerPrefix(InventoryGui __instance, Container ___m_currentContainer, Inventory ___m_dragInventory)
        {
            if (___m_currentContainer != null) return true;
            if (___m_dragInventory == null || !EmcCell.BlockOf(___m_dragInventory).HasValue) return true;
            __instance.m_container.gameObject.SetActive(false);
            return false;
        }

        /// <summary>
        /// Removes pending equip actions and unequips both the clicked and dragged items, so an
        /// equipped item never ends up stored in another inventory.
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

        private static int _paidMultiplier = 1;
        private static float _emcLabelBaseFont = -1f;
        private static string _vanillaCraftAuthor = string.Empty;
        private static float _craftStoppedAt = -1f;

        private static readonly FieldInfo CraftRecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly FieldInfo CraftUpgradeItemField = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly FieldInfo CraftTimerField = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
        private static readonly FieldInfo MultiCraftingField = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
        private static readonly FieldInfo SelectedRecipeField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly PropertyInfo PairRecipeProperty = AccessTools.Property(AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair"), "Recipe");
        private static readonly PropertyInfo PairItemDataProperty = AccessTools.Property(AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair"), "ItemData");
        private static readonly FieldInfo TouchMultiCraftingField = AccessTools.Field(typeof(InventoryGui), "m_touchMultiCrafting");
        private static readonly FieldInfo TextMarginWidthField = AccessTools.Field(typeof(TMP_Text), "m_marginWidth");
        private static readonly FieldInfo ElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly PropertyInfo ElementPositionProperty = AccessTools.Property(typeof(InventoryElement), "Position");

        private static readonly Dictionary<GameObject, System.ValueTuple<GameObject, TMP_Text, RectTransform>> _emcLabels = new Dictionary<GameObject, System.ValueTuple<GameObject, TMP_Text, RectTransform>>();
        private static readonly Vector3[] _worldCorners = new Vector3[4];
        private static readonly MethodInfo CloseContainerMethod = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        private static readonly CellTab[] _cellTabs = new CellTab[3];
        private static int _activeCellTab = -1;
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo CurrentContainerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly Color FeedColor = new Color(0.7f, 0.95f, 0.6f);
        private static readonly Color RepairColor = new Color(1f, 0.72f, 0.42f);
        private static readonly Color ConvertColor = new Color(1f, 0.85f, 0.4f);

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
            public int LastCount = -1;
        }
    }
}
