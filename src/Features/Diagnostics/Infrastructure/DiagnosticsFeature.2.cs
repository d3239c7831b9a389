using FenriRo.Core;

namespace FenriRo.Features.Diagnostics.Infrastructure
{
    /// <summary>
    /// The flight recorder: FenriRo's always-on <see cref="IFeature"/> that samples what the
    /// mods told it to watch and writes a dump file the moment one of them reports trouble.
    /// </summary>
    /// <remarks>
    /// <para>This is observation rather than behaviour change: it bounds its own memory (a
    /// fixed window of samples per watched object, a fixed number of watched objects, a fixed
    /// number of dump files on disk). It writes only the shared mod cache.</para>
    /// <para>The sample rate, the window length and how many dumps are kept are ordinary
    /// settings.</para>
    /// </remarks>
    internal sealed class DiagnosticsFeature : IFeature
    {
        // Always on: this feature is pure observation and its cost is bounded in code, so it
        // is not offered as a setting.
        private const bool AlwaysOn = true;

        internal const string FeatureId = "diagnostics";

        public string Id { get { return FeatureId; } }

        /// <summary>
        /// This is a constant, so the feature can never be turned off from here.
        /// </summary>
        public bool IsEnabled() { return AlwaysOn; }

        public bool Start()
        {
            // The result is passed on so the host knows whether recording actually began.
            bool ok = FlightHost.Start();
            Common.ModLog.Verbose("DiagnosticsFeature: started (flight recorder " + (ok ? "recording" : "NOT recording") + ")");
            return ok;
        }

        public bool Stop()
        {
            bool ok = FlightHost.Stop();
            Common.ModLog.Verbose("DiagnosticsFeature: stopped (flight recorder off " + ok + ")");
            return ok;
        }
    }
}
