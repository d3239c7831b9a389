using FenriRo.Core;

namespace FenriRo.Features.Hub.Domain {
  // The window's page-build rule: a page is rebuilt only when nothing
  // is shown yet, the requested page is unnamed, or it differs from
  // the one already shown.
  internal static class PageRules {
    /// <summary>
    /// The comparison is ordinal, so "Audio" after "audio" rebuilds. A null or empty next rebuilds
    /// on every call, since it never counts as the shown page.
    /// </summary>
    internal static bool NeedsRebuild(string shown, string next) {
      if (CoreLog.IsOn()) CoreLog.Verbose($"PageRules.NeedsRebuild(shown={CoreLog.Shown(shown)}, next={CoreLog.Shown(next)})");
      if (shown == null) { if (CoreLog.IsOn()) CoreLog.Verbose($"PageRules.NeedsRebuild: returns true (line 11)"); return true; }
      if (string.IsNullOrEmpty(next)) { if (CoreLog.IsOn()) CoreLog.Verbose($"PageRules.NeedsRebuild: returns true (line 12)"); return true; }
      var result = !string.Equals(shown, next,
          System.StringComparison.Ordinal);
      if (CoreLog.IsOn()) CoreLog.Verbose($"PageRules.NeedsRebuild: returns {CoreLog.Shown(result)} (line 13)"); return result;
    }
  }
}
