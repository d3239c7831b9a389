namespace FenriRo.Features.Diagnostics.Domain
{
    /// <summary>
    /// One line of the timeline. The time is seconds on the recorder's clock; the
    /// dump turns it back into a clock time by how far back it is.
    /// </summary>
    internal readonly struct FlightNote
    {
        /// <summary>
        /// Null source and text become "", so formatting never meets a null.
        /// </summary>
        internal FlightNote(double time, string source, string text)
        {
            Time = time;
            Source = source ?? "";
            Text = text ?? "";
        }

        internal double Time { get; }
        internal string Source { get; }
        internal string Text { get; }
    }
}
