/*
 * Drives the control panel through the shared game host as a player would: it types key presses
 * and clicks into TheGame and reads back a text dump of the screen. Do fails at once if a typed
 * line prints anything. Every test opens the hub itself. Each finally block cancels any key
 * capture and closes the hub, so the next test in the collection starts from a closed panel. Tests
 * that change a setting put it back first.
 */
using System.Collections.Generic;
using System.IO;
using FenriRo.Configuration;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Infrastructure;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace FenriRo.Tests.Game.Hub
{
    /// <summary>Jobs 2, 5-8 and 18: the hub as a player drives it in the host.</summary>
    [Collection("game")]
    public sealed class HubTests
    {
        /// <summary>
        /// One game instance is shared by all tests in the "game" collection, so any state changed
        /// here persists into later tests unless it is undone.
        /// </summary>
        private readonly TheGame _game = TheGame.Instance;

        private string Screen() => _game.Type("screen");

        /// <summary>
        /// Reads the plug-in's config file from the game folder, to see what a setting change wrote
        /// to disk.
        /// </summary>
        private string Cfg() => File.ReadAllText(Path.Combine(_game.Folder, "BepInEx", "config", "com.kydldev.FenriRo.cfg"));

        private void Do(params string[] lines)
        {
            foreach (string line in lines)
            {
                Assert.Equal("", _game.Type(line));
            }
        }

        /// <summary>
        /// CloseHub also runs after tests that have already closed the hub or never started a
        /// capture, so both calls must accept that state without failing.
        /// </summary>
        private static void CloseHub()
        {
            KeyCapture.Cancel("test over");
            HubHost.Close("test over");
        }

        [Fact]
        public void Job02_the_hub_key_opens_the_panel_with_title_mods_and_tabs_and_closes_it()
        {
            try
            {
                Do("press F6");
                string shown = Screen();
                foreach (string part in new[] { "Label \"FenriRo Control Panel\"", "Button \"ExampleMod\"", "Button \"FenriRo\"", "Button \"General\"", "Button \"DebugLog\"", "Label \"Page: " })
                {
                    Assert.Contains(part, shown);
                }
                Assert.DoesNotContain("[fenriro_", shown);
                Do("press F6");
                // The same key toggles, so the second F6 press removes the panel title from the
                // screen.
                Assert.DoesNotContain("Control Panel", Screen());
            }
            finally
            {
                CloseHub();
            }
        }

        [Fact]
        public void Job05_escape_closes_only_the_top_window_and_then_the_hub()
        {
            bool noteClosed = false;
            try
            {
                Do("press F6");
                // Opens a second window on top of the hub; the callback records when that window
                // is closed.
                KyUi.Open("com.kydldev.ExampleMod", "note", new Label("A note"), () => noteClosed = true);
                Assert.Contains("\"A note\"", Screen());
                // The first Escape closes only the note, which runs its close callback, and leaves
                // the hub open; the second Escape then closes the hub.
                Do("press Escape");
                Assert.True(noteClosed);
                Assert.True(HubHost.IsOpen);
                Assert.DoesNotContain("\"A note\"", Screen());
                Do("press Escape");
                Assert.False(HubHost.IsOpen);
            }
            finally
            {
                // Closing the note again here covers a failure that happened before Escape was
                // pressed.
                KyUi.Close("com.kydldev.ExampleMod", "note");
                CloseHub();
            }
        }

        [Fact]
        public void Job06_mod_and_tab_buttons_switch_the_page_and_each_mod_keeps_its_last_tab()
        {
            try
            {
                Do("press F6", "click ExampleMod");
                string example = Screen();
                // ExampleMod opens on its Example tab, and the DebugLog tab, which belongs to
                // FenriRo, is not offered for it.
                Assert.Contains("\"Page: ExampleMod / Example\"", example);
                Assert.DoesNotContain("Button \"DebugLog\"", example);
                Do("click FenriRo", "click DebugLog");
                Assert.Contains("\"Page: FenriRo / DebugLog\"", Screen());
                // Switching to ExampleMod and back must restore FenriRo's last tab, DebugLog,
                // rather than its first.
                Do("click ExampleMod", "click FenriRo");
                Assert.Contains("\"Page: FenriRo / DebugLog\"", Screen());
            }
            finally
            {
                // The remembered tab outlives the test in the shared game, so clicking General
                // makes later tests find FenriRo on General again.
                _game.Type("click General");
                CloseHub();
            }
        }

        [Fact]
        public void Job07_the_settings_pages_show_the_entries_and_a_toggle_writes_the_file()
        {
            try
            {
                Do("press F6", "click FenriRo", "click General");
                string general = Screen();
                // fensaro-key is the element that shows the bound hub key; clicking it starts a
                // key capture, as the rebinding test relies on.
                foreach (string part in new[] { "\"HubKey\"", "Button #fensaro-key \"F6\"", "\"Hub Gamepad Combo\"", "\"KY-Items View\"" })
                {
                    Assert.Contains(part, general);
                }
                Do("click DebugLog");
                // LogOf collects the log lines written while the click runs, so the ConfigPage
                // line can be matched below.
                string log = _game.LogOf(() => Do("click Enable"));
                Assert.True(ModSettings.DebugLog.Value);
                // The click must reach both the in-memory setting and the file on disk.
                Assert.Contains("Enable = true", Cfg());
                Assert.Contains("ConfigPage: DebugLog / Enable = true", log);
            }
            finally
            {
                // The setting is reset in code, not by clicking, so cleanup works whatever page a
                // failure left open.
                ModSettings.DebugLog.Value = false;
                _game.Type("click General");
                CloseHub();
            }
        }

        [Fact]
        public void Job08_the_hub_key_is_rebound_by_pressing_a_key_and_escape_cancels()
        {
            try
            {
                Do("press F6", "click FenriRo", "click General", "click F6");
                // Clicking the key button, whose label is the current key F6, puts it into capture
                // mode.
                Assert.Contains("Press a key...", Screen());
                // Escape belongs to the capture: the setting stays and the hub stays open.
                Do("press Escape");
                Assert.True(HubHost.IsOpen);
                Assert.Equal(KeyCode.F6, ModSettings.HubKey.Value);
                Assert.Contains("Button #fensaro-key \"F6\"", Screen());

                // Clicking the button and then pressing F7 ends the capture, stores F7, saves it
                // to the file and logs the change.
                string log = _game.LogOf(() => Do("click F6", "press F7"));
                Assert.Equal(KeyCode.F7, ModSettings.HubKey.Value);
                Assert.Contains("HubKey = F7", Cfg());
                Assert.Contains("Config: HubKey = F7", log);
                // After rebinding, only F7 toggles the hub. F6 leaves it open, F7 closes it, F6
                // keeps it closed and F7 opens it again.
                Do("press F6");
                Assert.True(HubHost.IsOpen);
                Do("press F7");
                Assert.False(HubHost.IsOpen);
                Do("press F6");
                Assert.False(HubHost.IsOpen);
                Do("press F7");
                Assert.True(HubHost.IsOpen);

                // The captured key does not also reach the hub in the frame the capture ends.
                Do("click F7", "press F6");
                // Had the captured F6 also reached the hub, the hub would now be closed, so IsOpen
                // staying true shows the press was consumed.
                Assert.Equal(KeyCode.F6, ModSettings.HubKey.Value);
                Assert.True(HubHost.IsOpen);
            }
            finally
            {
                // Puts the hub key back to F6, which the other tests press to open the hub.
                ModSettings.HubKey.Value = KeyCode.F6;
                CloseHub();
            }
        }

        [Fact]
        public void Job18_player_input_is_held_while_the_hub_is_open()
        {
            // A non-zero scroll and a hidden cursor give a baseline the open hub must change.
            // While the hub is open, text input counts as visible, scroll reads 0 and the cursor
            // shows. Closing the hub gives the scroll value back.
            ZInput.instance.m_mouseScrollWheel = 1f;
            Cursor.visible = false;
            try
            {
                Assert.False(TextInput.IsVisible());
                Do("press F6");
                Assert.True(TextInput.IsVisible());
                Assert.Equal(0f, ZInput.GetMouseScrollWheel());
                Assert.True(Cursor.visible);
                Do("press F6");
                Assert.False(TextInput.IsVisible());
                Assert.Equal(1f, ZInput.GetMouseScrollWheel());
            }
            finally
            {
                // Resets the scroll field set above so later tests read no scroll.
                ZInput.instance.m_mouseScrollWheel = 0f;
                CloseHub();
            }
        }

        [Theory]
        [InlineData("console")]
        [InlineData("chat")]
        [InlineData("menu")]
        public void The_hub_key_does_not_open_the_hub_while_the_console_chat_or_menu_is_open(string what)
        {
            // Sets the game field that marks the chosen overlay as showing, so F6 arrives while
            // that overlay is open.
            void Set(bool on)
            {
                if (what == "console") global::Console.instance.m_visible = on;
                else if (what == "chat") Chat.instance.m_focused = on;
                else Menu.instance.m_visible = on;
            }
            Set(true);
            try
            {
                Do("press F6");
                Assert.False(HubHost.IsOpen);
            }
            finally
            {
                Set(false);
                CloseHub();
            }
        }

        [Fact]
        public void A_shortcut_capture_keeps_listening_through_a_lone_modifier()
        {
            KeyCode main = KeyCode.None;
            List<KeyCode> mods = null;
            // Begins a capture with its first argument true, the shortcut form; the callback
            // stores the main key and modifier list it reports.
            KeyCapture.Begin(true, (k, m) => { main = k; mods = m; }, null);
            try
            {
                // Shift alone is only a modifier, so the capture stays active; Shift with K
                // completes it, giving K as the key and Shift as its only modifier.
                Do("press LeftShift");
                Assert.True(KeyCapture.Active);
                Do("press LeftShift+K");
                Assert.False(KeyCapture.Active);
                Assert.Equal(KeyCode.K, main);
                Assert.Equal(new[] { KeyCode.LeftShift }, mods);
            }
            finally
            {
                KeyCapture.Cancel("test over");
            }
        }
    }
}
