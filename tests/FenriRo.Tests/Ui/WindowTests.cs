/*
 * Checks KyUi windows, which are keyed by mod id and window id. Open attaches the content under
 * KyUi.Root and takes part of UiInputLock, and closing the last window brings the lock count back
 * to zero. The tests cover replacing a window that has the same id, raising a window by click so
 * Escape closes it first, builders that fail, blank ids, and controls that log under the mod they
 * were built for. Each test closes what it opened, so AnyOpen is false for the next one.
 */
using System;
using System.Collections.Generic;
using FenriRo.Common;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Tests.Game;
using FenriRo.Ui;
using UnityEngine.UIElements;
using Xunit;

namespace FenriRo.Tests.Ui
{
    [Collection("game")]
    public sealed class WindowTests
    {
        private const string Mod = "com.kydldev.ExampleMod";
        private readonly TheGame _game = TheGame.Instance;

        [Fact]
        public void Opening_the_same_id_again_replaces_the_window_and_runs_the_old_ones_onClosed()
        {
            var closed = new List<string>();
            var first = new VisualElement();
            var second = new VisualElement();
            // This overload takes a finished element plus an onClosed callback.
            KyUi.Open(Mod, "tool", first, () => closed.Add("first"));
            Assert.True(KyUi.IsOpen(Mod, "tool"));
            // An open window holds the input lock.
            Assert.True(UiInputLock.Count > 0);

            // The padded " tool " counts as the same id as "tool", so this builder overload
            // replaces the first window.
            KyWindow window = KyUi.Open(Mod, " tool ", () => second, () => closed.Add("second"));
            // The replacement runs the old window's onClosed once and detaches its content before
            // showing the new one.
            Assert.Equal(new[] { "first" }, closed);
            Assert.Null(first.parent);
            Assert.Same(KyUi.Root, second.parent);

            window.Close();
            Assert.Equal(new[] { "first", "second" }, closed);
            Assert.Null(second.parent);
            Assert.False(KyUi.AnyOpen);
            // With no window left open, the lock count returns to zero.
            Assert.Equal(0, UiInputLock.Count);
        }

        [Fact]
        public void A_click_brings_a_window_to_the_top_where_Escape_closes_it_first()
        {
            var below = new Label("Below");
            var above = new Label("Above");
            KyUi.Open(Mod, "below", below);
            KyUi.Open(Mod, "above", above);
            try
            {
                // Clicking the lower window raises it, so the first Escape closes it even though
                // it was opened first.
                Assert.True(UiDevice.Click(below));
                _game.Type("press Escape");
                Assert.False(KyUi.IsOpen(Mod, "below"));
                Assert.True(KyUi.IsOpen(Mod, "above"));
                _game.Type("press Escape");
                Assert.False(KyUi.AnyOpen);
            }
            finally
            {
                // These calls undo the openings if an assertion failed before Escape closed both
                // windows.
                KyUi.Close(Mod, "below");
                KyUi.Close(Mod, "above");
            }
        }

        [Fact]
        public void A_failing_builder_or_a_blank_id_opens_no_window()
        {
            string log = _game.LogOf(() =>
            {
                // A throwing builder makes Open return null and log the builder's exception type
                // and message.
                Assert.Null(KyUi.Open(Mod, "broken", () => throw new InvalidOperationException("no")));
                // A blank id is refused as well.
                Assert.Null(KyUi.Open(Mod, " ", new VisualElement()));
            });
            Assert.Contains("the window builder of '" + Mod + "' / 'broken' threw InvalidOperationException: no", log);
            Assert.False(KyUi.AnyOpen);
        }

        [Fact]
        public void A_control_built_for_a_mod_logs_its_lines_under_the_mods_name_and_its_debug_switch()
        {
            // Within ties the button built inside it to the mod, and the click happens after
            // Within has returned.
            Button button = UiLog.Within(Mod, () => UiControls.Button("Warn", () =>
            {
                UiLog.Warn("the tool broke");
                UiLog.Verbose("a detail");
            }));
            string log = _game.LogOf(() => UiDevice.Click(button));
            // The warning carries the mod's title in brackets.
            Assert.Contains("[ExampleMod] the tool broke", log);
            // ExampleMod has no DebugLog/Enable switch that is on, so its verbose lines stay out.
            Assert.DoesNotContain("a detail", log);
        }
    }
}
