/*
 * Checks the config repair helpers on a real file. Capture reads the raw lines before any entry is
 * bound, and ApplyCommaFix uses them to repair float or double values written with a decimal
 * comma. DropRemoved removes entries in the file that have no bound setting. Capture has to run
 * before Bind, because the fix works from the file's raw text rather than the value BepInEx
 * already read.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using FenriRo.Common;
using Xunit;

namespace FenriRo.Tests.Library
{
    /// <summary>Job 22: another mod repairs its config file.</summary>
    public sealed class ConfigToolsTests : IDisposable
    {
        private readonly string _path = LibMod.CfgPath();

        public ConfigToolsTests() => LibMod.Init();

        public void Dispose() => Directory.Delete(Path.GetDirectoryName(_path), true);

        [Fact]
        public void A_comma_decimal_is_fixed_and_removed_entries_dropped_in_the_file()
        {
            // Speed is written "1,5", which BepInEx reads as 1; Old is never bound, so it counts
            // as removed.
            File.WriteAllText(_path, "[Move]\nSpeed = 1,5\nOld = 3\n");
            var cfg = new ConfigFile(_path, true);
            string[] lines = ConfigTools.Capture(cfg);
            var speed = cfg.Bind("Move", "Speed", 1f, "speed");
            string log = ModLogTests.Plain(LibMod.LogOf(() =>
            {
                // One comma value is fixed and one stale entry dropped; both also rewrite the
                // file.
                Assert.Equal(1, ConfigTools.ApplyCommaFix(cfg, lines));
                Assert.Equal(1, ConfigTools.DropRemoved(cfg));
            }));
            string file = File.ReadAllText(_path);

            Assert.Equal(1.5f, speed.Value);
            Assert.Equal(
                "[Warning] Config [Move] Speed = 1,5: a comma is read as the decimal point -> 1.5 (BepInEx had read 1). Please use a dot in the config file.\n" +
                "[Info] Config: 1 entry(ies) that are no longer settings were removed from the file", log);
            Assert.Contains("Speed = 1.5", file);
            Assert.DoesNotContain("Old", file);
        }

        [Theory]
        [InlineData("double", "-2,25", 1, "-2.25")]
        [InlineData("int", "1,5", 0, "7")]
        [InlineData("none", "1,5", 0, null)]
        [InlineData("double", "1,5,2", 0, "7")]
        public void Only_a_bound_float_or_double_with_one_comma_is_fixed(string type, string text, int fixes, string value)
        {
            File.WriteAllText(_path, "[Move]\nRange = " + text + "\n");
            var cfg = new ConfigFile(_path, true);
            string[] lines = ConfigTools.Capture(cfg);
            // Only the double with a single comma is fixed, "-2,25" to -2.25. The int and the
            // two-comma value are left alone and keep their default 7, and the unbound entry has
            // nothing to read, so it gives null.
            ConfigEntryBase range = type == "double" ? cfg.Bind("Move", "Range", 7.0, "range")
                : type == "int" ? cfg.Bind("Move", "Range", 7, "range") : null;
            Assert.Equal(fixes, ConfigTools.ApplyCommaFix(cfg, lines));
            Assert.Equal(value, range?.GetSerializedValue());
        }

        [Fact]
        public void A_first_start_without_a_file_has_nothing_to_fix()
        {
            // false writes no file, so Capture finds nothing and returns null, and ApplyCommaFix
            // accepts null lines by fixing nothing.
            var cfg = new ConfigFile(_path, false);
            string[] lines = ConfigTools.Capture(cfg);
            cfg.Bind("Move", "Speed", 1f, "speed");
            Assert.Null(lines);
            Assert.Equal(0, ConfigTools.ApplyCommaFix(cfg, lines));
        }
    }
}
