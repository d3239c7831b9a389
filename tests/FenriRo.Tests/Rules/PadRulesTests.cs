/*
 * Checks PadRules, the pad navigation helpers: choosing the first control, moving to the nearest
 * control in a direction, and stepping through a list of options with wrap-around. They also parse
 * the combo that opens the hub and time the repeats of a held button.
 */
using System;
using FenriRo.Features.Hub.Domain;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class PadRulesTests
    {
        // a row of two at the top (0 and 1), a wide control below (2), and one below-right (3).
        private static readonly PadBox[] Boxes =
        {
            new PadBox(100, 0.5f, 50, 20),
            new PadBox(0, 0, 50, 20),
            new PadBox(0, 100, 200, 20),
            new PadBox(300, 90, 50, 20),
        };

        [Fact]
        public void FirstIsTopmostThenLeftmostOnNearEqualRows()
        {
            // Box 1, at the top left, is first, and an empty array gives -1.
            Assert.Equal(1, PadRules.First(Boxes));
            Assert.Equal(-1, PadRules.First(new PadBox[0]));
        }

        /// <summary>
        /// From box 1, Down reaches the wide box 2 below and Right reaches box 0 on the same row.
        /// Left finds nothing, so the current index is kept. A current index of -1 starts from the
        /// first control.
        /// </summary>
        [Theory]
        [InlineData(1, "Down", 2)]
        [InlineData(1, "Right", 0)]
        [InlineData(2, "Up", 0)]
        [InlineData(1, "Left", 1)]
        [InlineData(-1, "Up", 1)]
        public void NextPicksTheNearestLinedUpControl(int current, string dir, int next)
        {
            Assert.Equal(next, PadRules.Next(Boxes, current, Enum.Parse<PadDir>(dir)));
        }

        /// <summary>
        /// Steps wrap at both ends, and stepping forward from an unknown value lands on the first
        /// option. An empty list gives null.
        /// </summary>
        [Theory]
        [InlineData("c", 1, "a")]
        [InlineData("a", -1, "c")]
        [InlineData("zzz", 1, "a")]
        public void StepWrapsThroughTheOptions(string current, int step, string moved)
        {
            Assert.Equal(moved, PadRules.Step(new[] { "a", "b", "c" }, current, step));
            Assert.Null(PadRules.Step(new string[0], current, step));
        }

        /// <summary>
        /// Names are trimmed and empty parts between plus signs are dropped. Text that is no combo
        /// returns false, but the out values still hold the default: LT and LB held, with Back
        /// pressed.
        /// </summary>
        [Theory]
        [InlineData("JoyLStick + JoyRStick", true, "JoyLStick", "JoyRStick")]
        [InlineData("A++B+C ", true, "A+B", "C")]
        [InlineData("JoyButtonY", false, "JoyLTrigger+JoyLBumper", "JoyBack")]
        public void ComboParsesHeldAndPressOrFallsBackToTheDefault(string text, bool isCombo, string held, string press)
        {
            Assert.Equal(isCombo, PadRules.TryParseCombo(text, out var h, out var p));
            Assert.Equal(held, string.Join("+", h));
            Assert.Equal(press, p);
        }

        /// <summary>
        /// The before and now values are held times, with a first delay of 0.35 and a repeat every
        /// 0.12. It fires on the press itself (0 to 0.01), then not until 0.35 is crossed, then
        /// once per call whenever a tick at 0.35 + k × 0.12 falls between before and now, such as
        /// 0.47 between 0.4 and 0.7.
        /// </summary>
        [Theory]
        [InlineData(0f, 0f, false)]
        [InlineData(0f, 0.01f, true)]
        [InlineData(0.01f, 0.3f, false)]
        [InlineData(0.3f, 0.36f, true)]
        [InlineData(0.36f, 0.4f, false)]
        [InlineData(0.4f, 0.7f, true)]
        public void RepeatFiresOnPressThenOncePerCrossedTick(float before, float now, bool fires)
        {
            Assert.Equal(fires, PadRules.RepeatFires(before, now, 0.35f, 0.12f));
        }
    }
}
