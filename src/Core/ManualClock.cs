/*
 * A test clock whose Now changes only when Advance is called with a positive number of seconds, so
 * tests control time exactly.
 */
namespace FenriRo.Core
{
    /// <summary>Clock moved only by hand; for tests.</summary>
    public sealed class ManualClock : IClock
    {
        /// <summary>
        /// Chains to the start constructor with 0, so that constructor's log line is written before
        /// this one's.
        /// </summary>
        public ManualClock()
            : this(0f)
        {
            if (CoreLog.On)
            {
                CoreLog.Verbose("ManualClock.ManualClock(): start=0s");
            }
        }

        public ManualClock(float start)
        {
            if (CoreLog.On)
            {
                CoreLog.Verbose("ManualClock.ManualClock(start=" + CoreLog.Shown(start) + ")");
            }

            Now = start;
        }

        public float Now { get; private set; }

        /// <summary>Moves time forward when positive; true unless the clock went back.</summary>
        public bool Advance(float seconds)
        {
            if (CoreLog.On)
            {
                CoreLog.Verbose("ManualClock.Advance(seconds=" + CoreLog.Shown(seconds) + ")");
            }

            float before = Now;
            // Zero, negative and NaN seconds leave Now unchanged; from start 5, Advance(2) gives
            // 7, then Advance(-3) keeps 7.
            if (seconds > 0f)
            {
                Now += seconds;
            }

            // Compares against the value saved before the step, so a skipped step still returns
            // true.
            bool r = Now >= before;
            if (CoreLog.On)
            {
                CoreLog.Verbose("ManualClock.Advance: returns " + CoreLog.Shown(r) + " (line 21)");
            }
            return r;
        }
    }
}
