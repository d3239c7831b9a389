/*
 * Drives ModLog as LibMod and reads back what LibMod.LogOf captured. It pins the rules: Verbose
 * lines appear only with the mod's debug on, and a repeated line is held back for 2.5 s. CHECK
 * results are written as ok or OFF, and an open ExpectWarning scope turns a matching warning into
 * an info line. Each test starts from LibMod.Init, and Dispose resets the debug switch.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Logging;
using FenriRo.Common;
using UnityEngine;
using Xunit;

namespace FenriRo.Tests.Library
{
    /// <summary>Jobs 11, 20 and 21: another mod's log lines, self-checks and expected warnings.</summary>
    public sealed class ModLogTests : IDisposable
    {
        public ModLogTests() => LibMod.Init();

        /// <summary>A frame sends out now the flight dumps the mod's errors queued in a running game.</summary>
        public void Dispose()
        {
            LibMod.Debug = false;
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// Escaping makes the text match literally, so brackets and dots in a line are not read as
        /// pattern syntax.
        /// </summary>
        private static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

        /// <summary>The lines without their time stamps.</summary>
        internal static string Plain(string log) => Regex.Replace(log, @"\] \S+ \S+ - ", "] ");

        [Fact]
        public void Verbose_lines_are_written_while_the_mods_debug_is_on()
        {
            LibMod.Debug = true;
            string log = LibMod.LogOf(() =>
            {
                ModLog.Verbose("detail");
                ModLog.VerboseWarn("odd state");
            });
            // With debug on, Verbose writes at Info and VerboseWarn at Warning; the captured lines
            // are joined by a single newline.
            Assert.Equal("[Info] detail\n[Warning] odd state", Plain(log));
        }

        /// <summary>
        /// Info twice at once gives 1 line. Error twice gives 2, so errors are not held back. Info
        /// then Warning gives 2, so the level is part of what counts as the same line. Info twice
        /// 2600 ms apart gives 2, because the gap passes 2.5 s.
        /// </summary>
        [Theory]
        [InlineData(LogLevel.Info, LogLevel.Info, 0, 1)]
        [InlineData(LogLevel.Error, LogLevel.Error, 0, 2)]
        [InlineData(LogLevel.Info, LogLevel.Warning, 0, 2)]
        [InlineData(LogLevel.Info, LogLevel.Info, 2600, 2)]
        public void The_same_line_within_2_5_s_is_written_once(LogLevel first, LogLevel second, int waitMs, int written)
        {
            string log = LibMod.LogOf(() =>
            {
                Say(first, "same line");
                Thread.Sleep(waitMs);
                Say(second, "same line");
            });
            Assert.Equal(written, Count(log, "same line"));
        }

        private static void Say(LogLevel level, string text)
        {
            if (level == LogLevel.Error) ModLog.Error(text);
            else if (level == LogLevel.Warning) ModLog.Warn(text);
            else ModLog.Info(text);
        }

        /// <summary>
        /// The tolerance is passed as -0.25 yet printed as +- 0.25, so its sign is ignored. 10.2 is
        /// 0.2 off and passes at Info; 10.5 is 0.5 off and fails at Warning; NaN fails, with NaN as
        /// its distance.
        /// </summary>
        [Theory]
        [InlineData(10.2, true, "[Info] CHECK ok: Height = 10.2 m (expected 10 +- 0.25 m)")]
        [InlineData(10.5, false, "[Warning] CHECK OFF: Height = 10.5 m (expected 10 +- 0.25 m), off by 0.5 m")]
        [InlineData(double.NaN, false, "[Warning] CHECK OFF: Height = NaN m (expected 10 +- 0.25 m), off by NaN m")]
        public void Check_writes_ok_or_OFF(double actual, bool pass, string line)
        {
            LibMod.Debug = true;
            string log = LibMod.LogOf(() => Assert.Equal(pass, ModLog.Check("Height", actual, 10, -0.25, "m")));
            Assert.Equal(line, Plain(log));
        }

        [Theory]
        [InlineData(5.0, true)]
        [InlineData(5.01, false)]
        public void CheckRange_takes_both_bounds_as_inside(double actual, bool pass)
        {
            // 5.0 equals the upper bound and passes with no line; 5.01 lies past it and writes one
            // CHECK OFF line. The empty unit leaves no unit text after the numbers.
            string log = LibMod.LogOf(() => Assert.Equal(pass, ModLog.CheckRange("Load", actual, 0, 5, "")));
            Assert.Equal(pass ? 0 : 1, Count(log, "CHECK OFF: Load = " + actual + " (expected 0 .. 5)"));
        }

        [Fact]
        public void CHECK_ok_is_written_only_with_debug_on_and_once_per_30_s()
        {
            // With debug off, a passing check writes nothing at all.
            string off = LibMod.LogOf(() => ModLog.Check("Speed", 1.0, 1, 0.5, "m"));
            LibMod.Debug = true;
            string on = LibMod.LogOf(() =>
            {
                // The two values differ, yet only the first writes a CHECK ok line, so the 30 s
                // hold goes by the check name rather than the whole line.
                ModLog.Check("Speed", 1.1, 1, 0.5, "m");
                ModLog.Check("Speed", 1.2, 1, 0.5, "m");
            });
            Assert.Equal("", off);
            Assert.Equal(1, Count(on, "CHECK ok: Speed"));
        }

        [Fact]
        public void A_warning_is_written_as_expected_only_while_its_scope_is_open()
        {
            string log = LibMod.LogOf(() =>
            {
                using (ExpectedWarning scope = ModLog.ExpectWarning("disk full"))
                {
                    ModLog.Warn("save failed: disk full");
                    Assert.Equal(1, scope.Count);
                }
                // Once the scope is disposed, the same text is a plain warning again. It is not
                // held back as a repeat because its level differs from the Info line before it.
                ModLog.Warn("save failed: disk full");
            });
            Assert.Equal("[Info] expected warning (test): save failed: disk full\n[Warning] save failed: disk full", Plain(log));
        }

        [Theory]
        [InlineData("disk full", "save failed: no access")]
        [InlineData("", "save failed: no access")]
        public void A_warning_no_open_scope_matches_stays_a_warning(string expected, string warning)
        {
            using ExpectedWarning scope = ModLog.ExpectWarning(expected);
            // Neither row's warning contains the scope's text, and an empty expected text does not
            // match every warning, so the line stays a Warning and the scope counts nothing.
            string log = LibMod.LogOf(() => ModLog.Warn(warning));
            Assert.StartsWith("[Warning]", log);
            Assert.Equal(0, scope.Count);
        }
    }
}
