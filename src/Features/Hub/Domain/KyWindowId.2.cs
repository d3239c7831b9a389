using System;

namespace FenriRo.Features.Hub.Domain
{
    // The id rule of the overlay's window registry, kept pure for tests.
    internal static class KyWindowId
    {
        // The reserved id of the tools hub window.
        internal const string Hub = "hub";

        // The unique full id the window registry is keyed by
        // (KyWindow), or null when guid / id are missing.
        internal static string Make(string modGuid, string id)
        {
            if (string.IsNullOrWhiteSpace(modGuid) || string.IsNullOrWhiteSpace(id)) return null;
            // Whitespace is trimmed, so " mod " and "mod" map to the same registry key.
            return modGuid.Trim() + ":" + id.Trim();
        }
    }

    // The hub's OWN page decisions.
    internal static class PageRules
    {
        // Whether the hub page shown no longer matches a selection: always on a
        // fresh open (`shown` null) and always when nothing is selected.
        internal static bool NeedsRebuild(string shown, string next)
        {
            // A null shown value rebuilds before the next value is even looked at.
            if (shown == null) return true;
            if (string.IsNullOrEmpty(next)) return true;
            // An ordinal comparison makes ids that differ only in case count as different pages.
            return !string.Equals(shown, next, System.StringComparison.Ordinal);
        }
    }
}
