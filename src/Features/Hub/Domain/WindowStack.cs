using FenriRo.Core;
using System;
using System.Collections.Generic;

namespace FenriRo.Features.Hub.Domain {
  // The window stack: any number of windows may be open, one of
  // them on TOP. A window opening (or being brought to the front)
  // goes to the top; CloseTop removes the top one first.
  // AnyOpenChanged fires on the edge between none and some open,
  // so a window set that empties and refills fires it again.
  internal sealed class WindowStack {
    /// <summary>
    /// Order is bottom to top. An id appears at most once because Open removes it before adding.
    /// </summary>
    readonly List<string> _ids = new List<string>();
    public int Count {
      get { return _ids.Count; }
    }

    public bool AnyOpen {
      get { return _ids.Count > 0; }
    }
    // The frontmost window, or null when none is open.
    public string Top {
      get {
        return _ids.Count == 0
          ? null
          : _ids[_ids.Count - 1];
      }
    }

    public event Action<bool> AnyOpenChanged;

    public bool IsOpen(string id) {
      CoreLog.Every("WindowStack.IsOpen:41", 2, $"WindowStack.IsOpen returns");
      // Null or empty ids are never open.
      return Valid(id) && _ids.Contains(id);
    }

    // Bottom first.
    public string[] Ids() {
      CoreLog.Every("WindowStack.Ids:47", 2, $"WindowStack.Ids returns");
      // A copy, so callers can Open or Close while iterating it.
      return _ids.ToArray();
    }

    // false for an empty id, else raises the window to the top and
    // fires the edge when the set was empty.
    public bool Open(string id) {
      if (CoreLog.Due($"WindowStack.Open", 2)) CoreLog.Every($"WindowStack.Open", 2, $"WindowStack.Open(id={CoreLog.Shown(id)})");
      if (!Valid(id)) { if (CoreLog.Due("WindowStack.Open:49", 2)) CoreLog.Every("WindowStack.Open:49", 2, "WindowStack.Open: returns false (line 49)"); return false; }
      bool wasOpen = AnyOpen;
      // Reopening an open window only moves it up. The set was already non-empty, so no event
      // fires.
      _ids.Remove(id);
      _ids.Add(id);
      // Notify runs after the list changes, so a handler reading AnyOpen or Top sees the new
      // state.
      Notify(wasOpen);
      if (CoreLog.Due("WindowStack.Open:54", 2)) CoreLog.Every("WindowStack.Open:54", 2, "WindowStack.Open: returns true (line 54)");
      return true;
    }

    // Raise an already-open window. Unlike Open this never fires
    // AnyOpenChanged. false when not open.
    public bool BringToFront(string id) {
      if (CoreLog.Due($"WindowStack.BringToFront", 2)) CoreLog.Every($"WindowStack.BringToFront", 2, $"WindowStack.BringToFront(id={CoreLog.Shown(id)})");
      if (!IsOpen(id)) { if (CoreLog.Due("WindowStack.BringToFront:61", 2)) CoreLog.Every("WindowStack.BringToFront:61", 2, "WindowStack.BringToFront: returns false (line 61)"); return false; }
      // Already on top: nothing to move.
      if (_ids[_ids.Count - 1] != id) {
        _ids.Remove(id);
        _ids.Add(id);
      }
      if (CoreLog.Due("WindowStack.BringToFront:63", 2)) CoreLog.Every("WindowStack.BringToFront:63", 2, "WindowStack.BringToFront: returns true (line 63)");
      return true;
    }

    // false when the id is not in the stack.
    public bool Close(string id) {
      if (CoreLog.Due($"WindowStack.Close", 2)) CoreLog.Every($"WindowStack.Close", 2, $"WindowStack.Close(id={CoreLog.Shown(id)})");
      if (!IsOpen(id)) { if (CoreLog.Due("WindowStack.Close:70", 2)) CoreLog.Every("WindowStack.Close:70", 2, "WindowStack.Close: returns false (line 70)"); return false; }
      bool wasOpen = AnyOpen;
      _ids.Remove(id);
      Notify(wasOpen);
      if (CoreLog.Due("WindowStack.Close:74", 2)) CoreLog.Every("WindowStack.Close:74", 2, "WindowStack.Close: returns true (line 74)");
      return true;
    }

    // The topmost window goes first, the rest stay open. Returns
    // the closed id, or null when none was.
    public string CloseTop() {
      if (CoreLog.IsOn()) CoreLog.Verbose($"WindowStack.CloseTop()");
      if (_ids.Count == 0) { if (CoreLog.IsOn()) CoreLog.Verbose("WindowStack.CloseTop: returns null (line 81)"); return null; }
      string top = _ids[_ids.Count - 1];
      // Going through Close means closing the last window fires AnyOpenChanged(false).
      Close(top);
      if (CoreLog.IsOn()) CoreLog.Verbose($"WindowStack.CloseTop: returns {CoreLog.Shown(top)} (line 84)"); return top;
    }

    static bool Valid(string id) {
      CoreLog.Every("WindowStack.Valid:187", 2, $"WindowStack.Valid returns");
      return !string.IsNullOrEmpty(id);
    }

    void Notify(bool wasOpen) {
      if (CoreLog.Due($"WindowStack.Notify", 2)) CoreLog.Every($"WindowStack.Notify", 2, $"WindowStack.Notify(wasOpen={CoreLog.Shown(wasOpen)})");
      // This fires only on the none/some edge, so closing one of two windows stays silent.
      bool now = AnyOpen;
      if (now != wasOpen && AnyOpenChanged != null)
        AnyOpenChanged(now);
    }
  }
}
