/*
 * Registers the plugin's Harmony hooks at startup and ties its data snapshot to the game's save
 * points. Apply looks up each game method by name through AccessTools and attaches a prefix,
 * postfix, finalizer or transpiler from a handler class. When a target or handler is missing, it
 * logs a warning and skips only that hook, so the remaining hooks are still applied. Every
 * save-related hook leads to OnGameSave, which asks the plugin's data object to write a snapshot.
 * The ObjectDB.Awake hook leads to OnObjectDbReady, which runs the pricing and tuning passes in a
 * fixed order.
 */
using BepInEx.Logging;
using EquivalentExchange.Commands;
using EquivalentExchange.Drops;
using EquivalentExchange.Economy;
using EquivalentExchange.Fuel;
using EquivalentExchange.InventoryUi;
using BepInEx.Configuration;
using UnityEngine;
using EquivalentExchange.Portals;
using EquivalentExchange.World;
using HarmonyLib;

namespace EquivalentExchange
{
    /// <summary>
    /// Harmony-патчи: момент сохранения и авторитет загрузки реестра.
    /// </summary>
    internal static class Patches
    {
        /// <summary>
        /// Call this once with the plugin's Harmony instance and logger. Each hook is independent
        /// and its outcome is logged. Where several patches of the same kind land on one method,
        /// Harmony runs those of equal priority in the order they are registered here.
        /// </summary>
        internal static void Apply(Harmony harmony, ManualLogSource log)
        {
            // ZNet's Save* methods write the world and player profiles, so the EMC data snapshot
            // rides along there. Player.Save is patched separately with a prefix.
            Patch(harmony, log, typeof(ZNet), "SaveWorld");
            // If one of these ZNet methods calls another, OnGameSave simply runs again and
            // rewrites the snapshot; nothing here suppresses repeats.
            Patch(harmony, log, typeof(ZNet), "SaveWorldAndPlayerProfiles");
            // Every ZNet hook uses the same postfix, so the snapshot is written after the game's
            // own save step has finished.
            Patch(harmony, log, typeof(ZNet), "Save");
            // Listen-server ZNet.Save does NOT iterate m_peers (only dedicated servers do), so remote
            // clients never get a SavePlayerProfile call from it. RPC_SavePlayerProfile does, and it
            // runs only on the host, so patching it here covers remote-client profiles too.
            Patch(harmony, log, typeof(ZNet), "RPC_SavePlayerProfile");
            // Player.Save is hooked with a prefix instead, so the snapshot is written before the
            // player data is saved; per the warning in PatchSavePrefix, this is how timers get
            // into the save.
            PatchSavePrefix(harmony, log);

            // This is hooked directly rather than through PatchPostfix because the handler lives
            // in this class, and the warning can then name the feature that is lost.
            var awake = AccessTools.Method(typeof(ObjectDB), "Awake");
            if (awake != null)
                harmony.Patch(awake, postfix: new HarmonyMethod(typeof(Patches), nameof(OnObjectDbReady)));
            else
                log.LogWarning("Harmony: ObjectDB.Awake не найден — автопрайсинг рецептов отключён.");

            // --- UI инвентаря: плашка Банка / кнопка перевода монет ---
            PatchPostfix(harmony, log, typeof(InventoryGui), "Awake", typeof(EmcInventoryUi), nameof(EmcInventoryUi.OnInventoryGuiAwake));
            // InventoryGui.Show gets two postfixes from the same handler class; with equal
            // priority they run in this order after Show returns.
            PatchPostfix(harmony, log, typeof(InventoryGui), "Show", typeof(EmcInventoryUi), nameof(EmcInventoryUi.OnInventoryGuiShow));
            PatchPostfix(harmony, log, typeof(InventoryGui), "Show", typeof(EmcInventoryUi), nameof(EmcInventoryUi.OnShowContainerPostfix));
            PatchPostfix(harmony, log, typeof(InventoryGui), "Hide", typeof(EmcInventoryUi), nameof(EmcInventoryUi.OnInventoryGuiHide));
            // These hooks reach into the container, selection and weight paths of the inventory so
            // the bank panel and coin transfer can take part in them.
            PatchPrefix(harmony, log, typeof(InventoryGui), "OnSelectedItem", typeof(EmcInventoryUi), nameof(EmcInventoryUi.OnSelectedItemPrefix));
            PatchPrefix(harmony, log, typeof(InventoryGui), "UpdateContainer", typeof(EmcInventoryUi), nameof(EmcInventoryUi.UpdateContainerPrefix));
            PatchPostfix(harmony, log, typeof(Inventory), "GetTotalWeight", typeof(EmcInventoryUi), nameof(EmcInventoryUi.GetTotalWeightPostfix));
            PatchPostfix(harmony, log, typeof(InventoryGrid), "UpdateGui", typeof(EmcInventoryUi), nameof(EmcInventoryUi.UpdateGuiPostfix));
            // Крафт: рецепты, кнопки крафта и сам процесс изготовления.
            PatchPostfix(harmony, log, typeof(InventoryGui), "UpdateRecipe", typeof(EmcInventoryUi), nameof(EmcInventoryUi.UpdateRecipePostfix));
            PatchPostfix(harmony, log, typeof(InventoryGui), "AddRecipeToList", typeof(EmcInventoryUi), nameof(EmcInventoryUi.AddRecipeToListPostfix));
            // OnCraftPressed carries a prefix, a postfix and a finalizer. Harmony runs a finalizer
            // even when the original or an earlier patch throws, which a postfix does not get.
            PatchPrefix(harmony, log, typeof(InventoryGui), "OnCraftPressed", typeof(EmcInventoryUi), nameof(EmcInventoryUi.OnCraftPressedUpgradeGatePrefix));
            PatchPostfix(harmony, log, typeof(InventoryGui), "OnCraftPressed", typeof(EmcInventoryUi), nameof(EmcInventoryUi.OnCraftPressedPostfix));
            PatchFinalizer(harmony, log, typeof(InventoryGui), "OnCraftPressed", typeof(EmcInventoryUi), nameof(EmcInventoryUi.OnCraftPressedFinalizer));
            PatchPrefix(harmony, log, typeof(InventoryGui), "OnCraftCancelPressed", typeof(EmcInventoryUi), nameof(EmcInventoryUi.OnCraftCancelPressedPrefix));
            // DoCrafting uses the same prefix, postfix and finalizer layout as OnCraftPressed.
            PatchPrefix(harmony, log, typeof(InventoryGui), "DoCrafting", typeof(EmcInventoryUi), nameof(EmcInventoryUi.DoCraftingPrefix));
            PatchPostfix(harmony, log, typeof(InventoryGui), "DoCrafting", typeof(EmcInventoryUi), nameof(EmcInventoryUi.DoCraftingPostfix));
            PatchFinalizer(harmony, log, typeof(InventoryGui), "DoCrafting", typeof(EmcInventoryUi), nameof(EmcInventoryUi.DoCraftingFinalizer));
            PatchPrefix(harmony, log, typeof(Player), "ConsumeResources", typeof(EmcInventoryUi), nameof(EmcInventoryUi.ConsumeResourcesPrefix));
            // The type array selects the HaveRequirements overload that takes a Piece and a
            // RequirementMode. Only that overload is patched.
            PatchPrefix(harmony, log, typeof(Player), "HaveRequirements", typeof(EmcInventoryUi), nameof(EmcInventoryUi.HaveRequirementsPrefix),
                new[] { typeof(Piece), typeof(Player.RequirementMode) });
            // Стройка: размещение построек и информация о постройке.
            PatchPrefix(harmony, log, typeof(Player), "UpdatePlacement", typeof(EmcInventoryUi), nameof(EmcInventoryUi.UpdatePlacementPrefix));
            // UpdatePlacement is paired with a finalizer so its handler also runs when placement
            // throws.
            PatchFinalizer(harmony, log, typeof(Player), "UpdatePlacement", typeof(EmcInventoryUi), nameof(EmcInventoryUi.UpdatePlacementFinalizer));
            // Hud.SetupPieceInfo gets this postfix here and a prefix and finalizer from
            // EmcCellStock further down, so its behaviour depends on both classes.
            PatchPostfix(harmony, log, typeof(Hud), "SetupPieceInfo", typeof(EmcInventoryUi), nameof(EmcInventoryUi.SetupPieceInfoPostfix));

            // --- Порталы: EMC-валюта вместо ресурсов ---
            PatchPostfix(harmony, log, typeof(TeleportWorld), "GetHoverText", typeof(PortalHoverPatch), nameof(PortalHoverPatch.OnGetHoverTextPostfix));
            // Portal teleport has a prefix and a finalizer on TeleportWorld.Teleport, plus a
            // prefix and a postfix on Player.TeleportTo.
            PatchPrefix(harmony, log, typeof(TeleportWorld), "Teleport", typeof(PortalTeleportPatch), nameof(PortalTeleportPatch.OnPortalTeleportPrefix));
            PatchFinalizer(harmony, log, typeof(TeleportWorld), "Teleport", typeof(PortalTeleportPatch), nameof(PortalTeleportPatch.OnPortalTeleportFinalizer));
            PatchPrefix(harmony, log, typeof(Player), "TeleportTo", typeof(PortalTeleportPatch), nameof(PortalTeleportPatch.OnPlayerTeleportToPrefix));
            PatchPostfix(harmony, log, typeof(Player), "TeleportTo", typeof(PortalTeleportPatch), nameof(PortalTeleportPatch.OnPlayerTeleportToPostfix));

            // Ghost-клоны ячеек: удаление предметов из инвентаря.
            PatchPrefix(harmony, log, typeof(Inventory), "RemoveItem", typeof(EmcInventoryUi), nameof(EmcInventoryUi.RemoveItemPrefix),
                new[] { typeof(string), typeof(int), typeof(int), typeof(bool) });

            // --- Клон-ячейки на вкладках крафта ---
            EmcCellStock.Apply(harmony, log);
            // This group wraps UpdateRecipeList, UpdateRecipe and SetupPieceInfo in prefix and
            // finalizer pairs. UpdateRecipe and SetupPieceInfo already carry EmcInventoryUi
            // postfixes from above.
            PatchPrefix(harmony, log, typeof(InventoryGui), "UpdateRecipeList", typeof(EmcCellStock), nameof(EmcCellStock.UpdateRecipeListPrefix));
            PatchFinalizer(harmony, log, typeof(InventoryGui), "UpdateRecipeList", typeof(EmcCellStock), nameof(EmcCellStock.UpdateRecipeListFinalizer));
            PatchPrefix(harmony, log, typeof(InventoryGui), "UpdateRecipe", typeof(EmcCellStock), nameof(EmcCellStock.UpdateRecipePrefix));
            PatchFinalizer(harmony, log, typeof(InventoryGui), "UpdateRecipe", typeof(EmcCellStock), nameof(EmcCellStock.UpdateRecipeFinalizer));
            PatchPrefix(harmony, log, typeof(Hud), "SetupPieceInfo", typeof(EmcCellStock), nameof(EmcCellStock.SetupPieceInfoPrefix));
            PatchFinalizer(harmony, log, typeof(Hud), "SetupPieceInfo", typeof(EmcCellStock), nameof(EmcCellStock.SetupPieceInfoFinalizer));
            // A right-click on an inventory item first goes through this EmcCellStock prefix.
            PatchPrefix(harmony, log, typeof(InventoryGui), "OnRightClickItem", typeof(EmcCellStock), nameof(EmcCellStock.OnRightClickItemPrefix));

            // --- EMC-ремонт ---
            PatchPrefix(harmony, log, typeof(InventoryGui), "RepairOneItem", typeof(EmcRepair), nameof(EmcRepair.BlockVanillaRepair));
            // Vanilla RepairOneItem gets a prefix from EmcRepair, and UpdateRepair gets a postfix.
            PatchPostfix(harmony, log, typeof(InventoryGui), "UpdateRepair", typeof(EmcRepair), nameof(EmcRepair.OnUpdateRepairPostfix));
            // --- Долговечность: загрузка и сохранение игрока, контейнеров и предметов ---
            PatchPostfix(harmony, log, typeof(Player), "Load", typeof(DurabilityTuning), nameof(DurabilityTuning.OnPlayerLoadPostfix));
            // Player.Save now has two prefixes: OnGameSave, registered earlier by PatchSavePrefix,
            // and this durability prefix.
            PatchPrefix(harmony, log, typeof(Player), "Save", typeof(DurabilityTuning), nameof(DurabilityTuning.OnPlayerSavePrefix));
            PatchPostfix(harmony, log, typeof(Container), "Load", typeof(DurabilityTuning), nameof(DurabilityTuning.OnContainerLoadPostfix));
            PatchPrefix(harmony, log, typeof(Container), "Save", typeof(DurabilityTuning), nameof(DurabilityTuning.OnContainerSavePrefix));
            // The type array picks the LoadFromZDO overload that takes ItemData, a ZDO and an int.
            // The same selection is used for SaveToZDO below.
            PatchPostfix(harmony, log, typeof(ItemDrop), "LoadFromZDO", typeof(DurabilityTuning), nameof(DurabilityTuning.OnItemDataLoadPostfix),
                new[] { typeof(ItemDrop.ItemData), typeof(ZDO), typeof(int) });
            PatchPrefix(harmony, log, typeof(ItemDrop), "SaveToZDO", typeof(DurabilityTuning), nameof(DurabilityTuning.OnItemDataSavePrefix),
                new[] { typeof(ItemDrop.ItemData), typeof(ZDO), typeof(int) });
            // Player.Repair is wrapped in a prefix and a finalizer, while WearNTear.Repair, the
            // repair on the building piece itself, gets a postfix.
            PatchPrefix(harmony, log, typeof(Player), "Repair", typeof(EmcRepair), nameof(EmcRepair.StructureRepairPrefix));
            PatchFinalizer(harmony, log, typeof(Player), "Repair", typeof(EmcRepair), nameof(EmcRepair.StructureRepairFinalizer));
            PatchPostfix(harmony, log, typeof(WearNTear), "Repair", typeof(EmcRepair), nameof(EmcRepair.PieceRepairPostfix));
            // Crosshair updates on the HUD get this EmcRepairHud postfix.
            PatchPostfix(harmony, log, typeof(Hud), "UpdateCrosshair", typeof(EmcRepairHud), nameof(EmcRepairHud.OnUpdateCrosshairPostfix));

            // --- Дроп с убитых мобов ---
            PatchPrefix(harmony, log, typeof(Character), "OnDeath", typeof(MobLootDrop), nameof(MobLootDrop.OnCharacterDeathPrefix));
            // Character.OnDeath has both a prefix and a postfix from MobLootDrop, so it can act
            // before and after the death logic.
            PatchPostfix(harmony, log, typeof(Character), "OnDeath", typeof(MobLootDrop), nameof(MobLootDrop.OnCharacterDeathPostfix));

            // --- Частицы при выпадении предметов ---
            PatchPostfix(harmony, log, typeof(ItemDrop), "Awake", typeof(DropParticlesPatch), nameof(DropParticlesPatch.OnItemDropAwakePostfix));

            // --- Биом: транспилер Player.UpdateBiome убирает спам GetBiome error в лог ---
            var updateBiome = AccessTools.Method(typeof(Player), "UpdateBiome");
            // The transpiler method is found by its literal name "Transpiler", so renaming it
            // turns this hook off with the warning below.
            var silencer = AccessTools.Method(typeof(BiomeLogSilencer), "Transpiler");
            // The transpiler is attached only when both the game method and the handler are found.
            if (updateBiome != null && silencer != null)
            {
                // A transpiler rewrites the IL of UpdateBiome once, when the patch is applied,
                // rather than running on each call.
                harmony.Patch(updateBiome, transpiler: new HarmonyMethod(silencer));
                log.LogInfo("Harmony: Player.UpdateBiome тихий (спам GetBiome error вырезан).");
            }
            else
            {
                log.LogWarning("Harmony: Player.UpdateBiome или BiomeLogSilencer не найдены — спам GetBiome error остаётся.");
            }

            // --- Плавильня и очаг: руда и топливо ---
            PatchPrefix(harmony, log, typeof(Smelter), "OnAddOre", typeof(SmelterFuelPatch), nameof(SmelterFuelPatch.OnAddOrePrefix));
            // Smelter ore and fuel handling gets prefixes on OnAddOre and OnAddFuel and postfixes
            // on OnHoverAddFuel and CanUseItems.
            PatchPrefix(harmony, log, typeof(Smelter), "OnAddFuel", typeof(SmelterFuelPatch), nameof(SmelterFuelPatch.OnAddFuelPrefix));
            PatchPostfix(harmony, log, typeof(Smelter), "OnHoverAddFuel", typeof(SmelterFuelPatch), nameof(SmelterFuelPatch.OnHoverAddFuelPostfix));
            PatchPostfix(harmony, log, typeof(Smelter), "CanUseItems", typeof(SmelterFuelPatch), nameof(SmelterFuelPatch.CanUseItemsPostfix));
            // Fireplace fuel uses the same scheme, with a prefix on Interact and postfixes on
            // hover text and CanUseItems.
            PatchPrefix(harmony, log, typeof(Fireplace), "Interact", typeof(FireplaceFuelPatch), nameof(FireplaceFuelPatch.OnInteractPrefix));
            PatchPostfix(harmony, log, typeof(Fireplace), "GetHoverText", typeof(FireplaceFuelPatch), nameof(FireplaceFuelPatch.OnGetHoverTextPostfix));
            PatchPostfix(harmony, log, typeof(Fireplace), "CanUseItems", typeof(FireplaceFuelPatch), nameof(FireplaceFuelPatch.CanUseItemsPostfix));

            // Вкладки крафта: эффект смены группы.
            CraftTabSfx.Apply(harmony, log);
            // This message is written as soon as CraftTabSfx.Apply returns.
            log.LogInfo("Harmony: вкладки крафта — эффект смены группы приглушён (один клик на вкладку).");

            // SetActiveGroup: группа клона ячейки отождествляется с инвентарём.
            EmcInventoryUi.ApplyGroupRedirect(harmony, log);
            log.LogInfo("Harmony: SetActiveGroup — группа клона ячейки отождествлена с инвентарём (один клик на операцию).");
        }

        /// <summary>
        /// When paramTypes is null the target is looked up by name alone. A missing target or
        /// prefix produces a single combined warning, and nothing is patched.
        /// </summary>
        private static void PatchPrefix(Harmony harmony, ManualLogSource log, System.Type type, string methodName,
            System.Type patchType, string prefixName, System.Type[] paramTypes = null)
        {
            var original = AccessTools.Method(type, methodName, paramTypes, null);
            var prefix = AccessTools.Method(patchType, prefixName);
            if (original == null || prefix == null)
            {
                log.LogWarning($"Harmony: {type.Name}.{methodName} или {patchType.Name}.{prefixName} не найдены.");
                return;
            }
            harmony.Patch(original, prefix: new HarmonyMethod(prefix));
            log.LogInfo($"Harmony: {type.Name}.{methodName} перехвачен ({patchType.Name}.{prefixName}).");
        }

        /// <summary>
        /// There is no parameter-type argument, so a finalizer can only be attached to a method
        /// found by its name alone.
        /// </summary>
        private static void PatchFinalizer(Harmony harmony, ManualLogSource log, System.Type type, string methodName,
            System.Type patchType, string finalizerName)
        {
            var original = AccessTools.Method(type, methodName);
            var fin = AccessTools.Method(patchType, finalizerName);
            if (original == null || fin == null)
            {
                log.LogWarning($"Harmony: {type.Name}.{methodName} или {patchType.Name}.{finalizerName} не найдены.");
                return;
            }
            harmony.Patch(original, finalizer: new HarmonyMethod(fin));
            log.LogInfo($"Harmony: {type.Name}.{methodName} финалайзер ({patchType.Name}.{finalizerName}).");
        }

        /// <summary>
        /// Unlike PatchPrefix, this reports a missing target and a missing postfix as separate
        /// warnings, so the log shows which side is absent.
        /// </summary>
        private static void PatchPostfix(Harmony harmony, ManualLogSource log, System.Type type, string methodName,
            System.Type patchType, string postfixName, System.Type[] paramTypes = null)
        {
            var original = AccessTools.Method(type, methodName, paramTypes, null);
            var postfix = AccessTools.Method(patchType, postfixName);
            if (original == null)
            {
                log.LogWarning($"Harmony: {type.Name}.{methodName} не найден.");
                return;
            }
            if (postfix == null)
            {
                log.LogWarning($"Harmony: постфикс {patchType.Name}.{postfixName} не найден.");
                return;
            }
            harmony.Patch(original, postfix: new HarmonyMethod(postfix));
            log.LogInfo($"Harmony: {type.Name}.{methodName} -> {patchType.Name}.{postfixName}");
        }

        /// <summary>
        /// Runs after each ObjectDB.Awake. It does nothing until Plugin.Instance exists.
        /// </summary>
        private static void OnObjectDbReady()
        {
            Plugin instance = Plugin.Instance;
            if (instance == null) return;

            // The quality pricing cache is cleared first, so each ObjectDB.Awake starts from an
            // empty cache.
            QualityPricing.InvalidateCache();

            DurabilityTuning.Apply();

            // Valuable and trader pricing both take the registry and the coin rate. For example,
            // with CoinEmcValue 5 and 3 items priced, the log reads "3 … 1 монета = 5 EMC".
            int valuableCount = ValuablePricing.Apply(instance.Registry, instance.CoinEmcValue);
            if (valuableCount > 0)
                instance.Log?.LogInfo($"ValuablePricing: {valuableCount} ценностей оценены по курсу 1 монета = {instance.CoinEmcValue} EMC.");

            // Each count gates its own log line; a pass that returns 0 writes nothing.
            int traderCount = TraderPricing.Apply(instance.Registry, instance.CoinEmcValue);
            if (traderCount > 0)
                instance.Log?.LogInfo($"TraderPricing: {traderCount} товаров торговцев оценены по курсу 1 монета = {instance.CoinEmcValue} EMC.");

            // Recipe pricing runs after the coin-based passes. Its log line reports how many new
            // items it priced and the registry's total size.
            int computed = RecipePricing.ComputeFromRecipes();
            if (computed > 0)
                instance.Log?.LogInfo($"RecipePricing: рассчитано {computed} новых предметов по рецептам. Всего в реестре: {instance.Registry.Count}");

            // Только в игровом мире, не в главном меню.
            if (FejdStartup.instance == null)
            {
                // Runs only when FejdStartup.instance is null, which the comment above treats as
                // being in a world rather than the main menu.
                int fermenterCount = FermenterPricing.Apply();
                if (fermenterCount > 0)
                    instance.Log?.LogInfo($"FermenterPricing: {fermenterCount} зелий оценены по похлёбкам. Всего в реестре: {instance.Registry.Count}");
                else
                    instance.Log?.LogInfo($"FermenterPricing: новых зелий не найдено (бродильня в памяти: {Resources.FindObjectsOfTypeAll<Fermenter>().Length}). Всего в реестре: {instance.Registry.Count}");

                // Витринные цены торговцев подгоняются под EMC реестра.
                int syncedTraderItems = TraderPriceSync.Apply(instance.Registry, instance.CoinEmcValue);
                // TraderPriceSync runs after all the pricing passes, so the shop prices it adjusts
                // follow the registry as filled so far.
                if (syncedTraderItems > 0)
                    instance.Log?.LogInfo($"TraderPriceSync: {syncedTraderItems} витринных цен подогнано под EMC реестра.");

                // An automatic dump is requested last, only in a world, after every pricing pass
                // has run.
                DumpCommand.RequestAutoDump();
            }
        }

        /// <summary>
        /// Hooks one ZNet save method with OnGameSave as a postfix. A missing method only narrows
        /// save coverage and is logged, not thrown.
        /// </summary>
        private static void Patch(Harmony harmony, ManualLogSource log, System.Type type, string methodName)
        {
            var original = AccessTools.Method(type, methodName);
            if (original == null)
            {
                log.LogWarning($"Harmony: {type.Name}.{methodName} не найден — часть моментов сохранения может не покрываться снимком данных.");
                return;
            }
            harmony.Patch(original, postfix: new HarmonyMethod(typeof(Patches), nameof(OnGameSave)));
            log.LogInfo($"Harmony: снимок данных привязан к {type.Name}.{methodName}");
        }

        private static void PatchSavePrefix(Harmony harmony, ManualLogSource log)
        {
            // nameof ties the lookup to Player.Save at compile time, while AccessTools still
            // checks it at runtime.
            var original = AccessTools.Method(typeof(Player), nameof(Player.Save));
            if (original == null)
            {
                log.LogWarning("Harmony: Player.Save не найден — таймеры не будут попадать в сейв.");
                return;
            }
            // OnGameSave returns void, so as a prefix it never makes Harmony skip Player.Save.
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(Patches), nameof(OnGameSave)));
            log.LogInfo("Harmony: снимок данных привязан к Player.Save (prefix)");
        }

        /// <summary>
        /// Takes no parameters, so Harmony can attach it to any of the save methods above whatever
        /// their signatures. The null-conditional chain makes it do nothing until both the plugin
        /// and its data object exist.
        /// </summary>
        private static void OnGameSave()
        {
            Plugin.Instance?.Data?.WriteSnapshot();
        }
    }
}
