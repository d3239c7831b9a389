/*
 * Checks HubModel, which holds the hub's mods and their tabs. It covers which mods are accepted,
 * the order of mods and tabs, and the tab each mod remembers. It also covers the automatic tab for
 * a mod without tabs, and splitting one tab into part tabs that can be joined again.
 */
using System.Linq;
using FenriRo.Ui;
using Xunit;

namespace FenriRo.Tests.Ui
{
    public sealed class HubModelTests
    {
        private const string Forge = "com.kydldev.Forge";
        private const string Atlas = "com.kydldev.Atlas";

        [Fact]
        public void Mods_sort_by_title_and_tabs_by_order_with_General_first_and_DebugLog_last()
        {
            var model = new HubModel();
            int changes = 0;
            model.Changed += () => changes++;

            // Only com.kydldev. GUIDs are accepted, so this add returns false.
            Assert.False(model.AddMod("org.other.Mod", "Other"));
            model.AddMod(Forge, "forge");
            model.AddMod(Atlas, "Zeta");
            model.AddTab(Forge, "debug", "DebugLog", 0);
            model.AddTab(Forge, "b", "B", 5);
            model.AddTab(Forge, "a", "A", 5);
            model.AddTab(Forge, "general", "General", 9);
            model.AddTab(Forge, "first", "First", -1);
            int before = changes;
            // Adding the same tab again changes nothing, so Changed is not raised.
            model.AddTab(Forge, "a", "A", 5);

            Assert.Equal(before, changes);
            // Mods sort by title without regard to case, which puts forge before Zeta.
            Assert.Equal(new[] { Forge, Atlas }, model.ModGuids());
            // General goes first and DebugLog last, whatever their order numbers. The rest sort by
            // order, and equal orders keep the order they were added in (b before a).
            Assert.Equal(new[] { "general", "first", "b", "a", "debug" }, model.TabIds(Forge));
            // A mod with no tabs gets one automatic tab, titled Settings.
            Assert.Equal(new[] { HubModel.AutoTabId }, model.TabIds(Atlas));
            Assert.Equal("Settings", model.TabTitle(Atlas, HubModel.AutoTabId));
        }

        [Fact]
        public void Each_mod_comes_back_to_its_last_tab_and_a_removed_tab_gives_way_to_the_first()
        {
            var model = new HubModel();
            model.AddMod(Forge, "Forge");
            model.AddMod(Atlas, "Atlas");
            model.AddTab(Forge, "one", "One", 0);
            model.AddTab(Forge, "two", "Two", 1);

            Assert.True(model.Select(Forge, "two"));
            Assert.True(model.SelectMod(Atlas));
            // SelectTab works within the selected mod, and Atlas has no tab two, so the call is
            // refused.
            Assert.False(model.SelectTab("two"));
            Assert.True(model.SelectMod(Forge));
            // Going back to Forge restores the tab that was last selected there.
            Assert.Equal("two", model.SelectedTab);

            Assert.True(model.RemoveTab(Forge, "two"));
            // Removing the selected tab falls back to the mod's first tab. Removing the selected
            // mod moves the selection to the other mod and its automatic tab.
            Assert.Equal("one", model.SelectedTab);
            Assert.True(model.RemoveMod(Forge));
            Assert.Equal((Atlas, HubModel.AutoTabId), (model.SelectedMod, model.SelectedTab));
        }

        [Fact]
        public void A_split_tab_shows_one_tab_per_part_and_dissolves_back_to_one_tab()
        {
            var model = new HubModel();
            model.AddMod(Forge, "Forge");
            model.AddTab(Forge, "settings", "Settings", 0);
            model.AddTab(Forge, "items", "Items", 1);

            // Blank and repeated part names are dropped, leaving General, Audio and DebugLog.
            // These parts take the split tab's place before items, while the DebugLog part still
            // goes last.
            Assert.True(model.SplitTab(Forge, "settings", new[] { "General", "Audio", "", "Audio", "DebugLog" }));
            string general = HubModel.PartId("settings", "General");
            Assert.Equal(new[] { general, HubModel.PartId("settings", "Audio"), "items", HubModel.PartId("settings", "DebugLog") }, model.TabIds(Forge));
            // A part tab is titled with its part name.
            Assert.Equal("Audio", model.TabTitle(Forge, HubModel.PartId("settings", "Audio")));
            // The split tab's own id lands on its first part.
            Assert.True(model.Select(Forge, "settings"));
            Assert.Equal(general, model.SelectedTab);

            // Splitting into a single part undoes the split. The part that was selected is gone,
            // so the selection returns to the whole tab's id.
            model.SplitTab(Forge, "settings", new[] { "General" });
            Assert.Equal(new[] { "settings", "items" }, model.TabIds(Forge));
            Assert.Equal("settings", model.SelectedTab);
        }
    }
}
