using System;
using FenriRo.Core;

namespace FenriRo.Features.Hub.Domain
{
    // The id windows are registered under: the mod's GUID and the window name
    // joined by ':', so one mod can have several windows open, each with its own id.
    internal static class KyWindowId
    {
        /// <summary>
        /// contains no ':', so it can never equal an id built by Make.
        /// </summary>
        internal const string Hub = "hub";

        internal static string Make(string modGuid, string id)
        {
            if (CoreLog.Due(nameof(KyWindowId) + ".Make", 2.0)) CoreLog.Every(nameof(KyWindowId) + ".Make", 2.0, nameof(KyWindowId) + ".Make(modGuid=" + CoreLog.Shown(modGuid) + ", id=" + CoreLog.Shown(id) + ")");
            // a blank part on either side gives null, which callers treat as a refusal.
            if (string.IsNullOrWhiteSpace(modGuid) || string.IsNullOrWhiteSpace(id)) { if (CoreLog.Due(nameof(KyWindowId) + ".Make:16", 2.0)) CoreLog.Every(nameof(KyWindowId) + ".Make:16", 2.0, nameof(KyWindowId) + ".Make: returns null (line 16)"); return null; }
            // both parts are trimmed: " m " and "w" give "m:w".
            string fullId = modGuid.Trim() + ":" + id.Trim();
            if (CoreLog.Due(nameof(KyWindowId) + ".Make:17", 2.0)) CoreLog.Every(nameof(KyWindowId) + ".Make:17", 2.0, nameof(KyWindowId) + ".Make: returns " + CoreLog.Shown(fullId) + " (line 17)");
            return fullId;
        }
    }
}
