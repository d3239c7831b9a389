using System;
using System.Collections.Generic;
using FenriRo.Core;

namespace FenriRo.Features.Diagnostics.Domain
{
    // How often one INCIDENT may write, separately for each kind.
    //
    // A kind may write again only after the gap has passed since its last dump,
    // and never more than the overall maximum; everything else is counted as
    // refused.
    internal sealed class DumpGate
    {
        // CULTURE: NEUTRAL - kinds are compared as the words a mod sent; nothing locale-sensitive.
        private readonly Dictionary<string, double> _last = new Dictionary<string, double>(StringComparer.Ordinal);

        internal int Written { get; private set; }
        internal int Refused { get; private set; }

        internal bool Allow(string kind, double now, double gapSeconds, int maxDumps)
        {
            if (CoreLog.Due("DumpGate.Allow", 2.0)) CoreLog.Every("DumpGate.Allow", 2.0, "DumpGate.Allow(kind=" + CoreLog.Shown(kind) + ", now=" + CoreLog.Shown(now) + ", gapSeconds=" + CoreLog.Shown(gapSeconds) + ", maxDumps=" + CoreLog.Shown(maxDumps) + ")");
            // A null kind shares its bucket with the empty kind.
            string k = kind ?? "";

            double last;
            // The gap runs from the last written dump, and refusals do not move it: with a 30 s
            // gap, a dump at 0 and a refusal at 20, the next write can come at 30.
            bool inside = _last.TryGetValue(k, out last) && (now - last) < gapSeconds;
            // maxDumps caps the total across all kinds, not each kind separately.
            bool wrote = !inside && Written < maxDumps;
            if (wrote) { _last[k] = now; Written++; }
            else Refused++;

            if (CoreLog.Due("DumpGate.Allow:46", 2.0)) CoreLog.Every("DumpGate.Allow:46", 2.0, "DumpGate.Allow: returns " + CoreLog.Shown(wrote) + " (line 46)");
            return wrote;
        }
    }
}
