/*
 * Presses gamepad inputs through the shared game host, then checks the hub's open state, the mod
 * and tab selected in KyHub.Model, and the position of the focus ring element. Each test opens the
 * hub with the three-button combo. In finally it closes the hub and turns gamepad mode off, so
 * later tests in the game collection start from a closed hub. The shoulder test also restores the
 * page it found, because the selection lives in a shared static model.
 */
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Infrastructure;
using FenriRo.Ui;
using UnityEngine.UIElements;
using Xunit;

namespace FenriRo.Tests.Game.Pad
{
    /// <summary>Jobs 3 and 4: the hub on a gamepad, pressed through the host as a player does.</summary>
    [Collection("game")]
    public sealed class HubPadTests
    {
        /// <summary>
        /// Left trigger, left bumper and Back pressed together; each typed combo toggles the hub
        /// open or closed.
        /// </summary>
        private const string Combo = "press JoyLTrigger+JoyLBumper+JoyBack";
        private readonly TheGame _game = TheGame.Instance;

        [Fact]
        public void The_combo_toggles_the_hub_without_stepping_a_tab_or_mod()
        {
            HubHost.Close("test");
            try
            {
                _game.Type(Combo);
                Assert.True(HubHost.IsOpen);
                _game.Type(Combo);
                Assert.False(HubHost.IsOpen);
                // The page is read while the hub is closed, so the reopen can be compared with it:
                // had releasing LT or LB counted as a shoulder press, the mod or tab would differ.
                string page = KyHub.Model.SelectedMod + "/" + KyHub.Model.SelectedTab;
                // LT and LB come up right after the combo: that release steps neither a mod nor a tab.
                _game.Type(Combo);
                Assert.True(HubHost.IsOpen);
                Assert.Equal(page, KyHub.Model.SelectedMod + "/" + KyHub.Model.SelectedTab);
            }
            finally
            {
                HubHost.Close("test");
                // Gamepad mode is turned off again so later tests do not run with it on.
                ZInput.SetGamepadActive(false);
            }
        }

        [Fact]
        public void The_d_pad_moves_the_focus_ring_and_A_picks()
        {
            _game.Type(Combo);
            try
            {
                // The first control is the topmost: the window's close X.
                Assert.Equal("Button 'X'", HubPad.FocusText());
                VisualElement ring = UiKit.Root.Q("fensaro-pad-ring");
                // In UI Toolkit worldBound.y grows downwards, so moving the focus down must raise
                // it and the stick up must lower it again.
                float top = ring.worldBound.y;
                _game.Type("press JoyDPadDown");
                float down = ring.worldBound.y;
                Assert.True(down > top, "the ring follows the focus down");
                _game.Type("press JoyLStickUp");
                Assert.True(ring.worldBound.y < down, "the left stick moves it too");
                // Reopened, the focus starts on the X again, and A presses it.
                _game.Type(Combo);
                _game.Type(Combo);
                _game.Type("press JoyButtonA");
                Assert.False(HubHost.IsOpen);
            }
            finally
            {
                HubHost.Close("test");
                ZInput.SetGamepadActive(false);
            }
        }

        [Fact]
        public void Shoulders_switch_tabs_and_mods_and_B_closes()
        {
            _game.Type(Combo);
            string mod = KyHub.Model.SelectedMod, tab = KyHub.Model.SelectedTab;
            try
            {
                string general = HubModel.PartId("settings", "General");
                // Starting from the General tab of the settings part gives a known page. RBumper
                // steps to the next tab, KY-Items; LBumper steps back to General; RTrigger moves
                // on to the next mod.
                KyHub.Model.Select("com.kydldev.FenriRo", general);
                _game.Type("press JoyRBumper");
                Assert.Contains("Page: FenriRo / KY-Items", _game.Type("screen"));
                _game.Type("press JoyLBumper");
                Assert.Equal(general, KyHub.Model.SelectedTab);
                _game.Type("press JoyRTrigger");
                Assert.Contains("Page: ExampleMod / ", _game.Type("screen"));
                _game.Type("press JoyButtonB");
                Assert.False(HubHost.IsOpen);
            }
            finally
            {
                HubHost.Close("test");
                // The mod and tab saved before the test are selected again whatever the asserts
                // did.
                KyHub.Model.Select(mod, tab);
                ZInput.SetGamepadActive(false);
            }
        }
    }
}
