using FenriRo.Core;

namespace FenriRo.Features.Hub.Domain {
  // A message with an owner shows its verbose output by the owner's
  // own flag; untagged messages follow Core alone. Pure decisions so
  // boot order cannot break the rule.
  internal static class UiLogRoute {
    internal static bool ShowVerbose(
        string owner, bool ownerDebugOn, bool coreDebugOn) {
      if (CoreLog.IsOn()) CoreLog.Verbose($"UiLogRoute.ShowVerbose(owner={CoreLog.Shown(owner)}, ownerDebugOn={CoreLog.Shown(ownerDebugOn)}, coreDebugOn={CoreLog.Shown(coreDebugOn)})");
      // Only null counts as untagged here. An empty owner still follows ownerDebugOn, while Tag
      // treats empty like null.
      var result = owner == null ? coreDebugOn : ownerDebugOn;
      if (CoreLog.IsOn()) CoreLog.Verbose($"UiLogRoute.ShowVerbose: returns {CoreLog.Shown(result)} (line 15)"); return result;
    }

    // Prefixes the owner's name in brackets; without a name the
    // message stays as it is.
    internal static string Tag(string ownerName, string message) {
      if (CoreLog.IsOn()) CoreLog.Verbose($"UiLogRoute.Tag(ownerName={CoreLog.Shown(ownerName)}, message={CoreLog.Shown(message)})");
      // Example: Tag("Pad", "moved") gives "[Pad] moved".
      var result = string.IsNullOrEmpty(ownerName)
        ? message
        : "[" + ownerName + "] " + message;
      if (CoreLog.IsOn()) CoreLog.Verbose($"UiLogRoute.Tag: returns {CoreLog.Shown(result)} (line 22)"); return result;
    }
  }
}
