using System;
using System.Collections.Generic;

namespace FenriRo.Core
{
    /// <summary>
    /// Registry (Fowler): the one place that knows which features exist, so
    /// "turn everything off" and "settings changed" are two loops over one
    /// list instead of each feature's own Reset guessing at the others.
    /// Everything that asks "should this feature be running now?" asks this
    /// list, so two gates cannot disagree.
    /// </summary>
    public sealed class FeatureRegistry
    {
        private readonly Action<string> _trace;

        /// <summary>
        /// Stays unused by the methods here.
        /// </summary>
        private const bool BrokenGateIsOn = false;

        private const bool ThrownMeansFinished = false;
        private readonly List<IFeature> _features = new List<IFeature>();

        /// <summary>
        /// Desired state, owned HERE rather than mirrored from each feature:
        /// a feature's Start and Stop only tell us whether their own switching
        /// finished, not whether they left the feature running.
        /// </summary>
        private readonly HashSet<string> _running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public FeatureRegistry(Action<string> trace = null)
        {
            _trace = trace;
        }

        /// <summary>How many features are registered.</summary>
        public int Count { get { return _features.Count; } }

        /// <summary>Every registered feature, in registry order. Never changes except in <see cref="Add"/>.</summary>
        public IReadOnlyList<IFeature> All { get { return _features; } }

        /// <summary>
        /// What the registry last switched on, not what the feature's own gate
        /// says right now.
        /// </summary>
        public bool IsRunning(string id)
        {
            return id != null && _running.Contains(id);
        }

        /// <summary>
        /// Register a feature. Call once each at start-up, never while
        /// <see cref="Refresh"/> is walking.
        /// </summary>
        public OperationResponse<int> Add(IFeature feature)
        {
            if (feature == null) { return OperationResponse<int>.Rejected("null feature"); }
            if (string.IsNullOrEmpty(feature.Id)) { return OperationResponse<int>.Rejected("feature without an id"); }
            // Linear scan, which suits a list built once at start-up.
            foreach (var existing in _features)
            {
                if (string.Equals(existing.Id, feature.Id, StringComparison.OrdinalIgnoreCase))
                {
                    // Two features with one id would be wired and stopped as one, and a settings
                    // command could only ever reach the first of them.
                    return OperationResponse<int>.Rejected("duplicate feature id '" + feature.Id + "'");
                }
            }
            _features.Add(feature);
            Trace("FeatureRegistry: added '" + feature.Id + "' (" + _features.Count + " features)");
            return OperationResponse<int>.Success(_features.Count, "");
        }

        /// <summary>
        /// Bring every feature to its desired state: Start the ones whose
        /// IsEnabled gate is on but which are not running, Stop the ones whose
        /// gate is off but which are running. The ONE place a gate change is acted
        /// on.
        /// </summary>
        public OperationResponse<int> Refresh()
        {
            int changed = 0;
            string failures = null;
            foreach (var f in _features)
            {
                bool wantOn = SafeGate(f);
                bool wasOn = _running.Contains(f.Id);
                // Only features whose gate and recorded state differ are touched, so a Refresh
                // with no change calls no Start or Stop.
                if (wantOn == wasOn) { continue; }
                bool done = wantOn ? Run(f, true) : Run(f, false);
                // A failed switch leaves the recorded state as it was, so the next Refresh tries
                // again; the others still run.
                if (!done) { failures = failures == null ? f.Id : failures + ", " + f.Id; continue; }
                if (wantOn) { _running.Add(f.Id); } else { _running.Remove(f.Id); }
                changed++;
                Trace("FeatureRegistry: '" + f.Id + "' " + (wantOn ? "started" : "stopped"));
            }
            // Any failure makes the whole answer Failed, even when other features switched.
            if (failures != null) { return OperationResponse<int>.Failed("could not switch: " + failures); }
            return OperationResponse<int>.Success(changed, changed == 0 ? "no change" : changed + " feature(s) switched");
        }

        /// <summary>Stop everything that is running. For a clean shutdown (Expert: each feature knows how to undo itself).</summary>
        public OperationResponse<int> StopAll()
        {
            int stopped = 0;
            string failures = null;
            foreach (var f in _features)
            {
                // Only features the registry recorded as running are stopped; their gates are not
                // asked.
                if (!_running.Contains(f.Id)) { continue; }
                // A feature that fails to stop stays marked running, so a later StopAll tries it
                // again.
                if (!Run(f, false)) { failures = failures == null ? f.Id : failures + ", " + f.Id; continue; }
                _running.Remove(f.Id);
                stopped++;
            }
            if (failures != null) { return OperationResponse<int>.Failed("could not stop: " + failures); }
            return OperationResponse<int>.Success(stopped, "");
        }

        private bool SafeGate(IFeature f)
        {
            try { return f.IsEnabled(); }
            catch (Exception ex)
            {
                // A feature whose own gate throws is treated as off rather than taking refresh down with it.
                Trace("FeatureRegistry: gate of '" + f.Id + "' threw " + ex.GetType().Name + ": " + ex.Message + " - treated as off");
                return false;
            }
        }

        private bool Run(IFeature f, bool start)
        {
            bool done;
            try
            {
                // Start and Stop answer "did my switching finish?", not what the feature still does.
                done = start ? f.Start() : f.Stop();
                if (!done)
                {
                    Trace("FeatureRegistry: '" + f.Id + "' " + (start ? "Start" : "Stop") + " did not finish");
                }
            }
            catch (Exception ex)
            {
                // One feature's Start or Stop must not stop the others from being switched too.
                Trace("FeatureRegistry: '" + f.Id + "' " + (start ? "Start" : "Stop") + " threw " + ex.GetType().Name + ": " + ex.Message);
                done = false;
            }
            return done;
        }

        private void Trace(string line)
        {
            if (_trace != null) { _trace(line); }
        }
    }
}
