/*
 * Pins how Tunable keeps a balance value within optional bounds and logs when it clamps a value.
 * It raises SettingChanged only when the stored value really changes, and this holds for Reset as
 * well.
 */
using System;
using FenriRo.Common;
using Xunit;

namespace FenriRo.Tests.Library
{
    /// <summary>Job 25: another mod's balance values.</summary>
    public sealed class TunableTests : IDisposable
    {
        public TunableTests() => LibMod.Init();

        public void Dispose() => LibMod.Debug = false;

        [Fact]
        public void A_value_above_the_bound_is_clamped_logged_and_announced()
        {
            LibMod.Debug = true;
            var speed = new Tunable<float>("Balance", "Speed", 1f, 0f, 10f);
            float seen = -1f;
            // The handler reads Value, so seeing 10 shows the event fires after clamping, never
            // with the raw 12.
            speed.SettingChanged += (s, e) => seen = speed.Value;
            string log = ModLogTests.Plain(LibMod.LogOf(() => speed.Value = 12f));
            Assert.Equal(10f, speed.Value);
            Assert.Equal(10f, seen);
            // The first line reports the clamp of 12 into 0..10, and the second announces the
            // change from 1 to 10.
            Assert.Equal("[Info] Tunable: Balance.Speed = 12 is outside 0..10, using 10\n[Info] Tunable: Balance.Speed = 10 (was 1, fixed value 1)", log);
        }

        /// <summary>
        /// All rows use bounds 0..10 and default 1. -3 clamps to 0 with one event, 4 is taken with
        /// one event, and 1 equals the current value, so it raises no event.
        /// </summary>
        [Theory]
        [InlineData(-3, 0, 1)]
        [InlineData(4, 4, 1)]
        [InlineData(1, 1, 0)]
        public void Value_is_clamped_and_only_a_change_is_announced(int set, int value, int events)
        {
            var count = new Tunable<int>("Balance", "Count", 1, 0, 10);
            int changes = 0;
            count.SettingChanged += (s, e) => changes++;
            count.Value = set;
            Assert.Equal(value, count.Value);
            Assert.Equal(events, changes);
        }

        [Fact]
        public void Reversed_bounds_are_swapped_and_the_default_is_clamped()
        {
            // Bounds given as 20 then 0 are swapped to 0..20, so the default 50 clamps to 20, and
            // -5 later clamps to 0.
            var range = new Tunable<int>("Balance", "Range", 50, 20, 0);
            Assert.Equal(20, range.Default);
            Assert.Equal(20, range.Value);
            range.Value = -5;
            Assert.Equal(0, range.Value);
        }

        [Fact]
        public void An_unbounded_value_is_taken_as_set_and_Reset_returns_to_the_default()
        {
            var rate = new Tunable<int>("Balance", "Rate", 5);
            rate.Value = 1000;
            int changes = 0;
            // The handler is added after the set to 1000, so the one counted event comes from
            // Reset moving 1000 back to 5.
            rate.SettingChanged += (s, e) => changes++;
            Assert.Equal(1000, rate.Value);
            Assert.True(rate.Reset());
            Assert.Equal(5, rate.Value);
            Assert.Equal(1, changes);
        }
    }
}
