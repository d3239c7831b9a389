using System;
using System.Collections.Generic;
using FenriRo.Common;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Domain;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Features.Hub.Infrastructure
{
    // The OVERLAY's window layer: KyWindows.Stack is THE depth manager for
    // every window - the hub (HubHost, id "hub") and every mod window opened
    // through KyUi alike. Opening a window, bringing it to the front and
    // closing it are the stack's one vocabulary (Domain/WindowStack).
    //
    // TWO rails run on the stack, for EVERY window alike:
    //  - the shared UiInputLock ("FenriRo.Windows") is HELD while ANY window
    //    is open and RELEASED with the last;
    //  - ESC closes exactly one window per press, the topmost, when no key
    //    capture is running.
    internal static class KyWindows
    {
        // The shared lock's name on UiInputLock.
        const string LockName = "FenriRo.Windows";

        // The one manager for every window of the overlay.
        internal static readonly WindowStack Stack = new WindowStack();
        static readonly Dictionary<string, KyWindow> Windows = new Dictionary<string, KyWindow>();

        static bool _wired;

        // The input-lock rail, ONCE, on the first window.
        internal static void EnsureWired()
        {
            if (_wired) return;
            _wired = true;

            // The handler is subscribed once, so each edge holds or releases the lock exactly
            // once.
            Stack.AnyOpenChanged += delegate (bool open)
            {
                if (open) UiInputLock.Hold(LockName); else UiInputLock.Release(LockName);
                ModLog.Verbose("KyWindows: any window open " + open + ", input lock " + (open ? "held" : "released"));
            };
        }

        // Called from KyUi.Open. The new window is TOP at once.
        internal static KyWindow Add(string modGuid, string id, VisualElement window, Action onClosed)
        {
            string full = KyWindowId.Make(modGuid, id);
            if (full == null || window == null)
            {
                ModLog.Warn("KyUi.Open: refused (guid '" + modGuid + "', id '" + id + "', window " + (window == null ? "null" : "given") + ")");
                return null;
            }

            VisualElement overlay = FenriRo.Ui.UiKit.Root;
            if (overlay == null)
            {
                ModLog.Warn("KyUi.Open: the UI is not available yet, '" + full + "' not opened");
                return null;
            }

            EnsureWired();

            // Re-opening an existing id replaces the old window (closed FIRST).
            if (Windows.ContainsKey(full))
                Remove(full, "replaced by a new window with the same id");

            // Make has already rejected blank guids and ids, so the Trim calls cannot meet null.
            KyWindow kyWindow = new KyWindow(modGuid.Trim(), id.Trim(), full, window, onClosed);

            // Click-to-front: a press anywhere on the window brings it to the front.
            window.RegisterCallback<PointerDownEvent>(delegate (PointerDownEvent e) { Front(full); }, TrickleDown.TrickleDown);

            overlay.Add(window);
            // Registered before Stack.Open, so an AnyOpenChanged handler already finds the window
            // in Windows.
            Windows[full] = kyWindow;
            Stack.Open(full);

            ModLog.Verbose("KyWindows: opened '" + full + "' (" + Stack.Count + " window(s) open)");
            return kyWindow;
        }

        // Removes a window from the UI, the stack and the registry; its onClosed
        // runs last.
        internal static bool Remove(string full, string why)
        {
            KyWindow kyWindow;
            if (full == null || !Windows.TryGetValue(full, out kyWindow)) return false;

            // The entry leaves the registry first, so an onClosed that calls Remove again for the
            // same id does nothing.
            Windows.Remove(full);
            // A failed removal from the UI is logged and the stack and callback still run, so the
            // stack never keeps a dead id.
            try { kyWindow.Element.RemoveFromHierarchy(); }
            catch (Exception e) { ModLog.Warn("KyWindows: removing '" + full + "' from the UI failed: " + e.Message); }

            Stack.Close(full);
            ModLog.Verbose("KyWindows: closed '" + full + "' (" + why + "), " + Stack.Count + " window(s) left");

            try { if (kyWindow.OnClosed != null) kyWindow.OnClosed(); }
            catch (Exception e) { ModLog.Error("KyWindows: onClosed of '" + full + "' failed: " + e); }
            return true;
        }

        // Brings ONE window to the front; the UI depth follows the stack.
        internal static bool Front(string full)
        {
            KyWindow kyWindow;
            if (full == null || !Windows.TryGetValue(full, out kyWindow)) return false;

            if (Stack.Top != full)
            {
                Stack.BringToFront(full);
                // The element is moved to the top of its parent, so depth follows the stack only
                // among the overlay's direct children.
                kyWindow.Element.BringToFront();
                ModLog.Verbose("KyWindows: '" + full + "' brought to the front");
            }
            return true;
        }

        // ESC closes the TOP window only: the hub through HubHost, any other
        // window through Remove. Returns true when the key press is spent here.
        internal static bool Tick()
        {
            // During a capture, or in the frame it ended, Escape belongs to the capture.
            if (KeyCapture.Blocks) return false;
            if (!Stack.AnyOpen || !ZInput.GetKeyDown(KeyCode.Escape)) return false;

            string top = Stack.Top;
            // The hub has no entry in Windows; sending it to Remove would return false and leave
            // it open.
            if (top == KyWindowId.Hub) HubHost.Close("Escape");
            else Remove(top, "Escape");
            // True means Escape was spent, even when the top window's close did nothing.
            return true;
        }

        // Closes EVERY registered window (their onClosed still runs).
        // Returns how many were open.
        internal static int CloseAll(string why)
        {
            // The keys are copied because Remove changes Windows while the loop runs.
            List<string> ids = new List<string>(Windows.Keys);
            foreach (string id in ids)
                Remove(id, why);
            // The hub is not in the registry, so it is neither closed nor counted.
            return ids.Count;
        }
    }
}
