using System;
using System.Collections.Generic;

namespace FenriRo.Features.Diagnostics.Domain
{
    /// <summary>
    /// Decides whether a dump may be written: at most one per reason per
    /// <c>gapSeconds</c>, and never more than <c>maxDumps</c> in total. A bug that
    /// reports every frame must not write a dump per frame.
    /// </summary>
    internal sealed class DumpGate
    {
        /// <summary>
        /// Last allowed time per reason; null reasons share the "" key.
        /// </summary>
        private readonly Dictionary<string, double> _last =
            new Dictionary<string, double>(StringComparer.Ordinal);

        internal int Written { get; private set; }
        internal int Refused { get; private set; }

        internal bool Allow(string kind, double now, double gapSeconds, int maxDumps)
        {
            string key = kind ?? "";
            double last;
            // A reason is fresh when never seen, or when at least gapSeconds passed since its last
            // allowed dump. With gap 30, a dump at 100 refuses the same reason at 120 and allows
            // it at 130.
            bool fresh = !(_last.TryGetValue(key, out last) && now - last < gapSeconds);
            // The total cap applies even to a fresh reason; a refusal does not move the reason's
            // last time.
            bool allow = fresh && Written < maxDumps;
            if (allow)
            {
                _last[key] = now;
                Written++;
            }
            else
            {
                Refused++;
            }
            return allow;
        }
    }
}
