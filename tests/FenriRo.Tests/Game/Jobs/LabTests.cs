/*
 * Drives the plug-in's lab hooks by typing commands into the shared game instance, then checks the
 * printed reply and the captured log. The self-test needs the hub to have been opened once, so it
 * opens and closes the hub first. The error counter treats the bare lab command as the point where
 * counts restart. A failed probe must log its failure and also leave a flight dump file whose name
 * is built from the test id and result.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FenriRo.Tests.Game.Jobs
{
    /// <summary>Jobs 45-48: the plug-in's test hooks run by the host's stand-in of the outside test lab.</summary>
    [Collection("game")]
    public sealed class LabTests
    {
        private readonly TheGame _game = TheGame.Instance;

        [Fact]
        public void The_self_test_runs_every_check_and_passes_once_the_hub_was_opened()
        {
            // Pressing F6 and then Escape opens the hub once and shuts it again, which the
            // self-test's hub checks need.
            _game.Type("press F6");
            _game.Type("press Escape");
            string printed = null;
            string log = _game.LogOf(() => printed = _game.Type("lab kc.selftest"));
            // The reply counts nine passed and none skipped, and each named check must also show
            // its own PASS line in the log.
            Assert.Equal("PASS: 9 passed, 0 skipped", printed);
            foreach (string check in new[] { "Startup_ConfigBound", "Startup_FontsLoaded", "World_FontsLoaded", "Startup_KC01_OneUiRoot",
                "World_KC02_HubRowOne", "World_KC03_HubTabs", "World_KC04_KyItemsCount", "World_KC05_KyUiWindow", "World_PlayerPresent" })
            {
                Assert.Contains("TestLab self-test " + check + " -> PASS", log);
            }
            Assert.Contains("[Info:DrakesTestLab] Test kc.selftest: Passed", log);
        }

        [Fact]
        public void A_mods_errors_count_from_the_mark_until_the_lab_resets()
        {
            _game.Type("lab kc.errorMark");
            // An exception of the example mod, as Unity reports it.
            Debug.LogError("NullReferenceException: no gem\nExampleMod.ExampleMod.Contribute ()");
            // The second line of the Unity message is folded into the first error as " at ...",
            // after the log source tag.
            Assert.Equal("errors 1; first: [Error:Unity Log] NullReferenceException: no gem at ExampleMod.ExampleMod.Contribute ()", _game.Type("lab kc.errorsThisTest"));
            // A new run: the lab's reset line starts the count afresh.
            _game.Type("lab");
            // After the bare lab line the count is zero again, even though the earlier error is
            // still in the log.
            Assert.Equal("errors 0", _game.Type("lab kc.errorsThisTest"));
        }

        [Fact]
        public void A_failed_probe_is_logged_failed_and_a_dump_naming_it_is_written()
        {
            string log = _game.LogOf(() => Assert.Equal("False", _game.Type("lab kc.hubHasTab com.kydldev.FenriRo nosuchtab")));
            Assert.Contains("[Info:DrakesTestLab] Test kc.hubHasTab: Failed - False", log);
            // Single fails if no dump matches or more than one does. The name suffix is the test
            // id and result, lower-cased and joined with dashes, so "kc.hubHasTab" and "False"
            // become "kc-hubhastab-false".
            string dump = Directory.GetFiles(Path.Combine(_game.Folder, "BepInEx", "cache", "FenriRo", "flight"), "*_testlab-failed-kc-hubhastab-false.txt").Single();
            Assert.StartsWith("FLIGHT RECORDER DUMP - TestLab failed: kc.hubHasTab - False", File.ReadAllText(dump));
        }
    }
}
