/*
 * Checks the mod hub window through the one shared game. Each test opens the hub on a mod and tab
 * with KyHub, reads the buttons and texts under HubHost.ViewRoot, and closes the hub in a finally
 * block. Tabs, group pages and panels that a test registers are removed afterwards, because KyHub
 * keeps them in static state that later tests would see. Row reads one tab row. OpenGeneral opens
 * and closes the hub around each read of FenriRo's General settings group.
 */
using System;
using System.IO;
using System.Linq;
using FenriRo.Configuration;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Infrastructure;
using FenriRo.Tests.Game;
using FenriRo.Ui;
using UnityEngine.UIElements;
using Xunit;

namespace FenriRo.Tests.Ui
{
    /// <summary>
    /// Putting the class in the "game" collection makes xunit run it apart from the other tests in
    /// that collection, since they all drive the same TheGame.Instance and the static hub.
    /// </summary>
    [Collection("game")]
    public sealed class HubTests
    {
        private const string Fenriro = "com.kydldev.FenriRo";
        private const string Example = "com.kydldev.ExampleMod";
        /// <summary>
        /// The instance is shared across tests, so anything a test changes in it must be undone in
        /// finally.
        /// </summary>
        private readonly TheGame _game = TheGame.Instance;

        // The shown buttons of one of the hub's two tab rows.
        private static string[] Row(string name) =>
            UiTree.All(HubHost.ViewRoot.Q(name)).Where(e => e is Button && UiDevice.Shown(e)).Select(UiDevice.TextOf).ToArray();

        [Fact]
        public void Mods_are_listed_by_title_and_a_mods_settings_split_per_group_around_its_own_tabs()
        {
            // Opening straight on ky-items means the second row already holds FenriRo's tabs.
            KyHub.Open(Fenriro, "ky-items");
            try
            {
                // Row one names each mod by its title, here in the order ExampleMod, FenriRo, not
                // by its full id.
                Assert.Equal(new[] { "ExampleMod", "FenriRo" }, Row("fensaro-hub-row1"));
                // FenriRo's Settings tab (order 0) is split per config group: General first, DebugLog last.
                Assert.Equal(new[] { "General", "KY-Items", "Materials", "DebugLog" }, Row("fensaro-hub-row2"));
                // The header is "Page: " plus the mod title and the tab title joined by " / ",
                // which confirms that KY-Items is the selected tab.
                Assert.Contains("Page: FenriRo / KY-Items", UiTree.Texts(HubHost.ViewRoot));
            }
            finally
            {
                KyHub.Close();
            }
        }

        /// <summary>
        /// The theory runs twice, once with a builder that returns null and once with one that
        /// throws, and both runs must show the same placeholder.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void A_tab_that_builds_nothing_or_fails_shows_the_empty_note(bool throws)
        {
            // The cast gives the conditional expression a type, because neither the throw
            // expression nor a bare null has one.
            KyHub.AddTab(Example, "ui-empty", "Empty", () => throws ? throw new InvalidOperationException("broken") : (VisualElement)null, 50);
            try
            {
                // LogOf captures the log lines written while the hub opens, so the failure message
                // can be checked.
                string log = _game.LogOf(() => KyHub.Open(Example, "ui-empty"));
                Assert.Contains("This tab has nothing to show yet.", UiTree.Texts(HubHost.ViewRoot));
                // The failure is logged only when the builder throws, so a null result shows the
                // note without a log line.
                Assert.Equal(throws, log.Contains("the page of " + Example + " / ui-empty failed"));
            }
            finally
            {
                KyHub.Close();
                // Removing the temporary tab keeps it out of ExampleMod's row in later tests.
                KyHub.RemoveTab(Example, "ui-empty");
            }
        }

        [Fact]
        public void Contributed_prefabs_show_under_KY_Items_and_Materials_and_the_view_button_flips_list_and_grid()
        {
            // The path of FenriRo's BepInEx config file, which is read back to prove that the
            // chosen view was saved.
            string cfg = Path.Combine(_game.Folder, "BepInEx", "config", Fenriro + ".cfg");
            KyHub.Open(Fenriro, "ky-items");
            try
            {
                var texts = UiTree.Texts(HubHost.ViewRoot);
                Assert.Contains("Item  examplemod:gem", texts);
                Assert.Contains("Piece  examplemod:wall", texts);
                // "Example ore" is a material, so it shows only after the Materials tab is chosen.
                Assert.DoesNotContain("Example ore", texts);

                string log = _game.LogOf(() => _game.Type("click Grid view"));
                Assert.Contains("KyItemsTab: view Grid", log);
                // The choice must reach both the live setting and the saved cfg file.
                Assert.Equal(ItemsView.Grid, ModSettings.KyItemsView.Value);
                Assert.Contains("KY-Items View = Grid", File.ReadAllText(cfg));
                // Grid view shows the prefab name ExampleGem on a "fensaro-item-card" element
                // instead of the "Item  examplemod:gem" line.
                Assert.Contains("ExampleGem", UiTree.Texts(HubHost.ViewRoot));
                Assert.NotNull(HubHost.ViewRoot.Q("fensaro-item-card"));

                _game.Type("click List view");
                Assert.Equal(ItemsView.List, ModSettings.KyItemsView.Value);
                Assert.Contains("KY-Items View = List", File.ReadAllText(cfg));

                _game.Type("click Materials");
                texts = UiTree.Texts(HubHost.ViewRoot);
                Assert.Contains("Example ore", texts);
                Assert.Contains("Material  examplemod:ore", texts);
                // The gem is an item, so it leaves the view once Materials is selected.
                Assert.DoesNotContain("Example gem", texts);
            }
            finally
            {
                KyHub.Close();
            }
        }

        [Fact]
        public void A_group_page_or_panel_joins_its_settings_group_and_can_hide_its_sections()
        {
            try
            {
                KyHub.SetGroupPage(Fenriro, "General", () =>
                {
                    KyPage page = new KyPage();
                    // A section with an empty title holds a single value row.
                    page.Section("").Value("Shown by", "a test");
                    return page;
                });
                var texts = OpenGeneral();
                // Comparing positions in the text list checks the display order: the page's row
                // comes before the group's own entry HubKey.
                Assert.True(texts.IndexOf("Shown by") < texts.IndexOf("HubKey"), "the page goes above the entries");

                // The last argument picks the sections the panel hides; it returns true only for
                // "General", so the HubKey entry in that section disappears.
                KyHub.SetGroupPanel(Fenriro, "General", () => new Label("Own panel"), section => section == "General");
                texts = OpenGeneral();
                Assert.Contains("Own panel", texts);
                Assert.DoesNotContain("HubKey", texts);

                // RemoveGroupPanel returns true because a panel was registered, and after removal
                // the entries come back.
                Assert.True(KyHub.RemoveGroupPanel(Fenriro, "General"));
                texts = OpenGeneral();
                Assert.DoesNotContain("Own panel", texts);
                Assert.Contains("HubKey", texts);
            }
            finally
            {
                // This runs again when an assertion failed before the removal; its result is
                // ignored here.
                KyHub.RemoveGroupPanel(Fenriro, "General");
            }
        }

        // Opens the hub on FenriRo's Settings tab (it lands on the first group, General), reads it, closes it.
        private static System.Collections.Generic.List<string> OpenGeneral()
        {
            KyHub.Open(Fenriro, "settings");
            try
            {
                // PartId combines the settings tab with the group name, so this confirms the hub
                // landed on General.
                Assert.Equal(HubModel.PartId("settings", "General"), KyHub.Model.SelectedTab);
                return UiTree.Texts(HubHost.ViewRoot);
            }
            finally
            {
                KyHub.Close();
            }
        }
    }
}
