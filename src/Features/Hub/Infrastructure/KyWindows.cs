using System;
using System.Collections.Generic;
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Domain;
using FenriRo.Ui;
using UnityEngine.UIElements;

namespace FenriRo.Features.Hub.Infrastructure
{
    // every hub window - the launcher and everything opened through KyUi.Open -
    // and the one rule they all follow: Escape closes the window on top.
    internal static class KyWindows
    {
        // the stack every window registers in.
        internal static readonly WindowStack Stack = new WindowStack();

        // the outside windows by their registered id.
        private static readonly Dictionary<string, KyWindow> Windows = new Dictionary<string, KyWindow>();

        // held while any window is up, so the game leaves the mouse and keyboard
        // alone. The lock is released the instant the last window closes.
        private const string LockName = "FenriRo.Windows";

        /// <summary>
        /// set once, so the AnyOpenChanged handler is attached only once however many windows are
        /// added.
        /// </summary>
        private static bool _wired;

        internal static void EnsureWired()
        {
            if (_wired) { if (CoreLog.Due(nameof(KyWindows) + ".EnsureWired:29", 2.0)) ModLog.Every(nameof(KyWindows) + ".EnsureWired:29", 2.0, nameof(KyWindows) + ".EnsureWired: returns (line 29)"); return; }
            _wired = true;
            // the input lock follows the stack's open state rather than single windows, so opening
            // a second window does not touch it directly.
            Stack.AnyOpenChanged += open =>
            {
                if (open) UiInputLock.Hold(LockName); else UiInputLock.Release(LockName);
                ModLog.Verbose($"KyWindows: any window open {open}, input lock {(open ? "held" : "released")}");
            };
        }

        // registers and shows a window. null when the id is bad, the
        // element is missing, or the UI is not up yet. Re-opening the same id
        // replaces the old element - the id is the window, never two of it.
        internal static KyWindow Add(string modGuid, string id, VisualElement window, Action onClosed)
        {
            // Make rejects blank parts, so modGuid and id are non-blank by the time they are
            // trimmed below.
            string full = KyWindowId.Make(modGuid, id);
            if (full == null || window == null)
            {
                ModLog.Warn($"KyUi.Open: refused (guid '{modGuid}', id '{id}', window {(window == null ? "null" : "given")})");
                return null;
            }
            VisualElement root = UiKit.Root;
            if (root == null)
            {
                ModLog.Warn($"KyUi.Open: the UI is not available yet, '{full}' not opened");
                return null;
            }
            // wired before the first Stack.Open, so the very first window already takes the lock.
            EnsureWired();
            // the old window with this id is removed first, and its onClosed runs before the new
            // one is shown.
            if (Windows.ContainsKey(full)) Remove(full, "replaced by a new window with the same id");

            KyWindow kyWindow = new KyWindow(modGuid.Trim(), id.Trim(), full, window, onClosed);
            // registered for the trickle-down phase, so a press anywhere inside raises the window
            // before its children handle the event.
            window.RegisterCallback<PointerDownEvent>(_ => Front(full), TrickleDown.TrickleDown);
            root.Add(window);
            Windows[full] = kyWindow;
            Stack.Open(full);
            ModLog.Verbose($"KyWindows: opened '{full}' ({Stack.Count} window(s) open)");
            return kyWindow;
        }

        // closes one window and runs its onClosed. Returns true when it was closed.
        internal static bool Remove(string full, string why)
        {
            if (full == null || !Windows.TryGetValue(full, out KyWindow kyWindow))
            {
                if (CoreLog.Due(nameof(KyWindows) + ".Remove:65", 2.0)) ModLog.Every(nameof(KyWindows) + ".Remove:65", 2.0, nameof(KyWindows) + ".Remove: returns false (line 65)"); return false;
            }
            // the entry is dropped first, so a re-entrant Remove for the same id returns false
            // instead of closing twice.
            Windows.Remove(full);
            // a failing UI removal is only logged, so the stack entry is still closed below.
            try { kyWindow.Element.RemoveFromHierarchy(); }
            catch (Exception e)
            {
                ModLog.Warn($"KyWindows: removing '{full}' from the UI failed ({e.GetType().FullName}): {e.Message} - the window is dropped from the stack anyway");
            }
            Stack.Close(full);
            ModLog.Verbose($"KyWindows: closed '{full}' ({why}), {Stack.Count} window(s) left");
            // onClosed runs last, after the window has left the stack. If it opens a new window
            // with the same id, this returns false.
            try { if (kyWindow.OnClosed != null) kyWindow.OnClosed(); }
            catch (Exception e) { ModLog.Error($"KyWindows: onClosed of '{full}' failed: {e}"); }
            return !Windows.ContainsKey(full);
        }

        // raises a window to the front. Returns false when the id is not known.
        internal static bool Front(string full)
        {
            KyWindow kyWindow;
            if (full == null || !Windows.TryGetValue(full, out kyWindow)) { if (CoreLog.Due(nameof(KyWindows) + ".Front:80", 2.0)) ModLog.Every(nameof(KyWindows) + ".Front:80", 2.0, nameof(KyWindows) + ".Front: returns false (line 80)"); return false; }
            // both the stack and the element order change, so the window Escape closes is the one
            // drawn on top.
            if (Stack.Top != full) { Stack.BringToFront(full); kyWindow.Element.BringToFront(); ModLog.Verbose($"KyWindows: '{full}' brought to the front"); }
            return Stack.Top == full;
        }

        // the one Escape rule, polled every Update. Returns true when it closed a
        // window. While a key capture is armed the picker owns Escape.
        internal static bool Tick()
        {
            if (CoreLog.Due(nameof(KyWindows) + ".Tick", 2.0)) ModLog.Every(nameof(KyWindows) + ".Tick", 2.0, nameof(KyWindows) + ".Tick()");
            // while the settings picker is listening for a key, Escape belongs to the
            // picker and must not also close the windows behind it.
            if (KeyCapture.Blocks) { if (CoreLog.Due(nameof(KyWindows) + ".Tick:89", 2.0)) ModLog.Every(nameof(KyWindows) + ".Tick:89", 2.0, nameof(KyWindows) + ".Tick: returns false (line 89)"); return false; }
            if (!Stack.AnyOpen || !ZInput.GetKeyDown(UnityEngine.KeyCode.Escape, true)) { if (CoreLog.Due(nameof(KyWindows) + ".Tick:90", 2.0)) ModLog.Every(nameof(KyWindows) + ".Tick:90", 2.0, nameof(KyWindows) + ".Tick: returns false (line 90)"); return false; }
            // only one window closes per Escape press.
            bool closed = CloseTop("Escape");
            if (CoreLog.Due(nameof(KyWindows) + ".Tick:91", 2.0)) ModLog.Every(nameof(KyWindows) + ".Tick:91", 2.0, $"{nameof(KyWindows)}.Tick: returns {closed} (line 91)"); return closed;
        }

        // closes the window that is on top, whatever it is - the launcher or an
        // outside window. true when the top window is no longer open afterwards.
        internal static bool CloseTop(string why)
        {
            string top = Stack.Top;
            if (top == null)
            {
                ModLog.Verbose($"KyWindows.CloseTop({why}): no window open");
                return top != null;
            }
            // an id from Make always contains ':', so it never equals Hub. The launcher is closed
            // through HubHost instead of Remove.
            if (top == KyWindowId.Hub) HubHost.Close(why);
            else Remove(top, why);
            // compares the top before and after, so a close that leaves the window on top reports
            // false.
            bool closed = Stack.Top != top;
            ModLog.Verbose($"KyWindows.CloseTop({why}): '{top}' closed {closed}, {Stack.Count} window(s) left");
            return closed;
        }

        // the element of the window on top (null when none is open).
        internal static VisualElement FrontElement()
        {
            string top = Stack.Top;
            KyWindow kyWindow = null;
            VisualElement el = top != null && top != KyWindowId.Hub && Windows.TryGetValue(top, out kyWindow) ? kyWindow.Element : null;
            // for the launcher the element comes from HubHost, because it is never in Windows.
            VisualElement resolved = top == KyWindowId.Hub ? HubHost.ViewRoot : el;
            if (CoreLog.Due(nameof(KyWindows) + ".FrontElement", 5.0)) ModLog.Every(nameof(KyWindows) + ".FrontElement", 5.0, $"{nameof(KyWindows)}.FrontElement: top '{top ?? "<none>"}' -> {(resolved != null ? resolved.name : "<none>")}");
            return resolved;
        }

        // closes every outside window; returns how many were open.
        internal static int CloseAll(string why)
        {
            if (CoreLog.Due(nameof(KyWindows) + ".CloseAll", 2.0)) ModLog.Every(nameof(KyWindows) + ".CloseAll", 2.0, $"{nameof(KyWindows)}.CloseAll(why=" + CoreLog.Shown(why) + ")");
            // the keys are copied first because Remove changes the dictionary during the loop. The
            // launcher is not touched, and the count is the windows open at the start.
            List<string> open = new List<string>(Windows.Keys);
            foreach (string id in open) Remove(id, why);
            int count = open.Count;
            if (CoreLog.Due(nameof(KyWindows) + ".CloseAll:103", 2.0)) ModLog.Every(nameof(KyWindows) + ".CloseAll:103", 2.0, nameof(KyWindows) + ".CloseAll: returns " + CoreLog.Shown(count) + " (line 103)");
            return count;
        }
    }
}
