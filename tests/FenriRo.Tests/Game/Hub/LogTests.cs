/*
 * Checks two logging behaviours inside the shared game. With DebugLog on, hub events write
 * time-stamped detail lines. An error logged for a mod queues a flight-recorder dump that is
 * written on a later frame, and a second error soon after writes no further file. The tests read
 * the log through TheGame.LogOf and the dump folder on disk.
 */
using System.IO;
using System.Linq;
using FenriRo.Common;
using FenriRo.Configuration;
using Xunit;

namespace FenriRo.Tests.Game.Hub
{
    /// <summary>Jobs 11 and 12: detailed logging and the flight dump of a mod's error.</summary>
    [Collection("game")]
    public sealed class LogTests
    {
        private readonly TheGame _game = TheGame.Instance;

        [Fact]
        public void Job11_debug_log_on_writes_detailed_time_stamped_lines()
        {
            string OpenAndClose() => _game.LogOf(() => { _game.Type("press F6"); _game.Type("press F6"); });
            // With DebugLog off, opening and closing the hub logs no HubHost line, so the later
            // match shows the setting turned the detail on.
            Assert.DoesNotContain("HubHost: opened", OpenAndClose());
            ModSettings.DebugLog.Value = true;
            try
            {
                Assert.Matches(@"\[Info:FenriRo\] \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} - HubHost: opened, \d+ mod\(s\)", OpenAndClose());
            }
            finally
            {
                ModSettings.DebugLog.Value = false;
            }
        }

        [Fact]
        public void Job12_a_mods_error_line_queues_a_dump_written_on_a_later_frame_and_a_second_is_throttled()
        {
            string dir = Path.Combine(_game.Folder, "BepInEx", "cache", "FenriRo", "flight");
            // A missing folder counts as no dumps, so the first error on a fresh game still gives
            // a clean before set.
            string[] Dumps() => Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
            ModContext example = ModContexts.For(typeof(ExampleMod.ExampleMod));
            string[] before = Dumps();

            ModLog.Error(example, "the ore vein collapsed");
            // Straight after the error no new file exists yet; waiting 0.05 s lets a later frame
            // write it.
            Assert.Equal(before, Dumps());
            _game.Type("wait 0.05");
            string dump = Assert.Single(Dumps().Except(before));
            string text = File.ReadAllText(dump);
            Assert.Matches("^FLIGHT RECORDER DUMP - error in ExampleMod: .*the ore vein collapsed", text);
            Assert.Contains("== environment", text);
            Assert.Matches(@"\[ExampleMod\] ERROR .*the ore vein collapsed", text);

            // The same mod's next error within 60 s writes no second file.
            ModLog.Error(example, "the ore vein collapsed again");
            _game.Type("wait 0.05");
            Assert.Single(Dumps().Except(before));
        }
    }
}
