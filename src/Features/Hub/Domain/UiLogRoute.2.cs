namespace FenriRo.Features.Hub.Domain
{
    // Where a UI-owner log line goes. Pure: the logger names the sink afterward.
    internal static class UiLogRoute
    {
        // A verbose line of a known owner renders when that owner's own debug
        // flag is on; an unknown owner (null) uses the core flag.
        internal static bool ShowVerbose(string owner, bool ownerDebugOn, bool coreDebugOn)
        {
            // A null owner falls back to the core flag and ownerDebugOn is ignored.
            return owner != null ? ownerDebugOn : coreDebugOn;
        }

        // The "[Name] " prefix a standalone owner's line carries; none otherwise.
        internal static string Tag(string ownerName, string message)
        {
            // A null or empty name leaves the message untouched.
            return string.IsNullOrEmpty(ownerName) ? message : "[" + ownerName + "] " + message;
        }
    }
}
