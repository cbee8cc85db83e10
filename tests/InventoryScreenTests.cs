/*
 * Drives the EMC parts of the inventory screen and HUD the way a player would: it shows the
 * inventory, selects recipes, clicks buttons, holds Ctrl with the hammer and switches language,
 * then advances engine frames before each check so per-frame updates have run. Every scenario
 * starts a fresh game through TestGame.Start and reads or changes the balance through
 * TestGame.Plugin. The helpers find UI objects by name anywhere under a root, inactive ones
 * included. The last group calls the plain rule types and the private FormatEmc directly, with
 * worked numbers.
 */
using System.Collections.Generic;
using System.Linq;
using EquivalentExchange.Core;
using EquivalentExchange.InventoryUi;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EquivalentExchange.Tests
{
    // Issue "Inventory screen, crafting and building with EMC": the inventory and HUD jobs of
    // EmcInventoryUi, driven through the game's stand-in as a player drives them.
    public class InventoryScreenTests
    {
        private static InventoryGui Gui => InventoryGui.instance;
        private static long Balance => TestGame.Plugin.EmcBalance;
        /// <summary>
        /// Recipes are found by the "Recipe_" prefix plus the item name; First throws if no such
        /// recipe exists, so a missing recipe fails loudly.
        /// </summary>
        private static Recipe RecipeOf(string item) => ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_" + item);
        /// <summary>
        /// Reads the newest HUD message by index, so at least one message must have been shown or
        /// the indexer throws.
        /// </summary>
        private static string LastMessage() => MessageHud.instance.Messages[MessageHud.instance.Messages.Count - 1];
        /// <summary>
        /// Passing true includes inactive children, so hidden objects can still be found and
        /// checked for activeSelf. The first match in hierarchy order is returned, or null if
        /// nothing matches.
        /// </summary>
        private static Transform Find(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        /// <summary>
        /// Fifteen frames give UI updates that run on later frames time to land before an assertion
        /// reads the result.
        /// </summary>
        private static void Refresh() => EngineLoop.Frames(15);

        private static Player Start() => TestGame.Start();

        /// <summary>
        /// Asserting inside the helper makes a refused spend fail at the spend itself, not at a
        /// later balance check.
        /// </summary>
        private static void Spend(long amount) => Assert.True(TestGame.Plugin.TrySpendEmc(amount, out _));

        [Fact]
        public void StatBoxSitsBetweenArmorAndWeightAndFollowsTheBalanceOnShow()
        {
            Start();
            TestGame.Plugin.AddEmc(12345);
            Gui.Show(null);
            Refresh();
            var box = Find(Gui.m_player, "EMCStatBox");
            // Armor's y is above Weight's, so the box must lie strictly between the two rows.
            float armor = Gui.m_player.Find("Armor").position.y, weight = Gui.m_player.Find("Weight").position.y;
            Assert.True(box.position.y < armor && box.position.y > weight);
            // 12345 is shortened by truncation, so it reads 12.3k and not 12.4k.
            Assert.Equal("12.3k", box.Find("ac_text").GetComponent<TMP_Text>().text);
            Gui.Hide();
            // Tops the balance up to exactly 1250000 while the screen is closed.
            TestGame.Plugin.AddEmc(1250000 - 12345);
            Gui.Show(null);
            // No frames pass between Show and this read, so the box text must be rewritten during
            // Show itself.
            Assert.Equal("1.2m", box.Find("ac_text").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void HudPillFollowsTheBalanceAndHidesWhileDead()
        {
            var player = Start();
            TestGame.Plugin.AddEmc(777);
            Refresh();
            var pill = Find(Hud.instance.transform, "EEV_HudEmcBalance");
            var gp = (RectTransform)Hud.instance.m_gpRoot.transform;
            Assert.True(pill.gameObject.activeSelf);
            Assert.NotNull(pill.Find("icon"));
            Assert.Equal("777", pill.Find("txt").GetComponent<TMP_Text>().text);
            // The pill sits above m_gpRoot, with the top edge taken as its position plus half its
            // rect height, and is centred on it horizontally to one decimal place.
            Assert.True(pill.position.y > gp.position.y + gp.rect.height / 2f);
            Assert.Equal(gp.position.x, pill.position.x, 1);
            // Zero health counts as dead, and within the next refresh the pill must be
            // deactivated.
            player.SetHealth(0f);
            Refresh();
            Assert.False(pill.gameObject.activeSelf);
        }

        [Fact]
        public void FloatingNumbersRiseForTheirSecondsAndCanBeTurnedOff()
        {
            Start();
            Refresh();
            var pill = Find(Hud.instance.transform, "EEV_HudEmcBalance");
            List<TMP_Text> Floaters() => pill.GetComponentsInChildren<TMP_Text>().Where(t => t.name == "EEV_EmcFloater").ToList();
            TestGame.Plugin.AddEmc(50);
            // A single frame after the gain is enough for exactly one floater to appear under the
            // pill.
            EngineLoop.Frame();
            var gain = Floaters().Single();
            Assert.Equal("+50", gain.text);
            // A gain is drawn green-dominant and a spend red-dominant, as the next checks show.
            Assert.True(gain.color.g > gain.color.r);
            float y = gain.rectTransform.anchoredPosition.y;
            EngineLoop.Frames(40);
            // After 40 frames the floater's anchored y has grown, so it moves upward while alive.
            Assert.True(gain.rectTransform.anchoredPosition.y > y);
            EngineLoop.Frames(50);   // 1.8 s after the gain
            Assert.Empty(Floaters());
            Spend(20);
            EngineLoop.Frame();
            var spend = Floaters().Single();
            // The spend sign is the Unicode minus, not an ASCII hyphen, so the expected text must
            // match that character.
            Assert.Equal("−20", spend.text);
            Assert.True(spend.color.r > spend.color.g);
            try
            {
                TestGame.EditConfig("FloatNumbers", "false");
                // A hundred frames let earlier floaters expire and the config change take effect
                // before the next gain.
                EngineLoop.Frames(100);
                TestGame.Plugin.AddEmc(5);
                EngineLoop.Frames(2);
                Assert.Empty(Floaters());
            }
            finally { TestGame.EditConfig("FloatNumbers", "true"); }
        }

        [Fact]
        public void CraftForEmcChargesFirstKeepsTheIngredientsAndRefundsOnCancelOrClose()
        {
            Start();
            long cost = 3 * 8 + 2 * 4;   // the hammer: 3 wood, 2 stone
            // One EMC short of the 32 cost leaves the EMC button disabled and its price wrapped in
            // the red colour tag.
            TestGame.Plugin.AddEmc(cost - 1);
            Gui.Show(null);
            Assert.True(Gui.SelectRecipe(RecipeOf("Hammer")));
            Refresh();
            var button = Find(Gui.m_crafting, "EEV_CraftEmcButton").GetComponent<Button>();
            var label = button.GetComponentInChildren<TMP_Text>();
            Assert.Equal("x1 <color=#FF6A6A>(" + cost + " EMC)</color>", label.text);
            Assert.False(button.interactable);
            // The game's own craft button keeps the bare count, and the EMC button beside it is
            // the wider of the two.
            Assert.Equal("x1", Gui.m_craftButton.GetComponentInChildren<TMP_Text>().text);
            Assert.True(((RectTransform)Gui.m_craftButton.transform).rect.width < ((RectTransform)button.transform).rect.width);

            TestGame.Plugin.AddEmc(1);
            Refresh();
            // Once the cost is affordable, the colour tag is dropped and the plain price is shown.
            Assert.Equal("x1 (" + cost + " EMC)", label.text);
            Assert.True(button.interactable);
            button.onClick.Invoke();
            // The full cost is taken at the click, before the craft has finished.
            Assert.Equal(0, Balance);
            EngineLoop.Frames(60);
            // The player already starts with one hammer, so two means the craft completed. Wood
            // and stone stay at 30 and 20, because EMC paid in place of the ingredients.
            Assert.Equal(2, TestGame.Count("Hammer"));
            Assert.Equal(30, TestGame.Count("Wood"));
            Assert.Equal(20, TestGame.Count("Stone"));
            Assert.Equal(0, Balance);

            TestGame.Plugin.AddEmc(cost);
            Refresh();
            button.onClick.Invoke();
            Assert.Equal(0, Balance);
            // Cancelling during the craft returns exactly the charged cost.
            Gui.m_craftCancelButton.onClick.Invoke();
            Assert.Equal(cost, Balance);
            Refresh();
            button.onClick.Invoke();
            Assert.Equal(0, Balance);
            // Closing the inventory during a paid craft also refunds the charge, and the hammer
            // count stays at 2, so nothing was crafted.
            Gui.Hide();
            Assert.Equal(cost, Balance);
            Assert.Equal(2, TestGame.Count("Hammer"));
        }

        [Fact]
        public void DamagedItemsAreLeftOutOfUpgradesAndRefused()
        {
            var player = Start();
            // The club comes from the starting inventory and is full at this point, so the first
            // upgrade is allowed.
            var club = player.GetInventory().GetItem("$item_club");
            Gui.Show(null);
            Gui.m_tabUpgrade.onClick.Invoke();
            Assert.True(Gui.SelectRecipe(RecipeOf("Club"), club));
            Gui.m_craftButton.onClick.Invoke();
            EngineLoop.Frames(60);
            // The upgrade through the game's craft button raises the club from quality 1 to 2.
            Assert.Equal(2, club.m_quality);
            // The upgraded club, now worn, does not refuse a new craft.
            club.m_durability = club.GetMaxDurability() / 2f;
            Gui.m_tabCraft.onClick.Invoke();
            Assert.True(Gui.SelectRecipe(RecipeOf("Hammer")));
            Gui.m_craftButton.onClick.Invoke();
            EngineLoop.Frames(60);
            // A new hammer is still crafted while the club is worn, so the repair rule only
            // touches upgrades.
            Assert.Equal(2, TestGame.Count("Hammer"));

            club.m_durability = club.GetMaxDurability();
            Gui.m_tabUpgrade.onClick.Invoke();
            Assert.True(Gui.SelectRecipe(RecipeOf("Club"), club));
            // Selection happens while the club is full, and damage comes after, so the refusal
            // must come from the per-frame check and not from selection.
            club.m_durability = club.GetMaxDurability() / 2f;
            Refresh();
            Assert.Equal("Only fully repaired items can be upgraded — repair the item in the Repair block", LastMessage());
            Assert.False(Gui.m_craftButton.interactable);
            // The list is cleared so the next check can prove a click on the disabled button
            // yields exactly one refusal message and no upgrade.
            MessageHud.instance.Messages.Clear();
            Gui.m_craftButton.onClick.Invoke();
            EngineLoop.Frames(60);
            Assert.Equal(2, club.m_quality);
            Assert.Equal(new[] { "Only fully repaired items can be upgraded — repair the item in the Repair block" }, MessageHud.instance.Messages);

            Gui.m_tabUpgrade.onClick.Invoke();
            Refresh();
            // Reopening the tab with only a damaged club lists no recipes, and an explanatory hint
            // is shown in place of the list.
            Assert.Empty(Gui.GetListedRecipes());
            var hint = Find(Gui.m_crafting, "EEV_UpgradeHint");
            Assert.True(hint.gameObject.activeInHierarchy);
            Assert.StartsWith("<b>Nothing to upgrade</b>", hint.GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void CtrlWithTheHammerBuildsForEmcAndKeepsTheMaterials()
        {
            var player = Start();
            player.EquipItem(player.GetInventory().GetItem("$item_hammer"));
            var table = player.GetBuildTool();
            Assert.True(table.SetSelectedPiece("woodwall"));
            EngineLoop.Frame();
            // Holding Ctrl for one frame and releasing it toggles the build mode once.
            Input.SetKey(KeyCode.LeftControl, true);
            EngineLoop.Frame();
            Input.SetKey(KeyCode.LeftControl, false);
            Assert.Equal("Build mode: EMC (Ctrl — resources)", LastMessage());
            EngineLoop.Frame();
            // The wood wall's price is 16 EMC; at a balance of 0 it is shown in red beside the
            // piece name.
            Assert.Equal("Wood wall <color=#FF6A6A>(16 EMC)</color>", Hud.instance.m_buildSelection.text);

            // 36 EMC pays for one wall and leaves 20. Wood stays at 30 because the materials are
            // not taken.
            TestGame.Plugin.AddEmc(36);
            EngineLoop.Frame();
            Assert.Equal("Wood wall (16 EMC)", Hud.instance.m_buildSelection.text);
            player.m_placeRequested = true;
            EngineLoop.Frame();
            Assert.NotNull(player.m_lastPlacedPiece);
            Assert.Equal(20, Balance);
            Assert.Equal(30, TestGame.Count("Wood"));
            // Far from the workbench nothing is built, unless the world has NoWorkbench.
            player.m_lastPlacedPiece = null;
            // Sixty units out puts the player beyond the workbench, so the place request is
            // refused and the balance is left unchanged.
            player.transform.position = new Vector3(60f, 0f, 0f);
            player.m_placeRequested = true;
            EngineLoop.Frame();
            Assert.Null(player.m_lastPlacedPiece);
            Assert.Equal(20, Balance);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoWorkbench);
            player.m_placeRequested = true;
            EngineLoop.Frame();
            // With NoWorkbench set, the same spot builds and 16 is taken: 20 - 16 = 4.
            Assert.NotNull(player.m_lastPlacedPiece);
            Assert.Equal(4, Balance);
            player.transform.position = Vector3.zero;
            TestGame.Plugin.AddEmc(16);
            // EMC pays instead of the materials, so none need be carried.
            var wood = player.GetInventory().GetItem("$item_wood");
            // All the wood is removed, so the next build proves that EMC mode needs none of the
            // listed materials. 16 is added and then spent, leaving 4.
            player.GetInventory().RemoveItem(wood);
            player.m_lastPlacedPiece = null;
            player.m_placeRequested = true;
            EngineLoop.Frame();
            Assert.NotNull(player.m_lastPlacedPiece);
            Assert.Equal(4, Balance);
            // The wood goes back so the later resource-mode build has 30 to draw from.
            player.GetInventory().AddItem(wood);

            player.m_lastPlacedPiece = null;
            // A piece whose materials have no price shows "(no EMC price)" and refuses to place in
            // EMC mode, even though its Wishbone is carried.
            table.SetSelectedPiece("piece_wishbone_shrine");
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wishbone"), 1);
            EngineLoop.Frame();
            Assert.EndsWith(" <color=#FF6A6A>(no EMC price)</color>", Hud.instance.m_buildSelection.text);
            player.m_placeRequested = true;
            EngineLoop.Frame();
            Assert.Null(player.m_lastPlacedPiece);

            Input.SetKey(KeyCode.LeftControl, true);
            EngineLoop.Frame();
            Input.SetKey(KeyCode.LeftControl, false);
            // A second Ctrl toggle returns to resources mode, with its own message.
            Assert.Equal("Build mode: resources (Ctrl — back to EMC)", LastMessage());
            table.SetSelectedPiece("woodwall");
            player.m_placeRequested = true;
            EngineLoop.Frame();
            // In resources mode the wall takes 2 wood, 30 to 28, and the balance stays at 4.
            Assert.Equal(28, TestGame.Count("Wood"));
            Assert.Equal(4, Balance);
        }

        [Fact]
        public void LanguageSwitchRelabelsTheBuiltUi()
        {
            Start();
            Gui.Show(null);
            Assert.True(Gui.SelectRecipe(RecipeOf("Hammer")));
            Refresh();
            var feedTab = Find(Gui.m_player, "EEV_CellSlot_Feed");
            // The true flag also searches inactive text objects, so the label is found even if its
            // tab is not the one shown.
            Assert.Contains(feedTab.GetComponentsInChildren<TMP_Text>(true), t => t.text == "Feed");
            try
            {
                Localization.instance.SetLanguage("Russian");
                Refresh();
                // After the switch and a refresh, the already-built tab holds only the new label,
                // so labels are rewritten in place and not added alongside.
                Assert.Contains(feedTab.GetComponentsInChildren<TMP_Text>(true), t => t.text == "Кормление");
                Assert.DoesNotContain(feedTab.GetComponentsInChildren<TMP_Text>(true), t => t.text == "Feed");
                // The cell inventory's name follows the language as well as its tab label.
                Assert.Equal("Кормление", EmcCell.GetInventory(EmcCell.CellBlock.Feed).GetName());
                // The EMC craft button's count prefix also switches with the language.
                Assert.StartsWith("х1", Find(Gui.m_crafting, "EEV_CraftEmcButton").GetComponentInChildren<TMP_Text>().text);
            }
            finally { Localization.instance.SetLanguage("English"); EngineLoop.Frames(2); }
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public void CraftCostSumsPricedUnitsAndRefusesUnpricedOrHuge()
        {
            // Unit prices times amounts give 8×3 + 4×2 = 32, and the last argument multiplies it:
            // 32 × 2 = 64.
            Assert.Equal(64L, CraftCost.Compute(new[] { new CraftRequirement(8, 3), new CraftRequirement(4, 2) }, 2));
            // A line with no price but amount 0 is skipped, and a multiplier of 0 is counted as 1,
            // so the result is 8×3 = 24.
            Assert.Equal(24L, CraftCost.Compute(new[] { new CraftRequirement(8, 3), new CraftRequirement(null, 0) }, 0));
            // Any needed line without a price makes the whole cost null, and so does a zero unit
            // price on the next line.
            Assert.Null(CraftCost.Compute(new[] { new CraftRequirement(8, 3), new CraftRequirement(null, 1) }, 1));
            Assert.Null(CraftCost.Compute(new[] { new CraftRequirement(0, 1) }, 1));
            // Half of long.MaxValue times 3 would overflow, so the result is null and does not
            // wrap.
            Assert.Null(CraftCost.Compute(new[] { new CraftRequirement(long.MaxValue / 2, 3) }, 1));
            Assert.Null(CraftCost.Compute(null, 1));
        }

        [Fact]
        public void CraftButtonLabelShowsCountAndPriceAndKnowsItsOwnText()
        {
            // Without a price, only the count is shown.
            Assert.Equal("x3", CraftButtonLabel.CountWithPrice(3, null, true));
            // A count of 0 is shown as x1.
            Assert.Equal("x1 (5 EMC)", CraftButtonLabel.CountWithPrice(0, 5, true));
            Assert.Equal("x1 <color=#FF6A6A>(5 EMC)</color>", CraftButtonLabel.CountWithPrice(1, 5, false));
            // IsOwn recognises the count labels this class writes, with or without price, in
            // either count prefix, and rejects other text such as the game's "Craft".
            Assert.True(CraftButtonLabel.IsOwn("x1 <color=#FF6A6A>(5 EMC)</color>"));
            Assert.True(CraftButtonLabel.IsOwn("х12"));
            Assert.False(CraftButtonLabel.IsOwn("Craft"));
            // StripPrice removes the trailing coloured price and leaves the label before it.
            Assert.Equal("Craft", CraftButtonLabel.StripPrice("Craft <color=#FF6A6A>(5 EMC)</color>"));
        }

        [Fact]
        public void ResourceGateNeedsEveryLineOrAnyOne()
        {
            // The outcomes fit the first number being the amount needed and the second the amount
            // held. (3,5) is met, (2,1) is not, so HasAll fails while HasAny holds.
            var stock = new[] { new CraftStock(3, 5), new CraftStock(2, 1), new CraftStock(0, 0) };
            Assert.False(CraftResourceGate.HasAll(stock));
            Assert.True(CraftResourceGate.HasAny(stock));
            // A line needing -1 with 0 held still counts as met.
            Assert.True(CraftResourceGate.HasAll(new[] { new CraftStock(3, 3), new CraftStock(-1, 0) }));
            Assert.False(CraftResourceGate.HasAny(new[] { new CraftStock(3, 2) }));
            // A line needing 0 with 0 held is met, so HasAny is true.
            Assert.True(CraftResourceGate.HasAny(new[] { new CraftStock(0, 0) }));
        }

        [Fact]
        public void UpgradeGateAllowsOnlyFullyRepairedItems()
        {
            // 99.995 of 100 is close enough to count as fully repaired, while 99 counts as
            // damaged.
            Assert.True(UpgradeGate.IsAllowed(true, 99.995f, 100f));
            Assert.True(UpgradeGate.IsDamaged(true, 99f, 100f));
            // Items without durability and items with a max of 0 are always allowed.
            Assert.True(UpgradeGate.IsAllowed(false, 1f, 100f));
            Assert.True(UpgradeGate.IsAllowed(true, 0f, 0f));
        }

        [Fact]
        public void EmcNumbersAreShortenedByTruncation()
        {
            // FormatEmc is private static, so reflection reaches it, and null is passed as the
            // instance.
            var format = AccessTools.Method(typeof(EmcInventoryUi), "FormatEmc");
            string F(long v) => (string)format.Invoke(null, new object[] { v });
            // Values below 10000 are printed in full.
            Assert.Equal("9999", F(9999));
            // 12399 truncates to 12.3k, and 999999 to 999.9k, never rounding up to the next
            // suffix.
            Assert.Equal("12.3k", F(12399));
            Assert.Equal("999.9k", F(999999));
            Assert.Equal("1.2m", F(1250000));
            // A whole value drops its decimal, so it is 3g and not 3.0g. 1.5e12 is printed with
            // the b suffix.
            Assert.Equal("3g", F(3000000000));
            Assert.Equal("1.5b", F(1500000000000));
        }
    }
}
