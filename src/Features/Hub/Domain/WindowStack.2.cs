using System;
using System.Collections.Generic;

namespace FenriRo.Features.Hub.Domain
{
    // The overlay's window stack, kept pure so the sequence rules are
    // testable without the game: OPEN APPENDS AT THE TOP, CLICK-TO-FRONT =
    // BRING TO FRONT, CLOSE REMOVES AND THE WINDOW BENEATH SHOWS, ESC TARGETS
    // THE TOP WINDOW ONLY (the Top query). No Unity here: KyWindows mirrors
    // the order into the UI depth of the overlay.
    internal sealed class WindowStack
    {
        readonly List<string> _ids = new List<string>();

        // Fires on every empty <-> non-empty edge.
        public event Action<bool> AnyOpenChanged;

        public int Count { get { return _ids.Count; } }
        public bool AnyOpen { get { return _ids.Count > 0; } }

        // The top (front-most) window's id; null when nothing is open.
        public string Top { get { return _ids.Count == 0 ? null : _ids[_ids.Count - 1]; } }

        public bool IsOpen(string id) { return Valid(id) && _ids.Contains(id); }

        public string[] Ids() { return _ids.ToArray(); }

        // Opens (an already open id jumps to the top instead - no duplicate).
        public bool Open(string id)
        {
            // Null and empty ids are refused, so Top can return null only for an empty stack.
            if (!Valid(id)) return false;
            bool wasOpen = AnyOpen;
            // Remove then Add moves an open id to the top with no duplicate, and an empty stack
            // still sees exactly one edge.
            _ids.Remove(id);
            _ids.Add(id);
            Notify(wasOpen);
            return true;
        }

        // Brings an open window to the front; a closed id stays closed.
        public bool BringToFront(string id)
        {
            if (!IsOpen(id)) return false;
            // BringToFront never notifies, since the open count does not change.
            if (_ids[_ids.Count - 1] != id) { _ids.Remove(id); _ids.Add(id); }
            return true;
        }

        public bool Close(string id)
        {
            if (!IsOpen(id)) return false;
            bool wasOpen = AnyOpen;
            _ids.Remove(id);
            Notify(wasOpen);
            return true;
        }

        // Closes the top window (the ESC rule): its id, or null when empty.
        public string CloseTop()
        {
            if (_ids.Count == 0) return null;
            string id = _ids[_ids.Count - 1];
            // CloseTop goes through Close so the empty edge still fires.
            Close(id);
            return id;
        }

        static bool Valid(string id) { return !string.IsNullOrEmpty(id); }

        void Notify(bool wasOpen)
        {
            bool now = AnyOpen;
            // Only a change of state fires, so opening a second window raises nothing.
            if (now != wasOpen && AnyOpenChanged != null) AnyOpenChanged(now);
        }
    }
}
