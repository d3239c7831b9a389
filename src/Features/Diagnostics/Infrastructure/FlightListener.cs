using System;
using System.Linq;
using BepInEx.Logging;
using FenriRo.Features.Diagnostics.Domain;

namespace FenriRo.Features.Diagnostics.Infrastructure
{
    // Watches the game's log for the flight recorder.
    // Two jobs, because the game's log carries two things we want.
    //
    //  * The test lab reports through it, so the recorder takes its result and
    //    reset lines rather than being wired into the lab itself.
    //
    //  * So does any mod that routes failures through FenriRo. Errors and fatal
    //    messages from those mods are handed to the host.
    internal sealed class FlightListener : BepInEx.Logging.ILogListener, IDisposable
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // An event with no data or no source has nothing to attribute, so it is dropped before
            // any parsing.
            if (eventArgs == null || eventArgs.Source == null) return;
            // Nothing thrown while handling a line leaves LogEvent, so the caller never sees a
            // failure from this listener.
            try
            {
                Handle(eventArgs.Source.SourceName, eventArgs.Level, Convert.ToString(eventArgs.Data));
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
        }

        private static void Handle(string source, LogLevel level, string text)
        {
            // Lab lines are matched by source name alone, at any level, and never reach the error
            // path below, even when they are neither a result nor a reset.
            if (source == "DrakesTestLab")
            {
                string test;
                bool failed;
                string why;
                if (TriggerRules.TryLabResult(source, text, out test, out failed, out why))
                {
                    FlightHost.LabResult(test, failed, why);
                }
                else if (TriggerRules.IsLabReset(source, text))
                {
                    FlightHost.LabReset();
                }
                return;
            }

            // Only the Error or Fatal flag counts; a level carrying either bit passes, everything
            // else is ignored.
            if ((level & (LogLevel.Error | LogLevel.Fatal)) == LogLevel.None) return;
            if (FlightHost.IsFensaroMod(source)) FlightHost.ModError(source, text);
        }
    }
}
