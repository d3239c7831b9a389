using BepInEx.Logging;
using FenriRo.Features.Diagnostics.Domain;

namespace FenriRo.Features.Diagnostics.Infrastructure
{
    /// <summary>
    /// Reads BepInEx's log stream for the two things the recorder reacts to: the Test Lab's
    /// pass/fail lines, and a mod reporting an error.
    /// </summary>
    /// <remarks>
    /// It only hands what it finds to <see cref="FlightHost"/>, which keeps it under its lock.
    /// </remarks>
    internal sealed class FlightListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // Lines with no source cannot be attributed to a mod, so they are ignored.
            if (eventArgs == null || eventArgs.Source == null) return;
            // A listener must never throw back into BepInEx's logging, so every exception is
            // swallowed here.
            try { Handle(eventArgs.Source.SourceName, eventArgs.Level, System.Convert.ToString(eventArgs.Data)); }
            catch (System.InvalidOperationException) { }
            catch (System.Exception) { /* Unity or the log may be in any state while the game is going down. */ }
        }

        private static void Handle(string source, LogLevel level, string text)
        {
            // Lab lines are handled only by the lab rules, so they never count as mod errors.
            if (source == "DrakesTestLab")
            {
                string test; bool failed; string why;
                if (TriggerRules.TryLabResult(source, text, out test, out failed, out why)) FlightHost.LabResult(test, failed, why);
                else if (TriggerRules.IsLabReset(source, text)) FlightHost.LabReset();
                return;
            }
            // Exactly the ERROR and FATAL levels, and only from our own mods.
            if ((level & (LogLevel.Fatal | LogLevel.Error)) != 0 && FlightHost.IsFensaroMod(source))
                FlightHost.ModError(source, text);
        }

        public void Dispose() { }
    }
}
