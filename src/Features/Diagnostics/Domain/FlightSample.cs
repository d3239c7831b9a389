namespace FenriRo.Features.Diagnostics.Domain
{
    /// <summary>
    /// One sample of a tracked object: where it was, how fast, and a small set of
    /// facts the mod that tracked it chose.
    /// </summary>
    internal readonly struct FlightSample
    {
        /// <summary>
        /// Null facts become "", so the same-as-before check compares strings, never null.
        /// </summary>
        internal FlightSample(double time, double x, double y, double z, double speed, string facts)
        {
            Time = time;
            X = x;
            Y = y;
            Z = z;
            Speed = speed;
            Facts = facts ?? "";
        }

        internal double Time { get; }
        internal double X { get; }
        internal double Y { get; }
        internal double Z { get; }
        internal double Speed { get; }
        internal string Facts { get; }
    }
}
