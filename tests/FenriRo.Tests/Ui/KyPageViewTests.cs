/*
 * Checks KyPage, the chain of row builders a mod fills in, and KyPageView, which renders it and
 * rebuilds it on a timer. Some tests register a page in the hub and read it back. Others attach a
 * KyPageView.Host to KyUi.Root directly and advance time with EngineLoop.RunSeconds so the timer
 * fires. Builders close over local variables, so changing those variables between ticks changes
 * what the next build returns. The page's State decides whether a build updates texts in place or
 * replaces the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenriRo.Configuration;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Infrastructure;
using FenriRo.Presentation.Hub.Pages;
using FenriRo.Tests.Game;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace FenriRo.Tests.Ui
{
    [Collection("game")]
    public sealed class KyPageViewTests
    {
        private const string Example = "com.kydldev.ExampleMod";
        private readonly TheGame _game = TheGame.Instance;

        /// <summary>
        /// Arrays implement IList&lt;KyCell&gt;, so Cast only retypes each row array for the Table
        /// signature.
        /// </summary>
        private static IList<IList<KyCell>> Rows(params KyCell[][] rows) => rows.Cast<IList<KyCell>>().ToList();

        [Fact]
        public void A_mod_page_in_the_hub_shows_every_row_with_its_label_and_value()
        {
            var shown = new List<string>();
            Action<string, string> onShown = (mod, tab) => shown.Add(mod + "/" + tab);
            // The handler is attached before the page is opened so the showing is recorded, and it
            // is detached in finally.
            KyHub.TabShown += onShown;
            KyHub.AddPage(Example, "ui-rows", "Rows", () =>
            {
                KyPage page = new KyPage();
                // Each row kind is used once, and the expected list below names the text each one
                // should render.
                page.Section("Stats")
                    .Value("Speed", "7", "10")
                    .Columns("now", "max")
                    .Note("A note")
                    .Choice("Mode", new[] { new KyChoice("f", "Fast"), new KyChoice("s", "Slow") }, "s", null)
                    .Table(new[] { "Name", "Act" }, Rows(new[] { KyCell.Label("Wolf"), KyCell.Button("Tame", null) }))
                    .Toggle("Enabled", true, null)
                    .Slider("Volume", 0f, 1f, 0.5f, "0.0", null)
                    .TextBox("Nick", "Bob", 8, null)
                    .List("Drops", new[] { "Hide" })
                    .Button("Go", null)
                    .Hosted(() => new Label("Hosted"));
                return page;
            }, 5);
            try
            {
                Assert.True(KyHub.HasTab(Example, "ui-rows"));
                KyHub.Open(Example, "ui-rows");
                var texts = UiTree.Texts(HubHost.ViewRoot);
                string[] expected =
                {
                    "Page: ExampleMod / Rows", "Stats", "Speed", "7", "10", "now", "max", "A note", "Mode", "Slow  ▾",
                    "Name", "Act", "Wolf", "Tame", "Enabled", "Volume", "0.5", "Nick", "Bob", "Drops", "• Hide", "Go", "Hosted"
                };
                // Filtering to the expected texts and dropping repeats checks that every row
                // appears, in order, without depending on any extra texts or duplicate labels.
                Assert.Equal(expected, texts.Where(expected.Contains).Distinct());
                // Opening the page raised TabShown exactly once, with the mod id and tab id.
                Assert.Equal(new[] { Example + "/ui-rows" }, shown);
            }
            finally
            {
                KyHub.TabShown -= onShown;
                KyHub.Close();
                KyHub.RemoveTab(Example, "ui-rows");
            }
        }

        [Fact]
        public void A_page_button_made_by_a_timed_rebuild_logs_under_its_mod_and_its_debug_switch()
        {
            const string FenriRo = "com.kydldev.FenriRo";
            int builds = 0;
            KyHub.AddPage(FenriRo, "ui-timed", "Timed", () =>
            {
                builds++;
                KyPage page = new KyPage();
                page.Section("").Button("Polish", null);
                return page;
            }, 5, 1);
            try
            {
                KyHub.Open(FenriRo, "ui-timed");
                _game.Type("wait 2.5");
                // More than two builds after 2.5 seconds shows the page was rebuilt repeatedly
                // while it was open, so the button clicked next comes from a rebuilt page.
                Assert.True(builds > 2);
                // The verbose button line is written only while this switch is on, and the switch
                // is reset in finally because ModSettings are shared.
                ModSettings.DebugLog.Value = true;
                // The line carries the mod's short name in brackets and the "Ui:" tag, even though
                // the button came from a timed rebuild.
                Assert.Contains("[FenriRo] Ui: button 'Polish' pressed", _game.LogOf(() => _game.Type("click Polish")));
            }
            finally
            {
                ModSettings.DebugLog.Value = false;
                KyHub.Close();
                KyHub.RemoveTab(FenriRo, "ui-timed");
            }
        }

        [Fact]
        public void Table_texts_update_in_place_while_the_state_stays_and_the_page_is_rebuilt_when_it_changes()
        {
            string state = "a", cell = "1";
            // The host builds nothing until it is attached under KyUi.Root, as the failing-builder
            // test also shows.
            VisualElement host = KyPageView.Host(() =>
            {
                KyPage page = new KyPage { State = state };
                page.Section("").Table(new[] { "Count" }, Rows(new[] { KyCell.Label(cell) }));
                return page;
            }, 250);
            KyUi.Root.Add(host);
            try
            {
                VisualElement first = UiTree.Find(host, "1");
                cell = "2";
                EngineLoop.RunSeconds(0.3f);
                // The same element now shows "2", so a build with an unchanged State updated the
                // label text in place.
                Assert.Same(first, UiTree.Find(host, "2"));

                // A new State makes the next build replace the page, so the old label is detached
                // and its panel is null.
                state = "b";
                cell = "3";
                EngineLoop.RunSeconds(0.3f);
                VisualElement rebuilt = UiTree.Find(host, "3");
                Assert.NotNull(rebuilt);
                Assert.NotSame(first, rebuilt);
                Assert.Null(first.panel);
            }
            finally
            {
                host.RemoveFromHierarchy();
            }
        }

        [Fact]
        public void A_failing_builder_keeps_the_page_shown_and_a_page_builds_only_while_attached()
        {
            int builds = 0;
            bool fail = false;
            VisualElement host = KyPageView.Host(() =>
            {
                builds++;
                if (fail)
                {
                    throw new InvalidOperationException("broken");
                }
                // The State differs on every build, so each successful build replaces the whole
                // page.
                KyPage page = new KyPage { State = builds.ToString() };
                page.Section("").Note("build " + builds);
                return page;
            }, 100);
            KyUi.Root.Add(host);
            try
            {
                fail = true;
                // Worked example: the first build showed "build 1"; the next build increments the
                // counter and then throws, the error is logged, and "build 1" stays on screen.
                string log = _game.LogOf(() => EngineLoop.RunSeconds(0.3f));
                Assert.Contains("the page builder threw InvalidOperationException", log);
                Assert.Contains("build 1", UiTree.Texts(host));

                fail = false;
                // While the host is detached, 0.6 seconds of ticks must not run the builder at
                // all.
                host.RemoveFromHierarchy();
                int before = builds;
                EngineLoop.RunSeconds(0.6f);
                Assert.Equal(before, builds);
                KyUi.Root.Add(host);
                EngineLoop.RunSeconds(0.3f);
                // Re-attaching builds again, and the note shows the current counter.
                Assert.Contains("build " + builds, UiTree.Texts(host));
                Assert.True(builds > before);
            }
            finally
            {
                host.RemoveFromHierarchy();
            }
        }

        [Fact]
        public void A_table_button_with_a_confirm_asks_first_and_runs_on_yes()
        {
            int tamed = 0;
            VisualElement host = KyPageView.Host(() =>
            {
                KyPage page = new KyPage();
                // A null header list gives a table with no header row. The button text embeds the
                // count, so each redraw can be seen.
                page.Section("").Table(null, Rows(new[] { KyCell.Button("Tame (" + tamed + ")", () => tamed++).Confirm("Sure?", "Yes", "No") }));
                return page;
            }, 250);
            KyUi.Root.Add(host);
            try
            {
                UiTree.Click(host, "Tame (0)");
                // While the question is open, it and its two answers replace the page's content.
                Assert.Equal(new[] { "Sure?", "Yes", "No" }, UiTree.Texts(host));
                // "No" closes the question without running the action, so the row can be clicked
                // again.
                UiTree.Click(host, "No");
                UiTree.Click(host, "Tame (0)");
                // "Yes" runs the action once, taking tamed from 0 to 1.
                UiTree.Click(host, "Yes");
                Assert.Equal(1, tamed);
                // The click redraws the page at once, without waiting for the timer.
                Assert.Equal(new[] { "Tame (1)" }, UiTree.Texts(host));
            }
            finally
            {
                host.RemoveFromHierarchy();
            }
        }
    }
}
