using System;
using BepInEx.Logging;
using FenriRo.Common;
using FenriRo.Features.Diagnostics.Domain;

namespace FenriRo.Features.Diagnostics.Infrastructure {
	// watches the log for mistakes WHILE THE GAME IS RUNNING: BepInEx calls this
	// for every line each mod writes, so a mistake is seen the moment it happens.
	// A lab reset clears the count; an error or fatal line is handed to ErrorWatch
	internal sealed class ErrorListener : ILogListener {
		public void LogEvent(object sender, LogEventArgs eventArgs) {
			// A line without a source is dropped, since its source name is needed to decide
			// whether a mod of ours wrote it.
			if (eventArgs == null || eventArgs.Source == null) return;
			try {
				string source = eventArgs.Source.SourceName;
				// A null Data becomes an empty string here, not null.
				string text = Convert.ToString(eventArgs.Data);
				// The reset check comes first, so a reset line is never counted as an error,
				// whatever its level.
				if (TriggerRules.IsLabReset(source, text)) ErrorWatch.LabReset();
				else if ((eventArgs.Level & (LogLevel.Error | LogLevel.Fatal)) != 0)
					ErrorWatch.Seen(source, eventArgs.Level.ToString(), text);
			} catch (InvalidOperationException) {
				// the log line could not be read - normal during shutdown
			} catch (Exception) {
				// never let a diagnostics problem reach into another mod's log call
			}
		}

		public void Dispose() { }
	}
}
