/*
 * Runs the hub's config page against a live game session. Entries are bound in a fresh ConfigFile
 * and drawn as controls, which the tests find by their label and describe by element name and
 * text. The tests cover which control each entry type gets, the hidden, read-only and admin-only
 * locks, writing values back and saving the file, embedding chosen sections, and parsing typed
 * numbers. Pages that need polling or input are first added under KyUi.Root, then removed in
 * finally so later tests start from a clean root.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using FenriRo.Common;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Presentation.Hub.Pages;
using FenriRo.Tests.Game;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace FenriRo.Tests.Ui
{
    /// <summary>
    /// Being in the game collection means these tests do not run in parallel with other tests that
    /// share the same game instance.
    /// </summary>
    [Collection("game")]
    public sealed class ConfigPageTests
    {
        private readonly TheGame _game = TheGame.Instance;

        /// <summary>
        /// Each test gets its own file in the game folder, named with a new GUID, so bindings and
        /// saved values never mix between tests.
        /// </summary>
        private ConfigFile NewFile() => new ConfigFile(Path.Combine(_game.Folder, "ui-" + Guid.NewGuid().ToString("N") + ".cfg"), true);

        /// <summary>
        /// Wraps a tag in a description with empty text and no acceptable values, so the page can
        /// read the lock flags from the entry's tags.
        /// </summary>
        private static ConfigDescription Tagged(ConfigurationManagerAttributes tag) => new ConfigDescription("", null, tag);

        // The control shown for an entry: the toggle that carries the key, or what stands right of the key's label.
        private static VisualElement ControlOf(VisualElement page, string key)
        {
            // Takes the first label whose text equals the key, so a key must not also appear as
            // other label text on the page. Without such a label the result is null.
            VisualElement name = UiTree.All(page).FirstOrDefault(e => e is Label && UiDevice.TextOf(e) == key);
            // A toggle holds its own label, so the toggle itself is the control. Otherwise the
            // control is the label's sibling at index 1 of its row.
            return name == null ? null : name.parent.name == "fensaro-toggle" ? name.parent : name.parent[1];
        }

        /// <summary>
        /// Joins the element name and its text, leaving out empty parts. A text field named
        /// fensaro-text that holds 2 reads as fensaro-text 2, while a locked value shown as plain
        /// text reads as just 2.
        /// </summary>
        private static string Describe(VisualElement control) =>
            string.Join(" ", new[] { control.name, UiDevice.TextOf(control) }.Where(s => !string.IsNullOrEmpty(s)));

        /// <summary>
        /// The cases show the mapping. A bool gets a toggle and a ranged int gets a slider. Free
        /// numbers and text get a text field. Enums and listed values get a button with the value
        /// and ▾. A colour gets a colour field, and a key or shortcut gets a key field that shows
        /// modifiers first.
        /// </summary>
        [Theory]
        [InlineData("Toggle", "fensaro-toggle")]
        [InlineData("Range", "fensaro-slider")]
        [InlineData("Number", "fensaro-text 1.5")]
        [InlineData("Text", "fensaro-text hello")]
        [InlineData("Enum", "Friday  ▾")]
        [InlineData("Listed", "b  ▾")]
        [InlineData("Colour", "fensaro-color")]
        [InlineData("Key", "fensaro-key 7")]
        [InlineData("Shortcut", "fensaro-key LeftControl + K")]
        public void Each_entry_gets_the_control_its_type_and_acceptable_values_call_for(string key, string control)
        {
            ConfigFile file = NewFile();
            file.Bind("Kinds", "Toggle", true, "");
            file.Bind("Kinds", "Range", 3, new ConfigDescription("", new AcceptableValueRange<int>(0, 10)));
            file.Bind("Kinds", "Number", 1.5f, "");
            file.Bind("Kinds", "Text", "hello", "");
            file.Bind("Kinds", "Enum", DayOfWeek.Friday, "");
            file.Bind("Kinds", "Listed", "b", new ConfigDescription("", new AcceptableValueList<string>("a", "b")));
            file.Bind("Kinds", "Colour", new Color(1f, 0f, 0f, 1f), "");
            file.Bind("Kinds", "Key", KeyCode.Alpha7, "");
            file.Bind("Kinds", "Shortcut", new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl), "");
            using var page = new ConfigPage(file);

            Assert.Equal(control, Describe(ControlOf(page.Root, key)));
        }

        [Fact]
        public void Hidden_entries_are_left_out_and_read_only_ones_are_locked_until_the_tag_changes()
        {
            ConfigFile file = NewFile();
            file.Bind("Locks", "Hidden", 1, Tagged(new ConfigurationManagerAttributes { Browsable = false }));
            var fixedTag = new ConfigurationManagerAttributes { ReadOnly = true };
            file.Bind("Locks", "Fixed", 2, Tagged(fixedTag));
            using var page = new ConfigPage(file);
            // Attached under the UI root so the page stays live while the engine loop runs.
            KyUi.Root.Add(page.Root);
            try
            {
                Assert.DoesNotContain("Hidden", UiTree.Texts(page.Root));
                // The read-only entry shows its value as plain text, with no field, and the page
                // adds a note that the server sets it.
                Assert.Equal("2", Describe(ControlOf(page.Root, "Fixed")));
                Assert.Contains("Set by the server: only an admin can change this.", UiTree.Texts(page.Root));

                // The page polls the locks, so it redraws when a tag flips without a setting changing.
                fixedTag.ReadOnly = false;
                // Running 0.3 seconds of engine time lets the poll notice the flipped tag and turn
                // the value into an editable field.
                EngineLoop.RunSeconds(0.3f);
                Assert.Equal("fensaro-text 2", Describe(ControlOf(page.Root, "Fixed")));
            }
            finally
            {
                page.Root.RemoveFromHierarchy();
            }
        }

        /// <summary>
        /// Harmony prefix for ZNet.IsServer. It sets the result to false and returns false, which
        /// skips the patched method's body, so this peer acts as a client.
        /// </summary>
        private static bool NotServer(ref bool __result)
        {
            __result = false;
            return false;
        }

        [Theory]
        [InlineData(true, "fensaro-text 3")]
        [InlineData(false, "3")]
        public void Admin_only_entries_are_locked_unless_this_peer_is_the_server(bool server, string control)
        {
            ConfigFile file = NewFile();
            file.Bind("Locks", "Admin", 3, Tagged(new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The patch is applied only in the client case and removed in finally, so later tests
            // see the unpatched IsServer.
            var harmony = new Harmony("tests.ui.client");
            if (!server)
            {
                harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.IsServer)), new HarmonyMethod(typeof(ConfigPageTests), nameof(NotServer)));
            }
            try
            {
                using var page = new ConfigPage(file);
                Assert.Equal(control, Describe(ControlOf(page.Root, "Admin")));
                // Only a peer that is not the server sees the admin-only note.
                Assert.Equal(!server, UiTree.Texts(page.Root).Contains("Admin only: only the host / an admin can change this."));
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }
        }

        [Fact]
        public void A_dropdown_a_number_field_and_a_slider_write_their_entry_and_the_file_is_saved()
        {
            ConfigFile file = NewFile();
            var day = file.Bind("Write", "Day", DayOfWeek.Monday, "");
            var number = file.Bind("Write", "Number", 1.5f, "");
            var range = file.Bind("Write", "Range", 3, new ConfigDescription("", new AcceptableValueRange<int>(0, 10)));
            using var page = new ConfigPage(file);
            KyUi.Root.Add(page.Root);
            try
            {
                // Clicking the enum's button opens a dropdown under the UI root, and the Friday
                // item is then clicked there.
                Assert.True(UiDevice.Click(ControlOf(page.Root, "Day")));
                UiTree.Click(KyUi.Root.Q("fensaro-dropdown"), "Friday");
                var field = (TextField)ControlOf(page.Root, "Number");
                // 2,25 is read with the comma as the decimal point and is written. 2,2x does not
                // parse, so 2.25 stays in place.
                field.value = "2,25";
                field.value = "2,2x";
                // Typed past the range's end and confirmed with Return: the slider clamps it.
                Assert.True(UiDevice.Click(ControlOf(page.Root, "Range").Q<TextField>()));
                // The typed 9 joins the 3 already shown, which gives a value past 10.
                UiDevice.Type("9");
                UiDevice.Key(KeyCode.Return);

                Assert.Equal((DayOfWeek.Friday, 2.25f, 10), (day.Value, number.Value, range.Value));
                // The file is read without calling Save, so each write must already have saved it.
                string saved = File.ReadAllText(file.ConfigFilePath);
                foreach (string line in new[] { "Day = Friday", "Number = 2.25", "Range = 10" })
                {
                    Assert.Contains(line, saved);
                }
            }
            finally
            {
                page.Root.RemoveFromHierarchy();
            }
        }

        [Fact]
        public void Embedded_entries_show_the_asked_sections_and_follow_outside_changes_for_one_attach()
        {
            // A null file gives no element rather than an empty one.
            Assert.Null(KyHub.ConfigEntries(null));
            ConfigFile file = NewFile();
            var walk = file.Bind("Speed", "Walk", 2, "");
            file.Bind("Other", "Elsewhere", true, "");
            // Only the Speed section is asked for, so the entry in Other must not appear.
            VisualElement root = KyHub.ConfigEntries(file, "Speed");
            KyUi.Root.Add(root);
            try
            {
                Assert.DoesNotContain("Elsewhere", UiTree.Texts(root));
                walk.Value = 5;
                // The change made outside the page is picked up by the poll within 0.3 seconds of
                // engine time.
                EngineLoop.RunSeconds(0.3f);
                Assert.Equal("fensaro-text 5", Describe(ControlOf(root, "Walk")));

                // Detached, the editor is disposed: shown again, it no longer follows the file.
                root.RemoveFromHierarchy();
                walk.Value = 9;
                KyUi.Root.Add(root);
                EngineLoop.RunSeconds(0.3f);
                Assert.Equal("fensaro-text 5", Describe(ControlOf(root, "Walk")));
            }
            finally
            {
                root.RemoveFromHierarchy();
            }
        }

        /// <summary>
        /// Parsing follows the exact type. Ints refuse decimals and values past the int range,
        /// which long accepts. Floats take a comma as the decimal point but refuse values that
        /// overflow float. Double refuses NaN, and a non-number type gives null.
        /// </summary>
        [Theory]
        [InlineData(typeof(int), " -12 ", -12)]
        [InlineData(typeof(int), "2,5", null)]
        [InlineData(typeof(int), "3000000000", null)]
        [InlineData(typeof(long), "3000000000", 3000000000L)]
        [InlineData(typeof(float), "2,5", 2.5f)]
        [InlineData(typeof(float), "1e39", null)]
        [InlineData(typeof(double), "NaN", null)]
        [InlineData(typeof(string), "5", null)]
        public void Typed_numbers_are_read_for_their_type_or_refused(Type type, string text, object value)
        {
            Assert.Equal(value, ConfigControlMap.Parse(type, text));
        }
    }
}
