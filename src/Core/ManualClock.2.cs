namespace FenriRo.Core
{
    /// <summary>
    /// A clock the caller advances by hand, for machinery that would otherwise wait out a
    /// wall-clock interval (a gate's minimum spacing, say), so it runs deterministically.
    /// </summary>
    public sealed class ManualClock : IClock
    {
        /// <summary>
        /// Only Advance changes it after construction.
        /// </summary>
        public float Now { get; private set; }

        public ManualClock(float start = 0f)
        {
            Now = start;
        }

        /// <summary>Move forward by <paramref name="seconds"/>; a backwards or zero step changes nothing.</summary>
        public bool Advance(float seconds)
        {
            float before = Now;
            if (seconds > 0f) { Now += seconds; }
            // Always true, because a non-positive step changes nothing and a positive one only
            // moves forward.
            return Now >= before;
        }
    }
}
