using FenriRo.Common;
using FenriRo.Core;

namespace FenriRo.Features.Diagnostics.Infrastructure {
	// the devs' own feature: keeps a record of what the game and every other
	// mod did, so that when something goes wrong the reason can be read from a
	// file instead of guessed at. It runs the flight recorder and cannot be
	// switched off, so it always reports itself as enabled
	internal sealed class DiagnosticsFeature : IFeature {
		internal const string FeatureId = "diagnostics";

		// diagnostics cannot be turned off
		private const bool AlwaysOn = true;

		public string Id => FeatureId;

		/// <summary>
		/// A constant true, so no setting can switch this feature off.
		/// </summary>
		public bool IsEnabled() => AlwaysOn;

		public bool Start() {
			bool started = FlightHost.Start();
			ModLog.Verbose($"DiagnosticsFeature: started (flight recorder {(started ? "recording" : "NOT recording")})");
			// Passes on FlightHost's result, so a caller learns that recording did not start even
			// though IsEnabled still says true.
			return started;
		}

		public bool Stop() {
			// report whether the recorder is really off, so the setting and what
			// happens do not disagree
			bool stopped = FlightHost.Stop();
			ModLog.Verbose($"DiagnosticsFeature: stopped (flight recorder off {stopped})");
			return stopped;
		}
	}
}
