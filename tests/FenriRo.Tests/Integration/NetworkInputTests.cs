/*
 * Checks the server-sync and gamepad helpers in the running game. The sync tests let one process
 * play both sides: they register a ConfigSync, pack the server's values, set
 * ConfigSync.ActAsClient, and feed the package back through Receive. Their finally blocks reset
 * the static client and admin flags. The pad tests hold or press Unity key codes and run single
 * frames through EngineLoop, reading ZInput as the game would. The combo is bound once, lazily,
 * and set back to "None" after each use.
 */
using System;
using BepInEx.Configuration;
using FenriRo.Common;
using FenriRo.Configuration;
using FenriRo.ServerSync;
using FenriRo.Tests.Game;
using UnityEngine;
using Xunit;

namespace FenriRo.Tests.Integration
{
    /// <summary>Jobs 16, 17 and 41: server-decided settings and claimed gamepad buttons.</summary>
    [Collection("game")]
    public sealed class NetworkInputTests
    {
        /// <summary>
        /// Lazy, so the entry is bound on first use and one KyPadCombo is shared by every test in
        /// this class.
        /// </summary>
        private static readonly Lazy<KyPadCombo> Combo = new Lazy<KyPadCombo>(() => KyPadCombo.Bind(Fresh.Config, "Controls", "Integ Combo", "None", "Integration combo"));
        /// <summary>
        /// The claim's condition returns this; the test turns it off to see the button handed back.
        /// </summary>
        private static bool _claimOn;
        private readonly TheGame _game = TheGame.Instance;

        [Fact]
        public void A_shared_entry_takes_the_servers_value_and_stays_locked_on_a_client()
        {
            ConfigSync sync = KyNetwork.Register(Fresh.Mod, "IntegTests", "1.2.0", KyNetworkLevel.Minimum);
            // A second Register with the same mod GUID returns the first sync; the assert below
            // shows its version and level were kept.
            Assert.Same(sync, KyNetwork.Register(Fresh.Mod, "Other", "9.9.9", KyNetworkLevel.None));
            // Minimum level means locked, mod required, and the given version as the minimum.
            Assert.Equal((true, true, "1.2.0"), (sync.IsLocked, sync.ModRequired, sync.MinimumRequiredVersion));
            ConfigEntry<int> speed = KyNetwork.Share(sync, Fresh.Config.Bind("Net", "Speed", 5));
            speed.Value = 7;
            // Packed while still acting as server, holding the value 7.
            ZPackage fromServer = sync.PackValues();
            try
            {
                ConfigSync.ActAsClient = true;
                speed.Value = 3;
                // As a client, the received 7 replaces the local 3, and a later local set of 1 is
                // not kept.
                sync.Receive(0, fromServer);
                Assert.Equal(7, speed.Value);
                speed.Value = 1;
                Assert.Equal(7, speed.Value);
            }
            finally
            {
                ConfigSync.ActAsClient = false;
                ConfigSync.LocalIsAdmin = false;
            }
        }

        [Fact]
        public void Only_entries_tagged_admin_only_are_shared()
        {
            ConfigEntry<bool> god = Fresh.Config.Bind("Admin", "God", false, new ConfigDescription("", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ConfigEntry<bool> hints = Fresh.Config.Bind("Client", "Hints", true);
            ConfigSync sync = KyNetwork.Register("com.kydldev.IntegAdmin", "IntegAdmin", "1.0.0", KyNetworkLevel.None);
            // Of the two entries only the one marked IsAdminOnly is shared, so the count is 1.
            Assert.Equal(1, KyNetwork.ShareAdminOnly(sync, Fresh.Config));
            ZPackage fromServer = sync.PackValues();
            try
            {
                ConfigSync.ActAsClient = true;
                sync.Receive(0, fromServer);
                god.Value = true;
                hints.Value = false;
                // god stays locked at the server's false, while the unshared hints simply takes
                // the local false.
                Assert.Equal((false, false), (god.Value, hints.Value));
            }
            finally
            {
                ConfigSync.ActAsClient = false;
                ConfigSync.LocalIsAdmin = false;
                // hints is set back to its default because the config file is shared with other
                // tests.
                hints.Value = true;
            }
        }

        [Fact]
        public void A_claimed_pad_button_reads_as_not_pressed_while_the_claim_holds()
        {
            _claimOn = true;
            // JoystickButton3 is held for the whole test, so any not-pressed reading comes from
            // the claim.
            Input.Hold(KeyCode.JoystickButton3);
            try
            {
                string log = _game.LogOf(() =>
                {
                    KyPadMask.Add("JoyButtonY", () => _claimOn, "integration test");
                    // A frame runs after each change to the claim before ZInput is read, since the
                    // asserts expect the change only after the frame.
                    EngineLoop.RunFrame();
                    Assert.False(ZInput.GetButton("JoyButtonY"));
                    // Another game button on the same pad control reads as not pressed too.
                    Assert.False(ZInput.GetButton("JoyBuildMenu"));
                    // RealHeld still reports the held button beneath the claim.
                    Assert.True(KyPadMask.RealHeld("JoyButtonY"));
                    _claimOn = false;
                    EngineLoop.RunFrame();
                    Assert.True(ZInput.GetButton("JoyButtonY"));
                });
                Assert.True(Fresh.Logged(log, "Info", "KyPadMask: JoyButtonY claimed (integration test)"));
                Assert.True(Fresh.Logged(log, "Info", "KyPadMask: JoyButtonY given back to the game (integration test)"));
            }
            finally
            {
                _claimOn = false;
                Input.Release(KeyCode.JoystickButton3);
            }
        }

        [Theory]
        [InlineData(true, true, false)]
        [InlineData(false, false, true)]
        public void A_combo_fires_and_hides_its_last_button_only_while_its_first_is_held(bool holdFirst, bool comboDown, bool gameDown)
        {
            KyPadCombo combo = Combo.Value;
            combo.Setting.Value = "JoyRBumper+JoyButtonB";
            // Both start opposite to the expected values, so the assert passes only if the probe
            // really ran.
            bool down = !comboDown, game = !gameDown;
            Action probe = () =>
            {
                down = combo.Down();
                game = ZInput.GetButtonDown("JoyButtonB");
            };
            if (holdFirst)
            {
                // The holdFirst case also holds JoystickButton5; both cases press JoystickButton1
                // for the same frame.
                Input.Hold(KeyCode.JoystickButton5);
            }
            Input.Press(KeyCode.JoystickButton1);
            // The probe reads after the frame's update, when the combo and the game have both seen
            // the press.
            EngineLoop.AfterUpdate += probe;
            try
            {
                EngineLoop.RunFrame();
            }
            finally
            {
                EngineLoop.AfterUpdate -= probe;
                // Released in both cases; releasing a key that was not held is also done here.
                Input.Release(KeyCode.JoystickButton5);
                // Set back to "None", the value it was bound with.
                combo.Setting.Value = "None";
            }
            Assert.Equal((comboDown, gameDown), (down, game));
        }

        [Fact]
        public void A_combo_that_clashes_with_the_hub_combo_is_warned_about()
        {
            // Copying the hub combo's value creates the clash; the warning names the hub setting
            // first.
            string log = _game.LogOf(() => Combo.Value.Setting.Value = ModSettings.HubPadCombo.Value);
            Combo.Value.Setting.Value = "None";
            Assert.True(Fresh.Logged(log, "Warning", "KyPadCombo: gamepad combo clash - FenriRo/General/Hub Gamepad Combo and "));
        }
    }
}
